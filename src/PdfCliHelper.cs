using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Drawing;

namespace prisara
{
    /// <summary>
    /// コマンドライン引数対応・PDF高速操作ヘルパー。
    /// 例: prisara.exe /silent /combine /out "result.pdf" "C:\doc1.pdf" "C:\doc2.pdf" "C:\img.png"
    /// </summary>
    public static class PdfCliHelper
    {
        /// <summary>
        /// The Win32 value that tells AttachConsole to use the console of the parent process
        /// instead of a process id.
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
        /// <summary>
        /// Becomes true once attaching succeeds, or when kernel32 is absent; after that InitConsole
        /// does nothing.
        /// </summary>
        private static bool consoleAttached = false;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        /// <summary>
        /// WindowsFormsアプリケーション上でコマンドプロンプトへメッセージを表示するためにコンソールを取得する。
        /// </summary>
        public static void InitConsole()
        {
            if (!consoleAttached)
            {
                // The flag records only whether attach succeeded; if it fails, later calls try
                // again.
                // Off Windows there is no kernel32: the process already writes to the console that
                // started it.
                try { consoleAttached = AttachConsole(ATTACH_PARENT_PROCESS); }
                catch (EntryPointNotFoundException) { consoleAttached = true; }
                catch (DllNotFoundException) { consoleAttached = true; }
                // The standard handles are rewrapped in writers that use the process's default
                // encoding and AutoFlush, so each line reaches the parent console at once; if a
                // stream cannot be opened, the exception is swallowed and output stays as it was.
                try
                {
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Encoding.Default) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), Encoding.Default) { AutoFlush = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// 標準出力およびログファイルに進捗メッセージを記録する。
        /// </summary>
        public static void Log(string message)
        {
            // Each call runs InitConsole first, so output works whichever of Log, LogError or
            // ShowHelp happens to be called first.
            InitConsole();
            Console.WriteLine(message);
            try
            {
                // The log sits beside the executable, not in the working directory, and is
                // appended to on every call; a failure to write it is swallowed so a log file
                // problem does not interrupt the operation being reported.
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cli_debug.log");
                // Each entry is one CRLF-terminated line, prefixed with a 24-hour local timestamp
                // in year-month-day order.
                File.AppendAllText(logFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, message));
            }
            catch { }
        }

        /// <summary>
        /// エラーメッセージを標準エラー出力およびログファイルに記録する。
        /// </summary>
        public static void LogError(string message)
        {
            InitConsole();
            // Errors go to standard error with a fixed prefix, and the log line is tagged ERROR,
            // so both kinds share one file but can be told apart.
            Console.Error.WriteLine("エラー: " + message);
            try
            {
                string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cli_debug.log");
                File.AppendAllText(logFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] ERROR: {1}\r\n", DateTime.Now, message));
            }
            catch { }
        }

        /// <summary>
        /// "1-3,5,8" などの文字列をパースして 1始まりのページ番号の HashSet を返す。
        /// </summary>
        public static HashSet<int> ParsePageNumbers(string pagesStr, int totalPages)
        {
            // Parts separated by commas or semicolons are either single numbers or two-number
            // ranges; anything unparsable is skipped silently and pages outside 1..totalPages are
            // dropped, so the set holds only valid pages. Example with totalPages 6: "3-1; 5, 9,
            // x" gives {1, 2, 3, 5}, because the reversed range is swapped, 9 is out of range and
            // x does not parse.
            HashSet<int> pages = new HashSet<int>();
            // Null or empty input returns an empty set, which callers read as no pages given.
            if (string.IsNullOrEmpty(pagesStr)) return pages;

            string[] parts = pagesStr.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string partRaw in parts)
            {
                string part = partRaw.Trim();
                if (string.IsNullOrEmpty(part)) continue;

                // A part such as "-2" splits into "" and "2"; the empty start fails to parse, so
                // the part is ignored instead of being read as a negative page. "1-2-3" has three
                // pieces and is skipped too.
                if (part.Contains("-"))
                {
                    string[] range = part.Split('-');
                    if (range.Length == 2)
                    {
                        int start, end;
                        if (int.TryParse(range[0].Trim(), out start) && int.TryParse(range[1].Trim(), out end))
                        {
                            // Reversed ranges are swapped, so "5-3" means pages 3, 4 and 5.
                            if (start > end) { int t = start; start = end; end = t; }
                            for (int i = start; i <= end; i++)
                            {
                                // Each number in the range is checked on its own, so "0-3" still
                                // yields pages 1, 2 and 3.
                                if (i >= 1 && i <= totalPages) pages.Add(i);
                            }
                        }
                    }
                }
                else
                {
                    int pageNum;
                    if (int.TryParse(part, out pageNum))
                    {
                        if (pageNum >= 1 && pageNum <= totalPages) pages.Add(pageNum);
                    }
                }
            }
            return pages;
        }

        /// <summary>
        /// 画像ファイルをPDFページに変換して追加する。
        /// </summary>
        public static void AddImageToPdfDocument(PdfDocument doc, string imgPath)
        {
            // Appends one page sized to the image and draws the image over the whole page;
            // CombineFiles and ConvertToPdf both use it for image inputs.
            PdfPage page = doc.AddPage();
            XImage xImg;
            // PDFsharp's own loader takes only JPEG, BMP and 8-bit PNG types and refuses others (GIF,
            // TIFF, 1-, 2- and 16-bit PNGs); those are loaded with System.Drawing and handed over as a
            // PNG, which keeps no resolution, so the picture's own resolution then sets the page size.
            double dpiX = 72, dpiY = 72;
            try { xImg = XImage.FromFile(imgPath); }
            catch (InvalidOperationException)
            {
                MemoryStream png = new MemoryStream();
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(imgPath))
                {
                    img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    dpiX = img.HorizontalResolution;
                    dpiY = img.VerticalResolution;
                }
                xImg = XImage.FromStream(png);
            }
            // The image is disposed only after drawing has finished, because the graphics object
            // reads it while drawing.
            using (xImg)
            {
                // Page size in points is the image's point size scaled by 72 over the resolution.
                // With the default of 72 the size is unchanged; a PointWidth of 600 from a 300 dpi
                // source gives 600 * 72 / 300 = 144 points, or two inches.
                page.Width = XUnit.FromPoint(xImg.PointWidth * 72 / dpiX);
                page.Height = XUnit.FromPoint(xImg.PointHeight * 72 / dpiY);
                // The page is sized before a graphics object is opened on it, so drawing at the
                // origin with the page's width and height covers the page exactly.
                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                {
                    gfx.DrawImage(xImg, 0, 0, page.Width, page.Height);
                }
            }
        }

        /// <summary>
        /// 複数のPDFまたは画像ファイルを結合する。
        /// </summary>
        public static string CombineFiles(List<string> files, string outputFile, string password = "")
        {
            // An empty list fails at once; a list with no PDF or image extensions passes this
            // check but adds no pages, because the loop skips other extensions.
            if (files == null || files.Count == 0)
                throw new ArgumentException("結合対象のファイルが指定されていません。");

            // Without an output path, the merged file is named after the first input, with a fixed
            // suffix, in that input's folder.
            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(files[0]);
                string baseName = Path.GetFileNameWithoutExtension(files[0]);
                outputFile = Path.Combine(dir, baseName + "_結合.pdf");
            }

            // A bare file name has no directory part, so no folder is created and the file is
            // written to the current directory.
            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Source documents are kept open in this list until the merged document has been saved
            // and closed only in the finally block, so their pages stay readable while mergedDoc
            // is written.
            List<PdfDocument> openedDocs = new List<PdfDocument>();
            try
            {
                using (PdfDocument mergedDoc = new PdfDocument())
                {
                    PdfUtility.ApplyDefaultMetadata(mergedDoc);

                    foreach (string file in files)
                    {
                        // The extension, compared case-insensitively, decides how a file is
                        // handled; files are merged in list order, and each PDF contributes all of
                        // its pages.
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext == ".pdf")
                        {
                            string usedPassword;
                            // The same password is tried for every PDF in the list.
                            PdfDocument existingDoc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password);
                            openedDocs.Add(existingDoc);
                            int count = existingDoc.PageCount;
                            for (int i = 0; i < count; i++)
                            {
                                mergedDoc.AddPage(existingDoc.Pages[i]);
                            }
                        }
                        else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff")
                        {
                            AddImageToPdfDocument(mergedDoc, file);
                        }
                    }

                    // The return runs inside the using block, so mergedDoc is disposed before the
                    // finally block closes the source documents.
                    mergedDoc.Save(outputFile);
                    return outputFile;
                }
            }
            finally
            {
                // Each disposal is guarded on its own, so one failing document does not stop the
                // others from being closed, and an exception from the merge still propagates after
                // cleanup.
                foreach (PdfDocument doc in openedDocs)
                {
                    try { doc.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// PDFの各ページを個別のPDFファイルに1ページずつ分割する。
        /// </summary>
        public static List<string> SplitPdf(string file, string outDir, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            // With no output folder, the pages are written next to the source file.
            if (string.IsNullOrEmpty(outDir))
                outDir = Path.GetDirectoryName(file);

            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            List<string> outFiles = new List<string>();
            string usedPassword;
            using (PdfDocument sourceDoc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password))
            {
                string baseName = Path.GetFileNameWithoutExtension(file);
                // Each page becomes its own one-page document, named with its 1-based number
                // padded to at least three digits: page 7 of report.pdf becomes report_007.pdf and
                // page 1234 becomes report_1234.pdf. Existing files with those names are
                // overwritten.
                for (int i = 0; i < sourceDoc.PageCount; i++)
                {
                    using (PdfDocument pageDoc = new PdfDocument())
                    {
                        PdfUtility.ApplyDefaultMetadata(pageDoc);
                        pageDoc.AddPage(sourceDoc.Pages[i]);
                        string outFile = Path.Combine(outDir, string.Format("{0}_{1:000}.pdf", baseName, i + 1));
                        pageDoc.Save(outFile);
                        outFiles.Add(outFile);
                    }
                }
            }
            // The paths are listed in page order.
            return outFiles;
        }

        /// <summary>
        /// 指定したページのみを抜き出して新規PDFを作成する。
        /// </summary>
        public static string ExtractPages(string file, string pagesStr, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_抽出.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            using (PdfDocument sourceDoc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password))
            {
                // Page numbers are parsed against the real page count, so out-of-range numbers
                // drop out; if none remain, the call fails before anything is written.
                HashSet<int> pages = ParsePageNumbers(pagesStr, sourceDoc.PageCount);
                if (pages.Count == 0)
                    throw new ArgumentException("抽出する有効なページが指定されていません。例: /pages \"1-3,5\"");

                using (PdfDocument newDoc = new PdfDocument())
                {
                    PdfUtility.ApplyDefaultMetadata(newDoc);
                    // The source is walked in its own order, so output follows source order rather
                    // than the written order, and repeats appear once: "5,1-2" yields pages 1, 2
                    // and 5.
                    for (int i = 1; i <= sourceDoc.PageCount; i++)
                    {
                        if (pages.Contains(i))
                        {
                            newDoc.AddPage(sourceDoc.Pages[i - 1]);
                        }
                    }
                    newDoc.Save(outputFile);
                }
            }
            return outputFile;
        }

        /// <summary>
        /// 指定したページを削除した新規PDFを作成する。
        /// </summary>
        public static string DeletePages(string file, string pagesStr, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_削除.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            using (PdfDocument sourceDoc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password))
            {
                // As in ExtractPages, an empty or fully invalid page list stops the call before
                // any output is created.
                HashSet<int> pages = ParsePageNumbers(pagesStr, sourceDoc.PageCount);
                if (pages.Count == 0)
                    throw new ArgumentException("削除する有効なページが指定されていません。例: /pages \"2,4\"");

                // The set holds only valid page numbers, so once its size reaches the page count
                // every page would be removed; the request is refused instead of saving an empty
                // file.
                if (pages.Count >= sourceDoc.PageCount)
                    throw new InvalidOperationException("全ページを削除することはできません。");

                using (PdfDocument newDoc = new PdfDocument())
                {
                    PdfUtility.ApplyDefaultMetadata(newDoc);
                    // Pages not in the set are copied in order: for a 4-page file with "2,4",
                    // pages 1 and 3 remain.
                    for (int i = 1; i <= sourceDoc.PageCount; i++)
                    {
                        if (!pages.Contains(i))
                        {
                            newDoc.AddPage(sourceDoc.Pages[i - 1]);
                        }
                    }
                    newDoc.Save(outputFile);
                }
            }
            return outputFile;
        }

        /// <summary>
        /// 指定したページを回転させる。ページ指定がない場合は全ページを回転。
        /// </summary>
        public static string RotatePdf(string file, int angle, string outputFile, string password = "")
        {
            // Rotates every page by passing no page list to the full overload.
            return RotatePdf(file, angle, null, outputFile, password);
        }

        /// <summary>
        /// The source is opened for modification, and the changed document is saved under the
        /// output name rather than over the input.
        /// </summary>
        public static string RotatePdf(string file, int angle, string pagesStr, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_回転.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Modify, null, true, password))
            {
                HashSet<int> pages = ParsePageNumbers(pagesStr, doc.PageCount);
                // An empty set means rotate every page; this also covers a page string with no
                // valid page, such as "0" or "x".
                bool rotateAll = (pages.Count == 0);

                for (int i = 1; i <= doc.PageCount; i++)
                {
                    if (rotateAll || pages.Contains(i))
                    {
                        // The angle is added to the page's current rotation and wrapped by 360: a
                        // page at 270 turned by 180 gives 450 % 360 = 90.
                        doc.Pages[i - 1].Rotate = (doc.Pages[i - 1].Rotate + angle) % 360;
                    }
                }
                PdfUtility.ApplyDefaultMetadata(doc);
                doc.Save(outputFile);
            }
            return outputFile;
        }

        /// <summary>
        /// PDFにパスワードやセキュリティ（印刷・コピー・編集制限）を付与する。
        /// AES256対応時はqpdfを介して強力な暗号化を付与する。
        /// </summary>
        public static string ApplySecurity(string file, string userPwd, string ownerPwd, bool allowPrint, bool allowCopy, bool allowModify, bool isAes256, string outputFile, string inPassword = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_セキュリティ.pdf");
            }

            // 出力先ディレクトリ作成
            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // qpdfパスの検索（アプリケーションディレクトリ内のランタイム等）
            string qpdfPath = FindQpdfPath();

            // qpdf is used only when AES-256 is requested and the executable is found. In any
            // other case, or when qpdf exits with a code other than 0 or 3, control continues to
            // the PDFsharp route below.
            if (isAes256 && !string.IsNullOrEmpty(qpdfPath) && File.Exists(qpdfPath))
            {
                // qpdfを用いたAES256暗号化付与
                string tempOut = Path.GetTempFileName();
                // GetTempFileName creates an empty file that qpdf overwrites; the finally block
                // deletes it whether qpdf succeeds, fails or cannot be started.
                try
                {
                    // A null user password becomes empty, so the file opens without a password
                    // while the owner password still governs the permissions.
                    string userPassStr = userPwd ?? "";
                    // If no owner password is given, a random GUID is used, so the owner password
                    // is never blank and never the user password, which would void the restrictions.
                    string ownerPassStr = !string.IsNullOrEmpty(ownerPwd) ? ownerPwd : Guid.NewGuid().ToString("N");

                    List<string> qArgs = new List<string>();
                    // The arguments are collected in a list and joined with spaces into one
                    // command line, so each password is quoted and passed through EscapeArgValue
                    // to keep quotes and backslashes intact.
                    qArgs.Add("--linearize");
                    // A protected input is opened with its password, as fnSetPdfPassword does.
                    if (!string.IsNullOrEmpty(inPassword)) qArgs.Add("--password=\"" + EscapeArgValue(inPassword) + "\"");
                    qArgs.Add("--encrypt");
                    qArgs.Add("--user-password=\"" + EscapeArgValue(userPassStr) + "\"");
                    qArgs.Add("--owner-password=\"" + EscapeArgValue(ownerPassStr) + "\"");
                    qArgs.Add("--bits=256");
                    qArgs.Add("--allow-insecure");

                    // 権限設定
                    qArgs.Add("--print=" + (allowPrint ? "full" : "none"));
                    // Printing maps to full or none, copying maps to --extract and editing maps to
                    // --modify-other; annotating, forms, accessibility and page assembly are
                    // always allowed.
                    qArgs.Add("--modify-other=" + (allowModify ? "y" : "n"));
                    qArgs.Add("--extract=" + (allowCopy ? "y" : "n"));
                    qArgs.Add("--annotate=y --form=y --accessibility=y --assemble=y");
                    // The lone -- ends qpdf's encryption option group before the input and output
                    // paths.
                    qArgs.Add("--");

                    qArgs.Add("\"" + file + "\"");
                    qArgs.Add("\"" + tempOut + "\"");

                    // UseShellExecute is off, so the executable is started directly and
                    // CreateNoWindow takes effect.
                    ProcessStartInfo psi = new ProcessStartInfo(qpdfPath, string.Join(" ", qArgs));
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;

                    using (Process proc = Process.Start(psi))
                    {
                        // WaitForExit blocks with no timeout until qpdf ends.
                        proc.WaitForExit();
                        // qpdf exits with 3 when it succeeded but issued warnings, so that code is
                        // accepted like 0.
                        if (proc.ExitCode == 0 || proc.ExitCode == 3)
                        {
                            // The temporary result replaces any existing output file.
                            File.Copy(tempOut, outputFile, true);
                            return outputFile;
                        }
                    }
                }
                finally
                {
                    try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
                }
            }

            // qpdfが見つからない場合やRC4暗号化の場合、PDFsharpを用いて暗号化
            string usedPassword;
            // This path opens the file with inPassword, as the qpdf path above does.
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Modify, null, true, inPassword))
            {
                // PDFsharp's settings object is changed in place; any permissions not set below
                // keep whatever values it already holds.
                PdfSecuritySettings sec = doc.SecuritySettings;
                // An empty user password leaves any password already held in the settings
                // unchanged instead of clearing it. Without an owner password, a random one (as in
                // the AES-256 branch) makes PDFsharp encrypt, and keeps the user password from
                // also being the owner password, so the restrictions are kept.
                if (!string.IsNullOrEmpty(userPwd)) sec.UserPassword = userPwd;
                if (!string.IsNullOrEmpty(ownerPwd)) sec.OwnerPassword = ownerPwd;
                else sec.OwnerPassword = Guid.NewGuid().ToString("N");

                // Each of the three flags maps directly to one PDFsharp permission.
                sec.PermitPrint = allowPrint;
                sec.PermitExtractContent = allowCopy;
                sec.PermitModifyDocument = allowModify;
                PdfUtility.ApplyDefaultMetadata(doc);
                doc.Save(outputFile);
            }
            return outputFile;
        }

        /// <summary>
        /// パスワード保護されたPDFを平文化（保護解除）する。
        /// </summary>
        public static string DecryptPdf(string file, string password, string outputFile)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_解除.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string qpdfPath = FindQpdfPath();
            // The qpdf route is tried first whenever the executable is found; an exit code other
            // than 0 or 3, such as one caused by a wrong password, falls through to the PDFsharp
            // route below.
            if (!string.IsNullOrEmpty(qpdfPath) && File.Exists(qpdfPath))
            {
                string tempOut = Path.GetTempFileName();
                try
                {
                    // --decrypt writes the file with no encryption, using the given password only
                    // to read the input.
                    string args = string.Format("--password=\"{0}\" --decrypt \"{1}\" \"{2}\"", 
                        EscapeArgValue(password ?? ""), file, tempOut);
                    ProcessStartInfo psi = new ProcessStartInfo(qpdfPath, args);
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    using (Process proc = Process.Start(psi))
                    {
                        proc.WaitForExit();
                        if (proc.ExitCode == 0 || proc.ExitCode == 3)
                        {
                            File.Copy(tempOut, outputFile, true);
                            return outputFile;
                        }
                    }
                }
                finally
                {
                    try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
                }
            }

            // qpdfがない場合のC#による強制保存
            string usedPassword;
            // Without qpdf, the pages are imported into a fresh document that has no security
            // settings, so it is saved without a password; only the pages and the default metadata
            // reach the new file.
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password))
            {
                using (PdfDocument newDoc = new PdfDocument())
                {
                    PdfUtility.ApplyDefaultMetadata(newDoc);
                    for (int i = 0; i < doc.PageCount; i++)
                        newDoc.AddPage(doc.Pages[i]);
                    newDoc.Save(outputFile);
                }
            }
            return outputFile;
        }

        /// <summary>
        /// コマンドライン引数の二重引用符内で値がそのまま渡るようにエスケープする。
        /// </summary>
        private static string EscapeArgValue(string value)
        {
            // Follows the Windows command-line quoting rule: backslashes are literal unless they
            // come before a quote, so a run of backslashes is held back until the next character
            // shows whether it must be doubled.
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // Before a quote, n backslashes become 2n + 1, so they stay literal and the
                    // quote is escaped: a\"b becomes a\\\"b.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Before any other character, the held backslashes are written unchanged, so
                    // C:\dir stays C:\dir.
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the caller puts a closing quote after the
            // value: pass\ becomes pass\\, which is read back as pass\ and does not escape that
            // quote.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// PDFを最適化（圧縮・ゴミデータ削除・線形化）する。
        /// </summary>
        public static string OptimizePdf(string file, string modeStr, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_最適化.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Size is the default, and any mode word other than quality, size, bw or bwscan
            // (compared case-insensitively) keeps it.
            PdfUtility.CompressionMode mode = PdfUtility.CompressionMode.Size;
            if (!string.IsNullOrEmpty(modeStr))
            {
                string m = modeStr.ToLowerInvariant();
                if (m == "quality") mode = PdfUtility.CompressionMode.Quality;
                else if (m == "size") mode = PdfUtility.CompressionMode.Size;
                else if (m == "bw" || m == "bwscan") mode = PdfUtility.CompressionMode.BwScan;
            }

            // まずC#標準のCompressPdfで最適化保存
            PdfUtility.CompressPdf(file, outputFile, mode, null, password);

            // さらに線形化（Web向け最適化）をqpdfで実施
            string qpdfPath = FindQpdfPath();
            // Linearizing is a second, optional pass over the output already written: qpdf reads
            // outputFile and writes a temporary file, which is copied back only on exit code 0 or
            // 3. Any failure, including qpdf not starting, is swallowed and leaves the compressed
            // file in place.
            if (!string.IsNullOrEmpty(qpdfPath) && File.Exists(qpdfPath))
            {
                string tempOut = Path.GetTempFileName();
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(qpdfPath, string.Format("--linearize \"{0}\" \"{1}\"", outputFile, tempOut));
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    using (Process proc = Process.Start(psi))
                    {
                        proc.WaitForExit();
                        if (proc.ExitCode == 0 || proc.ExitCode == 3)
                        {
                            File.Copy(tempOut, outputFile, true);
                        }
                    }
                }
                catch { }
                finally
                {
                    try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
                }
            }
            return outputFile;
        }

        /// <summary>
        /// PDFを高品質ラスタライズして各ページを画像化する。
        /// </summary>
        public static List<string> PdfToImages(string file, string outDir, double dpi = 300.0, string format = "png", string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outDir))
                outDir = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_画像");

            if (!Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Leading dots are trimmed, so ".JPG" and "jpg" are treated alike.
            string ext = format.ToLowerInvariant().TrimStart('.');
            // Any format other than jpg or jpeg is treated as png; both JPEG names write .jpg files.
            ext = (ext == "jpg" || ext == "jpeg") ? "jpg" : "png";

            // Only the pages written by this call are returned, not older images in the folder.
            return PdfiumUtility.RasterizePdfAsync(file, outDir, dpi, ext == "jpg", password).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 画像などの各種ファイルをPDFへ一括変換する。
        /// </summary>
        public static List<string> ConvertToPdf(List<string> files, string outDir)
        {
            // Each input becomes its own PDF; the returned list holds only the files actually
            // written or copied.
            List<string> results = new List<string>();
            // An outDir ending in .pdf is used as the output file name only when there is exactly
            // one input; with more inputs its folder is used, so a.png and b.jpg with out\x.pdf
            // give out\a.pdf and out\b.pdf.
            bool outDirIsFile = !string.IsNullOrEmpty(outDir) && outDir.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string targetPath;
                if (outDirIsFile && files.Count == 1)
                {
                    targetPath = outDir;
                    string targetDir = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);
                }
                else
                {
                    // With no outDir, each output is written beside its input.
                    string targetDir = string.IsNullOrEmpty(outDir) ? Path.GetDirectoryName(file) : (outDirIsFile ? Path.GetDirectoryName(outDir) : outDir);
                    if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);
                    targetPath = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(file) + ".pdf");
                }
                // Inputs with other extensions still get their target folder created, but produce
                // no file and no entry in the results.
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff")
                {
                    using (PdfDocument doc = new PdfDocument())
                    {
                        PdfUtility.ApplyDefaultMetadata(doc);
                        AddImageToPdfDocument(doc, file);
                        doc.Save(targetPath);
                        results.Add(targetPath);
                    }
                }
                else if (ext == ".pdf")
                {
                    // A PDF input is copied, overwriting any existing target, only when an output
                    // location was given and it resolves to a different path; otherwise it is left
                    // out of the results.
                    if (!string.IsNullOrEmpty(outDir) && Path.GetFullPath(file) != Path.GetFullPath(targetPath))
                    {
                        File.Copy(file, targetPath, true);
                        results.Add(targetPath);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// PDFの文書プロパティ（タイトル、作成者など）を設定する。
        /// </summary>
        public static string SetProperties(string file, string title, string author, string subject, string keywords, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_プロパティ.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Modify, null, true, password))
            {
                // A null argument leaves that property unchanged, while an empty string sets it to
                // empty.
                if (title != null) doc.Info.Title = title;
                if (author != null) doc.Info.Author = author;
                if (subject != null) doc.Info.Subject = subject;
                if (keywords != null) doc.Info.Keywords = keywords;
                
                PdfUtility.ApplyDefaultMetadata(doc);
                doc.Save(outputFile);
            }
            return outputFile;
        }

        /// <summary>
        /// PDF内のテキストを抽出してテキストファイルに保存する。
        /// </summary>
        public static string ExtractText(string file, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            // Without an output path, the text goes beside the PDF under the same base name with a
            // .txt extension.
            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + ".txt");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            // Opening the file here checks that it can be read with the password and fills
            // usedPassword, which the text extractor then uses.
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Import, null, true, password))
            {
            }

            // The call blocks until the asynchronous extraction finishes; GetAwaiter().GetResult()
            // rethrows the original exception instead of wrapping it in an AggregateException.
            string text = PdfiumUtility.RenderPageForOcrAndExtractAsync(file, usedPassword, null).GetAwaiter().GetResult();
            // The text is written as UTF-8 and replaces any existing file.
            File.WriteAllText(outputFile, text, Encoding.UTF8);
            return outputFile;
        }

        /// <summary>
        /// PDF内の埋め込み画像をすべて抽出して個別ファイルに保存する。
        /// </summary>
        public static List<string> ExtractImages(string file, string outDir, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            if (string.IsNullOrEmpty(outDir))
                outDir = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_抽出画像");

            if (!Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            List<string> outFiles = new List<string>();
            string usedPassword;
            // Read-only mode is enough because nothing is written back to the PDF.
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.ReadOnly, null, true, password))
            {
                int imgCounter = 1;
                // Only image XObjects listed directly in each page's own resources are taken; an
                // image referenced from several pages is saved once per page, and the file counter
                // runs across the whole document.
                foreach (PdfPage page in doc.Pages)
                {
                    PdfDictionary res = page.Elements.GetDictionary("/Resources");
                    if (res == null) continue;
                    PdfDictionary xObjects = res.Elements.GetDictionary("/XObject");
                    if (xObjects == null) continue;

                    foreach (string key in xObjects.Elements.Keys)
                    {
                        // Entries that are direct objects rather than references are skipped.
                        PdfReference reference = xObjects.Elements[key] as PdfReference;
                        if (reference == null) continue;
                        PdfDictionary obj = reference.Value as PdfDictionary;
                        // Non-image XObjects such as forms are skipped, along with any images
                        // nested inside them.
                        if (obj == null || obj.Elements.GetString("/Subtype") != "/Image") continue;

                        string filter = obj.Elements.GetName("/Filter");
                        byte[] data = obj.Stream != null ? obj.Stream.Value : null;
                        if (data == null || data.Length == 0) continue;

                        string ext = ".png";
                        // DCT data is JPEG, so it is written as it is. 8-bit RGB and gray pixels
                        // are decoded into a PNG; other data is tried through Bitmap, and what it
                        // cannot read is saved as raw bytes under a .png name.
                        if (filter == "/DCTDecode") ext = ".jpg";

                        // File names use a four-digit counter shared by all pages, for example
                        // image_0001.png followed by image_0002.jpg.
                        string imgPath = Path.Combine(outDir, string.Format("image_{0:D4}{1}", imgCounter++, ext));
                        try
                        {
                            if (ext == ".jpg")
                            {
                                File.WriteAllBytes(imgPath, data);
                                outFiles.Add(imgPath);
                            }
                            else
                            {
                                using (MemoryStream ms = new MemoryStream(data))
                                {
                                    // DecodeRawImage is tried first; when it returns null, the raw
                                    // stream is given to Bitmap, and if that throws, the catch
                                    // below writes the bytes unchanged.
                                    using (System.Drawing.Bitmap bmp = PdfUtility.DecodeRawImage(obj) ?? new System.Drawing.Bitmap(ms))
                                    {
                                        bmp.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
                                        outFiles.Add(imgPath);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // デコード失敗時は生データをそのまま保存
                            try
                            {
                                File.WriteAllBytes(imgPath, data);
                                outFiles.Add(imgPath);
                            }
                            catch { }
                        }
                    }
                }
            }
            return outFiles;
        }

        /// <summary>
        /// PDFのしおり(Outlines)をXMLまたはTXT形式でファイルにエクスポートする。
        /// </summary>
        public static string ExportBookmarks(string file, string outputFile, string format = "xml", string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("ファイルが見つかりません: " + file);

            // Any format other than "txt", including null, selects XML, and the default file name
            // follows the chosen format.
            bool isXml = !string.Equals(format, "txt", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + (isXml ? "_Bookmarks.xml" : "_Bookmarks.txt"));
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string usedPassword;
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.ReadOnly, null, true, password))
            {
                if (isXml)
                {
                    // The XML has one Bookmark root containing nested Title elements, each holding
                    // its title text and a Page attribute; ImportOutlineNodesXml reads back this
                    // same layout.
                    using (System.Xml.XmlTextWriter xtw = new System.Xml.XmlTextWriter(outputFile, Encoding.UTF8))
                    {
                        xtw.Formatting = System.Xml.Formatting.Indented;
                        xtw.WriteStartDocument();
                        xtw.WriteStartElement("Bookmark");
                        ExportOutlineNodesXml(xtw, doc.Outlines, doc);
                        xtw.WriteEndElement();
                        xtw.WriteEndDocument();
                    }
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(outputFile, false, Encoding.UTF8))
                    {
                        // Text output starts at depth 0, with one line per outline.
                        ExportOutlineNodesTxt(sw, doc.Outlines, doc, 0);
                    }
                }
            }
            return outputFile;
        }

        /// <summary>
        /// Writes each outline as a Title element and recurses into its children before closing
        /// that element, so the XML nesting mirrors the outline tree: a section under a chapter
        /// becomes a Title element inside the chapter's Title element, after the chapter's text.
        /// </summary>
        private static void ExportOutlineNodesXml(System.Xml.XmlTextWriter xtw, PdfOutlineCollection outlines, PdfDocument doc)
        {
            if (outlines == null) return;
            foreach (PdfOutline outline in outlines)
            {
                xtw.WriteStartElement("Title");
                int pageNum = GetOutlinePageNumber(outline, doc);
                xtw.WriteAttributeString("Page", pageNum.ToString());
                xtw.WriteString(outline.Title ?? "");
                if (outline.Outlines != null && outline.Outlines.Count > 0)
                {
                    ExportOutlineNodesXml(xtw, outline.Outlines, doc);
                }
                xtw.WriteEndElement();
            }
        }

        /// <summary>
        /// Each line holds the title indented by one tab per level, then a tab and the 1-based
        /// page; a section under a chapter starts with one tab. ImportOutlineNodesTxt splits lines
        /// on these same tabs.
        /// </summary>
        private static void ExportOutlineNodesTxt(StreamWriter sw, PdfOutlineCollection outlines, PdfDocument doc, int depth)
        {
            if (outlines == null) return;
            string indent = new string('\t', depth);
            foreach (PdfOutline outline in outlines)
            {
                int pageNum = GetOutlinePageNumber(outline, doc);
                sw.WriteLine(string.Format("{0}{1}\t{2}", indent, outline.Title, pageNum));
                if (outline.Outlines != null && outline.Outlines.Count > 0)
                {
                    ExportOutlineNodesTxt(sw, outline.Outlines, doc, depth + 1);
                }
            }
        }

        /// <summary>
        /// Finds the target by comparing page objects across the whole document, one pass per
        /// outline. Page 1 is returned when the outline has no destination page, when its page is
        /// not found, or when the lookup throws.
        /// </summary>
        private static int GetOutlinePageNumber(PdfOutline outline, PdfDocument doc)
        {
            try
            {
                if (outline.DestinationPage != null)
                {
                    for (int i = 0; i < doc.PageCount; i++)
                    {
                        if (doc.Pages[i] == outline.DestinationPage)
                            return i + 1;
                    }
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// XMLまたはTXT形式のしおりファイルからPDFへしおりをインポートする。
        /// </summary>
        public static string ImportBookmarks(string file, string bookmarkPath, string outputFile, string password = "")
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("PDFファイルが見つかりません: " + file);
            if (!File.Exists(bookmarkPath))
                throw new FileNotFoundException("しおりファイルが見つかりません: " + bookmarkPath);

            if (string.IsNullOrEmpty(outputFile))
            {
                string dir = Path.GetDirectoryName(file);
                string baseName = Path.GetFileNameWithoutExtension(file);
                outputFile = Path.Combine(dir, baseName + "_しおり付与.pdf");
            }

            string outDir = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            string ext = Path.GetExtension(bookmarkPath).ToLowerInvariant();
            string usedPassword;
            // The existing outlines are cleared before import, so the file's bookmarks are
            // replaced, not merged; the result is saved under the output name.
            using (PdfDocument doc = PdfUtility.OpenPdf(file, out usedPassword, PdfDocumentOpenMode.Modify, null, true, password))
            {
                doc.Outlines.Clear();

                if (ext == ".xml")
                {
                    System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities
                    // referenced by the bookmark file.
                    xdoc.XmlResolver = null;
                    xdoc.Load(bookmarkPath);
                    // Only a root element named Bookmark is recognized; a file without one yields
                    // a document with no outlines.
                    System.Xml.XmlNode bookmarkNode = xdoc.SelectSingleNode("Bookmark");
                    if (bookmarkNode != null)
                    {
                        ImportOutlineNodesXml(bookmarkNode, doc.Outlines, doc);
                    }
                }
                else
                {
                    // Any extension other than .xml is read as the tab-indented text layout,
                    // decoded as UTF-8.
                    string[] lines = File.ReadAllLines(bookmarkPath, Encoding.UTF8);
                    ImportOutlineNodesTxt(lines, doc);
                }

                PdfUtility.ApplyDefaultMetadata(doc);
                doc.Save(outputFile);
            }
            return outputFile;
        }

        /// <summary>
        /// Only child elements named Title become outlines; each is added to the given collection,
        /// and its own children are read into the new outline's collection, which reproduces the
        /// nesting.
        /// </summary>
        private static void ImportOutlineNodesXml(System.Xml.XmlNode parentNode, PdfOutlineCollection parentOutlines, PdfDocument doc)
        {
            foreach (System.Xml.XmlNode node in parentNode.ChildNodes)
            {
                if (node.Name == "Title")
                {
                    string title = "";
                    // The first text node is taken as the title, which matches the export, where
                    // the text is written before any nested Title elements.
                    foreach (System.Xml.XmlNode child in node.ChildNodes)
                    {
                        if (child.NodeType == System.Xml.XmlNodeType.Text)
                        {
                            title = child.Value;
                            break;
                        }
                    }

                    // A missing or unparsable Page becomes 1, because TryParse leaves 0 on failure
                    // and the clamp raises it; numbers past the end point to the last page.
                    int page = 1;
                    if (node.Attributes["Page"] != null)
                    {
                        int.TryParse(node.Attributes["Page"].Value, out page);
                    }
                    if (page < 1) page = 1;
                    if (page > doc.PageCount) page = doc.PageCount;

                    PdfOutline outline = parentOutlines.Add(title, doc.Pages[page - 1]);
                    ImportOutlineNodesXml(node, outline.Outlines, doc);
                }
            }
        }

        private static void ImportOutlineNodesTxt(string[] lines, PdfDocument doc)
        {
            // Each stack entry pairs a depth with the collection that deeper lines are added to.
            // The root entry has depth -1, so even depth-0 lines fall under it, and the Count > 1
            // condition below keeps it from ever being removed.
            List<Tuple<int, PdfOutlineCollection>> stack = new List<Tuple<int, PdfOutlineCollection>>();
            stack.Add(Tuple.Create(-1, doc.Outlines));

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // The depth is the number of leading tabs.
                int depth = 0;
                while (depth < line.Length && line[depth] == '\t') depth++;

                // The rest of the line is split on tabs: the first piece is the title, the second
                // (if any) is the page, and any further pieces are ignored.
                string trimmed = line.Substring(depth).Trim();
                string[] parts = trimmed.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string title = parts[0];
                int page = 1;
                if (parts.Length > 1)
                {
                    int.TryParse(parts[1], out page);
                }
                if (page < 1) page = 1;
                if (page > doc.PageCount) page = doc.PageCount;

                // Entries at the same or a deeper depth are popped, which leaves the nearest
                // shallower outline on top as the parent. For lines A, tab B, two tabs C and tab
                // D: B goes under A, C under B, and D pops C and B, landing under A as B's
                // sibling. A jump of several levels straight after A still nests under A.
                while (stack.Count > 1 && stack[stack.Count - 1].Item1 >= depth)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                PdfOutline outline = stack[stack.Count - 1].Item2.Add(title, doc.Pages[page - 1]);
                // The new outline is pushed with its depth, so later deeper lines become its
                // children.
                stack.Add(Tuple.Create(depth, outline.Outlines));
            }
        }

        /// <summary>
        /// Checks a fixed list of locations relative to the executable's folder, in order, and
        /// returns the full path of the first that exists, or null; an error while checking one
        /// candidate is ignored and the next is tried.
        /// </summary>
        private static string FindQpdfPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[]
            {
                Path.Combine(baseDir, "qpdf.exe"),
                Path.Combine(baseDir, "runtimes", "qpdf.exe"),
                Path.Combine(baseDir, "lib", "qpdf.exe"),
                Path.Combine(baseDir, "tes", "bin", "Release_New", "qpdf.exe"),
                Path.Combine(baseDir, "..", "ReleasePackage", "qpdf.exe"),
                Path.Combine(baseDir, "..", "dist_prisara", "qpdf.exe")
            };

            foreach (string candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// コマンドライン使用方法のヘルプ文字列を標準出力に出力する。
        /// </summary>
        public static void ShowHelp()
        {
            // The whole help text is built first and written in one call, after the console is
            // attached so that it appears in the prompt.
            InitConsole();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine(" prisara コマンドライン（CLI）リファレンス");
            sb.AppendLine("================================================================================");
            sb.AppendLine("【基本書式】");
            sb.AppendLine("  prisara.exe /silent <コマンド> [オプション...] <対象ファイル...>");
            sb.AppendLine();
            sb.AppendLine("【主要コマンド】");
            sb.AppendLine("  /combine, /merge     : 複数のPDF・画像・Officeファイルを1つのPDFに結合");
            sb.AppendLine("  /split               : PDFを1ページごとに個別PDFへ分割");
            sb.AppendLine("  /extract_pages, /pull: 指定ページを抜き出して新規PDFを作成（/pages 必要）");
            sb.AppendLine("  /delete_pages,/delete: 指定ページを削除した新規PDFを作成（/pages 必要）");
            sb.AppendLine("  /rotate              : ページを回転（/angle 90/180/270、/pages オプション可）");
            sb.AppendLine("  /sec, /protect       : パスワード設定および各種権限制限（印刷・コピー・編集）を付与");
            sb.AppendLine("  /decrypt, /unprotect : パスワード保護されたPDFの保護を解除して平文保存");
            sb.AppendLine("  /optimize, /compress : ファイルサイズの圧縮およびWeb表示最適化");
            sb.AppendLine("  /pdf2img, /rasterize : PDFの各ページを高解像度画像（PNG/JPG）に書き出し");
            sb.AppendLine("  /convert             : 画像やOffice文書（Word/Excel/PowerPoint）をPDFに変換");
            sb.AppendLine("  /prop, /property     : 文書プロパティ（タイトル、作成者、件名等）を設定");
            sb.AppendLine("  /extract_text        : PDF内のテキストを抽出してテキストファイルに保存");
            sb.AppendLine("  /extract             : PDF内に埋め込まれた画像をすべて抽出して保存");
            sb.AppendLine("  /export_bookmarks    : しおり構造をXML/TXT形式でファイルへエクスポート");
            sb.AppendLine("  /import_bookmarks    : XML/TXTしおり定義ファイルをPDFにインポート");
            sb.AppendLine("  /help, /?            : このヘルプメッセージを表示");
            sb.AppendLine();
            sb.AppendLine("【オプション】");
            sb.AppendLine("  /out \"ファイルパス\"  : 出力先ファイル名を指定");
            sb.AppendLine("  /outdir \"フォルダ\"   : 出力先フォルダを指定");
            sb.AppendLine("  /pages \"範囲\"        : ページ番号指定（例: \"1-3,5,8-10\"）");
            sb.AppendLine("  /angle <90|180|270>  : 回転角度を指定（デフォルト: 90）");
            sb.AppendLine("  /pwd \"パスワード\"    : 閲覧パスワード（保護時）、または既存PDFの解除パスワード");
            sb.AppendLine("  /in_pwd \"パスワード\" : 入力元PDFを開くための既存パスワード");
            sb.AppendLine("  /masterpwd \"パス\"    : 権限変更用マスターパスワード");
            sb.AppendLine("  /noprint             : 印刷を禁止");
            sb.AppendLine("  /nocopy              : テキスト・画像のコピーを禁止");
            sb.AppendLine("  /nomodify            : 文書の編集・変更を禁止");
            sb.AppendLine("  /aes256              : 強力なAES-256bit暗号化を使用");
            sb.AppendLine("  /mode <quality|balanced|size|bw> : 圧縮モードを指定（デフォルト: balanced）");
            sb.AppendLine("  /dpi <数値>          : 画像化時の解像度（デフォルト: 300）");
            sb.AppendLine("  /format <png|jpg|xml|txt> : 出力フォーマットを指定");
            sb.AppendLine("  /title \"文字列\"      : 文書タイトル");
            sb.AppendLine("  /author \"文字列\"     : 作成者名");
            sb.AppendLine("  /subject \"文字列\"    : サブジェクト（件名）");
            sb.AppendLine("  /keywords \"文字列\"   : キーワード");
            sb.AppendLine("  /bookmark \"ファイル\" : インポートするしおり定義ファイル");
            sb.AppendLine();
            sb.AppendLine("【使用例】");
            sb.AppendLine("  1. 複数PDF・画像を1つに結合:");
            sb.AppendLine("     prisara.exe /silent /combine /out \"merged.pdf\" \"doc1.pdf\" \"doc2.pdf\" \"pic.png\"");
            sb.AppendLine("  2. 特定ページのみを抽出:");
            sb.AppendLine("     prisara.exe /silent /extract_pages /pages \"1-3,5\" \"doc.pdf\"");
            sb.AppendLine("  3. 特定ページを削除:");
            sb.AppendLine("     prisara.exe /silent /delete_pages /pages \"2,4\" \"doc.pdf\"");
            sb.AppendLine("  4. 奇数ページまたは指定ページを90度回転:");
            sb.AppendLine("     prisara.exe /silent /rotate /angle 90 /pages \"1,3,5\" \"doc.pdf\"");
            sb.AppendLine("  5. AES256暗号化と印刷・コピー禁止を付与:");
            sb.AppendLine("     prisara.exe /silent /sec /pwd \"user123\" /noprint /nocopy \"doc.pdf\"");
            sb.AppendLine("  6. パスワード保護の解除:");
            sb.AppendLine("     prisara.exe /silent /decrypt /pwd \"user123\" \"protected.pdf\"");
            sb.AppendLine("  7. 高品質画像化 (PNG 300DPI):");
            sb.AppendLine("     prisara.exe /silent /pdf2img /dpi 300 /outdir \"C:\\Output\\Images\" \"doc.pdf\"");
            sb.AppendLine("================================================================================");
            Console.WriteLine(sb.ToString());
        }
    }
}
