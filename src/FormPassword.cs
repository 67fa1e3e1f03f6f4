/*
 * Collects two passwords, an encryption method and eight permission check boxes, all checked by
 * default. Load clears mainform.ok_flag, and Cancel closes through its DialogResult without
 * writing any *_tmp field, so the caller must test the flag before using those fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace prisara
{
    /// <summary>
    /// Password and permission dialog for fnSetPdfPassword. OK copies the choices into the
    /// mainform *_tmp fields and sets ok_flag to "OK".
    /// </summary>
    public class FormPassword : Form
    {
        /// <summary>
        /// Must be set before showing; Load and OK both write through it.
        /// </summary>
        public MainForm mainform;
        private Label lblUser, lblOwner, lblMethod;
        private TextBox txtUserPass, txtOwnerPass;
        private ComboBox comboMethod;
        private GroupBox grpAllow;
        private CheckBox chkPrint, chkModify, chkCopy, chkAnnotate, chkFill, chkScreenReader, chkAssemble, chkDegradedPrint;
        private Button btnOK, btnCancel;

        public FormPassword()
        {
            this.InitializeComponent();
        }

        private void FormPassword_Load(object sender, EventArgs e)
        {
            mainform.ok_flag.Text = "";
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // At least one password is required; either one alone passes, and the dialog stays
            // open after the warning.
            if (txtUserPass.Text.Length == 0 && txtOwnerPass.Text.Length == 0)
            {
                MessageBox.Show("ユーザーパスワードまたはオーナーパスワードを入力してください。", "パスワード設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            mainform.Upass_tmp = txtUserPass.Text;
            mainform.Opass_tmp = txtOwnerPass.Text;
            // The list is a DropDownList with index 0 preselected, so this is always "AES-256" or
            // "AES-128".
            mainform.EncryptionMethod_tmp = (string)comboMethod.SelectedItem;
            mainform.allowPrinting_tmp = chkPrint.Checked;
            mainform.allowModifyContents_tmp = chkModify.Checked;
            mainform.allowCopy_tmp = chkCopy.Checked;
            mainform.allowModifyAnnotations_tmp = chkAnnotate.Checked;
            mainform.allowFillIn_tmp = chkFill.Checked;
            mainform.allowScreenReaders_tmp = chkScreenReader.Checked;
            mainform.allowAssembly_tmp = chkAssemble.Checked;
            mainform.allowDegradedPrinting_tmp = chkDegradedPrint.Checked;
            mainform.ok_flag.Text = "OK";
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Every permission starts allowed. The box is added to grpAllow, so this can only run
        /// after grpAllow is created in InitializeComponent.
        /// </summary>
        private CheckBox Allow(string text, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = true;
            c.Location = new Point(x, y);
            c.Size = new Size(150, 20);
            this.grpAllow.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Each Allow call places one box in a two-column grid at x 12 and 170, four rows 22 pixels
        /// apart.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblUser = new Label();
            this.lblOwner = new Label();
            this.lblMethod = new Label();
            this.txtUserPass = new TextBox();
            this.txtOwnerPass = new TextBox();
            this.comboMethod = new ComboBox();
            this.grpAllow = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.grpAllow.SuspendLayout();
            this.SuspendLayout();
            this.lblUser.Location = new Point(12, 15);
            this.lblUser.Size = new Size(180, 16);
            this.lblUser.Text = "ユーザーパスワード (開く時)";
            this.txtUserPass.Location = new Point(196, 12);
            this.txtUserPass.Size = new Size(150, 19);
            this.txtUserPass.PasswordChar = '●';
            this.lblOwner.Location = new Point(12, 43);
            this.lblOwner.Size = new Size(180, 16);
            this.lblOwner.Text = "オーナーパスワード (権限変更時)";
            this.txtOwnerPass.Location = new Point(196, 40);
            this.txtOwnerPass.Size = new Size(150, 19);
            this.txtOwnerPass.PasswordChar = '●';
            this.lblMethod.Location = new Point(12, 71);
            this.lblMethod.Size = new Size(180, 16);
            this.lblMethod.Text = "暗号化方式";
            this.comboMethod.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboMethod.Items.AddRange(new object[] { "AES-256", "AES-128" });
            this.comboMethod.SelectedIndex = 0;
            this.comboMethod.Location = new Point(196, 68);
            this.comboMethod.Size = new Size(150, 20);
            this.grpAllow.Location = new Point(12, 100);
            this.grpAllow.Size = new Size(334, 112);
            this.grpAllow.Text = "許可する操作";
            this.chkPrint = this.Allow("印刷", 12, 18);
            this.chkDegradedPrint = this.Allow("低解像度印刷", 170, 18);
            this.chkModify = this.Allow("内容の変更", 12, 40);
            this.chkAssemble = this.Allow("ページの組み立て", 170, 40);
            this.chkCopy = this.Allow("コピー", 12, 62);
            this.chkAnnotate = this.Allow("注釈", 170, 62);
            this.chkFill = this.Allow("フォーム入力", 12, 84);
            this.chkScreenReader = this.Allow("スクリーンリーダー", 170, 84);
            this.btnOK.Location = new Point(170, 224);
            this.btnOK.Size = new Size(84, 26);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(262, 224);
            this.btnCancel.Size = new Size(84, 26);
            this.btnCancel.Text = "キャンセル";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(358, 262);
            this.Controls.AddRange(new Control[] { this.lblUser, this.txtUserPass, this.lblOwner, this.txtOwnerPass, this.lblMethod, this.comboMethod, this.grpAllow, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "パスワード設定";
            this.Load += new EventHandler(this.FormPassword_Load);
            this.grpAllow.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
