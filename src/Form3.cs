/*
 * Builds a header/footer settings dialog entirely in code and exposes every input as a public
 * field for the caller to read after it closes. Side lays out one group box and returns its
 * controls in a fixed order. InitializeComponent then casts them by index into the h_* or f_*
 * fields, so the two methods must change together. The caller sets mainform, and may set
 * InitialEndPage, before showing the dialog. Load clears mainform.ok_flag and clamps the end page,
 * and only the OK button sets the flag to "OK".
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace prisara
{
    /// <summary>
    /// Header/footer settings dialog read by fnHeaderFooterBatch. Each radio group (kind, font, align,
    /// printed pages) sits in its own panel so only one choice per group can be checked.
    /// </summary>
    public class Form3 : Form
    {
        /// <summary>
        /// Must be assigned before the dialog loads, since Load and the OK handler both write
        /// mainform.ok_flag.
        /// </summary>
        public MainForm mainform;
        /// <summary>The end page preset by the caller (99999 = up to the last page).</summary>
        public int InitialEndPage = 99999;

        public NumericUpDown page_start, page_end, page_snum;
        public TextBox h_f_text, h_b_text, f_f_text, f_b_text, h_fontName, f_fontName;
        public NumericUpDown h_font_size, f_font_size, h_margin, f_margin, h_side_margin, f_side_margin;
        public RadioButton h_kind_0, h_kind_1, h_kind_2, h_kind_3, h_kind_4, h_kind_5, h_kind_6;
        public RadioButton f_kind_0, f_kind_1, f_kind_2, f_kind_3, f_kind_4, f_kind_5, f_kind_6;
        public RadioButton h_font_m, h_font_g, f_font_m, f_font_g;
        public RadioButton h_align_left, h_align_center, h_align_right, f_align_left, f_align_center, f_align_right;
        public RadioButton h_all_page, h_odd_page, h_even_page, f_all_page, f_odd_page, f_even_page;
        public CheckBox h_alternate, f_alternate, font_load, chkCombine, chkOutline, chkBackground;
        private GroupBox grpHeader, grpFooter;
        private Button btnOK, btnCancel;

        public Form3()
        {
            this.InitializeComponent();
        }

        private void Form3_Load(object sender, EventArgs e)
        {
            // Cleared on each load, so closing with Cancel or the window's close box leaves the
            // flag empty.
            mainform.ok_flag.Text = "";
            // NumericUpDown throws when Value is outside Minimum..Maximum, so the preset is
            // clamped first: 0 becomes 1 and 120000 becomes 99999.
            page_end.Value = Math.Max(page_end.Minimum, Math.Min(page_end.Maximum, InitialEndPage));
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            mainform.ok_flag.Text = "OK";
            // btnOK has no DialogResult of its own; setting it here closes the modal dialog after
            // the flag is set.
            this.DialogResult = DialogResult.OK;
        }

        private static Label Lbl(Control parent, string text, int x, int y, int w = 70)
        {
            Label l = new Label();
            l.Text = text;
            // Shifted down 3 pixels so the text lines up with the input placed at the same y.
            l.Location = new Point(x, y + 3);
            l.Size = new Size(w, 16);
            parent.Controls.Add(l);
            return l;
        }

        private static NumericUpDown Num(Control parent, int x, int y, int min, int max, int value)
        {
            NumericUpDown n = new NumericUpDown();
            n.Location = new Point(x, y);
            n.Size = new Size(64, 19);
            n.Minimum = min;
            n.Maximum = max;
            // Value is set after Minimum and Maximum; if it were set first, a value such as 99999
            // would fall outside the default 0 to 100 range and throw.
            n.Value = value;
            parent.Controls.Add(n);
            return n;
        }

        private static TextBox Txt(Control parent, int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.Location = new Point(x, y);
            t.Size = new Size(w, 19);
            parent.Controls.Add(t);
            return t;
        }

        private static CheckBox Chk(Control parent, string text, int x, int y, bool check = false)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Location = new Point(x, y);
            c.AutoSize = true;
            c.Checked = check;
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// A panel holding one radio group. The first button is checked. The buttons fill cols
        /// columns, each colW wide, top to bottom.
        /// </summary>
        private static RadioButton[] Radios(Control parent, int x, int y, int cols, int colW, params string[] texts)
        {
            Panel p = new Panel();
            p.Location = new Point(x, y);
            // Rows are rounded up: seven kind texts in two columns give (7 + 1) / 2 = 4 rows, so
            // the panel is 300 by 80.
            int rows = (texts.Length + cols - 1) / cols;
            p.Size = new Size(cols * colW, rows * 20);
            RadioButton[] r = new RadioButton[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                r[i] = new RadioButton();
                r[i].Text = texts[i];
                // Buttons fill column by column: with 4 rows, index 5 lands in column 1, row 1, at
                // (150, 20).
                r[i].Location = new Point((i / rows) * colW, (i % rows) * 20);
                r[i].Size = new Size(colW - 4, 20);
                p.Controls.Add(r[i]);
            }
            // Each group starts with its first text checked, so a fresh dialog has one choice set
            // per group.
            r[0].Checked = true;
            parent.Controls.Add(p);
            return r;
        }

        /// <summary>
        /// Lays out the controls of one side (header or footer) inside its group box and returns
        /// them in the order the caller assigns them to the fields.
        /// </summary>
        private static object[] Side(GroupBox g, string marginLabel)
        {
            // The returned array keeps the kind buttons at 0 to 6 but puts font[1] before font[0],
            // so index 9 is the second font button and index 10 the first; InitializeComponent
            // stores these in *_font_m and *_font_g.
            RadioButton[] kind = Radios(g, 10, 20, 2, 150, "なし", "テキスト", "ページ番号", "ページ番号/総ページ", "テキスト+番号", "テキスト+番号/総数", "テキスト+ファイル名+番号");
            Lbl(g, "前テキスト", 10, 106);
            TextBox fText = Txt(g, 84, 106, 210);
            Lbl(g, "後テキスト", 10, 132);
            TextBox bText = Txt(g, 84, 132, 210);
            Lbl(g, "フォント", 10, 158);
            RadioButton[] font = Radios(g, 84, 158, 2, 80, "ゴシック", "明朝");
            Lbl(g, "フォント名", 10, 184);
            TextBox fontName = Txt(g, 84, 184, 110);
            Lbl(g, "サイズ", 200, 184, 40);
            NumericUpDown size = Num(g, 240, 184, 1, 200, 10);
            // Narrows the box from the width of 64 that Num sets.
            size.Width = 54;
            Lbl(g, "配置", 10, 210);
            RadioButton[] align = Radios(g, 84, 210, 3, 70, "左", "中央", "右");
            Lbl(g, "印刷ページ", 10, 236);
            RadioButton[] print = Radios(g, 84, 236, 3, 70, "すべて", "奇数", "偶数");
            CheckBox alt = Chk(g, "偶数ページは左右の配置を入れ替える", 12, 262);
            Lbl(g, marginLabel, 10, 290);
            NumericUpDown margin = Num(g, 84, 290, 0, 1000, 20);
            Lbl(g, "左右余白", 160, 290);
            NumericUpDown side = Num(g, 230, 290, 0, 1000, 20);
            return new object[] { kind[0], kind[1], kind[2], kind[3], kind[4], kind[5], kind[6], fText, bText, font[1], font[0], fontName, size,
                align[0], align[1], align[2], print[0], print[1], print[2], alt, margin, side };
        }

        /// <summary>
        /// Both sides share the Side layout, and every cast index here must match the order of
        /// Side's array, or a wrong control lands in a field. page_end starts at 99999 and is
        /// replaced in Load, and page_snum allows 0. Cancel closes through its own DialogResult
        /// without touching ok_flag.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpHeader = new GroupBox();
            this.grpFooter = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.grpHeader.Text = "ヘッダー";
            this.grpHeader.Location = new Point(12, 10);
            this.grpHeader.Size = new Size(320, 320);
            this.grpFooter.Text = "フッター";
            this.grpFooter.Location = new Point(344, 10);
            this.grpFooter.Size = new Size(320, 320);
            object[] h = Side(this.grpHeader, "上余白");
            this.h_kind_0 = (RadioButton)h[0]; this.h_kind_1 = (RadioButton)h[1]; this.h_kind_2 = (RadioButton)h[2]; this.h_kind_3 = (RadioButton)h[3];
            this.h_kind_4 = (RadioButton)h[4]; this.h_kind_5 = (RadioButton)h[5]; this.h_kind_6 = (RadioButton)h[6];
            this.h_f_text = (TextBox)h[7]; this.h_b_text = (TextBox)h[8];
            this.h_font_m = (RadioButton)h[9]; this.h_font_g = (RadioButton)h[10]; this.h_fontName = (TextBox)h[11]; this.h_font_size = (NumericUpDown)h[12];
            this.h_align_left = (RadioButton)h[13]; this.h_align_center = (RadioButton)h[14]; this.h_align_right = (RadioButton)h[15];
            this.h_all_page = (RadioButton)h[16]; this.h_odd_page = (RadioButton)h[17]; this.h_even_page = (RadioButton)h[18];
            this.h_alternate = (CheckBox)h[19]; this.h_margin = (NumericUpDown)h[20]; this.h_side_margin = (NumericUpDown)h[21];
            object[] f = Side(this.grpFooter, "下余白");
            this.f_kind_0 = (RadioButton)f[0]; this.f_kind_1 = (RadioButton)f[1]; this.f_kind_2 = (RadioButton)f[2]; this.f_kind_3 = (RadioButton)f[3];
            this.f_kind_4 = (RadioButton)f[4]; this.f_kind_5 = (RadioButton)f[5]; this.f_kind_6 = (RadioButton)f[6];
            this.f_f_text = (TextBox)f[7]; this.f_b_text = (TextBox)f[8];
            this.f_font_m = (RadioButton)f[9]; this.f_font_g = (RadioButton)f[10]; this.f_fontName = (TextBox)f[11]; this.f_font_size = (NumericUpDown)f[12];
            this.f_align_left = (RadioButton)f[13]; this.f_align_center = (RadioButton)f[14]; this.f_align_right = (RadioButton)f[15];
            this.f_all_page = (RadioButton)f[16]; this.f_odd_page = (RadioButton)f[17]; this.f_even_page = (RadioButton)f[18];
            this.f_alternate = (CheckBox)f[19]; this.f_margin = (NumericUpDown)f[20]; this.f_side_margin = (NumericUpDown)f[21];
            Lbl(this, "開始ページ", 12, 340);
            this.page_start = Num(this, 86, 340, 1, 99999, 1);
            Lbl(this, "終了ページ", 164, 340);
            this.page_end = Num(this, 238, 340, 1, 99999, 99999);
            Lbl(this, "開始番号", 316, 340);
            this.page_snum = Num(this, 390, 340, 0, 99999, 1);
            this.font_load = Chk(this, "フォントを明朝/ゴシックから選ぶ (外すとフォント名を使用)", 14, 370, true);
            this.chkOutline = Chk(this, "文字を縁取りする", 14, 394);
            this.chkBackground = Chk(this, "文字の背景を塗りつぶす", 180, 394);
            this.chkCombine = Chk(this, "処理後に1つのファイルに結合する", 380, 394);
            this.btnOK.Location = new Point(488, 428);
            this.btnOK.Size = new Size(84, 26);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(580, 428);
            this.btnCancel.Size = new Size(84, 26);
            this.btnCancel.Text = "キャンセル";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(676, 466);
            this.Controls.AddRange(new Control[] { this.grpHeader, this.grpFooter, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ヘッダー・フッター設定";
            this.Load += new EventHandler(this.Form3_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
