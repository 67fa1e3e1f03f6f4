/*
 * Runs the program's real entry point with /silent arguments against PDFs built in a fresh temp
 * folder, then checks exit codes and the files written. MakePdf gives each page its own width so
 * that Widths can read page order back; three pages, for example, are 100, 110 and 120 points
 * wide. Encryption details are read by starting qpdf by name. One test also copies qpdf beside the
 * test host for the program under test. Parallel test runs are switched off for the whole
 * assembly.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// Several test classes create forms; WinForms under Mono does not take that from parallel threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prisara.Tests
{
    /// <summary>
    /// The /silent command line, run through the exe's own entry point as a user starts it.
    /// </summary>
    public class CliTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "prisara_cli_" + Guid.NewGuid().ToString("N"));

        public CliTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// Errors while deleting the folder are ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private static int Run(params string[] args)
        {
            // Invokes Main by reflection, passing the argument array as its single parameter, and
            // returns Main's exit code.
            return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private string P(string name) { return Path.Combine(dir, name); }

        /// <summary>A PDF whose page i is 100 + 10 * i points wide, so order can be read back.</summary>
        private string MakePdf(string name, int pages, int firstWidth = 100)
        {
            using (PdfDocument doc = new PdfDocument())
            {
                // Page i is firstWidth + 10 × i points wide; for example, firstWidth 300 gives
                // 300, 310, and so on.
                for (int i = 0; i < pages; i++) doc.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(firstWidth + 10 * i);
                doc.Save(P(name));
            }
            return P(name);
        }

        private static int[] Widths(string path, string password = null)
        {
            // Import mode is enough to read page sizes. The password overload is used for
            // encrypted files, and widths are rounded to whole points.
            using (PdfDocument doc = password == null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, password, PdfDocumentOpenMode.Import))
                return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();
        }

        [Fact]
        public void Combine_MergesFilesInArgumentOrder()
        {
            string a = MakePdf("a.pdf", 2, 100), b = MakePdf("b.pdf", 1, 300);
            Assert.Equal(0, Run("/silent", "/combine", "/out", P("m.pdf"), b, a));
            // b comes before a in the arguments, so its single 300-point page comes first,
            // followed by a's 100 and 110.
            Assert.Equal(new[] { 300, 100, 110 }, Widths(P("m.pdf")));
        }

        [Fact]
        public void Combine_TakesPicturesPdfSharpRefuses()
        {
            using (var gif = new System.Drawing.Bitmap(40, 20)) gif.Save(P("g.gif"), System.Drawing.Imaging.ImageFormat.Gif);
            // A 40x20 PNG of 1-bit gray, as a black-and-white scan.
            File.WriteAllBytes(P("bw.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACgAAAAUAQAAAADXPUIWAAAAEUlEQVQI12NgYOD//5+B7iQAYispBUh5Hj8AAAAASUVORK5CYII="));
            Assert.Equal(0, Run("/silent", "/combine", "/out", P("m.pdf"), P("g.gif"), P("bw.png")));
            // 30 points equals 40 pixels at 96 pixels per inch (40 × 72 / 96).
            Assert.Equal(new[] { 30, 30 }, Widths(P("m.pdf")));
        }

        [Fact]
        public void ExtractImages_KeepsJpegBytes_AndDecodesFlatePixelsIntoPng()
        {
            using (var bmp = new System.Drawing.Bitmap(30, 20))
            {
                bmp.SetPixel(3, 2, System.Drawing.Color.Red);
                bmp.Save(P("c.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(P("p.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            // A 6x4 PNG of 8-bit gray (pixel x, y = 40x + 10y), as a gray scan.
            File.WriteAllBytes(P("g.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAYAAAAECAAAAACIbxGfAAAAJUlEQVR42mNg0AioWHCCgcsoqmnVJQYRm5SeLXcY5Nzypu17BgCD6ArJ3MmZlgAAAABJRU5ErkJggg=="));
            Assert.Equal(0, Run("/silent", "/combine", "/out", P("m.pdf"), P("p.jpg"), P("c.png"), P("g.png")));
            Assert.Equal(0, Run("/silent", "/extract", "/outdir", P("x"), P("m.pdf")));
            // The JPEG's bytes must come out unchanged. Images are numbered from 0001 in page
            // order.
            Assert.Equal(File.ReadAllBytes(P("p.jpg")), File.ReadAllBytes(P("x/image_0001.jpg")));
            using (var c = new System.Drawing.Bitmap(P("x/image_0002.png"))) Assert.Equal(System.Drawing.Color.Red.ToArgb(), c.GetPixel(3, 2).ToArgb());
            // By the formula in the comment above, pixel (5, 3) is 40 × 5 + 10 × 3 = 230.
            using (var g = new System.Drawing.Bitmap(P("x/image_0003.png"))) Assert.Equal(230, g.GetPixel(5, 3).R);
        }

        [Fact]
        public void Split_WritesOnePdfPerPage_AndBareFileNamesWriteBesideThem()
        {
            string a = MakePdf("a.pdf", 3);
            Assert.Equal(0, Run("/silent", "/split", "/outdir", P("parts"), a));
            // Three pages give three files.
            Assert.Equal(3, Directory.GetFiles(P("parts"), "*.pdf").Length);

            using (var png = new System.Drawing.Bitmap(40, 20)) png.Save(P("pic.png"), System.Drawing.Imaging.ImageFormat.Png);
            string cwd = Environment.CurrentDirectory;
            try
            {
                // With no /outdir, bare names resolve against the current directory. a.pdf
                // therefore splits into a_001.pdf to a_003.pdf beside it, and pic.png becomes
                // pic.pdf.
                Environment.CurrentDirectory = dir;
                Assert.Equal(0, Run("/silent", "/split", "a.pdf"));
                Assert.Equal(0, Run("/silent", "/convert", "pic.png"));
            }
            finally { Environment.CurrentDirectory = cwd; }
            // Page 3 is 100 + 10 × 2 = 120 points wide.
            Assert.Equal(new[] { 120 }, Widths(P("a_003.pdf")));
            Assert.Single(Widths(P("pic.pdf")));
        }

        [Fact]
        public void ExtractAndDeletePages_FollowThePageList()
        {
            string a = MakePdf("a.pdf", 4);
            Assert.Equal(0, Run("/silent", "/extract_pages", "/pages", "3,1", "/out", P("x.pdf"), a));
            // Pages 1 and 3 come out in document order, 100 then 120, even though the list reads
            // 3,1.
            Assert.Equal(new[] { 100, 120 }, Widths(P("x.pdf")));
            Assert.Equal(0, Run("/silent", "/delete", "/pages", "2-3", "/out", P("d.pdf"), a));
            // Deleting pages 2 and 3 of 100, 110, 120, 130 leaves 100 and 130.
            Assert.Equal(new[] { 100, 130 }, Widths(P("d.pdf")));
        }

        [Fact]
        public void Rotate_TurnsOnlyTheListedPages()
        {
            string a = MakePdf("a.pdf", 2);
            Assert.Equal(0, Run("/silent", "/rotate", "/angle", "180", "/pages", "2", "/out", P("r.pdf"), a));
            using (PdfDocument doc = PdfReader.Open(P("r.pdf"), PdfDocumentOpenMode.Import))
            {
                // Page 1 is not in /pages, so it keeps no rotation.
                Assert.Equal(0, doc.Pages[0].Rotate);
                Assert.Equal(180, doc.Pages[1].Rotate);
            }
        }

        [Fact]
        public void ProtectWithAes256_ThenDecrypt_RoundTripsThePassword()
        {
            string a = MakePdf("a.pdf", 2);
            // "user 1" reaches Main as a single argument, space included.
            Assert.Equal(0, Run("/silent", "/sec", "/pwd", "user 1", "/masterpwd", "owner", "/aes256", "/nocopy", "/out", P("s.pdf"), a));
            // Opening without a password must throw, which proves the file is encrypted.
            Assert.ThrowsAny<Exception>(() => Widths(P("s.pdf")));
            Assert.Equal(new[] { 100, 110 }, Widths(P("s.pdf"), "user 1"));
            // Decrypting with the user password must give a file that opens with no password.
            Assert.Equal(0, Run("/silent", "/decrypt", "/pwd", "user 1", "/out", P("plain.pdf"), P("s.pdf")));
            Assert.Equal(new[] { 100, 110 }, Widths(P("plain.pdf")));
        }

        /// <summary>
        /// Copies the qpdf launcher beside the test host, as it stands beside the exe: the program
        /// looks for it there. The caller deletes the returned path.
        /// </summary>
        internal static string PlaceQpdf(string dir)
        {
            // The copy overwrites any existing qpdf.exe.
            string target = Path.Combine(dir, "qpdf.exe");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(CliTests).Assembly.Location), "qpdf.exe"), target, true);
            return target;
        }

        /// <summary>What qpdf --show-encryption prints for the file.</summary>
        internal static string Encryption(string path, string password)
        {
            // The password and path are quoted so that values with spaces survive. An empty
            // password is passed as "--password=".
            var psi = new System.Diagnostics.ProcessStartInfo("qpdf", "--show-encryption \"--password=" + password + "\" \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // Only standard output is read; ReadToEnd waits until qpdf closes it.
            using (var proc = System.Diagnostics.Process.Start(psi)) return proc.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void ProtectedInput_IsOpenedWithItsPassword_AndRestrictionsAloneStillEncrypt()
        {
            string a = MakePdf("a.pdf", 2);
            // p.pdf has user password u and owner password o and is reused as input below.
            Assert.Equal(0, Run("/silent", "/sec", "/pwd", "u", "/masterpwd", "o", "/out", P("p.pdf"), a));
            // The owner password o must be enough to open the protected input.
            Assert.Equal(0, Run("/silent", "/optimize", "/in_pwd", "o", "/out", P("opt.pdf"), P("p.pdf")));
            Assert.Equal(new[] { 100, 110 }, Widths(P("opt.pdf")));
            // qpdf is in place only for the AES-256 step and is removed in finally.
            string qpdf = PlaceQpdf(AppDomain.CurrentDomain.BaseDirectory);
            try { Assert.Equal(0, Run("/silent", "/sec", "/pwd", "new", "/aes256", "/in_pwd", "o", "/out", P("s.pdf"), P("p.pdf"))); }
            finally { File.Delete(qpdf); }
            // In qpdf's output, R = 6 is the AES-256 security handler revision.
            Assert.Contains("R = 6", Encryption(P("s.pdf"), "new"));
            // Without /masterpwd the user password opens the file as user only, in both branches.
            Assert.DoesNotContain("Supplied password is owner password", Encryption(P("s.pdf"), "new"));
            // This case sets a user password and a restriction but no /masterpwd.
            Assert.Equal(0, Run("/silent", "/sec", "/pwd", "u", "/noprint", "/out", P("u.pdf"), a));
            Assert.DoesNotContain("Supplied password is owner password", Encryption(P("u.pdf"), "u"));
            // There are no passwords at all here. The file still opens without one, but it must be
            // encrypted with printing denied.
            Assert.Equal(0, Run("/silent", "/sec", "/noprint", "/out", P("n.pdf"), a));
            Assert.Equal(new[] { 100, 110 }, Widths(P("n.pdf")));
            Assert.Contains("print high resolution: not allowed", Encryption(P("n.pdf"), ""));
        }

        [Fact]
        public void Properties_AreWritten()
        {
            string a = MakePdf("a.pdf", 1);
            Assert.Equal(0, Run("/silent", "/prop", "/title", "請求書", "/author", "山田", "/out", P("p.pdf"), a));
            // Options left out keep the file's values.
            Assert.Equal(0, Run("/silent", "/prop", "/title", "見積書", "/out", P("p2.pdf"), P("p.pdf")));
            // p2.pdf was written from p.pdf, so the author from the first run should carry over.
            using (PdfDocument doc = PdfReader.Open(P("p2.pdf"), PdfDocumentOpenMode.Import))
            {
                Assert.Equal("見積書", doc.Info.Title);
                Assert.Equal("山田", doc.Info.Author);
            }
        }

        [Fact]
        public void Bookmarks_ExportThenImport_KeepTitlesAndPages()
        {
            string a = MakePdf("a.pdf", 3);
            using (PdfDocument doc = PdfReader.Open(a, PdfDocumentOpenMode.Modify))
            {
                // The bookmarks point at pages 1 and 3, which leaves page 2 without one.
                doc.Outlines.Add("第1章", doc.Pages[0], true);
                doc.Outlines.Add("第2章", doc.Pages[2], true);
                doc.Save(P("src.pdf"));
            }
            Assert.Equal(0, Run("/silent", "/export_bookmarks", "/format", "xml", "/out", P("bm.xml"), P("src.pdf")));
            // The bookmarks are imported into a.pdf, a copy of the same pages that has none.
            Assert.Equal(0, Run("/silent", "/import_bookmarks", "/bookmark", P("bm.xml"), "/out", P("imp.pdf"), a));
            using (PdfDocument doc = PdfReader.Open(P("imp.pdf"), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { "第1章", "第2章" }, doc.Outlines.Select(o => o.Title).ToArray());
                // The second bookmark must target page 3 of the new file, not page 3 of src.pdf.
                Assert.Same(doc.Pages[2], doc.Outlines[1].DestinationPage);
            }
        }

        [Fact]
        public void Errors_GiveExitCodeOneAndWriteNothing()
        {
            string a = MakePdf("a.pdf", 2);
            // Page 9 does not exist in a two-page file.
            Assert.Equal(1, Run("/silent", "/extract_pages", "/pages", "9", "/out", P("none.pdf"), a));
            // Deleting every page of the file must also fail.
            Assert.Equal(1, Run("/silent", "/delete_pages", "/pages", "1-2", "/out", P("none.pdf"), a));
            Assert.Equal(1, Run("/silent", "/split", P("missing.pdf")));
            Assert.Equal(1, Run("/silent", "/nosuchcommand", a));
            // This run gives no target file at all.
            Assert.Equal(1, Run("/silent", "/combine"));
            // None of the failing runs may leave none.pdf behind.
            Assert.False(File.Exists(P("none.pdf")));
        }
    }
}
