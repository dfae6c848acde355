/*
 * Runs a modal dialog that changes, removes or resets a four-digit password and hands the result
 * back through Password and DialogResult. The caller passes a serial, the value the old-password
 * entry must match (_AdminPassword) and the current password, with 0 in either meaning none is
 * set. The Load handler uses those zeros to disable the old-password field and the Remove and
 * Forgot buttons. Each click handler parses entries with ConvertToPassword, which throws
 * BadPasswordException naming the bad text box so the handler can focus it. OK closes with
 * DialogResult.OK, Remove with OK and Password 0, and a successful forgot-password dialog with
 * Ignore and Password 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Properties;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis
{
    public class ChangePassword : Form
    {
        public Label _lblMessage;
        private string _SerialNumber;
        /// <summary>
        /// Value the old-password entry must match; 0 means no check is made and the old-password
        /// field is disabled on load.
        /// </summary>
        private uint _AdminPassword;
        /// <summary>
        /// Result value, starting as the caller's current password; each successful path overwrites
        /// it, and 0 marks it removed.
        /// </summary>
        private uint _Password;
        private System.ComponentModel.IContainer components;
        private Button _btnOK;
        private Button _btnCancel;
        private Label _lblOldPassword;
        private Label _lblConfirmNewPassword;
        private Label _lblNewPassword;
        private TableLayoutPanel tableLayoutPanel1;
        private TextBox _tbConfirmNewPassword;
        private TextBox _tbNewPassword;
        private TextBox _tbOldPassword;
        private Button _btnRemovePassword;
        /// <summary>
        /// Read by the caller after the dialog closes; on Cancel or after a failed attempt it still
        /// holds the value passed in, because only the OK, Remove and Forgot success paths write
        /// _Password.
        /// </summary>
        public uint Password => _Password;

        public ChangePassword(string strSerial, uint adminPassword, uint password)
        {
            // Required for Windows Form Designer support
            _SerialNumber = strSerial;
            _AdminPassword = adminPassword;
            _Password = password;
            InitializeComponent();
        }

        private void _btnRemovePassword_Click(object sender, EventArgs e)
        {
            try
            {
                // With no admin password set, removal needs no confirmation and shows no message.
                if (_AdminPassword == 0)
                {
                    _Password = 0;
                    DialogResult = DialogResult.OK;
                }
                else if (ConvertToPassword(_tbOldPassword) == _AdminPassword)
                {
                    // Reached only when the old entry parsed and matched; a malformed entry throws
                    // BadPasswordException from ConvertToPassword instead.
                    _Password = 0;
                    DialogResult = DialogResult.OK;
                    TalviTro.Show(Resources.PasswordRemoved, "PeldeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    TalviTro.Show(Resources.OldPasswordDoesNotMatch, "PeldeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (BadPasswordException badPasword)
            {
                // Show the reason, then focus and select the offending box so the user can retype
                // it.
                TalviTro.Show(badPasword.Message);
                badPasword.OffendingPassword.Focus();
                badPasword.OffendingPassword.SelectAll();

            }
            catch (Exception ex)
            {
                // Other failures are only traced, leaving the dialog open with no result set.
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
        }

        public Label _lblWarning;
        public Button _btnForgotPassword;
        private void _btnForgotPassword_Click(object sender, EventArgs e)
        {
            // Convert.ToUInt32 throws on a serial string that is not a decimal number, and that
            // exception is not caught here.
            ForgotPassword formForgotPass = new ForgotPassword(Convert.ToUInt32(_SerialNumber));
            formForgotPass.Owner = this;
            if (DialogResult.OK == formForgotPass.ShowDialog())
            {
                _Password = 0;
                // Ignore rather than OK lets the caller tell a forgot-password reset apart from a
                // normal removal; Password reads 0 in both.
                DialogResult = DialogResult.Ignore;
                TalviTro.Show(Resources.PasswordRemoved, "PeldeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Disposed explicitly because a form shown with ShowDialog is not disposed when it
            // closes.
            formForgotPass.Dispose();
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                uint oldPassword = 0;
                // The old box is disabled on load when no admin password is set; oldPassword then
                // stays 0, and the check below skips it.
                if (_tbOldPassword.Enabled)
                {
                    oldPassword = ConvertToPassword(_tbOldPassword);
                }
                // Every conversion runs before any comparison, so a malformed entry is reported on
                // its own box ahead of any mismatch, in old, new, confirm order.
                uint newPassword = ConvertToPassword(_tbNewPassword);
                uint confirmNewPassword = ConvertToPassword(_tbConfirmNewPassword);

                if (_AdminPassword != 0 && oldPassword != _AdminPassword )
                {
                    throw new BadPasswordException(Resources.OldPasswordDoesNotMatch, _tbOldPassword);
                }
                if (newPassword != confirmNewPassword)
                {
                    throw new BadPasswordException(Resources.PasswordsDoNotMatch, _tbNewPassword);
                }

                // Setting DialogResult closes the modal dialog once this handler returns; the
                // message box below shows first.
                _Password = newPassword;

                DialogResult = DialogResult.OK;

                TalviTro.Show(Resources.PasswordChanged, "PeldeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            }
            catch (BadPasswordException badPasword)
            {
                TalviTro.Show(badPasword.Message);
                badPasword.OffendingPassword.Focus();
                badPasword.OffendingPassword.SelectAll();

            }
        }

        /// <summary>
        /// Carries the text box whose entry failed, so each click handler can return focus to it
        /// from a single catch block.
        /// </summary>
        private class BadPasswordException : Exception
        {
            public BadPasswordException(string message, TextBox tbOffending) : base(message)
            {
                OffendingPassword = tbOffending;
            }
            public TextBox OffendingPassword;
        }

        /// <summary>
        /// Packs the four characters into a uint, one character code per byte from the high end;
        /// for ASCII digits, "1234" gives 0x31323334. A digit's character code is never zero, so a
        /// parsed password is never 0, which keeps 0 free to mean no password. Any length other
        /// than four, or a non-digit, throws BadPasswordException for that box.
        /// </summary>
        private uint ConvertToPassword(TextBox tbPassword)
        {
            uint password = 0;
            if (tbPassword.Text.Length != 4) throw new BadPasswordException(Resources.Enter4DigitCode, tbPassword);
            for (int i = 0; i < 4; i++)
            {
                if (!Char.IsDigit(tbPassword.Text[i])) throw new BadPasswordException(Resources.Enter4DigitCode, tbPassword);
                password |= (Convert.ToUInt32(tbPassword.Text[i]) << (24 - 8 * i));
            }
            return password;
        }

        private void ChangePassword_Load(object sender, EventArgs e)
        {
            // If the admin password is 0, there is nothing old to verify, so the old-password
            // fields are disabled.
            if (_AdminPassword == 0)
            { 
                _lblOldPassword.Enabled = false;
                _tbOldPassword.Enabled = false;
                _tbNewPassword.Focus();
            }
            // Remove is offered only when a current password exists, and Forgot only when an admin
            // password is set.
            _btnRemovePassword.Enabled = _Password != 0;
            _btnForgotPassword.Enabled = _AdminPassword != 0;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangePassword));
            this._lblMessage = new System.Windows.Forms.Label();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this._lblWarning = new System.Windows.Forms.Label();
            this._lblOldPassword = new System.Windows.Forms.Label();
            this._lblConfirmNewPassword = new System.Windows.Forms.Label();
            this._lblNewPassword = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this._tbConfirmNewPassword = new System.Windows.Forms.TextBox();
            this._tbNewPassword = new System.Windows.Forms.TextBox();
            this._tbOldPassword = new System.Windows.Forms.TextBox();
            this._btnRemovePassword = new System.Windows.Forms.Button();
            this._btnForgotPassword = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _lblMessage
            // 
            resources.ApplyResources(this._lblMessage, "_lblMessage");
            this._lblMessage.Name = "_lblMessage";
            this._lblMessage.MaximumSize = new System.Drawing.Size(825, 0);
            this._lblMessage.AutoSize = true;
            // 
            // _btnOK
            // 
            resources.ApplyResources(this._btnOK, "_btnOK");
            this._btnOK.Name = "_btnOK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this._btnCancel, "_btnCancel");
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            // 
            // _lblWarning
            // 
            resources.ApplyResources(this._lblWarning, "_lblWarning");
            this._lblWarning.Name = "_lblWarning";
            // 
            // _lblOldPassword
            // 
            resources.ApplyResources(this._lblOldPassword, "_lblOldPassword");
            this._lblOldPassword.Name = "_lblOldPassword";
            // 
            // _lblConfirmNewPassword
            // 
            resources.ApplyResources(this._lblConfirmNewPassword, "_lblConfirmNewPassword");
            this._lblConfirmNewPassword.Name = "_lblConfirmNewPassword";
            // 
            // _lblNewPassword
            // 
            resources.ApplyResources(this._lblNewPassword, "_lblNewPassword");
            this._lblNewPassword.Name = "_lblNewPassword";
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this._tbConfirmNewPassword, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this._tbNewPassword, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this._tbOldPassword, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this._lblOldPassword, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this._lblConfirmNewPassword, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this._lblNewPassword, 0, 1);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _tbConfirmNewPassword
            // 
            resources.ApplyResources(this._tbConfirmNewPassword, "_tbConfirmNewPassword");
            this._tbConfirmNewPassword.Name = "_tbConfirmNewPassword";
            this._tbConfirmNewPassword.UseSystemPasswordChar = true;
            // 
            // _tbNewPassword
            // 
            resources.ApplyResources(this._tbNewPassword, "_tbNewPassword");
            this._tbNewPassword.Name = "_tbNewPassword";
            this._tbNewPassword.UseSystemPasswordChar = true;
            // 
            // _tbOldPassword
            // 
            resources.ApplyResources(this._tbOldPassword, "_tbOldPassword");
            this._tbOldPassword.Name = "_tbOldPassword";
            this._tbOldPassword.UseSystemPasswordChar = true;
            // 
            // _btnRemovePassword
            // 
            resources.ApplyResources(this._btnRemovePassword, "_btnRemovePassword");
            this._btnRemovePassword.Name = "_btnRemovePassword";
            this._btnRemovePassword.UseVisualStyleBackColor = true;
            this._btnRemovePassword.Click += new System.EventHandler(this._btnRemovePassword_Click);
            // 
            // _btnForgotPassword
            // 
            resources.ApplyResources(this._btnForgotPassword, "_btnForgotPassword");
            this._btnForgotPassword.Name = "_btnForgotPassword";
            this._btnForgotPassword.UseVisualStyleBackColor = true;
            this._btnForgotPassword.Click += new System.EventHandler(this._btnForgotPassword_Click);
            // 
            // ChangePassword
            // 
            this.AcceptButton = this._btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.Controls.Add(this._btnForgotPassword);
            this.Controls.Add(this._btnRemovePassword);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this._lblWarning);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePassword";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.ChangePassword_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
