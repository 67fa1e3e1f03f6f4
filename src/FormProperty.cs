/*
 * Edits four PDF metadata strings held on a MainForm instance. Load copies its AddTitle_tmp,
 * AddAuthor_tmp, AddSubject_tmp and AddKeywords_tmp into text boxes, and OK writes the boxes back
 * and marks ok_flag. The mainform field must be set before the form loads, because both handlers
 * use it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace prisara
{
    /// <summary>
    /// PDF properties dialog for fnSetPdfpropaty. Shows mainform.AddTitle_tmp etc. on Load and
    /// writes the edited values back on OK.
    /// </summary>
    public class FormProperty : Form
    {
        public MainForm mainform;
        private TextBox txtTitle, txtAuthor, txtSubject, txtKeywords;
        private Button btnOK, btnCancel;

        public FormProperty()
        {
            this.InitializeComponent();
        }

        private void FormProperty_Load(object sender, EventArgs e)
        {
            // Cleared first so that Cancel or closing the window leaves ok_flag empty, letting the
            // caller tell the two outcomes apart.
            mainform.ok_flag.Text = "";
            txtTitle.Text = mainform.AddTitle_tmp;
            txtAuthor.Text = mainform.AddAuthor_tmp;
            txtSubject.Text = mainform.AddSubject_tmp;
            txtKeywords.Text = mainform.AddKeywords_tmp;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            mainform.AddTitle_tmp = txtTitle.Text;
            mainform.AddAuthor_tmp = txtAuthor.Text;
            mainform.AddSubject_tmp = txtSubject.Text;
            mainform.AddKeywords_tmp = txtKeywords.Text;
            mainform.ok_flag.Text = "OK";
            // Setting DialogResult closes the modal dialog.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Adds a label and a text box for one row at height y and returns the box. The label sits
        /// 3 pixels lower so its text lines up with the box.
        /// </summary>
        private TextBox Row(string label, int y)
        {
            Label l = new Label();
            l.Text = label;
            l.Location = new Point(12, y + 3);
            l.Size = new Size(110, 16);
            TextBox t = new TextBox();
            t.Location = new Point(126, y);
            t.Size = new Size(280, 19);
            this.Controls.Add(l);
            this.Controls.Add(t);
            return t;
        }

        private void InitializeComponent()
        {
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.txtTitle = this.Row("タイトル", 12);
            this.txtAuthor = this.Row("作成者", 40);
            this.txtSubject = this.Row("サブタイトル(件名)", 68);
            this.txtKeywords = this.Row("キーワード", 96);
            this.btnOK.Location = new Point(230, 132);
            this.btnOK.Size = new Size(84, 26);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(322, 132);
            this.btnCancel.Size = new Size(84, 26);
            this.btnCancel.Text = "キャンセル";
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(418, 170);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PDFプロパティ設定";
            this.Load += new EventHandler(this.FormProperty_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
