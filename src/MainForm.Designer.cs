using System;
using System.Drawing;
using System.Windows.Forms;

namespace prisara
{
    partial class MainForm
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new MenuStrip();
            this.toolStripMenuItem1 = new ToolStripMenuItem();
            this.対象ファイルを追加FToolStripMenuItem = new ToolStripMenuItem();
            this.加工AToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem2 = new ToolStripMenuItem();
            this.toolStripMenuItem3 = new ToolStripMenuItem();
            this.toolStripMenuItem4 = new ToolStripSeparator();
            this.抽出LToolStripMenuItem = new ToolStripMenuItem();
            this.分割SToolStripMenuItem = new ToolStripMenuItem();
            this.ページ指定SToolStripMenuItem = new ToolStripMenuItem();
            this.削除DToolStripMenuItem = new ToolStripMenuItem();
            this.回転MToolStripMenuItem = new ToolStripMenuItem();
            this.左回転LToolStripMenuItem = new ToolStripMenuItem();
            this.右回転RToolStripMenuItem = new ToolStripMenuItem();
            this.回転RToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem6 = new ToolStripSeparator();
            this.toolStripMenuItem5 = new ToolStripMenuItem();
            this.パスワード設定WToolStripMenuItem = new ToolStripMenuItem();
            this.pDFプロパティ設定SToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.軽量化圧縮ToolStripMenuItem = new ToolStripMenuItem();
            this.画質優先ToolStripMenuItem = new ToolStripMenuItem();
            this.サイズ優先ToolStripMenuItem = new ToolStripMenuItem();
            this.白黒スキャン用ToolStripMenuItem = new ToolStripMenuItem();
            this.画像を抽出EToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator6 = new ToolStripSeparator();
            this.denchohoToolStripMenuItem = new ToolStripMenuItem();
            this.visualEditorToolStripMenuItem = new ToolStripMenuItem();
            this.オプションToolStripMenuItem = new ToolStripMenuItem();
            this.outputSameDirToolStripMenuItem = new ToolStripMenuItem();
            this.outputSelectDirToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparatorOptions1 = new ToolStripSeparator();
            this.autoNamingToolStripMenuItem = new ToolStripMenuItem();
            this.manualNamingToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparatorOptions2 = new ToolStripSeparator();
            this.preview_m = new ToolStripMenuItem();
            this.toolStripSeparatorOptionsOcr = new ToolStripSeparator();
            this.useTesseractOcrToolStripMenuItem = new ToolStripMenuItem();
            this.ocrSetupToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparatorOptionsMcp = new ToolStripSeparator();
            this.mcpSetupToolStripMenuItem = new ToolStripMenuItem();
            this.toolStrip1 = new ToolStrip();
            this.toolStripButton1 = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.toolStripButton2 = new ToolStripButton();
            this.toolStripButton3 = new ToolStripButton();
            this.toolStripButton4 = new ToolStripButton();
            this.toolStripButton5 = new ToolStripButton();
            this.toolStripButton6 = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.toolStripButton7 = new ToolStripButton();
            this.toolStripButton8 = new ToolStripButton();
            this.toolStripDropDownButtonCompress = new ToolStripDropDownButton();
            this.toolStripButton9 = new ToolStripButton();
            this.toolStripButton10 = new ToolStripButton();
            this.listView1 = new ListView();
            this.col_filename = new ColumnHeader();
            this.col_pathname = new ColumnHeader();
            this.col_date = new ColumnHeader();
            this.panel1 = new Panel();
            this.checkBox1 = new CheckBox();
            this.button1 = new Button();
            this.ok_flag = new Label();
            this.statusStrip1 = new StatusStrip();
            this.statusLabelMessage = new ToolStripStatusLabel();
            this.progressBar1 = new ToolStripProgressBar();
            this.openFileDialog1 = new OpenFileDialog();
            this.saveFileDialog1 = new SaveFileDialog();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.menuStrip1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripMenuItem1,
            this.加工AToolStripMenuItem,
            this.オプションToolStripMenuItem});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(900, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.DropDownItems.AddRange(new ToolStripItem[] {
            this.対象ファイルを追加FToolStripMenuItem});
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Text = "ファイル(&F)";
            // 
            // 対象ファイルを追加FToolStripMenuItem
            // 
            this.対象ファイルを追加FToolStripMenuItem.Name = "対象ファイルを追加FToolStripMenuItem";
            this.対象ファイルを追加FToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.O)));
            this.対象ファイルを追加FToolStripMenuItem.Text = "対象ファイルを追加(&F)...";
            this.対象ファイルを追加FToolStripMenuItem.Click += new EventHandler(this.AddFilesToolStripMenuItem_Click);
            // 
            // 加工AToolStripMenuItem
            // 
            this.加工AToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.toolStripMenuItem2,
            this.toolStripMenuItem3,
            this.toolStripMenuItem4,
            this.抽出LToolStripMenuItem,
            this.分割SToolStripMenuItem,
            this.ページ指定SToolStripMenuItem,
            this.削除DToolStripMenuItem,
            this.回転MToolStripMenuItem,
            this.toolStripMenuItem6,
            this.toolStripMenuItem5,
            this.パスワード設定WToolStripMenuItem,
            this.pDFプロパティ設定SToolStripMenuItem,
            this.toolStripSeparator3,
            this.軽量化圧縮ToolStripMenuItem,
            this.画像を抽出EToolStripMenuItem,
            this.toolStripSeparator6,
            this.denchohoToolStripMenuItem,
            this.visualEditorToolStripMenuItem});
            this.加工AToolStripMenuItem.Name = "加工AToolStripMenuItem";
            this.加工AToolStripMenuItem.Text = "加工(&A)";
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Text = "結合(&J)";
            this.toolStripMenuItem2.Click += new EventHandler(this.JoinToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Text = "ページ追加(&P)";
            this.toolStripMenuItem3.Click += new EventHandler(this.AddPageToolStripMenuItem_Click);
            // 
            // 抽出LToolStripMenuItem
            // 
            this.抽出LToolStripMenuItem.Name = "抽出LToolStripMenuItem";
            this.抽出LToolStripMenuItem.Text = "抽出(&L)";
            this.抽出LToolStripMenuItem.Click += new EventHandler(this.PullToolStripMenuItem_Click);
            // 
            // 分割SToolStripMenuItem
            // 
            this.分割SToolStripMenuItem.Name = "分割SToolStripMenuItem";
            this.分割SToolStripMenuItem.Text = "分割(&S)";
            this.分割SToolStripMenuItem.Click += new EventHandler(this.SplitToolStripMenuItem_Click);
            // 
            // ページ指定SToolStripMenuItem
            // 
            this.ページ指定SToolStripMenuItem.Name = "ページ指定SToolStripMenuItem";
            this.ページ指定SToolStripMenuItem.Text = "ページ指定(&G)";
            this.ページ指定SToolStripMenuItem.Click += new EventHandler(this.PickOutToolStripMenuItem_Click);
            // 
            // 削除DToolStripMenuItem
            // 
            this.削除DToolStripMenuItem.Name = "削除DToolStripMenuItem";
            this.削除DToolStripMenuItem.Text = "削除(&D)";
            this.削除DToolStripMenuItem.Click += new EventHandler(this.DeleteToolStripMenuItem_Click);
            // 
            // 回転MToolStripMenuItem
            // 
            this.回転MToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.左回転LToolStripMenuItem,
            this.右回転RToolStripMenuItem,
            this.回転RToolStripMenuItem});
            this.回転MToolStripMenuItem.Name = "回転MToolStripMenuItem";
            this.回転MToolStripMenuItem.Text = "回転(&M)";
            // 
            // 左回転LToolStripMenuItem
            // 
            this.左回転LToolStripMenuItem.Name = "左回転LToolStripMenuItem";
            this.左回転LToolStripMenuItem.Text = "左回転(&L)";
            this.左回転LToolStripMenuItem.Click += new EventHandler(this.RotateLeftToolStripMenuItem_Click);
            // 
            // 右回転RToolStripMenuItem
            // 
            this.右回転RToolStripMenuItem.Name = "右回転RToolStripMenuItem";
            this.右回転RToolStripMenuItem.Text = "右回転(&R)";
            this.右回転RToolStripMenuItem.Click += new EventHandler(this.RotateRightToolStripMenuItem_Click);
            // 
            // 回転RToolStripMenuItem
            // 
            this.回転RToolStripMenuItem.Name = "回転RToolStripMenuItem";
            this.回転RToolStripMenuItem.Text = "180°回転(&T)";
            this.回転RToolStripMenuItem.Click += new EventHandler(this.Rotate180ToolStripMenuItem_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Text = "ヘッダー・フッター(&H)";
            this.toolStripMenuItem5.Click += new EventHandler(this.HeaderFooterToolStripMenuItem_Click);
            // 
            // パスワード設定WToolStripMenuItem
            // 
            this.パスワード設定WToolStripMenuItem.Name = "パスワード設定WToolStripMenuItem";
            this.パスワード設定WToolStripMenuItem.Text = "パスワード設定(&W)";
            this.パスワード設定WToolStripMenuItem.Click += new EventHandler(this.PasswordToolStripMenuItem_Click);
            // 
            // pDFプロパティ設定SToolStripMenuItem
            // 
            this.pDFプロパティ設定SToolStripMenuItem.Name = "pDFプロパティ設定SToolStripMenuItem";
            this.pDFプロパティ設定SToolStripMenuItem.Text = "PDFプロパティ設定(&I)";
            this.pDFプロパティ設定SToolStripMenuItem.Click += new EventHandler(this.PropertyToolStripMenuItem_Click);
            // 
            // 軽量化圧縮ToolStripMenuItem
            // 
            this.軽量化圧縮ToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.画質優先ToolStripMenuItem,
            this.サイズ優先ToolStripMenuItem,
            this.白黒スキャン用ToolStripMenuItem});
            this.軽量化圧縮ToolStripMenuItem.Name = "軽量化圧縮ToolStripMenuItem";
            this.軽量化圧縮ToolStripMenuItem.Text = "軽量化圧縮(&C)";
            // 
            // 画質優先ToolStripMenuItem
            // 
            this.画質優先ToolStripMenuItem.Name = "画質優先ToolStripMenuItem";
            this.画質優先ToolStripMenuItem.Text = "画質優先";
            this.画質優先ToolStripMenuItem.Click += new EventHandler(this.CompressQualityToolStripMenuItem_Click);
            // 
            // サイズ優先ToolStripMenuItem
            // 
            this.サイズ優先ToolStripMenuItem.Name = "サイズ優先ToolStripMenuItem";
            this.サイズ優先ToolStripMenuItem.Text = "サイズ優先";
            this.サイズ優先ToolStripMenuItem.Click += new EventHandler(this.CompressSizeToolStripMenuItem_Click);
            // 
            // 白黒スキャン用ToolStripMenuItem
            // 
            this.白黒スキャン用ToolStripMenuItem.Name = "白黒スキャン用ToolStripMenuItem";
            this.白黒スキャン用ToolStripMenuItem.Text = "白黒スキャン用";
            this.白黒スキャン用ToolStripMenuItem.Click += new EventHandler(this.CompressBwToolStripMenuItem_Click);
            // 
            // 画像を抽出EToolStripMenuItem
            // 
            this.画像を抽出EToolStripMenuItem.Name = "画像を抽出EToolStripMenuItem";
            this.画像を抽出EToolStripMenuItem.Text = "画像を抽出(&E)";
            this.画像を抽出EToolStripMenuItem.Click += new EventHandler(this.ExtractImagesToolStripMenuItem_Click);
            // 
            // denchohoToolStripMenuItem
            // 
            this.denchohoToolStripMenuItem.Name = "denchohoToolStripMenuItem";
            this.denchohoToolStripMenuItem.Text = "電帳法リネーム・索引登録(&K)";
            this.denchohoToolStripMenuItem.Click += new EventHandler(this.denchohoToolStripMenuItem_Click);
            // 
            // visualEditorToolStripMenuItem
            // 
            this.visualEditorToolStripMenuItem.Name = "visualEditorToolStripMenuItem";
            this.visualEditorToolStripMenuItem.Text = "ビジュアルエディタ(&V)";
            this.visualEditorToolStripMenuItem.Click += new EventHandler(this.visualEditorToolStripMenuItem_Click);
            // 
            // オプションToolStripMenuItem
            // 
            this.オプションToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.outputSameDirToolStripMenuItem,
            this.outputSelectDirToolStripMenuItem,
            this.toolStripSeparatorOptions1,
            this.autoNamingToolStripMenuItem,
            this.manualNamingToolStripMenuItem,
            this.toolStripSeparatorOptions2,
            this.preview_m,
            this.toolStripSeparatorOptionsOcr,
            this.useTesseractOcrToolStripMenuItem,
            this.ocrSetupToolStripMenuItem,
            this.toolStripSeparatorOptionsMcp,
            this.mcpSetupToolStripMenuItem});
            this.オプションToolStripMenuItem.Name = "オプションToolStripMenuItem";
            this.オプションToolStripMenuItem.Text = "オプション(&O)";
            // 
            // outputSameDirToolStripMenuItem
            // 
            this.outputSameDirToolStripMenuItem.Checked = true;
            this.outputSameDirToolStripMenuItem.Name = "outputSameDirToolStripMenuItem";
            this.outputSameDirToolStripMenuItem.Text = "元ファイルと同じフォルダに保存";
            this.outputSameDirToolStripMenuItem.Click += new EventHandler(this.outputSameDirToolStripMenuItem_Click);
            // 
            // outputSelectDirToolStripMenuItem
            // 
            this.outputSelectDirToolStripMenuItem.Name = "outputSelectDirToolStripMenuItem";
            this.outputSelectDirToolStripMenuItem.Text = "指定したフォルダに保存...";
            this.outputSelectDirToolStripMenuItem.Click += new EventHandler(this.outputSelectDirToolStripMenuItem_Click);
            // 
            // autoNamingToolStripMenuItem
            // 
            this.autoNamingToolStripMenuItem.Checked = true;
            this.autoNamingToolStripMenuItem.Name = "autoNamingToolStripMenuItem";
            this.autoNamingToolStripMenuItem.Text = "ファイル名を自動で付ける";
            this.autoNamingToolStripMenuItem.Click += new EventHandler(this.autoNamingToolStripMenuItem_Click);
            // 
            // manualNamingToolStripMenuItem
            // 
            this.manualNamingToolStripMenuItem.Name = "manualNamingToolStripMenuItem";
            this.manualNamingToolStripMenuItem.Text = "保存時にファイル名を指定する";
            this.manualNamingToolStripMenuItem.Click += new EventHandler(this.manualNamingToolStripMenuItem_Click);
            // 
            // preview_m
            // 
            this.preview_m.CheckOnClick = true;
            this.preview_m.Name = "preview_m";
            this.preview_m.Text = "保存後にプレビューする";
            this.preview_m.Click += new EventHandler(this.preview_m_Click);
            // 
            // useTesseractOcrToolStripMenuItem
            // 
            this.useTesseractOcrToolStripMenuItem.CheckOnClick = true;
            this.useTesseractOcrToolStripMenuItem.Name = "useTesseractOcrToolStripMenuItem";
            this.useTesseractOcrToolStripMenuItem.Text = "高精度OCR (Tesseract) を使用する";
            this.useTesseractOcrToolStripMenuItem.Click += new EventHandler(this.useTesseractOcrToolStripMenuItem_Click);
            // 
            // ocrSetupToolStripMenuItem
            // 
            this.ocrSetupToolStripMenuItem.Name = "ocrSetupToolStripMenuItem";
            this.ocrSetupToolStripMenuItem.Text = "高精度OCRのセットアップ...";
            this.ocrSetupToolStripMenuItem.Click += new EventHandler(this.ocrSetupToolStripMenuItem_Click);
            // 
            // mcpSetupToolStripMenuItem
            // 
            this.mcpSetupToolStripMenuItem.Name = "mcpSetupToolStripMenuItem";
            this.mcpSetupToolStripMenuItem.Text = "AI連携 (MCP) の設定...";
            this.mcpSetupToolStripMenuItem.Click += new EventHandler(this.mcpSetupToolStripMenuItem_Click);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripButton1,
            this.toolStripSeparator1,
            this.toolStripButton2,
            this.toolStripButton3,
            this.toolStripButton4,
            this.toolStripButton5,
            this.toolStripButton6,
            this.toolStripSeparator2,
            this.toolStripButton7,
            this.toolStripButton8,
            this.toolStripDropDownButtonCompress,
            this.toolStripButton9,
            this.toolStripButton10});
            this.toolStrip1.Location = new Point(0, 24);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(900, 39);
            this.toolStrip1.TabIndex = 1;
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Text = "追加";
            this.toolStripButton1.ToolTipText = "対象ファイルを追加";
            this.toolStripButton1.Click += new EventHandler(this.AddFilesToolStripMenuItem_Click);
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Text = "結合";
            this.toolStripButton2.Click += new EventHandler(this.JoinToolStripMenuItem_Click);
            // 
            // toolStripButton3
            // 
            this.toolStripButton3.Name = "toolStripButton3";
            this.toolStripButton3.Text = "抽出";
            this.toolStripButton3.Click += new EventHandler(this.PullToolStripMenuItem_Click);
            // 
            // toolStripButton4
            // 
            this.toolStripButton4.Name = "toolStripButton4";
            this.toolStripButton4.Text = "分割";
            this.toolStripButton4.Click += new EventHandler(this.SplitToolStripMenuItem_Click);
            // 
            // toolStripButton5
            // 
            this.toolStripButton5.Name = "toolStripButton5";
            this.toolStripButton5.Text = "削除";
            this.toolStripButton5.Click += new EventHandler(this.DeleteToolStripMenuItem_Click);
            // 
            // toolStripButton6
            // 
            this.toolStripButton6.Name = "toolStripButton6";
            this.toolStripButton6.Text = "右回転";
            this.toolStripButton6.Click += new EventHandler(this.RotateRightToolStripMenuItem_Click);
            // 
            // toolStripButton7
            // 
            this.toolStripButton7.Name = "toolStripButton7";
            this.toolStripButton7.Text = "ヘッダー・フッター";
            this.toolStripButton7.Click += new EventHandler(this.HeaderFooterToolStripMenuItem_Click);
            // 
            // toolStripButton8
            // 
            this.toolStripButton8.Name = "toolStripButton8";
            this.toolStripButton8.Text = "パスワード";
            this.toolStripButton8.Click += new EventHandler(this.PasswordToolStripMenuItem_Click);
            // 
            // toolStripDropDownButtonCompress
            // 
            this.toolStripDropDownButtonCompress.DropDownItems.AddRange(new ToolStripItem[] {
            new ToolStripMenuItem("画質優先", null, new EventHandler(this.CompressQualityToolStripMenuItem_Click)),
            new ToolStripMenuItem("サイズ優先", null, new EventHandler(this.CompressSizeToolStripMenuItem_Click)),
            new ToolStripMenuItem("白黒スキャン用", null, new EventHandler(this.CompressBwToolStripMenuItem_Click))});
            this.toolStripDropDownButtonCompress.Name = "toolStripDropDownButtonCompress";
            this.toolStripDropDownButtonCompress.Text = "軽量化";
            // 
            // toolStripButton9
            // 
            this.toolStripButton9.Name = "toolStripButton9";
            this.toolStripButton9.Text = "電帳法";
            this.toolStripButton9.Click += new EventHandler(this.denchohoToolStripMenuItem_Click);
            // 
            // toolStripButton10
            // 
            this.toolStripButton10.Name = "toolStripButton10";
            this.toolStripButton10.Text = "ビジュアルエディタ";
            this.toolStripButton10.Click += new EventHandler(this.visualEditorToolStripMenuItem_Click);
            // 
            // listView1
            // 
            this.listView1.AllowDrop = true;
            this.listView1.Columns.AddRange(new ColumnHeader[] {
            this.col_filename,
            this.col_pathname,
            this.col_date});
            this.listView1.Dock = DockStyle.Fill;
            this.listView1.FullRowSelect = true;
            this.listView1.HideSelection = false;
            this.listView1.Name = "listView1";
            this.listView1.TabIndex = 2;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = View.Details;
            this.listView1.ColumnClick += new ColumnClickEventHandler(this.listView1_ColumnClick);
            this.listView1.DragDrop += new DragEventHandler(this.listView1_DragDrop);
            this.listView1.DragEnter += new DragEventHandler(this.listView1_DragEnter);
            // 
            // col_filename
            // 
            this.col_filename.Text = "ファイル名";
            this.col_filename.Width = 240;
            // 
            // col_pathname
            // 
            this.col_pathname.Text = "パス名";
            this.col_pathname.Width = 480;
            // 
            // col_date
            // 
            this.col_date.Text = "日付";
            this.col_date.Width = 140;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.checkBox1);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.ok_flag);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(900, 36);
            this.panel1.TabIndex = 3;
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new Point(12, 9);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "結合時にファイルごとのしおりを作成する";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.button1.Location = new Point(778, 5);
            this.button1.Name = "button1";
            this.button1.Size = new Size(110, 26);
            this.button1.TabIndex = 1;
            this.button1.Text = "▼ 下へ移動";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.Button1Click);
            // 
            // ok_flag
            // 
            this.ok_flag.Name = "ok_flag";
            this.ok_flag.Visible = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.statusLabelMessage,
            this.progressBar1});
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(900, 22);
            this.statusStrip1.TabIndex = 4;
            // 
            // statusLabelMessage
            // 
            this.statusLabelMessage.Name = "statusLabelMessage";
            this.statusLabelMessage.Spring = true;
            this.statusLabelMessage.Text = "ファイルを追加してください。";
            this.statusLabelMessage.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // progressBar1
            // 
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(150, 16);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "PDFファイル (*.pdf)|*.pdf|すべてのファイル (*.*)|*.*";
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.Title = "対象ファイルを追加";
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.Filter = "PDFファイル (*.pdf)|*.pdf";
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "出力先フォルダを選択してください。";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(900, 560);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "prisara";
            this.Load += new EventHandler(this.MainForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
