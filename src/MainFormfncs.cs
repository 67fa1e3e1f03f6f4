/*
 * Implements the main form's PDF commands: stamping headers and footers, password protection
 * through an external qpdf.exe, rotating, deleting and extracting pages, setting document
 * properties, and saving the visual editor's result. Most commands open the source with OpenPdf,
 * change it in memory, call PdfUtility.ApplyDefaultMetadata, save to a MemoryStream and pass the
 * bytes to SaveAsProcessedFile with a completion message and a file-name suffix. The encryption
 * commands instead let qpdf write to a temporary file and then read or copy that file back.
 * Header/footer work is a batch: fnHeaderFooterBatch reads one HeaderFooterConfig from a Form3
 * dialog, then calls ApplyHeaderFooterToPdf once per file and either saves each result or merges
 * them. ApplyHeaderFooterToPdf and BuildVisualEditorPdf draw in the page as displayed, using a
 * transform that undoes the page's /Rotate.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using System.Drawing;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using System.Diagnostics;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace prisara
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Stamps header and footer text on the pages selected by cfg and returns the modified PDF
        /// as bytes without writing anything to disk. The caller decides whether to save the bytes
        /// or merge them. progressCallback, when given, receives (current page, page count) before
        /// each page is processed.
        /// </summary>
        private byte[] ApplyHeaderFooterToPdf(string sPdfFilePath, HeaderFooterConfig cfg, Action<int, int> progressCallback = null)
        {
            using (PdfDocument outDocument = OpenPdf(sPdfFilePath, PdfDocumentOpenMode.Modify))
            {
                // The total page count is used both to clamp the end page and in the "n / total"
                // text kinds.
                int pageCount = outDocument.PageCount;
                // Only header/footer kind 6 uses the file name, inserted before the page number.
                string fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(sPdfFilePath);
                var hFontFamily = GetFontFamily(cfg.HeaderFontName);
                var fFontFamily = GetFontFamily(cfg.FooterFontName);

                for (int i = 0; i < pageCount; i++)
                {
                    if (progressCallback != null) progressCallback(i + 1, pageCount);
                    PdfPage page = outDocument.Pages[i];
                    int currentPageNum = i + 1;
                    // EndPage values of 0 or less, 99999 and above, or past the last page all mean
                    // "to the last page". For example, the batch sentinel 99999 on a 12-page file
                    // gives 12.
                    int safeEndPage = (cfg.EndPage <= 0 || cfg.EndPage >= 99999 || cfg.EndPage > pageCount) ? pageCount : cfg.EndPage;

                    if (currentPageNum >= cfg.StartPage && currentPageNum <= safeEndPage)
                    {
                        using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        {
                            // Normalizes /Rotate into 0..359 so that negative values match the
                            // cases below. For example, -90 becomes 270.
                            int rotate = ((page.Rotate % 360) + 360) % 360;
                            double origW = page.Width.Point;
                            double origH = page.Height.Point;
                            double virtualW = origW; double virtualH = origH;

                            // Each branch maps the displayed page onto the unrotated media box, so
                            // (0,0) is the top-left corner as the reader sees it and
                            // virtualW/virtualH are the displayed width and height. For example, a
                            // 595×842 page with /Rotate 90 draws in an 842-wide, 595-high frame.
                            if (rotate == 90) { virtualW = origH; virtualH = origW; gfx.TranslateTransform(0, origH); gfx.RotateTransform(-90); }
                            else if (rotate == 180) { virtualW = origW; virtualH = origH; gfx.TranslateTransform(origW, origH); gfx.RotateTransform(180); }
                            else if (rotate == 270) { virtualW = origH; virtualH = origW; gfx.TranslateTransform(origW, 0); gfx.RotateTransform(90); }

                            // The printed number counts from StartPage. With StartPage 3 and
                            // StartNumber 1, physical page 5 prints as 3.
                            int pNum = cfg.StartNumber + (currentPageNum - cfg.StartPage);

                            // Header
                            bool hPrint = (cfg.HeaderPagePrint == 0) || (cfg.HeaderPagePrint == 1 && currentPageNum % 2 != 0) || (cfg.HeaderPagePrint == 2 && currentPageNum % 2 == 0);
                            // HeaderPagePrint 0 prints on every page, 1 only on odd pages and 2
                            // only on even pages. Parity comes from the physical page number, not
                            // the printed number. HeaderKind 0 turns the header off.
                            if (hPrint && cfg.HeaderKind != 0)
                            {
                                string txt = "";
                                // Kinds 1–6 build the text. Any other nonzero kind leaves an empty
                                // string, which is still passed to the drawing call.
                                if (cfg.HeaderKind == 1) txt = cfg.Header1 + cfg.Header2;
                                else if (cfg.HeaderKind == 2) txt = pNum.ToString();
                                else if (cfg.HeaderKind == 3) txt = pNum + " / " + pageCount;
                                else if (cfg.HeaderKind == 4) txt = cfg.Header1 + pNum + cfg.Header2;
                                else if (cfg.HeaderKind == 5) txt = cfg.Header1 + pNum + " / " + pageCount + cfg.Header2;
                                else if (cfg.HeaderKind == 6) txt = cfg.Header1 + fileNameWithoutExt + pNum + cfg.Header2;

                                int currentAlign = cfg.HeaderAlign;
                                // With alternation on, even pages swap left (1) and right (3)
                                // alignment so the text mirrors across facing pages. Centre (2) is
                                // unchanged.
                                if (cfg.HeaderAlternate && currentPageNum % 2 == 0) { if (currentAlign == 1) currentAlign = 3; else if (currentAlign == 3) currentAlign = 1; }
                                
                                // Near line alignment puts the header text at the top of its box.
                                // Any align value other than 1 or 2 right-aligns it.
                                var format = new XStringFormat { LineAlignment = XLineAlignment.Near };
                                if (currentAlign == 1) format.Alignment = XStringAlignment.Near;
                                else if (currentAlign == 2) format.Alignment = XStringAlignment.Center;
                                else format.Alignment = XStringAlignment.Far;

                                double sideMargin = cfg.HeaderSideMargin;
                                // Width left after both side margins, never below 10 points. For
                                // example, 595 − 2×30 gives 535.
                                double availW = Math.Max(10, virtualW - sideMargin * 2);
                                // The header box starts HeaderMargin points from the displayed top
                                // edge and is twice the font size tall.
                                PdfUtility.DrawTextAsPath(gfx, txt, new PdfSharp.Drawing.XRect(sideMargin, cfg.HeaderMargin, availW, cfg.HeaderFontSize * 2), hFontFamily, cfg.HeaderFontSize, XBrushes.Black, format, cfg.EnableTextOutline, cfg.EnableBackgroundFill, 2f);
                            }

                            // Footer
                            bool fPrint = (cfg.FooterPagePrint == 0) || (cfg.FooterPagePrint == 1 && currentPageNum % 2 != 0) || (cfg.FooterPagePrint == 2 && currentPageNum % 2 == 0);
                            // The footer uses the same parity, kind and alternation rules as the
                            // header, with its own settings.
                            if (fPrint && cfg.FooterKind != 0)
                            {
                                string ftxt = "";
                                if (cfg.FooterKind == 1) ftxt = cfg.Foot1 + cfg.Foot2;
                                else if (cfg.FooterKind == 2) ftxt = pNum.ToString();
                                else if (cfg.FooterKind == 3) ftxt = pNum + " / " + pageCount;
                                else if (cfg.FooterKind == 4) ftxt = cfg.Foot1 + pNum + cfg.Foot2;
                                else if (cfg.FooterKind == 5) ftxt = cfg.Foot1 + pNum + " / " + pageCount + cfg.Foot2;
                                else if (cfg.FooterKind == 6) ftxt = cfg.Foot1 + fileNameWithoutExt + pNum + cfg.Foot2;

                                int currentAlign = cfg.FooterAlign;
                                if (cfg.FooterAlternate && currentPageNum % 2 == 0) { if (currentAlign == 1) currentAlign = 3; else if (currentAlign == 3) currentAlign = 1; }

                                // Far line alignment keeps the footer text on the bottom of its
                                // box, so FooterMargin measures the gap from the displayed bottom
                                // edge.
                                var format = new XStringFormat { LineAlignment = XLineAlignment.Far };
                                if (currentAlign == 1) format.Alignment = XStringAlignment.Near;
                                else if (currentAlign == 2) format.Alignment = XStringAlignment.Center;
                                else format.Alignment = XStringAlignment.Far;

                                double sideMargin = cfg.FooterSideMargin;
                                double availW = Math.Max(10, virtualW - sideMargin * 2);
                                // The box's top is chosen so that its bottom lies exactly
                                // FooterMargin above the displayed bottom. For example, virtualH
                                // 842, margin 20 and font size 10 give a box at y 802 with height
                                // 20.
                                PdfUtility.DrawTextAsPath(gfx, ftxt, new PdfSharp.Drawing.XRect(sideMargin, virtualH - cfg.FooterMargin - (cfg.FooterFontSize * 2), availW, cfg.FooterFontSize * 2), fFontFamily, cfg.FooterFontSize, XBrushes.Black, format, cfg.EnableTextOutline, cfg.EnableBackgroundFill, 2f);
                            }
                        }
                    }
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    // Metadata is applied after all drawing and before the in-memory save, as in
                    // the other commands.
                    PdfUtility.ApplyDefaultMetadata(outDocument);
                    outDocument.Save(ms, false);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Asks for header/footer settings once, then applies them to every file in the list. The
        /// results are either saved file by file or merged into one PDF with a bookmark per source.
        /// An empty or null list returns before the dialog is shown.
        /// </summary>
        private void fnHeaderFooterBatch(List<string> targetPdfFiles)
        {
            if (targetPdfFiles == null || targetPdfFiles.Count == 0) return;

            // cfg is filled inside the using block, because the dialog's controls are disposed
            // when the block ends.
            var cfg = new HeaderFooterConfig();
            using (Form3 form3 = new Form3())
            {
                form3.mainform = this;
                form3.Text = "ヘッダー・フッター設定";
                // For a single file, the end-page control is capped and preset to that file's page
                // count. If the file cannot be opened, the exception is swallowed and the dialog
                // keeps its own defaults.
                if (targetPdfFiles.Count == 1)
                {
                    try
                    {
                        using (var fDoc = OpenPdf(targetPdfFiles[0], PdfDocumentOpenMode.InformationOnly))
                        {
                            form3.InitialEndPage = fDoc.PageCount;
                            form3.page_end.Maximum = fDoc.PageCount;
                            form3.page_end.Value = fDoc.PageCount;
                        }
                    }
                    catch { }
                }
                else
                {
                    // With several files there is no single page count, so 99999 is used.
                    // ApplyHeaderFooterToPdf reads it as "to the last page" for each file.
                    form3.InitialEndPage = 99999;
                    form3.page_end.Maximum = 99999;
                    form3.page_end.Value = 99999;
                }

                form3.ShowDialog();
                // The result is read from this form's ok_flag text, not from ShowDialog's return
                // value. Any text other than "OK" cancels without processing.
                if (ok_flag.Text != "OK") return;

                cfg.Header1 = form3.h_f_text.Text; cfg.Header2 = form3.h_b_text.Text;
                cfg.Foot1 = form3.f_f_text.Text; cfg.Foot2 = form3.f_b_text.Text;
                cfg.StartPage = (int)form3.page_start.Value;
                cfg.EndPage = (int)form3.page_end.Value;
                cfg.StartNumber = (int)form3.page_snum.Value;
                cfg.HeaderFontSize = (int)form3.h_font_size.Value;
                cfg.FooterFontSize = (int)form3.f_font_size.Value;
                cfg.HeaderMargin = (int)form3.h_margin.Value; cfg.FooterMargin = (int)form3.f_margin.Value;
                cfg.HeaderSideMargin = (int)form3.h_side_margin.Value; cfg.FooterSideMargin = (int)form3.f_side_margin.Value;
                // The checks are separate ifs, so the last checked radio button in the order shown
                // wins. If none is checked, the kind keeps HeaderFooterConfig's default.
                if (form3.h_kind_1.Checked) cfg.HeaderKind = 1; if (form3.h_kind_2.Checked) cfg.HeaderKind = 2;
                if (form3.h_kind_3.Checked) cfg.HeaderKind = 3; if (form3.h_kind_4.Checked) cfg.HeaderKind = 4;
                if (form3.h_kind_5.Checked) cfg.HeaderKind = 5; if (form3.h_kind_6.Checked) cfg.HeaderKind = 6;
                if (form3.f_kind_1.Checked) cfg.FooterKind = 1; if (form3.f_kind_2.Checked) cfg.FooterKind = 2;
                if (form3.f_kind_3.Checked) cfg.FooterKind = 3; if (form3.f_kind_4.Checked) cfg.FooterKind = 4;
                if (form3.f_kind_5.Checked) cfg.FooterKind = 5; if (form3.f_kind_6.Checked) cfg.FooterKind = 6;

                // With font_load checked, the font is chosen by the Mincho/Gothic radio buttons.
                // Otherwise a non-empty font-name text box overrides the default.
                if (form3.font_load.Checked) {
                    if (form3.h_font_m.Checked) cfg.HeaderFontName = "游明朝";
                    if (form3.f_font_m.Checked) cfg.FooterFontName = "游明朝";
                    if (form3.h_font_g.Checked) cfg.HeaderFontName = "游ゴシック";
                    if (form3.f_font_g.Checked) cfg.FooterFontName = "游ゴシック";
                }
                else
                {
                    if (!string.IsNullOrEmpty(form3.h_fontName.Text)) cfg.HeaderFontName = form3.h_fontName.Text;
                    if (!string.IsNullOrEmpty(form3.f_fontName.Text)) cfg.FooterFontName = form3.f_fontName.Text;
                }

                // Only centre and right are set here; otherwise the alignment keeps its default.
                // Odd/even print and alternation follow the same pattern.
                if (form3.h_align_center.Checked) cfg.HeaderAlign = 2; if (form3.h_align_right.Checked) cfg.HeaderAlign = 3;
                if (form3.f_align_center.Checked) cfg.FooterAlign = 2; if (form3.f_align_right.Checked) cfg.FooterAlign = 3;
                if (form3.h_odd_page.Checked) cfg.HeaderPagePrint = 1; if (form3.h_even_page.Checked) cfg.HeaderPagePrint = 2;
                if (form3.f_odd_page.Checked) cfg.FooterPagePrint = 1; if (form3.f_even_page.Checked) cfg.FooterPagePrint = 2;
                cfg.HeaderAlternate = form3.h_alternate.Checked; cfg.FooterAlternate = form3.f_alternate.Checked;

                cfg.CombineAfterProcess = form3.chkCombine.Checked;
                cfg.EnableTextOutline = form3.chkOutline.Checked;
                cfg.EnableBackgroundFill = form3.chkBackground.Checked;
            }

            try
            {
                // In combine mode, each file is stamped in memory and its pages are appended to
                // one new document, which is saved once under the first file's name.
                if (cfg.CombineAfterProcess)
                {
                    using (PdfDocument combinedDoc = new PdfDocument())
                    {
                        progressBar1.Maximum = targetPdfFiles.Count;

                        for (int i = 0; i < targetPdfFiles.Count; i++)
                        {
                            string f = targetPdfFiles[i];
                            progressBar1.Value = i + 1;
                            UpdateTaskbarProgress(i + 1, targetPdfFiles.Count, TaskbarProgressBarState.Normal);
                            // DoEvents lets the progress bar repaint while the loop holds the UI
                            // thread.
                            System.Windows.Forms.Application.DoEvents();

                            byte[] processedBytes = ApplyHeaderFooterToPdf(f, cfg);
                            // The stamped bytes are reopened in Import mode because PdfSharp
                            // copies pages only from an imported document into another one.
                            using (PdfDocument tempDoc = PdfUtility.OpenPdf(processedBytes, PdfDocumentOpenMode.Import, this))
                            {
                                int beforeCount = combinedDoc.PageCount;
                                int afterCount = tempDoc.PageCount;
                                for (int p = 0; p < afterCount; p++) combinedDoc.AddPage(tempDoc.Pages[p]);

                                // 新しく追加されたページへのブックマーク作成
                                if (combinedDoc.Pages.Count > beforeCount)
                                {
                                    string bName = System.IO.Path.GetFileNameWithoutExtension(f);
                                    // The bookmark points at the first page this file contributed,
                                    // using the page count recorded before the append. The check
                                    // above skips files that added no pages.
                                    combinedDoc.Outlines.Add(bName, combinedDoc.Pages[beforeCount], true);
                                }
                            }
                        }

                        using (MemoryStream ms = new MemoryStream())
                        {
                            PdfUtility.ApplyDefaultMetadata(combinedDoc);
                            combinedDoc.Save(ms, false);
                            // The final flag is true here and, in the per-file branch, only for a
                            // single file or the last file of a batch.
                            SaveAsProcessedFile(targetPdfFiles[0], ms.ToArray(), "全ファイルへのヘッダー・フッター付与と結合を完了しました。", "_結合_ヘッダフッタ", true);
                        }
                    }
                }
                else
                {
                    progressBar1.Maximum = targetPdfFiles.Count;

                    for (int i = 0; i < targetPdfFiles.Count; i++)
                    {
                        string f = targetPdfFiles[i];
                        progressBar1.Value = i + 1;
                        UpdateTaskbarProgress(i + 1, targetPdfFiles.Count, TaskbarProgressBarState.Normal);
                        System.Windows.Forms.Application.DoEvents();

                        byte[] processedBytes = ApplyHeaderFooterToPdf(f, cfg);
                        bool isLast = (i == targetPdfFiles.Count - 1);
                        // Each file is saved separately with the "_ヘッダフッタ" suffix.
                        SaveAsProcessedFile(f, processedBytes, "ヘッダー・フッターの設定を完了しました。", "_ヘッダフッタ", targetPdfFiles.Count == 1 || isLast);
                    }
                }
                // The summary toast is shown only for multi-file runs without merging.
                if (targetPdfFiles.Count > 1 && !cfg.CombineAfterProcess) ShowToastNotification("処理完了", targetPdfFiles.Count + " 件のファイルにヘッダー・フッターを設定しました。");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowToastNotification("エラー", "エラーが発生しました: " + ex.Message); }
            finally { progressBar1.Value = 0; UpdateTaskbarProgress(0, 100, TaskbarProgressBarState.NoProgress); }
        }

        private void fnHeaderFooter(string sPdfFilePath)
        {
            // A single file runs through the batch path with a one-element list.
            fnHeaderFooterBatch(new List<string> { sPdfFilePath });
        }

        /// <summary>
        /// Escapes a value for use inside double quotes under the Windows command-line parsing
        /// rules. Backslashes are held until the next character is known. Before a quote they are
        /// doubled and one more is added to escape the quote, so a\"b becomes a\\\"b. Before any
        /// other character they are copied unchanged.
        /// </summary>
        private static string EscapeQpdfArgValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\') { backslashes++; continue; }
                if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(ch); }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote added by the caller is
            // not escaped. For example, C:\dir\ becomes C:\dir\\.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Encrypts one PDF with qpdf using the given passwords and permission flags, then saves
        /// the result with the "_セキュリティ" suffix. existingPassword, when given, is used to open an
        /// already encrypted source.
        /// </summary>
        private void fnSetPdfPassword(string sPdfFilePath, string existingPassword, string userpass, string ownerpass, bool isAes256, bool allowPrint, bool allowModify, bool allowCopy, bool allowAnnotate, bool allowFill, bool allowScreenReader, bool allowAssemble, bool allowDegradedPrint)
        {
            try {
                string qpdfPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "qpdf.exe");
                // The MessageBox is shown through Invoke so that the call runs on the UI thread.
                if (!System.IO.File.Exists(qpdfPath)) { this.Invoke(new MethodInvoker(() => { System.Windows.Forms.MessageBox.Show("qpdf.exe が見つかりません。セキュリティ設定機能は利用できません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); })); return; }
                // GetTempFileName creates an empty file, which qpdf then overwrites as its output.
                string tempPath = System.IO.Path.GetTempFileName();
                System.Collections.Generic.List<string> arguments = new System.Collections.Generic.List<string>();
                arguments.Add("--linearize");
                // --password is the password qpdf uses to read the input file, separate from the
                // new passwords set below.
                if (!string.IsNullOrEmpty(existingPassword)) { arguments.Add("--password=\"" + EscapeQpdfArgValue(existingPassword) + "\""); }
                // Without an owner password a random one is set: an empty one would open the file
                // as owner with no password at all, and void the restrictions.
                if (string.IsNullOrEmpty(ownerpass)) ownerpass = Guid.NewGuid().ToString("N");
                arguments.Add("--encrypt"); arguments.Add("--user-password=\"" + EscapeQpdfArgValue(userpass) + "\""); arguments.Add("--owner-password=\"" + EscapeQpdfArgValue(ownerpass) + "\"");
                // The 256-bit branch uses qpdf's default AES. The 128-bit branch asks for AES
                // explicitly.
                if (isAes256) { arguments.Add("--bits=256"); if (string.IsNullOrEmpty(ownerpass)) { arguments.Add("--allow-insecure"); } } else { arguments.Add("--bits=128"); arguments.Add("--use-aes=y"); }
                // Printing is "full" when allowed, "low" when only degraded printing is allowed,
                // and otherwise "none". Each remaining permission maps to y/n.
                arguments.Add("--print=" + (allowPrint ? "full" : allowDegradedPrint ? "low" : "none")); arguments.Add("--modify-other=" + (allowModify ? "y" : "n")); arguments.Add("--extract=" + (allowCopy ? "y" : "n")); arguments.Add("--annotate=" + (allowAnnotate ? "y" : "n")); arguments.Add("--form=" + (allowFill ? "y" : "n")); arguments.Add("--accessibility=" + (allowScreenReader ? "y" : "n")); arguments.Add("--assemble=" + (allowAssemble ? "y" : "n"));
                // The bare "--" closes the encryption option group, and the input and output paths
                // follow. The paths are only wrapped in quotes, not escaped.
                arguments.Add("--"); arguments.Add("\"" + sPdfFilePath + "\""); arguments.Add("\"" + tempPath + "\"");
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo { FileName = qpdfPath, Arguments = string.Join(" ", arguments), CreateNoWindow = true, UseShellExecute = false };
                // Exit code 3 is qpdf's success with warnings, so it is accepted like 0. On any
                // other code the temporary file is deleted and nothing is saved. ExitCode is read
                // while the Process is still undisposed.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); if (p.ExitCode != 0 && p.ExitCode != 3) { this.Invoke(new MethodInvoker(() => { System.Windows.Forms.MessageBox.Show("暗号化処理（QPDF）でエラーが発生しました。終了コード: " + p.ExitCode, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); })); if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); return; } }
                // The output is read into memory before the temporary file is deleted, so
                // SaveAsProcessedFile receives the data and not a path.
                byte[] encryptedPdfData = System.IO.File.ReadAllBytes(tempPath); if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
                SaveAsProcessedFile(sPdfFilePath, encryptedPdfData, "セキュリティ設定を完了しました。", "_セキュリティ", false);
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; this.Invoke(new MethodInvoker(() => { ShowToastNotification("エラー", ex.Message); })); }
        }
        /// <summary>
        /// Batch variant of the encryption command. It always uses 256-bit encryption and allows
        /// annotations, forms, accessibility and assembly. It shows no dialogs, logs to the console
        /// and copies the result directly to disk instead of calling SaveAsProcessedFile.
        /// </summary>
        private void ProcessSecurityBatch(string sPdfFilePath, string userpass, string ownerpass, bool allowPrint, bool allowCopy, bool allowModify, string outDir)
        {
            try
            {
                string qpdfPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "qpdf.exe");
                if (!System.IO.File.Exists(qpdfPath)) { Console.WriteLine("qpdf.exe not found."); return; }
                string tempPath = System.IO.Path.GetTempFileName();
                List<string> arguments = new List<string>();
                arguments.Add("--linearize");
                arguments.Add("--encrypt");
                // A random owner password, as in fnSetPdfPassword, when none is given.
                if (string.IsNullOrEmpty(ownerpass)) ownerpass = Guid.NewGuid().ToString("N");
                // Null passwords become empty strings before escaping, because EscapeQpdfArgValue
                // iterates the string.
                arguments.Add("--user-password=\"" + EscapeQpdfArgValue(userpass ?? "") + "\"");
                arguments.Add("--owner-password=\"" + EscapeQpdfArgValue(ownerpass ?? "") + "\"");
                arguments.Add("--bits=256");
                if (string.IsNullOrEmpty(ownerpass)) arguments.Add("--allow-insecure");
                arguments.Add("--print=" + (allowPrint ? "full" : "none"));
                arguments.Add("--modify-other=" + (allowModify ? "y" : "n"));
                arguments.Add("--extract=" + (allowCopy ? "y" : "n"));
                arguments.Add("--annotate=y"); arguments.Add("--form=y"); arguments.Add("--accessibility=y"); arguments.Add("--assemble=y");
                arguments.Add("--"); arguments.Add("\"" + sPdfFilePath + "\""); arguments.Add("\"" + tempPath + "\"");
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo { FileName = qpdfPath, Arguments = string.Join(" ", arguments), CreateNoWindow = true, UseShellExecute = false };
                Console.WriteLine("QPDF CMD: " + sPdfFilePath);
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); if (p.ExitCode != 0 && p.ExitCode != 3) { Console.WriteLine("QPDF Error: " + p.ExitCode); if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); return; } }
                
                string outPath = "";
                // With an existing output folder, the file keeps its original name there and an
                // existing file is overwritten. Otherwise the result goes next to the source with
                // the "_セキュリティ" suffix.
                if (!string.IsNullOrEmpty(outDir) && System.IO.Directory.Exists(outDir))
                {
                    string fileName = System.IO.Path.GetFileName(sPdfFilePath);
                    outPath = System.IO.Path.Combine(outDir, fileName);
                    System.IO.File.Copy(tempPath, outPath, true);
                }
                else
                {
                    string outDirDef = System.IO.Path.GetDirectoryName(sPdfFilePath);
                    string name = System.IO.Path.GetFileNameWithoutExtension(sPdfFilePath);
                    string ext = System.IO.Path.GetExtension(sPdfFilePath);
                    outPath = System.IO.Path.Combine(outDirDef, name + "_セキュリティ" + ext);
                    System.IO.File.Copy(tempPath, outPath, true);
                }
                if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);

            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; Console.WriteLine("Batch Exception: " + ex.Message); }
        }

        /// <summary>
        /// Rotates the selected pages by changing /Rotate only, leaving the content untouched. A
        /// non-empty targetPages list (1-based) takes priority over the rs_num..re_num range and
        /// the p_kind filter.
        /// </summary>
        private void fnSetPdfRotate(string sPdfFilePath, int rl, int rs_num, int re_num, string p_kind, List<int> targetPages)
        {
            try {
                using (PdfDocument outDocument = OpenPdf(sPdfFilePath, PdfDocumentOpenMode.Modify)) {
                    // An end page beyond the document is clamped, so the range check below never
                    // refers to missing pages.
                    if (re_num > outDocument.PageCount) re_num = outDocument.PageCount;
                    for (int p = 1; p <= outDocument.PageCount; p++) {
                        PdfPage page = outDocument.Pages[p - 1];
                        bool isTarget = false;
                        if (targetPages.Count > 0) {
                            if (targetPages.Contains(p)) isTarget = true;
                        } else {
                            if (rs_num <= p && p <= re_num) {
                                // p_kind selects every page in range, only odd pages or only even
                                // pages. Any other value selects none.
                                if (p_kind == "すべて") isTarget = true;
                                else if (p_kind == "奇数" && p % 2 != 0) isTarget = true;
                                else if (p_kind == "偶数" && p % 2 == 0) isTarget = true;
                            }
                        }

                        if (isTarget) {
                            int currentRotate = page.Rotate;
                            // rl 1 adds 90°, 2 adds 270° (a quarter turn the other way) and 3 adds
                            // 180°. Other values leave the rotation unchanged. For example, 270
                            // with rl 1 becomes 0.
                            if (rl == 1) currentRotate = (currentRotate + 90) % 360;
                            else if (rl == 2) currentRotate = (currentRotate + 270) % 360;
                            else if (rl == 3) currentRotate = (currentRotate + 180) % 360;
                            page.Rotate = currentRotate;
                        }
                    }
                    using (MemoryStream ms = new MemoryStream()) {
                        PdfUtility.ApplyDefaultMetadata(outDocument);
                        outDocument.Save(ms, false);
                        SaveAsProcessedFile(sPdfFilePath, ms.ToArray(), "回転を完了しました。", "_回転", false);
                    }
                }
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; this.Invoke(new MethodInvoker(() => { ShowToastNotification("エラー", ex.Message); })); }
        }
        /// <summary>
        /// Deletes either the listed pages (1-based) or the rs_num..re_num range, refusing any
        /// request that would leave no pages.
        /// </summary>
        private void fnSetPdfDelete(string sPdfFilePath, List<int> targetPages, int rs_num, int re_num)
        {
            try {
                using (PdfDocument outDocument = OpenPdf(sPdfFilePath, PdfDocumentOpenMode.Modify)) {
                    int pCount = outDocument.PageCount;
                    // Rejects deleting every page, because the result would be an empty document.
                    // It checks both a range that covers every page and a page list at least as
                    // long as the document.
                    if (targetPages.Count == 0 && rs_num <= 1 && re_num >= pCount) {
                        System.Windows.Forms.MessageBox.Show("全ページを削除することはできません。"); return;
                    }
                    if (targetPages.Count >= pCount) {
                        System.Windows.Forms.MessageBox.Show("全ページを削除することはできません。"); return;
                    }

                    // Pages are removed from the last to the first so that each removal does not
                    // shift the indices of pages still to be checked. Deleting pages 2 and 4 of 5
                    // removes 4 first, and page 2 is still at index 1.
                    for (int p = pCount; p >= 1; p--) {
                        if (targetPages.Count > 0) {
                            if (targetPages.Contains(p)) outDocument.Pages.RemoveAt(p - 1);
                        } else {
                            if (p >= rs_num && p <= re_num) outDocument.Pages.RemoveAt(p - 1);
                        }
                    }
                    using (MemoryStream ms = new MemoryStream()) {
                        PdfUtility.ApplyDefaultMetadata(outDocument);
                        outDocument.Save(ms, false);
                        SaveAsProcessedFile(sPdfFilePath, ms.ToArray(), "ページ削除を完了しました。", "_削除", false);
                    }
                }
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; this.Invoke(new MethodInvoker(() => { ShowToastNotification("エラー", ex.Message); })); }
        }
        /// <summary>
        /// The inverse of deletion: keeps only the listed pages, or the rs_num..re_num range, and
        /// removes the rest. It uses the same back-to-front order so that indices stay valid.
        /// </summary>
        private void fnPick_out(string sPdfFilePath, List<int> targetPages, int rs_num, int re_num)
        {
            try {
                using (PdfDocument outDocument = OpenPdf(sPdfFilePath, PdfDocumentOpenMode.Modify)) {
                    for (int p = outDocument.PageCount; p >= 1; p--) {
                        if (targetPages.Count > 0) {
                            if (!targetPages.Contains(p)) outDocument.Pages.RemoveAt(p - 1);
                        } else {
                            if (p < rs_num || p > re_num) outDocument.Pages.RemoveAt(p - 1);
                        }
                    }
                    using (MemoryStream ms = new MemoryStream()) {
                        PdfUtility.ApplyDefaultMetadata(outDocument);
                        outDocument.Save(ms, false);
                        SaveAsProcessedFile(sPdfFilePath, ms.ToArray(), "ページの抽出を完了しました。", "_抽出", false);
                    }
                }
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; this.Invoke(new MethodInvoker(() => { ShowToastNotification("エラー", ex.Message); })); }
        }

        /// <summary>
        /// Writes the four Info fields and saves the document with the "_プロパティ" suffix.
        /// </summary>
        private void fnSetPdfpropaty(string sPdfFilePath, string title, string author, string subject, string keywords)
        {
            try {
                using (PdfDocument outDocument = OpenPdf(sPdfFilePath, PdfDocumentOpenMode.Modify)) {
                    outDocument.Info.Title = title;
                    outDocument.Info.Author = author;
                    outDocument.Info.Subject = subject;
                    outDocument.Info.Keywords = keywords;
                    using (MemoryStream ms = new MemoryStream()) {
                        PdfUtility.ApplyDefaultMetadata(outDocument);
                        outDocument.Save(ms, false);
                        SaveAsProcessedFile(sPdfFilePath, ms.ToArray(), "プロパティ設定を完了しました。", "_プロパティ", false);
                    }
                }
                // ok_flag is set to "OK" only after a successful save. An exception skips this
                // line.
                this.Invoke(new MethodInvoker(() => { ok_flag.Text = "OK"; }));
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; this.Invoke(new MethodInvoker(() => { ShowToastNotification("エラー", ex.Message); })); }
        }

        /// <summary>
        /// Opens the visual editor on the given PDFs and, on OK, saves its pages as one new file
        /// named after the first PDF with the suffix "_編集".
        /// </summary>
        private void fnVisualEditor(List<string> pdfPaths)
        {
            try
            {
                using (FormVisualEditor editor = new FormVisualEditor(pdfPaths))
                {
                    // The editor closes itself (and is disposed) when WebView2 cannot start.
                    if (editor.IsDisposed || editor.ShowDialog(this) != DialogResult.OK) return;
                    // The editor's final page list is turned into one PDF, and the first input
                    // path determines the output name.
                    SaveAsProcessedFile(pdfPaths[0], BuildVisualEditorPdf(editor.FinalPages), "編集を保存しました。", "_編集");
                }
            }
            catch (Exception ex) { if (ex is OperationCanceledException) return; ShowToastNotification("エラー", ex.Message); }
        }

        /// <summary>
        /// Builds the editor's result: each page imported from its source (1-based index), its texts
        /// and shapes drawn in the displayed frame, where the 800-px-wide thumbnail maps to the
        /// displayed page width, then the editor's rotation added to the page's own.
        /// </summary>
        private byte[] BuildVisualEditorPdf(List<FormVisualEditor.PageEditInfo> pages)
        {
            // Each source document is opened at most once and shared by all pages taken from it.
            // The finally block disposes every opened source even if building fails.
            Dictionary<string, PdfDocument> sources = new Dictionary<string, PdfDocument>();
            try
            {
                using (PdfDocument outDoc = new PdfDocument())
                {
                    foreach (var info in pages)
                    {
                        if (!sources.ContainsKey(info.sourcePath)) sources[info.sourcePath] = OpenPdf(info.sourcePath, PdfDocumentOpenMode.Import);
                        // info.index is 1-based, hence the -1.
                        PdfPage page = outDoc.AddPage(sources[info.sourcePath].Pages[info.index - 1]);
                        using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        {
                            // Same frame as ApplyHeaderFooterToPdf: the page as displayed.
                            int rotate = ((page.Rotate % 360) + 360) % 360;
                            double origW = page.Width.Point, origH = page.Height.Point, virtualW = origW;
                            if (rotate == 90) { virtualW = origH; gfx.TranslateTransform(0, origH); gfx.RotateTransform(-90); }
                            else if (rotate == 180) { gfx.TranslateTransform(origW, origH); gfx.RotateTransform(180); }
                            else if (rotate == 270) { virtualW = origH; gfx.TranslateTransform(origW, 0); gfx.RotateTransform(90); }
                            // Scale from editor pixels to points. For example, a 595-pt-wide
                            // displayed page gives s ≈ 0.744, so x = 400 px lands at about 297.5
                            // pt. A /Rotate 90 page that is 842 pt wide gives s ≈ 1.05.
                            double s = virtualW / 800.0;

                            // The text box runs from the text's position and is as wide as the
                            // whole displayed page, with a height of twice the scaled font size.
                            // It is drawn without outline or background.
                            foreach (var t in info.texts ?? new List<FormVisualEditor.TextAnnotation>())
                                PdfUtility.DrawTextAsPath(gfx, t.text, new XRect(t.x * s, t.y * s, virtualW, t.fontSize * s * 2), GetFontFamily(t.fontName), t.fontSize * s, new XSolidBrush(VisualEditorColor(t.color)), XStringFormats.TopLeft, false, false, 0f);

                            foreach (var sh in info.shapes ?? new List<FormVisualEditor.ShapeAnnotation>())
                            {
                                XPen pen = new XPen(VisualEditorColor(sh.borderColor), sh.borderWidth * s);
                                // An empty fill colour yields a null brush, so the shape is drawn
                                // as outline only.
                                XBrush fill = string.IsNullOrEmpty(sh.fillColor) ? null : new XSolidBrush(VisualEditorColor(sh.fillColor));
                                double x = sh.x * s, y = sh.y * s, w = sh.width * s, h = sh.height * s;
                                // XGraphics takes the corner's ellipse width and height, so the
                                // editor's radius is doubled.
                                if (sh.type == "rect" && sh.borderRadius > 0) gfx.DrawRoundedRectangle(pen, fill, x, y, w, h, sh.borderRadius * s * 2, sh.borderRadius * s * 2);
                                else if (sh.type == "rect") gfx.DrawRectangle(pen, fill, x, y, w, h);
                                else if (sh.type == "ellipse") gfx.DrawEllipse(pen, fill, x, y, w, h);
                                else
                                {
                                    // Every type other than rect and ellipse is drawn as a line
                                    // from (x,y) to (x+w,y+h). The width and height can be
                                    // negative to point in any direction.
                                    gfx.DrawLine(pen, x, y, x + w, y + h);
                                    // Arrow heads as the page draws them: arrowDir 0 at the end, 1 at the start, 2 at both.
                                    Action<double, double, double, double> head = (x1, y1, x2, y2) =>
                                    {
                                        // The head's tip lies at (x2,y2) and points away from
                                        // (x1,y1). Its two back corners lie 0.45 rad on either
                                        // side of the line, at a length that grows with the border
                                        // width. With border width 2 and s = 1, the length is 14
                                        // pt.
                                        double a = Math.Atan2(y2 - y1, x2 - x1), len = (8 + 3 * sh.borderWidth) * s;
                                        gfx.DrawPolygon(new XSolidBrush(pen.Color), new[] { new XPoint(x2, y2), new XPoint(x2 - len * Math.Cos(a - 0.45), y2 - len * Math.Sin(a - 0.45)), new XPoint(x2 - len * Math.Cos(a + 0.45), y2 - len * Math.Sin(a + 0.45)) }, XFillMode.Winding);
                                    };
                                    if (sh.type == "arrow" && sh.arrowDir != 1) head(x, y, x + w, y + h);
                                    if (sh.type == "arrow" && sh.arrowDir >= 1) head(x + w, y + h, x, y);
                                }
                            }
                        }
                        // The editor's rotation is added only after drawing, so annotations placed
                        // in the displayed frame turn together with the page. The sum is
                        // normalized into 0..359, so 270 + 180 gives 90 and 0 − 90 gives 270.
                        page.Rotate = (((page.Rotate + info.rotate) % 360) + 360) % 360;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        PdfUtility.ApplyDefaultMetadata(outDoc);
                        outDoc.Save(ms, false);
                        return ms.ToArray();
                    }
                }
            }
            finally { foreach (PdfDocument d in sources.Values) d.Dispose(); }
        }

        /// <summary>"#rrggbb" from the editor page to an XColor.</summary>
        private static XColor VisualEditorColor(string html)
        {
            // ColorTranslator parses the HTML colour, and its ARGB value carries over unchanged. A
            // "#rrggbb" value gives full opacity.
            return XColor.FromArgb(ColorTranslator.FromHtml(html).ToArgb());
        }
    }
}
