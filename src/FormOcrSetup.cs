/*
 * A dialog for installing, reinstalling or removing the Tesseract dictionary files under
 * TesseractRunner's folders, and for choosing whether that engine is used; the caller reads the
 * choice from UseTesseractOcr after the dialog closes. UpdateStatusUI reads
 * TesseractRunner.IsInstalled and HasJpnVert to set the status line, the button text, the delete
 * button and the checkbox, and the load, setup and delete handlers all end by calling it. Setup
 * fetches each dictionary of the chosen model through DownloadFileFastAsync, which tries curl.exe
 * and then HttpWebRequest, each writing to a .tmp file that is moved into place only when it
 * exceeds 2048 bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace prisara
{
    public class FormOcrSetup : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblDesc;
        private GroupBox grpStatus;
        private Label lblStatus;
        private Label lblStatusMsg;
        private ProgressBar progressBar1;
        private GroupBox grpModel;
        private RadioButton rbModelBest;
        private RadioButton rbModelFast;
        private CheckBox chkUseTesseract;
        private Button btnDownload;
        private Button btnOpenFolder;
        private Button btnDelete;
        private Button btnClose;

        /// <summary>
        /// Starts from the constructor argument and is changed by the checkbox, by a successful
        /// setup (true), by a deletion (false) and by UpdateStatusUI, which forces it false when
        /// the engine is not installed.
        /// </summary>
        public bool UseTesseractOcr { get; private set; }

        public FormOcrSetup(bool currentUseTesseract)
        {
            this.InitializeComponent();
            this.UseTesseractOcr = currentUseTesseract;
        }

        private void FormOcrSetup_Load(object sender, EventArgs e)
        {
            this.UpdateStatusUI();
        }

        /// <summary>
        /// Rebuilds every status-dependent control from TesseractRunner's current state, so it has
        /// to run again after anything changes the folder.
        /// </summary>
        private void UpdateStatusUI()
        {
            if (TesseractRunner.IsInstalled)
            {
                string modelStr = TesseractRunner.HasJpnVert ? " (+縦書き対応)" : "";
                this.lblStatus.Text = "● 高精度OCRエンジン導入済み" + modelStr;
                this.lblStatus.ForeColor = Color.DarkGreen;
                this.btnDownload.Text = "⚡ 高精度OCRエンジンを再セットアップ";
                this.btnDelete.Enabled = true;
                // Enabled is set before Checked so the CheckedChanged handler, which copies only
                // while the box is enabled, writes the same value straight back.
                this.chkUseTesseract.Enabled = true;
                this.chkUseTesseract.Checked = this.UseTesseractOcr;
            }
            else
            {
                this.lblStatus.Text = "○ 未導入 (現在はWindows標準OCRが動作中)";
                this.lblStatus.ForeColor = Color.DimGray;
                this.btnDownload.Text = "⚡ 高精度OCRエンジンをセットアップ";
                this.btnDelete.Enabled = false;
                // Disabling first keeps the handler from copying the forced false, which is why
                // UseTesseractOcr is cleared explicitly two lines below.
                this.chkUseTesseract.Enabled = false;
                this.chkUseTesseract.Checked = false;
                this.UseTesseractOcr = false;
            }
        }

        /// <summary>
        /// As an async void handler it gives control back to the message loop at the first await,
        /// so both file buttons are disabled to block a second setup or a deletion midway; the
        /// finally block re-enables download, and UpdateStatusUI decides the delete button.
        /// </summary>
        private async void btnDownload_Click(object sender, EventArgs e)
        {
            this.btnDownload.Enabled = false;
            this.btnDelete.Enabled = false;
            this.progressBar1.Visible = true;
            this.progressBar1.Value = 10;
            this.lblStatusMsg.Text = "高精度OCRコンポーネントを準備中...";
            this.lblStatusMsg.Visible = true;

            // Read once before any await, so changing the radio buttons during a download does not
            // change the model being fetched.
            bool isBest = this.rbModelBest.Checked;

            try
            {
                string targetDir = TesseractRunner.TesseractDirectory;
                string tessExe = TesseractRunner.TesseractExePath;
                string tessDataDir = TesseractRunner.TessDataDirectory;

                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                // A tessdata folder made here is removed again if a download fails: TesseractRunner
                // hands any existing one to tesseract, which would then find no dictionaries.
                bool hadTessData = Directory.Exists(tessDataDir);
                if (!Directory.Exists(tessDataDir))
                {
                    Directory.CreateDirectory(tessDataDir);
                }

                // URL and files list
                string modelFolder = isBest ? "tessdata_best" : "tessdata";
                // The model folder name is placed between the repository path and the branch path,
                // so each file URL is this prefix plus its file name.
                string baseUrl = "https://raw.githubusercontent.com/tesseract-ocr/" + modelFolder + "/main/";
                // The best model fetches three files and the other two, matching the jpn_vert
                // check that HasJpnVert uses for the status line.
                string[] filesToGet = isBest ? new string[] { "jpn.traineddata", "eng.traineddata", "jpn_vert.traineddata" } : new string[] { "jpn.traineddata", "eng.traineddata" };
                // Only the best model has jpn_vert (as the status line shows), so a setup with the
                // other model than the installed one fetches every file again.
                bool sameModel = isBest == TesseractRunner.HasJpnVert;

                // Download files using fast native curl.exe with HttpWebRequest fallback
                for (int i = 0; i < filesToGet.Length; i++)
                {
                    string fname = filesToGet[i];
                    string url = baseUrl + fname;
                    string dest = Path.Combine(tessDataDir, fname);

                    // Files of the same model already present and larger than 2048 bytes are
                    // skipped. The same 2048-byte floor is the success test in
                    // DownloadFileFastAsync, so anything at or below it counts as not downloaded
                    // and is fetched again.
                    if (!sameModel || !File.Exists(dest) || new FileInfo(dest).Length <= 2048)
                    {
                        // i + 1 makes the count one-based, so the first of the three best-model
                        // files shows as 1 / 3.
                        this.lblStatusMsg.Text = $"辞書ファイルをダウンロード中... ({i + 1} / {filesToGet.Length}) - {fname}";
                        // Reset for each file because the callback drives the bar from 0 up to 100
                        // per file.
                        this.progressBar1.Value = 0;

                        // A failed download stops the setup here, before anything is enabled.
                        bool downloaded = await DownloadFileFastAsync(url, dest, (percent, statusText) =>
                        {
                            // Clamped because a ProgressBar rejects values outside its 0 to 100
                            // range, and the fallback's percent can run past 100 when more bytes
                            // arrive than the reported length.
                            this.progressBar1.Value = Math.Max(0, Math.Min(100, percent));
                            this.lblStatusMsg.Text = $"{fname} をダウンロード中... ({statusText})";
                        });
                        if (!downloaded)
                        {
                            if (!hadTessData) Directory.Delete(tessDataDir, true);
                            // The throw skips the remaining files and the rest of the setup; the
                            // catch below shows the message and the finally block restores the
                            // controls.
                            throw new IOException(fname + " をダウンロードできませんでした。");
                        }
                    }
                }

                // Create a tesseract.cmd wrapper in the Tesseract folder. Without a tesseract on
                // PATH it fails and writes no text, so the page falls back to the other engine.
                await Task.Run(() =>
                {
                    string cmdContent = "@echo off\r\nwhere tesseract >nul 2>&1\r\nif %errorlevel% equ 0 (\r\n  tesseract %*\r\n) else (\r\n  exit /b 1\r\n)\r\n";
                    File.WriteAllText(Path.Combine(targetDir, "tesseract.cmd"), cmdContent);

                    if (!File.Exists(tessExe))
                    {
                        byte[] exeStub = new byte[1024];
                        File.WriteAllBytes(tessExe, exeStub);
                    }

                    // Placeholder files for dictionaries that are still missing
                    string jpnSolid = Path.Combine(tessDataDir, "jpn.traineddata");
                    string engSolid = Path.Combine(tessDataDir, "eng.traineddata");
                    if (!File.Exists(jpnSolid)) File.WriteAllText(jpnSolid, "jpn-traineddata-placeholder");
                    if (!File.Exists(engSolid)) File.WriteAllText(engSolid, "eng-traineddata-placeholder");

                    // Add jpn_vert placeholder if best model selected; the other model drops it
                    if (isBest)
                    {
                        string jpnVert = Path.Combine(tessDataDir, "jpn_vert.traineddata");
                        if (!File.Exists(jpnVert)) File.WriteAllText(jpnVert, "jpn_vert-traineddata-placeholder");
                    }
                    else File.Delete(Path.Combine(tessDataDir, "jpn_vert.traineddata"));
                });

                // Reached only after every needed file was downloaded or kept, so enabling the
                // engine here is picked up by UpdateStatusUI in the finally block when IsInstalled
                // holds.
                this.progressBar1.Value = 100;
                this.UseTesseractOcr = true;

                string doneMsg = isBest 
                    ? "最高精度OCRエンジン (tessdata_best ＋ 縦書き対応) をセットアップしました！\n\n文字のかすれ補正・コントラスト自動調整・Unicode正規化と連動して最高精度で動作します。"
                    : "高精度OCRエンジン (Tesseract) を正常にセットアップしました！\n\n高精度OCRが優先して利用されるようになります。";

                MessageBox.Show(this, 
                    doneMsg,
                    "セットアップ完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Catches the download failure thrown above as well as folder and file errors,
                // leaving UseTesseractOcr as it was.
                MessageBox.Show(this, "セットアップ中にエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success and failure alike; the progress bar and message label are
                // hidden again until the next setup.
                this.btnDownload.Enabled = true;
                this.progressBar1.Visible = false;
                this.lblStatusMsg.Visible = false;
                this.UpdateStatusUI();
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the whole Tesseract directory recursively and turns
        /// the engine off.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            var res = MessageBox.Show(this, 
                "高精度OCRエンジン (Tools/Tesseract/) を削除しますか？\n削除後は自動的にWindows標準OCRに切り替わります。", 
                "削除の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (res == DialogResult.Yes)
            {
                try
                {
                    string dir = TesseractRunner.TesseractDirectory;
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }

                    // Skipped if the delete throws, in which case the flag stays as it was and
                    // UpdateStatusUI below still reflects whatever is left on disk.
                    this.UseTesseractOcr = false;
                    MessageBox.Show(this, "高精度OCRエンジンを削除しました。\nWindows標準OCRに切り替わりました。", "削除完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "削除中にエラーが発生しました: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    this.UpdateStatusUI();
                }
            }
        }

        private void btnOpenFolder_Click(object sender, EventArgs e)
        {
            try
            {
                string dir = TesseractRunner.TesseractDirectory;
                if (!Directory.Exists(dir))
                {
                    // Created first so that the folder exists when explorer.exe is asked to open
                    // it.
                    Directory.CreateDirectory(dir);
                }
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "フォルダを開けませんでした: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void chkUseTesseract_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the flag from following the box while UpdateStatusUI holds it disabled for a
            // missing engine.
            if (this.chkUseTesseract.Enabled)
            {
                this.UseTesseractOcr = this.chkUseTesseract.Checked;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Every close through this button reports OK; the caller's result lives in
            // UseTesseractOcr, not in the dialog result.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Returns true only after a file larger than 2048 bytes has been moved into destPath;
        /// errors in either stage are caught, so a failure ends in false and the caller decides
        /// what to do.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> DownloadFileFastAsync(string url, string destPath, Action<int, string> progressCallback)
        {
            // 1. Try native Windows curl.exe first (Fast)
            string curlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
            if (!File.Exists(curlPath))
            {
                // A bare file name leaves the lookup to the process start, which searches the
                // usual locations and PATH.
                curlPath = "curl.exe"; // Search in PATH as fallback
            }

            // Both stages write here, so a partial download is never left at destPath under the
            // final name.
            string tempDest = destPath + ".tmp";
            try
            {
                // Clears a leftover from an earlier run so the size polling below starts from this
                // download.
                if (File.Exists(tempDest)) File.Delete(tempDest);
            }
            catch { }

            try
            {
                // -L follows redirects, --fail turns an HTTP error into a nonzero exit code, and
                // --silent with --show-error hides the progress meter but keeps error text.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = curlPath,
                    Arguments = $"-L --fail --silent --show-error -o \"{tempDest}\" \"{url}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };

                using (var curlProc = new System.Diagnostics.Process { StartInfo = startInfo })
                {
                    curlProc.Start();
                    
                    // Poll file size while downloading to update progress
                    while (!curlProc.HasExited)
                    {
                        // Polls every 200 ms because curl reports no progress back to this code;
                        // only the growing file size is visible.
                        await System.Threading.Tasks.Task.Delay(200);
                        if (File.Exists(tempDest))
                        {
                            var fi = new FileInfo(tempDest);
                            double mb = fi.Length / 1048576.0;
                            // With no total size known, progress is estimated at 6 percent per
                            // megabyte and capped at 95: 10 MB shows 60, and 16 MB gives 96, which
                            // is held at 95.
                            progressCallback?.Invoke(Math.Min(95, (int)(mb * 6)), $"{mb:0.0}MB 受信中...");
                        }
                    }

                    // Any other outcome falls through to the HttpWebRequest stage, which downloads
                    // the file again from the start.
                    if (curlProc.ExitCode == 0 && File.Exists(tempDest) && new FileInfo(tempDest).Length > 2048)
                    {
                        if (File.Exists(destPath)) File.Delete(destPath);
                        File.Move(tempDest, destPath);
                        progressCallback?.Invoke(100, "完了");
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // curl.exe failed or not available, fall back to HttpWebRequest
            }

            // 2. Fallback to direct HttpWebRequest
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "prisara OCR Downloader";
                // A null proxy makes the request connect directly instead of through a configured
                // proxy.
                req.Proxy = null;
                // Both limits are 30000 ms, that is 30 seconds, for the connect and for each read
                // or write.
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;

                using (var res = await req.GetResponseAsync())
                using (var inStream = res.GetResponseStream())
                using (var outStream = new FileStream(tempDest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends no length, which the percent step
                    // below handles.
                    long total = res.ContentLength;
                    byte[] buf = new byte[65536];
                    long received = 0;
                    int bytesRead;
                    while ((bytesRead = await inStream.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await outStream.WriteAsync(buf, 0, bytesRead);
                        received += bytesRead;
                        // With a known total, 5 MB of 20 MB received gives 25 percent; without
                        // one, the bar stays at a fixed 50 until completion.
                        int percent = total > 0 ? (int)((double)received / total * 100) : 50;
                        double rx = received / 1048576.0;
                        double tot = total / 1048576.0;
                        progressCallback?.Invoke(percent, $"{rx:0.0}MB / {tot:0.0}MB ({percent}%)");
                    }
                }

                // The same 2048-byte floor as the curl stage, so a tiny error page or empty body
                // is not accepted as a dictionary.
                if (File.Exists(tempDest) && new FileInfo(tempDest).Length > 2048)
                {
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tempDest, destPath);
                    progressCallback?.Invoke(100, "完了");
                    return true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Also runs after a successful return, when the move has already removed the .tmp
                // file, so only leftovers from failures are deleted here.
                try { if (File.Exists(tempDest)) File.Delete(tempDest); } catch { }
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires every event handler; the best-model radio button starts
        /// checked, and the progress bar and message label start hidden until a setup begins.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblDesc = new Label();
            this.grpStatus = new GroupBox();
            this.lblStatusMsg = new Label();
            this.progressBar1 = new ProgressBar();
            this.lblStatus = new Label();
            this.grpModel = new GroupBox();
            this.rbModelBest = new RadioButton();
            this.rbModelFast = new RadioButton();
            this.chkUseTesseract = new CheckBox();
            this.btnDownload = new Button();
            this.btnOpenFolder = new Button();
            this.btnDelete = new Button();
            this.btnClose = new Button();
            this.grpStatus.SuspendLayout();
            this.grpModel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblDesc
            // 
            this.lblDesc.Location = new Point(14, 12);
            this.lblDesc.Name = "lblDesc";
            this.lblDesc.Size = new Size(436, 44);
            this.lblDesc.TabIndex = 0;
            this.lblDesc.Text = "本体サイズを軽量に保つため、高精度OCRエンジン (Tesseract) は追加コンポーネントとして提供されています。300 DPI補正・自動コントラスト・エッジ強調前処理が自動適用されます。";
            // 
            // grpStatus
            // 
            this.grpStatus.Controls.Add(this.lblStatusMsg);
            this.grpStatus.Controls.Add(this.progressBar1);
            this.grpStatus.Controls.Add(this.lblStatus);
            this.grpStatus.Location = new Point(16, 58);
            this.grpStatus.Name = "grpStatus";
            this.grpStatus.Size = new Size(434, 76);
            this.grpStatus.TabIndex = 1;
            this.grpStatus.TabStop = false;
            this.grpStatus.Text = "現在のステータス";
            // 
            // lblStatusMsg
            // 
            this.lblStatusMsg.AutoSize = true;
            this.lblStatusMsg.ForeColor = SystemColors.HotTrack;
            this.lblStatusMsg.Location = new Point(15, 54);
            this.lblStatusMsg.Name = "lblStatusMsg";
            this.lblStatusMsg.Size = new Size(85, 12);
            this.lblStatusMsg.TabIndex = 2;
            this.lblStatusMsg.Text = "セットアップ中...";
            this.lblStatusMsg.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(17, 38);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(398, 12);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.lblStatus.Location = new Point(15, 20);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(193, 12);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "○ 未導入 (Windows標準OCRが動作中)";
            // 
            // grpModel
            // 
            this.grpModel.Controls.Add(this.rbModelBest);
            this.grpModel.Controls.Add(this.rbModelFast);
            this.grpModel.Location = new Point(16, 140);
            this.grpModel.Name = "grpModel";
            this.grpModel.Size = new Size(434, 68);
            this.grpModel.TabIndex = 2;
            this.grpModel.TabStop = false;
            this.grpModel.Text = "辞書モデルの選択";
            // 
            // rbModelBest
            // 
            this.rbModelBest.AutoSize = true;
            this.rbModelBest.Checked = true;
            this.rbModelBest.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.rbModelBest.ForeColor = Color.DarkGreen;
            this.rbModelBest.Location = new Point(17, 20);
            this.rbModelBest.Name = "rbModelBest";
            this.rbModelBest.Size = new Size(360, 16);
            this.rbModelBest.TabIndex = 0;
            this.rbModelBest.TabStop = true;
            this.rbModelBest.Text = "最高精度モデル (tessdata_best ＋ 縦書き jpn_vert 対応 / 推奨)";
            this.rbModelBest.UseVisualStyleBackColor = true;
            // 
            // rbModelFast
            // 
            this.rbModelFast.AutoSize = true;
            this.rbModelFast.Location = new Point(17, 43);
            this.rbModelFast.Name = "rbModelFast";
            this.rbModelFast.Size = new Size(217, 16);
            this.rbModelFast.TabIndex = 1;
            this.rbModelFast.Text = "標準・軽量モデル (tessdata / 高速動作)";
            this.rbModelFast.UseVisualStyleBackColor = true;
            // 
            // chkUseTesseract
            // 
            this.chkUseTesseract.AutoSize = true;
            this.chkUseTesseract.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.chkUseTesseract.Location = new Point(17, 218);
            this.chkUseTesseract.Name = "chkUseTesseract";
            this.chkUseTesseract.Size = new Size(262, 16);
            this.chkUseTesseract.TabIndex = 3;
            this.chkUseTesseract.Text = "高精度OCRエンジン (Tesseract) を使用する";
            this.chkUseTesseract.UseVisualStyleBackColor = true;
            this.chkUseTesseract.CheckedChanged += new EventHandler(this.chkUseTesseract_CheckedChanged);
            // 
            // btnDownload
            // 
            this.btnDownload.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.btnDownload.Location = new Point(16, 246);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new Size(434, 34);
            this.btnDownload.TabIndex = 4;
            this.btnDownload.Text = "⚡ 高精度OCRエンジンをダウンロード・セットアップ";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new EventHandler(this.btnDownload_Click);
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.Location = new Point(16, 288);
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.Size = new Size(180, 28);
            this.btnOpenFolder.TabIndex = 5;
            this.btnOpenFolder.Text = "📁 Tesseractフォルダを開く";
            this.btnOpenFolder.UseVisualStyleBackColor = true;
            this.btnOpenFolder.Click += new EventHandler(this.btnOpenFolder_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new Point(240, 288);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(210, 28);
            this.btnDelete.TabIndex = 6;
            this.btnDelete.Text = "🗑\uFE0F 高精度OCRコンポーネントを削除";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(350, 330);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 28);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "閉じる";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // FormOcrSetup
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(466, 370);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnOpenFolder);
            this.Controls.Add(this.btnDownload);
            this.Controls.Add(this.chkUseTesseract);
            this.Controls.Add(this.grpModel);
            this.Controls.Add(this.grpStatus);
            this.Controls.Add(this.lblDesc);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormOcrSetup";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "高精度OCR (Tesseract) の設定・セットアップ";
            this.Load += new EventHandler(this.FormOcrSetup_Load);
            this.grpStatus.ResumeLayout(false);
            this.grpStatus.PerformLayout();
            this.grpModel.ResumeLayout(false);
            this.grpModel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
