/*
 * Turns PDF pages into images and text through Docnet's PDFium reader. Each page is rendered as a
 * raw BGRA buffer, ToBitmap flattens it onto white, and the result is then saved as a numbered
 * image file or passed to Tesseract. The render size comes from the PageDimensions scale, which is
 * pixels per PDF point (1/72 inch). Each public method does its work in a Task.Run and opens its
 * own reader, and RenderPage loads the file again for every page it draws. The only shared state
 * is UseTesseractOcr, which is read during each text extraction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace prisara
{
    /// <summary>
    /// PDFium（Docnet.Core）によるページの画像化・テキスト抽出。
    /// </summary>
    public static class PdfiumUtility
    {
        /// <summary>
        /// テキストの無いページを Tesseract で読むか。メイン画面の OCR メニューと prisara.ini が設定し、
        /// 初期値は Tesseract がインストールされているか（コマンドラインと MCP サーバーはこの値のまま）。
        /// </summary>
        public static bool UseTesseractOcr = TesseractRunner.IsInstalled;

        /// <summary>
        /// 各ページを dpi の PNG（saveAsJpeg なら JPEG）にして outDir に保存し（名前は &lt;PDF名&gt;_001.png ...）、ページ順のパスを返す。
        /// </summary>
        public static Task<List<string>> RasterizePdfAsync(string pdfPath, string outDir, double dpi, bool saveAsJpeg, string password)
        {
            return Task.Run(() =>
            {
                var paths = new List<string>();
                string name = Path.GetFileNameWithoutExtension(pdfPath);
                // The scale dpi / 72 makes PDFium render at dpi pixels per inch. For example, at
                // 150 dpi a page 612 points wide becomes 1275 pixels wide (612 × 150 / 72).
                using (IDocReader doc = DocLib.Instance.GetDocReader(pdfPath, password, new PageDimensions(dpi / 72.0)))
                {
                    // File names count pages from one, so index 0 is written as name_001 and index
                    // 9 as name_010.
                    for (int i = 0; i < doc.GetPageCount(); i++)
                    {
                        using (IPageReader page = doc.GetPageReader(i))
                        using (Bitmap bmp = ToBitmap(page))
                        {
                            // This only stores the dpi in the saved file's metadata. The pixel
                            // count is already fixed by the reader's scale.
                            bmp.SetResolution((float)dpi, (float)dpi);
                            paths.Add(Path.Combine(outDir, string.Format("{0}_{1:D3}.{2}", name, i + 1, saveAsJpeg ? "jpg" : "png")));
                            // paths[i] is the path added just above, because exactly one path is
                            // added per page, in order.
                            bmp.Save(paths[i], saveAsJpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                        }
                    }
                }
                return paths;
            });
        }

        /// <summary>
        /// 全ページのテキストを返す。テキスト層の無いページは 300dpi で画像化して Tesseract で読む。
        /// Tesseract を使わない（使えない）場合、そのページは "OCR Engine unavailable" の注記になる。
        /// 読み込めない PDF は "Error: Failed to load document" で始まる文字列を返す。
        /// </summary>
        public static async Task<string> RenderPageForOcrAndExtractAsync(string pdfPath, string password = null, Action<int, int> progress = null)
        {
            List<string> texts;
            try
            {
                // All text layers are read first in a single pass at scale 1.0, because text needs
                // no rendering. Rendering happens later, and only for pages that come back empty.
                texts = await Task.Run(() =>
                {
                    var list = new List<string>();
                    using (IDocReader doc = DocLib.Instance.GetDocReader(pdfPath, password, new PageDimensions(1.0)))
                    {
                        for (int i = 0; i < doc.GetPageCount(); i++)
                        {
                            using (IPageReader page = doc.GetPageReader(i)) list.Add(page.GetText());
                        }
                    }
                    return list;
                });
            }
            catch (Exception ex)
            {
                // Only loading and reading text are inside the try. A failure comes back as this
                // string rather than an exception, while errors thrown by the OCR step below
                // propagate to the caller.
                return "Error: Failed to load document (" + ex.Message + ")";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < texts.Count; i++)
            {
                // Progress is reported before each page is handled and counts from one; for
                // example, (3, 10) means page 3 of 10.
                if (progress != null) progress(i + 1, texts.Count);
                string text = texts[i];
                // A page whose text is empty or only whitespace is treated as having no text
                // layer.
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Resetting text to null lets the note below catch three cases: OCR switched
                    // off, Tesseract not installed, or RecognizeAsync returning null.
                    text = null;
                    // Both checks are needed because the setting can be true while Tesseract is
                    // absent.
                    if (UseTesseractOcr && TesseractRunner.IsInstalled)
                    {
                        // The lambda reads this per-iteration copy rather than the shared loop
                        // variable i.
                        int index = i;
                        // A scale of 300 / 72 renders at 300 dpi, so a page 612 points wide
                        // becomes 2550 pixels wide. The document is opened again for this one
                        // page.
                        using (Bitmap bmp = await Task.Run(() => RenderPage(pdfPath, password, index, 300.0 / 72.0)))
                        {
                            text = await TesseractRunner.RecognizeAsync(bmp);
                        }
                    }
                    // Windows Media OCR is the other engine; these machines do not have it.
                    if (text == null) text = string.Format("[{0} ページ: OCR Engine unavailable]", i + 1);
                }
                // Each page's text is trimmed and followed by a line break, so the pages stay in
                // order.
                sb.AppendLine(text.Trim());
            }
            return sb.ToString();
        }

        /// <summary>
        /// 各ページの幅 width px のサムネイル PNG（白背景）を outDir に作り、ページ順のパスを返す。
        /// </summary>
        public static Task<List<string>> GenerateThumbnailsAsync(string pdfPath, string outDir, int width, string password)
        {
            return Task.Run(() =>
            {
                var paths = new List<string>();
                // File names carry a GUID so thumbnails of several files (or the same file twice)
                // can share one folder.
                string prefix = Path.GetFileNameWithoutExtension(pdfPath) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // At scale 1.0 GetPageWidth gives the page width in points, which is used below to
                // work out each page's scale.
                using (IDocReader doc = DocLib.Instance.GetDocReader(pdfPath, password, new PageDimensions(1.0)))
                {
                    for (int i = 0; i < doc.GetPageCount(); i++)
                    {
                        double pageWidth;
                        using (IPageReader page = doc.GetPageReader(i)) pageWidth = page.GetPageWidth();
                        string path = Path.Combine(outDir, string.Format("{0}_{1:D3}.png", prefix, i + 1));
                        // The scale width / pageWidth makes the rendered width come out at width
                        // pixels. For example, width 200 on a 612-point page gives a scale of
                        // about 0.327. Because pageWidth is a double, the division is not
                        // truncated.
                        using (Bitmap bmp = RenderPage(pdfPath, password, i, width / pageWidth))
                        {
                            bmp.Save(path, ImageFormat.Png);
                        }
                        // A path is added only after its file has been saved, so the list never
                        // names a file that failed.
                        paths.Add(path);
                    }
                }
                return paths;
            });
        }

        /// <summary>
        /// Loads the document again at the given scale and draws one page, with index counted from
        /// 0. The caller owns the returned Bitmap and must dispose it.
        /// </summary>
        private static Bitmap RenderPage(string pdfPath, string password, int index, double scale)
        {
            using (IDocReader doc = DocLib.Instance.GetDocReader(pdfPath, password, new PageDimensions(scale)))
            using (IPageReader page = doc.GetPageReader(index))
            {
                return ToBitmap(page);
            }
        }

        /// <summary>PDFium の BGRA 画像を白背景に重ねた Bitmap にする。</summary>
        private static Bitmap ToBitmap(IPageReader page)
        {
            int w = page.GetPageWidth(), h = page.GetPageHeight();
            // GetImage returns four bytes per pixel in B, G, R, A order. That is the byte order
            // Format32bppArgb uses in memory, so the bytes can be copied without conversion.
            byte[] bgra = page.GetImage(RenderFlags.RenderAnnotations);
            using (Bitmap raw = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                BitmapData bd = raw.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // A 32-bit row is w × 4 bytes, so the flat buffer lines up row by row with the
                // bitmap. Min caps the copy at the locked area's size.
                Marshal.Copy(bgra, 0, bd.Scan0, Math.Min(bgra.Length, bd.Stride * h));
                raw.UnlockBits(bd);
                // The 24-bit result has no alpha. Drawing raw over white turns transparent areas
                // white instead of black.
                Bitmap result = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.Clear(Color.White);
                    g.DrawImage(raw, 0, 0, w, h);
                }
                // raw is disposed when the using block ends; the caller owns result.
                return result;
            }
        }
    }
}
