#pragma warning disable CS0108, CS0162, CS0219, CS8618, CS8632, SYSLIB0014, WFO0002
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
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
        /// designer defaults stay in place, and the OCR item shows the OCR flag in force.
        /// </summary>
        private void LoadSettings()
        {
            useTesseractOcrToolStripMenuItem.Checked = PdfiumUtility.UseTesseractOcr;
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
        /// Writes all five settings every time, as 1/0 flags plus the raw directory, and keeps the
        /// sections that follow them, such as the visual editor's [VisualEditor]. Write failures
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
                if (File.Exists(iniPath)) lines.AddRange(File.ReadAllLines(iniPath).SkipWhile(l => !l.TrimStart().StartsWith("[")));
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

#if !MONO
        // Mono's WinForms has no DpiChangedEventArgs and refuses to load a form overriding it.
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            AdjustUIForDPI();
        }
#endif

        /// <summary>
        /// Inserts every page of the second file into the first at a position the user picks, and
        /// saves the result as a new file named after the first with the suffix "_追加".
        /// </summary>
        private void fnAddPage(string sSrcFilePath1, string sSrcFilePath2)
        {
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

        // コマンドライン引数 (ファイルパス、/jump_optimize、/jump_extract)
        public string[] StartupArgs;
        private NotifyIcon notifyIcon1;

        private void MainForm_Load(object sender, EventArgs e)
        {
            InitializeWPFControls();
            InitializeJumpList();
            AdjustUIForDPI();
            if (StartupArgs == null) return;

            List<string> files = new List<string>();
            foreach (string arg in StartupArgs)
            {
                if (!arg.StartsWith("/jump_")) files.Add(arg);
            }
            AddFiles(files.ToArray());
            // The jump-list tasks run once the window is shown.
            if (Array.IndexOf(StartupArgs, "/jump_optimize") >= 0)
            {
                // The compress menu works on the selected rows, so the files it starts with (or chose) are selected.
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    if (files.Count == 0 && openFileDialog1.ShowDialog(this) == DialogResult.OK) AddFiles(openFileDialog1.FileNames);
                    foreach (ListViewItem item in listView1.Items) item.Selected = true;
                    toolStripDropDownButtonCompress.ShowDropDown();
                }));
            }
            else if (Array.IndexOf(StartupArgs, "/jump_extract") >= 0)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    if (files.Count == 0 && openFileDialog1.ShowDialog(this) == DialogResult.OK) files.AddRange(openFileDialog1.FileNames);
                    ExtractImagesOf(files);
                }));
            }
        }

        // The password that opened each file in this session, tried first the next time.
        private Dictionary<string, string> openedPasswords = new Dictionary<string, string>();

        private PdfDocument OpenPdf(string path, PdfDocumentOpenMode mode)
        {
            string usedPassword, password;
            openedPasswords.TryGetValue(path, out password);
            PdfDocument doc = PdfUtility.OpenPdf(path, out usedPassword, mode, this, false, password ?? "");
            openedPasswords[path] = usedPassword;
            return doc;
        }

        /// <summary>
        /// Writes &lt;name&gt;&lt;suffix&gt;.pdf beside the source or in the chosen output folder, adding
        /// (1), (2)… instead of overwriting. With manual naming the save dialog asks, and Cancel
        /// throws OperationCanceledException.
        /// </summary>
        public void SaveAsProcessedFile(string sourcePath, byte[] data, string message, string suffix, bool showToast = true)
        {
            string dir = OutputDirFor(sourcePath);
            string name = Path.GetFileNameWithoutExtension(sourcePath) + suffix;
            string path = Path.Combine(dir, name + ".pdf");
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, name + "(" + i + ").pdf");

            if (manualNamingToolStripMenuItem.Checked)
            {
                saveFileDialog1.InitialDirectory = dir;
                saveFileDialog1.FileName = Path.GetFileName(path);
                if (saveFileDialog1.ShowDialog(this) != DialogResult.OK) throw new OperationCanceledException();
                path = saveFileDialog1.FileName;
            }

            File.WriteAllBytes(path, data);
            SetStatusMessage(message);
            if (showToast) ShowToastNotification("処理完了", message);
            if (preview_m.Checked)
            {
                try { System.Diagnostics.Process.Start(path); } catch { }
            }
        }

        private string OutputDirFor(string sourcePath)
        {
            if (outputSelectDirToolStripMenuItem.Checked && Directory.Exists(customOutputDir)) return customOutputDir;
            return Path.GetDirectoryName(sourcePath);
        }

        public void ShowToastNotification(string title, string message)
        {
            SetStatusMessage(message);
            try
            {
                if (notifyIcon1 == null) notifyIcon1 = new NotifyIcon(components) { Icon = this.Icon, Text = "prisara" };
                notifyIcon1.Visible = true;
                notifyIcon1.ShowBalloonTip(3000, title, message, title == "エラー" ? ToolTipIcon.Error : ToolTipIcon.Info);
            }
            catch
            {
            }
        }

        // Left to its finalizer after the message loop has ended, the notify icon ends the process
        // with an ObjectDisposedException under Mono, so it is hidden and disposed with the window.
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (notifyIcon1 == null) return;
            notifyIcon1.Visible = false;
            notifyIcon1.Dispose();
        }

        public void UpdateTaskbarProgress(int value, int max, Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState state)
        {
            if (!Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.IsPlatformSupported) return;
            Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.Instance.SetProgressState(state);
            if (state != Microsoft.WindowsAPICodePack.Taskbar.TaskbarProgressBarState.NoProgress)
            {
                Microsoft.WindowsAPICodePack.Taskbar.TaskbarManager.Instance.SetProgressValue(value, max);
            }
        }

        // ---- ファイルリスト ----

        private void AddFiles(string[] paths)
        {
            foreach (string p in paths)
            {
                if (!File.Exists(p)) continue;
                ListViewItem item = new ListViewItem(Path.GetFileName(p));
                item.SubItems.Add(Path.GetFullPath(p));
                item.SubItems.Add(File.GetLastWriteTime(p).ToString("yyyy/MM/dd HH:mm:ss"));
                listView1.Items.Add(item);
            }
        }

        /// <summary>
        /// Full paths of the selected .pdf rows in list order. With none, asks in the status bar.
        /// </summary>
        private List<string> SelectedPdfPaths()
        {
            List<string> list = new List<string>();
            foreach (ListViewItem item in listView1.SelectedItems)
            {
                if (Path.GetExtension(item.SubItems[1].Text).ToLower() == ".pdf") list.Add(item.SubItems[1].Text);
            }
            if (list.Count == 0) SetStatusMessage("PDFファイルを選択してください。");
            return list;
        }

        private void AddFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog(this) == DialogResult.OK) AddFiles(openFileDialog1.FileNames);
        }

        private void listView1_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void listView1_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) AddFiles(files);
        }

        /// <summary>
        /// Sorts once by the clicked column: ascending, or descending when that column already
        /// shows ▲. The sorter is removed afterwards so moved rows stay where they are put.
        /// </summary>
        private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            SortOrder order = listView1.Columns[e.Column].Text.EndsWith("▲") ? SortOrder.Descending : SortOrder.Ascending;
            foreach (ColumnHeader col in listView1.Columns) col.Text = col.Text.TrimEnd('▲', '▼');
            listView1.Columns[e.Column].Text += (order == SortOrder.Ascending) ? "▲" : "▼";
            listViewItemSorter = new ListViewItemComparer(e.Column, order);
            listView1.ListViewItemSorter = listViewItemSorter;
            listView1.Sort();
            listView1.ListViewItemSorter = null;
        }

        // ---- 加工 ----

        private void JoinToolStripMenuItem_Click(object sender, EventArgs e)
        {
            System.Collections.IEnumerable rows = listView1.SelectedItems.Count >= 2 ? (System.Collections.IEnumerable)listView1.SelectedItems : listView1.Items;
            List<string> files = new List<string>();
            foreach (ListViewItem item in rows) files.Add(item.SubItems[1].Text);
            if (files.Count < 2) { SetStatusMessage("結合するファイルを2つ以上追加してください。"); return; }
            fnJoinPdfAsync(files, files[0], true);
        }

        private void AddPageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> files = SelectedPdfPaths();
            if (files.Count != 2) { SetStatusMessage("PDFファイルを2つ選択してください。"); return; }
            fnAddPage(files[0], files[1]);
        }

        private void PullToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (string path in SelectedPdfPaths()) fnPullPdf(path);
        }

        private void SplitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> files = SelectedPdfPaths();
            if (files.Count == 0) return;
            try
            {
                foreach (string path in files) fnSplitPdf(path);
                ShowToastNotification("処理完了", "分割しました。");
            }
            catch (Exception ex)
            {
                if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", ex.Message);
            }
        }

        /// <summary>
        /// Asks Form6 for a range (and with showKind the すべて/奇数/偶数 choice) for each selected
        /// file and runs the job with (path, page list, start, end, kind). Cancel stops the rest.
        /// </summary>
        private void RunWithPageRange(string title, bool showKind, Action<string, List<int>, int, int, string> job)
        {
            foreach (string path in SelectedPdfPaths())
            {
                int pageCount;
                try
                {
                    using (PdfDocument doc = OpenPdf(path, PdfDocumentOpenMode.InformationOnly)) pageCount = doc.PageCount;
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", ex.Message);
                    continue;
                }
                using (Form6 form6 = new Form6())
                {
                    form6.mainform = this;
                    form6.Text = title + " - " + Path.GetFileName(path);
                    form6.s_num.Maximum = pageCount;
                    form6.e_num.Maximum = pageCount;
                    form6.e_num.Value = pageCount;
                    form6.comboKind.Visible = showKind;
                    form6.ShowDialog(this);
                    if (ok_flag.Text != "OK") return;

                    List<int> pages = new List<int>();
                    if (!string.IsNullOrEmpty(form6.textBox1.Text))
                    {
                        foreach (object item in form6.listBox1.Items) pages.Add((int)item);
                    }
                    job(path, pages, (int)form6.s_num.Value, (int)form6.e_num.Value, form6.comboKind.Text);
                }
            }
        }

        private void PickOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunWithPageRange("ページ指定", false, (p, pages, s, en, k) => fnPick_out(p, pages, s, en));
        }

        private void DeleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunWithPageRange("ページ削除", false, (p, pages, s, en, k) => fnSetPdfDelete(p, pages, s, en));
        }

        private void RotateLeftToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunWithPageRange("左回転", true, (p, pages, s, en, k) => fnSetPdfRotate(p, 2, s, en, k, pages));
        }

        private void RotateRightToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunWithPageRange("右回転", true, (p, pages, s, en, k) => fnSetPdfRotate(p, 1, s, en, k, pages));
        }

        private void Rotate180ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunWithPageRange("180°回転", true, (p, pages, s, en, k) => fnSetPdfRotate(p, 3, s, en, k, pages));
        }

        private void HeaderFooterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            fnHeaderFooterBatch(SelectedPdfPaths());
        }

        /// <summary>
        /// One password dialog for all selected files. A protected source is opened first, so its
        /// password (asked if needed) reaches qpdf as the existing password.
        /// </summary>
        private void PasswordToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> files = SelectedPdfPaths();
            if (files.Count == 0) return;
            using (FormPassword frm = new FormPassword())
            {
                frm.mainform = this;
                frm.ShowDialog(this);
            }
            if (ok_flag.Text != "OK") return;

            foreach (string path in files)
            {
                string usedPassword;
                try
                {
                    using (PdfUtility.OpenPdf(path, out usedPassword, PdfDocumentOpenMode.InformationOnly, this, false, "")) { }
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", ex.Message);
                    continue;
                }
                fnSetPdfPassword(path, usedPassword, Upass_tmp, Opass_tmp, EncryptionMethod_tmp == "AES-256", allowPrinting_tmp, allowModifyContents_tmp, allowCopy_tmp, allowModifyAnnotations_tmp, allowFillIn_tmp, allowScreenReaders_tmp, allowAssembly_tmp, allowDegradedPrinting_tmp);
            }
        }

        private void PropertyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (string path in SelectedPdfPaths())
            {
                try
                {
                    using (PdfDocument doc = OpenPdf(path, PdfDocumentOpenMode.InformationOnly))
                    {
                        AddTitle_tmp = doc.Info.Title;
                        AddAuthor_tmp = doc.Info.Author;
                        AddSubject_tmp = doc.Info.Subject;
                        AddKeywords_tmp = doc.Info.Keywords;
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", ex.Message);
                    continue;
                }
                using (FormProperty frm = new FormProperty())
                {
                    frm.mainform = this;
                    frm.ShowDialog(this);
                }
                if (ok_flag.Text != "OK") return;
                fnSetPdfpropaty(path, AddTitle_tmp, AddAuthor_tmp, AddSubject_tmp, AddKeywords_tmp);
            }
        }

        private async void denchohoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> files = SelectedPdfPaths();
            if (files.Count == 0) return;
            string destDir = outputSelectDirToolStripMenuItem.Checked ? customOutputDir : "";
            int done = 0;
            for (int i = 0; i < files.Count; i++)
            {
                SetStatusProgress(i * 100 / files.Count, "電帳法リネーム中: " + Path.GetFileName(files[i]));
                try
                {
                    // A protected file's password is asked as the other jobs do and handed to PDFium.
                    using (OpenPdf(files[i], PdfDocumentOpenMode.InformationOnly)) { }
                    DenchohoInfo info = await CompliancyUtility.ExtractInfoAsync(files[i], openedPasswords[files[i]]);
                    // ExtractInfoAsync leaves the date empty only when no text could be read.
                    if (string.IsNullOrEmpty(info.Date))
                    {
                        ShowToastNotification("エラー", Path.GetFileName(files[i]) + ": 文字を読み取れなかったため、リネームしませんでした。");
                        continue;
                    }
                    CompliancyUtility.RenameFile(info, destDir);
                    CompliancyUtility.UpdateCsvIndex(info);
                    done++;
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", Path.GetFileName(files[i]) + ": " + ex.Message);
                }
            }
            SetStatusProgress(0);
            ShowToastNotification("処理完了", files.Count + " 件中 " + done + " 件をリネームし、索引 (CSV) に登録しました。");
        }

        private void Compress(PdfUtility.CompressionMode mode)
        {
            foreach (string path in SelectedPdfPaths())
            {
                string tempPath = Path.GetTempFileName();
                try
                {
                    // A protected file's password is asked as the other jobs do and handed on.
                    using (OpenPdf(path, PdfDocumentOpenMode.Modify)) { }
                    PdfUtility.CompressPdf(path, tempPath, mode, (cur, total) => SetStatusProgress(total > 0 ? cur * 100 / total : 0, "軽量化圧縮中..."), openedPasswords[path]);
                    SaveAsProcessedFile(path, File.ReadAllBytes(tempPath), "軽量化圧縮を完了しました。", "_軽量化");
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException) SetStatusMessage("処理を中止しました。");
                    else ShowToastNotification("エラー", ex.Message);
                }
                finally
                {
                    File.Delete(tempPath);
                    SetStatusProgress(0);
                }
            }
        }

        private void CompressQualityToolStripMenuItem_Click(object sender, EventArgs e) { Compress(PdfUtility.CompressionMode.Quality); }
        private void CompressSizeToolStripMenuItem_Click(object sender, EventArgs e) { Compress(PdfUtility.CompressionMode.Size); }
        private void CompressBwToolStripMenuItem_Click(object sender, EventArgs e) { Compress(PdfUtility.CompressionMode.BwScan); }

        private void ExtractImagesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExtractImagesOf(SelectedPdfPaths());
        }

        private void ExtractImagesOf(List<string> files)
        {
            if (files.Count == 0) return;
            int count = 0;
            foreach (string path in files)
            {
                try
                {
                    using (OpenPdf(path, PdfDocumentOpenMode.InformationOnly)) { }
                    string outDir = Path.Combine(OutputDirFor(path), Path.GetFileNameWithoutExtension(path) + "_抽出画像");
                    count += PdfCliHelper.ExtractImages(path, outDir, openedPasswords[path]).Count;
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException)) ShowToastNotification("エラー", ex.Message);
                }
            }
            ShowToastNotification("処理完了", count + " 個の画像を抽出しました。");
        }

        private void visualEditorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> files = SelectedPdfPaths();
            if (files.Count > 0) fnVisualEditor(files);
        }

        // ---- オプション ----

        private void outputSameDirToolStripMenuItem_Click(object sender, EventArgs e)
        {
            outputSameDirToolStripMenuItem.Checked = true;
            outputSelectDirToolStripMenuItem.Checked = false;
            SaveSettings();
        }

        private void outputSelectDirToolStripMenuItem_Click(object sender, EventArgs e)
        {
            folderBrowserDialog1.SelectedPath = customOutputDir;
            if (folderBrowserDialog1.ShowDialog(this) != DialogResult.OK) return;
            customOutputDir = folderBrowserDialog1.SelectedPath;
            outputSelectDirToolStripMenuItem.Checked = true;
            outputSameDirToolStripMenuItem.Checked = false;
            SaveSettings();
        }

        private void autoNamingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoNamingToolStripMenuItem.Checked = true;
            manualNamingToolStripMenuItem.Checked = false;
            SaveSettings();
        }

        private void manualNamingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            manualNamingToolStripMenuItem.Checked = true;
            autoNamingToolStripMenuItem.Checked = false;
            SaveSettings();
        }

        private void preview_m_Click(object sender, EventArgs e)
        {
            SaveSettings();
        }
    }
}
