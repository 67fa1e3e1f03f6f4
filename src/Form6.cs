/*
 * Page range dialog whose results stay in its public controls for the caller to read after it
 * closes. The OK handler expands any typed list into listBox1, a hidden control used only as a
 * result store; when no list is typed, it checks s_num against e_num instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace prisara
{
    /// <summary>
    /// Page range dialog. The result is read by the caller from s_num/e_num, or from listBox1 when
    /// a page list was typed; mainform.ok_flag is "OK" only when the OK button closed it.
    /// </summary>
    public class Form6 : Form
    {
        /// <summary>
        /// Must be set before showing; Load and OK write its ok_flag.
        /// </summary>
        public MainForm mainform;
        public Label label1;
        public Label label2;
        public NumericUpDown s_num;
        public NumericUpDown e_num;
        public ComboBox comboKind;
        public TextBox textBox1;
        public ListBox listBox1;
        private Label label3;
        private Button btnOK;
        private Button btnCancel;

        public Form6()
        {
            this.InitializeComponent();
        }

        private void Form6_Load(object sender, EventArgs e)
        {
            mainform.ok_flag.Text = "";
        }

        /// <summary>
        /// Parses a list such as "1-3,5" into listBox1 (1, 2, 3, 5). An invalid entry, a
        /// descending range, or with no list a start page after a shown end page shows a message
        /// and keeps the dialog open.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Cleared first so a second OK after an error starts from an empty list. Traces: "5-"
            // and "-3" fail in int.Parse, "1-2-3" fails the length check, "3-1" fails b < a, and
            // "1,1" adds page 1 twice since nothing removes duplicates.
            listBox1.Items.Clear();
            try
            {
                foreach (string part in textBox1.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] r = part.Split('-');
                    int a = int.Parse(r[0].Trim());
                    int b = r.Length == 2 ? int.Parse(r[1].Trim()) : a;
                    if (r.Length > 2 || b < a) throw new FormatException();
                    for (int i = a; i <= b; i++) listBox1.Items.Add(i);
                }
            }
            catch (Exception)
            {
                // Drops pages added by parts that parsed before the bad one.
                listBox1.Items.Clear();
                MessageBox.Show("ページ指定が正しくありません。(例: 1-3,5)", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An empty or blank list falls back to the numeric range; the order check runs only
            // while e_num is shown, so a caller that hides it skips the check.
            if (listBox1.Items.Count == 0 && e_num.Visible && s_num.Value > e_num.Value)
            {
                MessageBox.Show("ページ範囲が正しくありません。(開始ページが終了ページより後です)", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            mainform.ok_flag.Text = "OK";
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.s_num = new NumericUpDown();
            this.e_num = new NumericUpDown();
            this.comboKind = new ComboBox();
            this.textBox1 = new TextBox();
            this.listBox1 = new ListBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.s_num)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.e_num)).BeginInit();
            this.SuspendLayout();
            this.label1.Location = new Point(12, 16);
            this.label1.Size = new Size(100, 16);
            this.label1.Text = "開始ページ";
            this.label2.Location = new Point(12, 46);
            this.label2.Size = new Size(100, 16);
            this.label2.Text = "終了ページ";
            this.s_num.Location = new Point(116, 12);
            this.s_num.Size = new Size(80, 19);
            this.s_num.Minimum = 1;
            this.s_num.Maximum = 99999;
            this.e_num.Location = new Point(116, 42);
            this.e_num.Size = new Size(80, 19);
            this.e_num.Minimum = 1;
            this.e_num.Maximum = 99999;
            // 回転のときだけ呼び出し側が表示する
            this.comboKind.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboKind.Items.AddRange(new object[] { "すべて", "奇数", "偶数" });
            this.comboKind.SelectedIndex = 0;
            this.comboKind.Location = new Point(212, 42);
            this.comboKind.Size = new Size(80, 20);
            this.comboKind.Visible = false;
            this.label3.Location = new Point(12, 78);
            this.label3.Size = new Size(280, 16);
            this.label3.Text = "ページ指定 (例: 1-3,5  空欄なら上の範囲)";
            this.textBox1.Location = new Point(12, 98);
            this.textBox1.Size = new Size(280, 19);
            this.listBox1.Visible = false;
            this.btnOK.Location = new Point(116, 134);
            this.btnOK.Size = new Size(84, 26);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(208, 134);
            this.btnCancel.Size = new Size(84, 26);
            this.btnCancel.Text = "キャンセル";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(306, 172);
            this.Controls.AddRange(new Control[] { this.label1, this.s_num, this.label2, this.e_num, this.comboKind, this.label3, this.textBox1, this.listBox1, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ページ範囲の指定";
            this.Load += new EventHandler(this.Form6_Load);
            ((System.ComponentModel.ISupportInitialize)(this.s_num)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.e_num)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
