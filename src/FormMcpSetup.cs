/*
 * Starts, stops and displays the local SSE MCP server held in the shared McpSseServer.Instance,
 * and shows the command line a client would use to launch the stdio server. Each status refresh
 * reads Instance afresh, so the dialog also shows a server started earlier. While a server runs,
 * the workspace, read-only and port inputs are locked and filled from it. UpdateStatusUI rebuilds
 * the command line as its last step, and edits to the workspace text or read-only box rebuild it
 * through Settings_Changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using prisara.Mcp;

namespace prisara
{
    /// <summary>
    /// MCP サーバー (AI連携) の設定。SSE サーバーはダイアログを閉じても動き続け、再度開くと実行中の状態を表示する。
    /// </summary>
    public class FormMcpSetup : Form
    {
        /// <summary>
        /// Stays null here; Dispose only disposes it when it is set.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Label lblDesc;
        private GroupBox grpSse;
        private Label lblWorkspace;
        private TextBox txtWorkspace;
        private Button btnBrowse;
        private CheckBox chkReadOnly;
        private Label lblPort;
        private NumericUpDown numPort;
        private Button btnStartStop;
        private Label lblStatus;
        private TextBox txtSseUrl;
        private Label lblServerInfo;
        private Button btnOpenStatus;
        private GroupBox grpStdio;
        private Label lblStdioDesc;
        private TextBox txtCommand;
        private Button btnClose;

        public FormMcpSetup()
        {
            this.InitializeComponent();
        }

        private void FormMcpSetup_Load(object sender, EventArgs e)
        {
            // Setting txtWorkspace.Text fires TextChanged, so the command line is rebuilt once
            // before UpdateStatusUI runs.
            McpSseServer server = McpSseServer.Instance;
            if (server != null && server.IsRunning)
            {
                this.txtWorkspace.Text = server.WorkspaceDir;
                this.chkReadOnly.Checked = server.IsReadOnly;
                this.numPort.Value = server.ActualPort;
            }
            else
            {
                // Default for a stopped server; numPort keeps the McpSseServer.DefaultPort value
                // set in InitializeComponent.
                this.txtWorkspace.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            this.UpdateStatusUI();
        }

        private void UpdateStatusUI()
        {
            McpSseServer server = McpSseServer.Instance;
            bool running = server != null && server.IsRunning;

            // Inputs are locked while running because the start handler reads them only when it
            // creates a server, so edits would not reach the live one.
            this.txtWorkspace.Enabled = !running;
            this.btnBrowse.Enabled = !running;
            this.chkReadOnly.Enabled = !running;
            this.numPort.Enabled = !running;
            this.btnOpenStatus.Enabled = running;

            if (running)
            {
                this.lblStatus.Text = "● 実行中";
                this.lblStatus.ForeColor = Color.DarkGreen;
                this.btnStartStop.Text = "■ サーバー停止";
                this.txtSseUrl.Text = server.SseUrl;
                // The "\n" splits the label into a workspace line and a mode line.
                this.lblServerInfo.Text = "ワークスペース: " + server.WorkspaceDir + "\nモード: " + (server.IsReadOnly ? "読み取り専用" : "読み書き可能");
            }
            else
            {
                this.lblStatus.Text = "○ 停止中";
                this.lblStatus.ForeColor = Color.DimGray;
                this.btnStartStop.Text = "▶ サーバー開始";
                this.txtSseUrl.Text = "";
                this.lblServerInfo.Text = "";
            }
            this.UpdateCommandLine();
        }

        /// <summary>
        /// MCPクライアントの設定に書く stdio サーバーの起動コマンドを表示する。Mono で動いているときは mono から起動する。
        /// </summary>
        private void UpdateCommandLine()
        {
            // Type.GetType("Mono.Runtime") is non-null only on Mono. With read-only on, the result
            // has the form "<exe>" /mcp /workspace "<folder>" /readonly, with both paths wrapped
            // in double quotes.
            this.txtCommand.Text = (Type.GetType("Mono.Runtime") != null ? "mono " : "") + "\"" + Application.ExecutablePath + "\" /mcp /workspace \"" + this.txtWorkspace.Text + "\"" + (this.chkReadOnly.Checked ? " /readonly" : "");
        }

        private void btnStartStop_Click(object sender, EventArgs e)
        {
            McpSseServer server = McpSseServer.Instance;
            if (server != null && server.IsRunning)
            {
                server.Stop();
            }
            else
            {
                try
                {
                    // A new server is built from the current inputs on each start; the status
                    // shown afterwards comes from McpSseServer.Instance, not from this local.
                    server = new McpSseServer(this.txtWorkspace.Text, (int)this.numPort.Value, this.chkReadOnly.Checked);
                    string error;
                    // A failure can surface in two ways: Start returns false with a message, or
                    // the constructor or Start throws. Both cases show the same error dialog.
                    if (!server.Start(out error))
                    {
                        MessageBox.Show(this, "サーバーを開始できませんでした:\n" + error, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "サーバーを開始できませんでした:\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Runs after either branch, including a failed start, so the button text and lock
            // state follow whatever Instance reports.
            this.UpdateStatusUI();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "ワークスペースフォルダを選択してください";
                // Opens the picker at the folder currently typed; choosing OK sets the text, which
                // fires TextChanged and rebuilds the command line.
                dlg.SelectedPath = this.txtWorkspace.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    this.txtWorkspace.Text = dlg.SelectedPath;
                }
            }
        }

        private void btnOpenStatus_Click(object sender, EventArgs e)
        {
            McpSseServer server = McpSseServer.Instance;
            // The button is enabled only while running, but Instance is still checked for null
            // before use.
            if (server == null) return;
            try
            {
                // Hands the status URL to the shell to open; a failure is shown in a message
                // instead of propagating.
                System.Diagnostics.Process.Start(server.StatusUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "ステータスページを開けませんでした: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wired to txtWorkspace.TextChanged and chkReadOnly.CheckedChanged, so the command line
        /// tracks edits even while the server is stopped.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e)
        {
            this.UpdateCommandLine();
        }

        /// <summary>
        /// Closes the dialog only; nothing here stops the server.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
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
        /// Layout and event wiring only; numPort starts at McpSseServer.DefaultPort within 1 to
        /// 65535, and txtSseUrl and txtCommand are read-only so they can be copied but not edited.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblDesc = new Label();
            this.grpSse = new GroupBox();
            this.lblWorkspace = new Label();
            this.txtWorkspace = new TextBox();
            this.btnBrowse = new Button();
            this.chkReadOnly = new CheckBox();
            this.lblPort = new Label();
            this.numPort = new NumericUpDown();
            this.btnStartStop = new Button();
            this.lblStatus = new Label();
            this.txtSseUrl = new TextBox();
            this.lblServerInfo = new Label();
            this.btnOpenStatus = new Button();
            this.grpStdio = new GroupBox();
            this.lblStdioDesc = new Label();
            this.txtCommand = new TextBox();
            this.btnClose = new Button();
            this.grpSse.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
            this.grpStdio.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblDesc
            // 
            this.lblDesc.Location = new Point(14, 12);
            this.lblDesc.Name = "lblDesc";
            this.lblDesc.Size = new Size(456, 30);
            this.lblDesc.TabIndex = 0;
            this.lblDesc.Text = "AIクライアントから MCP (Model Context Protocol) 経由で、ワークスペースフォルダ内のPDFを結合・分割・テキスト抽出などで操作できます。";
            // 
            // grpSse
            // 
            this.grpSse.Controls.Add(this.lblWorkspace);
            this.grpSse.Controls.Add(this.txtWorkspace);
            this.grpSse.Controls.Add(this.btnBrowse);
            this.grpSse.Controls.Add(this.chkReadOnly);
            this.grpSse.Controls.Add(this.lblPort);
            this.grpSse.Controls.Add(this.numPort);
            this.grpSse.Controls.Add(this.btnStartStop);
            this.grpSse.Controls.Add(this.lblStatus);
            this.grpSse.Controls.Add(this.txtSseUrl);
            this.grpSse.Controls.Add(this.lblServerInfo);
            this.grpSse.Controls.Add(this.btnOpenStatus);
            this.grpSse.Location = new Point(16, 48);
            this.grpSse.Name = "grpSse";
            this.grpSse.Size = new Size(454, 232);
            this.grpSse.TabIndex = 1;
            this.grpSse.TabStop = false;
            this.grpSse.Text = "ローカル SSE サーバー (http://localhost)";
            // 
            // lblWorkspace
            // 
            this.lblWorkspace.AutoSize = true;
            this.lblWorkspace.Location = new Point(15, 22);
            this.lblWorkspace.Name = "lblWorkspace";
            this.lblWorkspace.Size = new Size(113, 12);
            this.lblWorkspace.TabIndex = 0;
            this.lblWorkspace.Text = "ワークスペースフォルダ:";
            // 
            // txtWorkspace
            // 
            this.txtWorkspace.Location = new Point(17, 40);
            this.txtWorkspace.Name = "txtWorkspace";
            this.txtWorkspace.Size = new Size(340, 19);
            this.txtWorkspace.TabIndex = 1;
            this.txtWorkspace.TextChanged += new EventHandler(this.Settings_Changed);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new Point(363, 38);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(75, 23);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "参照...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            // 
            // chkReadOnly
            // 
            this.chkReadOnly.AutoSize = true;
            this.chkReadOnly.Location = new Point(17, 68);
            this.chkReadOnly.Name = "chkReadOnly";
            this.chkReadOnly.Size = new Size(280, 16);
            this.chkReadOnly.TabIndex = 3;
            this.chkReadOnly.Text = "読み取り専用 (ファイルを書き込むツールを禁止する)";
            this.chkReadOnly.UseVisualStyleBackColor = true;
            this.chkReadOnly.CheckedChanged += new EventHandler(this.Settings_Changed);
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new Point(15, 96);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new Size(35, 12);
            this.lblPort.TabIndex = 4;
            this.lblPort.Text = "ポート:";
            // 
            // numPort
            // 
            this.numPort.Location = new Point(60, 93);
            this.numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numPort.Name = "numPort";
            this.numPort.Size = new Size(80, 19);
            this.numPort.TabIndex = 5;
            this.numPort.Value = new decimal(new int[] { McpSseServer.DefaultPort, 0, 0, 0 });
            // 
            // btnStartStop
            // 
            this.btnStartStop.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.btnStartStop.Location = new Point(288, 88);
            this.btnStartStop.Name = "btnStartStop";
            this.btnStartStop.Size = new Size(150, 28);
            this.btnStartStop.TabIndex = 6;
            this.btnStartStop.Text = "▶ サーバー開始";
            this.btnStartStop.UseVisualStyleBackColor = true;
            this.btnStartStop.Click += new EventHandler(this.btnStartStop_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.lblStatus.Location = new Point(15, 128);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(53, 12);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.Text = "○ 停止中";
            // 
            // txtSseUrl
            // 
            this.txtSseUrl.Location = new Point(90, 125);
            this.txtSseUrl.Name = "txtSseUrl";
            this.txtSseUrl.ReadOnly = true;
            this.txtSseUrl.Size = new Size(348, 19);
            this.txtSseUrl.TabIndex = 8;
            // 
            // lblServerInfo
            // 
            this.lblServerInfo.Location = new Point(15, 152);
            this.lblServerInfo.Name = "lblServerInfo";
            this.lblServerInfo.Size = new Size(423, 36);
            this.lblServerInfo.TabIndex = 9;
            // 
            // btnOpenStatus
            // 
            this.btnOpenStatus.Location = new Point(17, 194);
            this.btnOpenStatus.Name = "btnOpenStatus";
            this.btnOpenStatus.Size = new Size(200, 26);
            this.btnOpenStatus.TabIndex = 10;
            this.btnOpenStatus.Text = "ステータスページを開く";
            this.btnOpenStatus.UseVisualStyleBackColor = true;
            this.btnOpenStatus.Click += new EventHandler(this.btnOpenStatus_Click);
            // 
            // grpStdio
            // 
            this.grpStdio.Controls.Add(this.lblStdioDesc);
            this.grpStdio.Controls.Add(this.txtCommand);
            this.grpStdio.Location = new Point(16, 288);
            this.grpStdio.Name = "grpStdio";
            this.grpStdio.Size = new Size(454, 78);
            this.grpStdio.TabIndex = 2;
            this.grpStdio.TabStop = false;
            this.grpStdio.Text = "stdio サーバー (MCPクライアントの設定用)";
            // 
            // lblStdioDesc
            // 
            this.lblStdioDesc.AutoSize = true;
            this.lblStdioDesc.Location = new Point(15, 20);
            this.lblStdioDesc.Name = "lblStdioDesc";
            this.lblStdioDesc.Size = new Size(317, 12);
            this.lblStdioDesc.TabIndex = 0;
            this.lblStdioDesc.Text = "MCPクライアントには次のコマンドラインを登録してください:";
            // 
            // txtCommand
            // 
            this.txtCommand.Location = new Point(17, 42);
            this.txtCommand.Name = "txtCommand";
            this.txtCommand.ReadOnly = true;
            this.txtCommand.Size = new Size(421, 19);
            this.txtCommand.TabIndex = 1;
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(370, 378);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 28);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "閉じる";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // FormMcpSetup
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(486, 418);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.grpStdio);
            this.Controls.Add(this.grpSse);
            this.Controls.Add(this.lblDesc);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMcpSetup";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "MCPサーバー (AI連携) の設定";
            this.Load += new EventHandler(this.FormMcpSetup_Load);
            this.grpSse.ResumeLayout(false);
            this.grpSse.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
            this.grpStdio.ResumeLayout(false);
            this.grpStdio.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
