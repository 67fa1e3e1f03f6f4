/*
 * Checks that MainForm's private BuildVisualEditorPdf, reached by reflection on the shared UI
 * thread, merges page edits from several source PDFs into one document. Source PDFs go to a
 * temporary folder, then the output bytes are read with PdfSharp for page sizes and rotations and
 * rendered with Docnet to find annotation pixels.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using E = prisara.FormVisualEditor;

namespace prisara.Tests
{
    public class VisualEditorTests
    {
        /// <summary>
        /// Writes one w by h point page per entry in rotations, each with that Rotate value, and
        /// returns the path.
        /// </summary>
        static string Pdf(string dir, string name, double w, double h, params int[] rotations)
        {
            string path = Path.Combine(dir, name);
            using (var doc = new PdfDocument())
            {
                foreach (int r in rotations) { var p = doc.AddPage(); p.Width = PdfSharp.Drawing.XUnit.FromPoint(w); p.Height = PdfSharp.Drawing.XUnit.FromPoint(h); p.Rotate = r; }
                doc.Save(path);
            }
            return path;
        }

        // The editor's pages come out in its order, its rotation added to each page's own, and the
        // annotations land where the thumbnail showed them: in the page as displayed, 800 px = page width.
        [Fact]
        public void BuildsPagesInOrderWithAddedRotationAndAnnotationsInDisplayedFrame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ve_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // a holds 595 by 842 pages at 0 and 90 degrees; b one 300 by 200 page at 90. Indexes
            // are 1-based, so the list takes b's page, a's rotated page, then a's upright one.
            string a = Pdf(dir, "a.pdf", 595, 842, 0, 90), b = Pdf(dir, "b.pdf", 300, 200, 90);
            var pages = new List<E.PageEditInfo>
            {
                new E.PageEditInfo { index = 1, rotate = 90, sourcePath = b },
                new E.PageEditInfo { index = 2, rotate = 0, sourcePath = a,
                    texts = new List<E.TextAnnotation> { new E.TextAnnotation { text = "ABC", x = 450, y = 300, color = "#000000", fontSize = 40, fontName = "Meiryo UI" } },
                    shapes = new List<E.ShapeAnnotation> { new E.ShapeAnnotation { type = "rect", x = 0, y = 0, width = 400, height = 200, borderColor = "#000000", borderWidth = 1, fillColor = "#000000" } } },
                new E.PageEditInfo { index = 1, rotate = 270, sourcePath = a },
            };
            byte[] result = null;
            UiThread.Run(() =>
            {
                using (var form = new MainForm())
                    result = (byte[])typeof(MainForm).GetMethod("BuildVisualEditorPdf", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { pages });
            });

            using (var doc = PdfReader.Open(new MemoryStream(result), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { 300.0, 595, 595 }, new[] { doc.Pages[0].MediaBox.Width, doc.Pages[1].MediaBox.Width, doc.Pages[2].MediaBox.Width });
                // Each rotation adds to the source page's own: 90+90=180, 90+0=90, 0+270=270.
                Assert.Equal(new[] { 180, 90, 270 }, new[] { doc.Pages[0].Rotate, doc.Pages[1].Rotate, doc.Pages[2].Rotate });
            }

            // Page reader 1 is the second output page, a's page turned 90 degrees, so at scale 1.0
            // it renders landscape.
            using (var reader = DocLib.Instance.GetDocReader(result, new PageDimensions(1.0)))
            using (var page = reader.GetPageReader(1))
            {
                byte[] img = page.GetImage();
                int w = page.GetPageWidth(), h = page.GetPageHeight();
                // Four bytes per pixel; a pixel is dark when its fourth byte exceeds 128 and its
                // first is below 128.
                System.Func<int, int, bool> dark = (x, y) => img[(y * w + x) * 4 + 3] > 128 && img[(y * w + x) * 4] < 128;
                Assert.True(w > h);
                Assert.True(dark(10, 10) && dark(415, 10)); // 400 px of 800 = 421 pt of 842
                Assert.False(dark(w - 10, h - 10));
                bool text = false;
                // Text placed at 450,300 px scales by 842/800 to about 474,316, inside this
                // window.
                for (int y = 300; y < 380; y++) for (int x = 480; x < 650; x++) text |= dark(x, y);
                Assert.True(text);
            }
            Directory.Delete(dir, true);
        }
    }
}
