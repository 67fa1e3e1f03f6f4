#pragma warning disable CS0108, CS0162, CS0219, CS8618, CS8632, SYSLIB0014, WFO0002
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Cryptography;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using Microsoft.Win32;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Web.WebView2.Core;


namespace prisara
{
    public partial class MainForm : Form
    {
        // ヘッドレス起動モード
        private bool isSilentMode = false;
        public bool IsSilentMode {
            get { return isSilentMode; }
            set { isSilentMode = value; }
        }

        /// <summary>
        /// In silent mode the form is never shown, but its window handle is still created so that
        /// Invoke and BeginInvoke calls from worker threads have a target.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (IsSilentMode)
            {
                value = false;
                if (!this.IsHandleCreated)
                {
                    // CreateHandle is needed because a form that is never shown has no handle, and
                    // Invoke on it would throw.
                    this.CreateHandle();
                }
            }
            base.SetVisibleCore(value);
        }

        // 進捗表示用のWPFコントロール
        private System.Windows.Forms.Integration.ElementHost wpfHost;
        private System.Windows.Controls.ProgressBar wpfProgressBar;

        /// <summary>
        /// Hosts a WPF progress bar at the right end of the toolbar. Any failure is swallowed, so
        /// the form still works without it.
        /// </summary>
        private void InitializeWPFControls()
        {
            try
            {
                wpfProgressBar = new System.Windows.Controls.ProgressBar();
                wpfProgressBar.Minimum = 0;
                wpfProgressBar.Maximum = 100;
                wpfProgressBar.Height = 16;
                wpfProgressBar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 215));
                wpfProgressBar.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45));
                wpfProgressBar.BorderThickness = new System.Windows.Thickness(0);

                wpfHost = new System.Windows.Forms.Integration.ElementHost();
                wpfHost.Child = wpfProgressBar;
                wpfHost.Width = 100;
                wpfHost.Height = 16;
                wpfHost.BackColor = System.Drawing.Color.Transparent;

                System.Windows.Forms.ToolStripControlHost host = new System.Windows.Forms.ToolStripControlHost(wpfHost);
                host.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
                toolStrip1.Items.Add(host);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clamps the value to 0..100 for both bars, so callers may pass raw percentages that
        /// overshoot. Calls from other threads are re-posted to the UI thread first.
        /// </summary>
        private void SetStatusProgress(int value, string message = null)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the calling worker until the UI has updated, which keeps progress
                // in step with the work.
                this.Invoke(new MethodInvoker(() => SetStatusProgress(value, message)));
                return;
            }

            if (progressBar1 != null)
            {
                if (value < 0) progressBar1.Value = 0;
                else if (value > 100) progressBar1.Value = 100;
                else progressBar1.Value = value;
            }

            // A null message updates only the bar and leaves the current text as it is.
            if (statusLabelMessage != null && message != null)
            {
                statusLabelMessage.Text = message;
            }

            // WPF ProgressBar の値も更新
            if (wpfProgressBar != null && wpfHost != null)
            {
                if (value < 0) wpfProgressBar.Value = 0;
                else if (value > 100) wpfProgressBar.Value = 100;
                else wpfProgressBar.Value = value;
            }
        }

        private void SetStatusMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => SetStatusMessage(message)));
                return;
            }

            if (statusLabelMessage != null)
            {
                statusLabelMessage.Text = message;
            }
        }

        // ジャンプリスト (クイック作業) の初期化
        private void InitializeJumpList()
        {
            try
            {
                // The jump list is built only where the taskbar API is supported. Any failure is
                // ignored.
                if (Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.IsPlatformSupported)
                {
                    Microsoft.WindowsAPICodePack.Taskbar.JumpList jumpList = Microsoft.WindowsAPICodePack.Taskbar.JumpList.CreateJumpList();
                    Microsoft.WindowsAPICodePack.Taskbar.JumpListCustomCategory category = new Microsoft.WindowsAPICodePack.Taskbar.JumpListCustomCategory("主要タスク");

                    string appPath = System.Windows.Forms.Application.ExecutablePath;

                    // タスク 1: PDF最適化
                    Microsoft.WindowsAPICodePack.Taskbar.JumpListLink optTaskLink = new Microsoft.WindowsAPICodePack.Taskbar.JumpListLink(appPath, "PDF最適化を開く");
                    // These arguments are passed to a new instance of the executable when the
                    // entry is chosen.
                    optTaskLink.Arguments = "/jump_optimize";

                    // タスク 2: 画像抽出
                    Microsoft.WindowsAPICodePack.Taskbar.JumpListLink extTaskLink = new Microsoft.WindowsAPICodePack.Taskbar.JumpListLink(appPath, "画像抽出を開く");
                    extTaskLink.Arguments = "/jump_extract";

                    category.AddJumpListItems(
                        optTaskLink,
                        extTaskLink
                    );

                    jumpList.AddCustomCategories(category);
                    jumpList.Refresh();
                }
            }
            catch
            {
            }
        }

        public string Fn;
        public string Fn_tmp;
        public string Upass_tmp;
        public string Opass_tmp;
        public int blank_s_tmp;
        public int blank_a_tmp;
        public int Permission_tmp;
        public string AddTitle_tmp;
        public string AddAuthor_tmp;
        public string AddSubject_tmp;
        public string AddKeywords_tmp;
        public bool allowPrinting_tmp;
        public bool allowModifyContents_tmp;
        public bool allowCopy_tmp;
        public bool allowModifyAnnotations_tmp;
        public bool allowFillIn_tmp;
        public bool allowScreenReaders_tmp;
        public bool allowAssembly_tmp;
        public bool allowDegradedPrinting_tmp;
        public string EncryptionMethod_tmp;
        private ListViewItemComparer listViewItemSorter;

        /// <summary>
        /// A fixed 9999 x 99 string table, allocated when the form is constructed.
        /// </summary>
        public string[,] dat = new string[9999, 99];
        private string customOutputDir = "";

        public MainForm()
        {
            this.InitializeComponent();
            // Settings are loaded after InitializeComponent because they set the checked state of
            // menu items created there.
            LoadSettings();
        }

        /// <summary>
        /// Reads key=value lines from prisara.ini beside the executable. Unknown keys are ignored,
        /// and so is any line without exactly one '='. If the file is missing or unreadable, the
        /// designer defaults stay in place.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string iniPath = Path.Combine(Application.StartupPath, "prisara.ini");
                if (File.Exists(iniPath))
                {
                    foreach (var line in File.ReadAllLines(iniPath))
                    {
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string val = parts[1].Trim();
                            // Each pair of menu items is kept mutually exclusive, and only "1"
                            // selects the second mode.
                            if (key == "ManualNaming")
                            {
                                manualNamingToolStripMenuItem.Checked = (val == "1");
                                autoNamingToolStripMenuItem.Checked = (val != "1");
                            }
                            else if (key == "OutputSelectDir")
                            {
                                outputSelectDirToolStripMenuItem.Checked = (val == "1");
                                outputSameDirToolStripMenuItem.Checked = (val != "1");
                            }
                            else if (key == "CustomOutputDir")
                            {
                                customOutputDir = val;
                            }
                            else if (key == "PreviewEnabled")
                            {
                                preview_m.Checked = (val == "1");
                            }
                            else if (key == "UseTesseractOcr")
                            {
                                // OCR stays off when Tesseract is not installed, even if the file
                                // says "1". The shared OCR flag follows the menu item.
                                useTesseractOcrToolStripMenuItem.Checked = (val == "1") && TesseractRunner.IsInstalled;
                                PdfiumUtility.UseTesseractOcr = useTesseractOcrToolStripMenuItem.Checked;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes all five settings every time, as 1/0 flags plus the raw directory. Write failures
        /// are ignored, so settings are then simply not kept.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string iniPath = Path.Combine(Application.StartupPath, "prisara.ini");
                List<string> lines = new List<string>();
                lines.Add("ManualNaming=" + (manualNamingToolStripMenuItem.Checked ? "1" : "0"));
                lines.Add("OutputSelectDir=" + (outputSelectDirToolStripMenuItem.Checked ? "1" : "0"));
                lines.Add("CustomOutputDir=" + customOutputDir);
                lines.Add("PreviewEnabled=" + (preview_m.Checked ? "1" : "0"));
                lines.Add("UseTesseractOcr=" + (useTesseractOcrToolStripMenuItem.Checked ? "1" : "0"));
                File.WriteAllLines(iniPath, lines);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turning OCR on without Tesseract installed unchecks the item and opens the setup dialog.
        /// The item ends up checked only if the setup leaves Tesseract installed.
        /// </summary>
        private void useTesseractOcrToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (useTesseractOcrToolStripMenuItem.Checked && !TesseractRunner.IsInstalled)
            {
                useTesseractOcrToolStripMenuItem.Checked = false;
                using (FormOcrSetup frm = new FormOcrSetup(false))
                {
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        useTesseractOcrToolStripMenuItem.Checked = frm.UseTesseractOcr && TesseractRunner.IsInstalled;
                    }
                }
            }
            // The shared OCR flag and the settings file are updated on every click, whatever the
            // outcome.
            PdfiumUtility.UseTesseractOcr = useTesseractOcrToolStripMenuItem.Checked;
            SaveSettings();
        }

        private void ocrSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (FormOcrSetup frm = new FormOcrSetup(useTesseractOcrToolStripMenuItem.Checked))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // Both the user's choice and an actual install are required.
                    useTesseractOcrToolStripMenuItem.Checked = frm.UseTesseractOcr && TesseractRunner.IsInstalled;
                    PdfiumUtility.UseTesseractOcr = useTesseractOcrToolStripMenuItem.Checked;
                    SaveSettings();
                }
            }
        }

        private void mcpSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (FormMcpSetup frm = new FormMcpSetup())
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Scales toolbar images and button sizes from a 96 DPI baseline. Example: at 144 DPI the
        /// factor is 1.5, giving 36 px images and 75x75 buttons.
        /// </summary>
        private void AdjustUIForDPI()
        {
            try
            {
                using (Graphics g = this.CreateGraphics())
                {
                    float scaleFactor = g.DpiX / 96.0f;

                    int btnSize = (int)Math.Round(24 * scaleFactor);
                    int toolStripBtnW = (int)Math.Round(50 * scaleFactor);
                    int toolStripBtnH = (int)Math.Round(50 * scaleFactor);

                    toolStrip1.ImageScalingSize = new Size(btnSize, btnSize);

                    foreach (ToolStripItem item in toolStrip1.Items)
                    {
                        if (item is ToolStripButton)
                        {
                            item.Size = new Size(toolStripBtnW, toolStripBtnH);
                        }
                    }
                }
            }
            catch
            {
                // ホスト環境などでグラフィックスハンドルの取得やアイテムサイズの設定に失敗した場合は無視
            }
        }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            AdjustUIForDPI();
        }

        /// <summary>
        /// Inserts every page of the second file into the first at a position the user picks, and
        /// saves the result as a new file named after the first with the suffix "_追加".
        /// </summary>
        private void fnAddPage(string sSrcFilePath1, string sSrcFilePath2)
        {
            Path.GetTempFileName();
            try
            {
                using (PdfSharp.Pdf.PdfDocument sourceDoc1 = OpenPdf(sSrcFilePath1, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    using (PdfSharp.Pdf.PdfDocument sourceDoc2 = OpenPdf(sSrcFilePath2, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                    {
                        int sourceDoc1_Count = sourceDoc1.PageCount;
                        using (Form6 form6 = new Form6())
                        {
                            form6.mainform = this;
                            // The position counts how many pages of the first file come before the
                            // insertion. 0 puts the second file in front, and the page count puts
                            // it at the end.
                            form6.s_num.Minimum = new decimal(0);
                            form6.s_num.Value = new decimal(0);
                            form6.s_num.Maximum = sourceDoc1_Count;
                            form6.e_num.Maximum = sourceDoc1_Count;
                            form6.e_num.Visible = false;
                            form6.Text = "ページ追加";
                            form6.label1.Text = "追加する位置";
                            form6.label2.Text = "";
                            form6.ShowDialog();

                            // Anything other than "OK" on ok_flag after the dialog means the user
                            // cancelled, and nothing is written.
                            if (ok_flag.Text != "OK") return;

                            int startIdx0 = (int)form6.s_num.Value;
                            // When a page list was typed, its first entry replaces the spinner
                            // value as the insertion point.
                            if (!string.IsNullOrEmpty(form6.textBox1.Text) && form6.listBox1.Items.Count > 0)
                            {
                                startIdx0 = (int)form6.listBox1.Items[0];
                            }

                            // Example: the first file has 5 pages and the position is 2. The
                            // output is pages 1-2, then all of the second file, then pages 3-5.
                            using (PdfSharp.Pdf.PdfDocument targetDoc = new PdfSharp.Pdf.PdfDocument())
                            {
                                for (int i = 0; i < startIdx0; i++)
                                {
                                    targetDoc.AddPage(sourceDoc1.Pages[i]);
                                }
                                foreach (PdfSharp.Pdf.PdfPage p in sourceDoc2.Pages)
                                {
                                    targetDoc.AddPage(p);
                                }
                                for (int i = startIdx0; i < sourceDoc1_Count; i++)
                                {
                                    targetDoc.AddPage(sourceDoc1.Pages[i]);
                                }

                                using (MemoryStream ms = new MemoryStream())
                                {
                                    PdfUtility.ApplyDefaultMetadata(targetDoc);
                                    targetDoc.Save(ms, false);
                                    SaveAsProcessedFile(sSrcFilePath1, ms.ToArray(), "ページを追加しました。", "_追加");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation ends the operation quietly. Other errors are shown as a toast on
                // the UI thread.
                if (ex is OperationCanceledException) return;
                this.Invoke(new MethodInvoker(delegate() {
                    ShowToastNotification("エラー", ex.Message);
                }));
            }
        }

        /// <summary>
        /// Merges the files in list order into one document. Entries without a .pdf extension are
        /// skipped. The result is saved through SaveAsProcessedFile using the given message and
        /// suffix.
        /// </summary>
        private void fnJoinPdfAsync(List<string> filePaths, string sJoinFilePath, bool showToast = false, string successMessage = "結合を完了しました。", string outputSuffix = "_結合")
        {
            try
            {
                using (PdfSharp.Pdf.PdfDocument outputDocument = new PdfSharp.Pdf.PdfDocument())
                {
                    // The progress maximum is the file count, not the page count. Skipped non-PDF
                    // files leave the bar short of full.
                    int total = filePaths.Count;
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new MethodInvoker(delegate() {
                            progressBar1.Maximum = total;
                        }));
                    }
                    else
                    {
                        progressBar1.Maximum = total;
                    }

                    for (int i = 0; i < total; i++)
                    {
                        string f = filePaths[i];
                        if (Path.GetExtension(f).ToLower() == ".pdf")
                        {
                            int docPageCount = 0;
                            using (PdfSharp.Pdf.PdfDocument temp = OpenPdf(f, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                            {
                                docPageCount = temp.Pages.Count;
                                foreach (PdfSharp.Pdf.PdfPage item in temp.Pages)
                                {
                                    outputDocument.AddPage(item);
                                }
                            }

                            // The checkbox is read on the UI thread for each file, because this
                            // method may run on a worker.
                            bool addOutline = false;
                            if (this.InvokeRequired)
                            {
                                this.Invoke(new MethodInvoker(delegate() {
                                    addOutline = checkBox1.Checked;
                                }));
                            }
                            else
                            {
                                addOutline = checkBox1.Checked;
                            }

                            if (addOutline)
                            {
                                string title = Path.GetFileNameWithoutExtension(f);
                                // This is the index of the first page just appended. Example: the
                                // output holds 7 pages after adding a 3-page file, so the bookmark
                                // points at index 4.
                                int firstPageIdxOfAddedDoc = outputDocument.PageCount - docPageCount;
                                if (this.InvokeRequired)
                                {
                                    this.Invoke(new MethodInvoker(delegate() {
                                        outputDocument.Outlines.Add(title, outputDocument.Pages[firstPageIdxOfAddedDoc], true);
                                    }));
                                }
                                else
                                {
                                    outputDocument.Outlines.Add(title, outputDocument.Pages[firstPageIdxOfAddedDoc], true);
                                }
                            }

                            if (this.InvokeRequired)
                            {
                                this.Invoke(new MethodInvoker(delegate() {
                                    progressBar1.Value = i + 1;
                                    UpdateTaskbarProgress(i + 1, total, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.Normal);
                                }));
                            }
                            else
                            {
                                progressBar1.Value = i + 1;
                                UpdateTaskbarProgress(i + 1, total, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.Normal);
                            }
                        }
                    }

                    // The bars are reset only after saving succeeds. On an exception they keep
                    // their last value.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        PdfUtility.ApplyDefaultMetadata(outputDocument);
                        outputDocument.Save(ms, false);
                        SaveAsProcessedFile(sJoinFilePath, ms.ToArray(), successMessage, outputSuffix, showToast);
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new MethodInvoker(delegate() {
                                progressBar1.Value = 0;
                                UpdateTaskbarProgress(0, 100, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.NoProgress);
                            }));
                        }
                        else
                        {
                            progressBar1.Value = 0;
                            UpdateTaskbarProgress(0, 100, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.NoProgress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException) return;
                // On a worker the error goes to a toast. On the UI thread a message box is shown
                // instead.
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate() {
                        ShowToastNotification("エラー", ex.Message);
                    }));
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Moves the selected rows down one place. The list is walked from the last selected row
        /// upward, so a row never lands on a spot another selected row still has to leave.
        /// </summary>
        private void Button1Click(object sender, EventArgs e)
        {
            // The header texts are reset, presumably dropping any sort marks added to them.
            col_filename.Text = "ファイル名";
            col_pathname.Text = "パス名";
            col_date.Text = "日付";
            if (listView1.SelectedItems.Count == 0) return;
            // If the lowest selected row is already last, nothing moves and only focus returns to
            // the list.
            if (listView1.SelectedItems[listView1.SelectedItems.Count - 1].Index == listView1.Items.Count - 1)
            {
                listView1.Focus();
                return;
            }
            for (int i = listView1.SelectedItems.Count; i > 0; i--)
            {
                int index = listView1.SelectedItems[i - 1].Index + 1;
                ListViewItem item = listView1.SelectedItems[i - 1];
                listView1.Items.Remove(item);
                listView1.Items.Insert(index, item);
            }
        }

        /// <summary>
        /// Writes each chosen page to its own file next to the source, named with a three-digit
        /// page number. Example: page 7 of report.pdf becomes report_007.pdf.
        /// </summary>
        public void fnPullPdf(string sSourceFilePath)
        {
            try
            {
                using (PdfSharp.Pdf.PdfDocument sourceDoc = OpenPdf(sSourceFilePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    int pageCount = sourceDoc.PageCount;
                    int startNum = 0;
                    int endNum = 0;
                    List<int> indices = new List<int>();

                    using (Form6 form6 = new Form6())
                    {
                        form6.mainform = this;
                        form6.s_num.Maximum = pageCount;
                        form6.e_num.Maximum = pageCount;
                        form6.e_num.Value = pageCount;
                        form6.ShowDialog();
                        if (ok_flag.Text != "OK") return;

                        startNum = (int)form6.s_num.Value;
                        endNum = (int)form6.e_num.Value;

                        // A typed page list takes precedence over the start and end spinners.
                        // Otherwise the range is inclusive at both ends.
                        if (!string.IsNullOrEmpty(form6.textBox1.Text))
                        {
                            foreach (object item in form6.listBox1.Items)
                            {
                                indices.Add((int)item);
                            }
                        }
                        else
                        {
                            for (int i = startNum; i <= endNum; i++)
                            {
                                indices.Add(i);
                            }
                        }
                    }

                    // More than 10 pages asks for confirmation first, because each page becomes a
                    // separate file.
                    if (indices.Count > 10)
                    {
                        if (System.Windows.Forms.MessageBox.Show("10ページを超えますがよろしいですか？", "", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                        {
                            ShowToastNotification("処理完了", "処理を中止しました。");
                            return;
                        }
                    }

                    string baseName = Path.GetFileNameWithoutExtension(sSourceFilePath);
                    string dirPath = Path.GetDirectoryName(sSourceFilePath);

                    foreach (int idx in indices)
                    {
                        // Page numbers are 1-based, and numbers outside 1..pageCount are skipped
                        // silently.
                        if (idx >= 1 && idx <= pageCount)
                        {
                            string destPath = Path.Combine(dirPath, string.Format("{0}_{1:000}.pdf", baseName, idx));
                            using (PdfSharp.Pdf.PdfDocument destDoc = new PdfSharp.Pdf.PdfDocument())
                            {
                                destDoc.AddPage(sourceDoc.Pages[idx - 1]);
                                PdfUtility.ApplyDefaultMetadata(destDoc);
                                destDoc.Save(destPath);
                            }
                        }
                    }
                    ShowToastNotification("処理完了", "抽出しました。");
                }
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException) return;
                this.Invoke(new MethodInvoker(delegate() {
                    ShowToastNotification("エラー", ex.Message);
                }));
            }
        }

        /// <summary>
        /// Splits every page into its own file beside the source, using the same _NNN naming as
        /// page extraction.
        /// </summary>
        public void fnSplitPdf(string sSourceFilePath)
        {
            using (PdfSharp.Pdf.PdfDocument sourceDoc = OpenPdf(sSourceFilePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                string baseName = Path.GetFileNameWithoutExtension(sSourceFilePath);
                string dirPath = Path.GetDirectoryName(sSourceFilePath);
                int pageCount = sourceDoc.PageCount;

                // The 10-page confirmation is asked only when exactly one file is selected, so a
                // batch over several files does not prompt for each one.
                if (listView1.SelectedItems.Count == 1)
                {
                    if (pageCount > 10)
                    {
                        if (System.Windows.Forms.MessageBox.Show("10ページを超えますがよろしいですか？", "", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                        {
                            ShowToastNotification("処理完了", "処理を中止しました。");
                            return;
                        }
                    }
                }

                progressBar1.Maximum = pageCount;

                for (int i = 0; i < pageCount; i++)
                {
                    progressBar1.Value = i + 1;
                    // DoEvents lets the progress bar repaint during this loop on the UI thread.
                    Application.DoEvents();

                    string destPath = Path.Combine(dirPath, string.Format("{0}_{1:000}.pdf", baseName, i + 1));
                    using (PdfSharp.Pdf.PdfDocument splitDoc = new PdfSharp.Pdf.PdfDocument())
                    {
                        splitDoc.AddPage(sourceDoc.Pages[i]);
                        PdfUtility.ApplyDefaultMetadata(splitDoc);
                        splitDoc.Save(destPath);
                    }
                }

                progressBar1.Value = 0;
                UpdateTaskbarProgress(0, 100, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.NoProgress);
            }
        }

        private void fnCreateSplitPdfFile(PdfSharp.Pdf.PdfDocument doc, string path, int start, int end, string src)
        {
        }

        /// <summary>
        /// Tries the name as given, then the English name for the three Japanese font names, then
        /// Meiryo. As the last fallback it returns the generic sans-serif family, so it always
        /// returns a family and never throws.
        /// </summary>
        private System.Drawing.FontFamily GetFontFamily(string fontName)
        {
            try
            {
                return new System.Drawing.FontFamily(fontName);
            }
            catch
            {
                try
                {
                    string mapName = fontName;
                    if (fontName == "游明朝") mapName = "Yu Mincho";
                    else if (fontName == "游ゴシック") mapName = "Yu Gothic";
                    else if (fontName == "メイリオ") mapName = "Meiryo";

                    return new System.Drawing.FontFamily(mapName);
                }
                catch
                {
                    try
                    {
                        return new System.Drawing.FontFamily("Meiryo");
                    }
                    catch
                    {
                        return System.Drawing.FontFamily.GenericSansSerif;
                    }
                }
            }
        }

        private System.ComponentModel.IContainer components;
        private ToolStripButton toolStripButton11;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem WebページをPDFに変換;
        private ToolStripButton toolStripButton8;
        private ToolStripButton toolStripButton9;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton toolStripButton7;
        private ToolStripButton toolStripButton10;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripButton6;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem サイズ変更ToolStripMenuItem;
        private ToolStripMenuItem pDFプロパティ設定SToolStripMenuItem;
        private ToolStripMenuItem 加工AToolStripMenuItem;
        private ToolStripMenuItem 軽量化圧縮ToolStripMenuItem;
        private ToolStripMenuItem 画質優先ToolStripMenuItem;
        private ToolStripMenuItem サイズ優先ToolStripMenuItem;
        private ToolStripMenuItem 白黒スキャン用ToolStripMenuItem;
        private ToolStripMenuItem 画像ファイルをPDFに変換IToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem6;
        private ToolStripMenuItem 目次IToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private ToolStripMenuItem 対象ファイルを追加FToolStripMenuItem;
        private ToolStripButton toolStripButton5;
        private ToolStripButton toolStripButton4;
        private ToolStripButton toolStripButton3;
        private ToolStripButton toolStripButton2;
        private ToolStripButton toolStripButton1;
        private ToolStrip toolStrip1;
        private Panel panel2;
        private ToolStripMenuItem 左回転LToolStripMenuItem;
        private ToolStripMenuItem 右回転RToolStripMenuItem;
        private ToolStripMenuItem 回転RToolStripMenuItem;
        private FlowLayoutPanel flowButtonsMain;
        private Panel panel3;
        private Panel panel1;
        private ToolStripMenuItem パスワード設定WToolStripMenuItem;
        private Button button4;
        private Label label1;
        private ToolStripMenuItem バージョン情報VToolStripMenuItem;
        private ToolStripMenuItem ヘルプHToolStripMenuItem;
        private Button button2;
        private Button button1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private ToolStripMenuItem 分割SToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem1;
        private MenuStrip menuStrip1;
        private ListView listView1;
        private ListView listView2;
        public Label ok_flag;
        public ColumnHeader col_filename;
        public ColumnHeader col_pathname;
        public ColumnHeader col_date;
        private ToolStripMenuItem 抽出LToolStripMenuItem;
        private ToolStripMenuItem 画像を抽出EToolStripMenuItem;
        private ToolStripMenuItem visualEditorToolStripMenuItem;
        private ToolStripMenuItem 削除DToolStripMenuItem;
        private ToolStripMenuItem denchohoToolStripMenuItem;
        private ToolStripButton toolStripButton12;
        private ToolStripButton toolStripButton13;
        private Button button3;
        private ToolStripMenuItem toolStripMenuItem5;
        private ToolStripButton toolStripButton14;
        private ToolStripSeparator toolStripSeparator9;
        private ToolStripSeparator toolStripSeparator10;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripSeparator toolStripSeparator8;
        private ToolStripMenuItem tesToolStripMenuItem;
        private ToolStripMenuItem 複数ページを1ページに収めるToolStripMenuItem;
        private ToolStripButton toolStripButton15;
        private CheckBox checkBox1;
        private ToolStripMenuItem autoVisualEditorToolStripMenuItem;
        private ToolStripMenuItem importToolStripMenuItem;
        private ToolStripMenuItem xMLファイルXToolStripMenuItem;
        private ToolStripMenuItem exportToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem tXTファイルTToolStripMenuItem;
        private ToolStripMenuItem 回転MToolStripMenuItem;
        private ToolStripMenuItem 余白を変更;
        private ToolStripButton toolStripButton16;
        private ToolStripDropDownButton toolStripDropDownButtonCompress;
        private ToolStripMenuItem オプションToolStripMenuItem;
        private ToolStripMenuItem 送るに登録SToolStripMenuItem;
        private ToolStripMenuItem pDF保存時のバージョンToolStripMenuItem;
        public ToolStripMenuItem Ver1_4;
        public ToolStripMenuItem Ver1_5;
        public ToolStripMenuItem Ver1_6;
        public ToolStripMenuItem Ver1_7;
        private ToolStripMenuItem しおりToolStripMenuItem;
        public StatusStrip statusStrip1;
        public ToolStripStatusLabel statusLabelMessage;
        public ToolStripProgressBar progressBar1;
        public ToolStripMenuItem preview_m;
        private ToolStripMenuItem 白紙ページ追加HToolStripMenuItem;
        private ToolStripMenuItem in11ToolStripMenuItem;
        private ToolStripMenuItem in12ToolStripMenuItem;
        private ToolStripMenuItem ページ指定SToolStripMenuItem;
        private ToolStripMenuItem しおりをGUIで編集BToolStripMenuItem;
        private ToolStripSeparator toolStripSeparatorRasterize;
        private ToolStripMenuItem rasterizePdfToolStripMenuItem;
        private ToolStripMenuItem ocrTextExtractionToolStripMenuItem;
        private ToolStripMenuItem watermarkToolStripMenuItem;
        private ToolStripMenuItem markdownImportToolStripMenuItem;
        private ToolStripMenuItem combineRasterizeToolStripMenuItem;
        private ToolStripMenuItem clipboardToPdfToolStripMenuItem;
        private ToolStripSeparator toolStripSeparatorOptions1;
        private ToolStripMenuItem outputSameDirToolStripMenuItem;
        private ToolStripMenuItem outputSelectDirToolStripMenuItem;
        private ToolStripSeparator toolStripSeparatorOptions2;
        private ToolStripMenuItem autoNamingToolStripMenuItem;
        private ToolStripMenuItem manualNamingToolStripMenuItem;
        private ToolStripSeparator toolStripSeparatorOptionsOcr;
        private ToolStripMenuItem useTesseractOcrToolStripMenuItem;
        private ToolStripMenuItem ocrSetupToolStripMenuItem;
        private ToolStripSeparator toolStripSeparatorOptionsMcp;
        private ToolStripMenuItem mcpSetupToolStripMenuItem;
        private FolderBrowserDialog folderBrowserDialog1;
    }
}
