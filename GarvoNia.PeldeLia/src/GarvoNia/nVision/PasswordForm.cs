using System;
using System.Windows.Forms;
using GarvoNia.Common.Util;

namespace GarvoNia.nVision
{
    /// <summary>
    /// Asks for the gauge's 4-digit administrator password before PeldeLia writes to an nVision.
    /// The caller compares Password, packed the way the configuration plug-in stores passwords on
    /// the gauge, with the gauge's PROPKEY_ADMIN_PASSWORD. Password stays readable after Dispose.
    /// </summary>
    public class PasswordForm : Form
    {
        private uint _password;
        private Label _lblMessage;
        private TextBox _tbPassword;
        private Button _btnOK;
        private Button _btnCancel;

        public PasswordForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The entered code in packed form, or 0 while no valid code was accepted.
        /// </summary>
        public uint Password => _password;

        /// <summary>
        /// Requires exactly 4 digit characters and packs their character codes, one byte each, with
        /// the first digit in the high byte: "1234" gives 0x31323334. This is the same rule as the
        /// configuration plug-in's ChangePassword.ConvertToPassword. Anything else throws
        /// FormatException.
        /// </summary>
        internal static uint ConvertToPassword(string code)
        {
            uint password = 0;
            if (code.Length != 4) throw new FormatException("Please enter the 4-digit password.");
            for (int i = 0; i < 4; i++)
            {
                if (!Char.IsDigit(code[i])) throw new FormatException("Please enter the 4-digit password.");
                password |= (Convert.ToUInt32(code[i]) << (24 - 8 * i));
            }
            return password;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                _password = ConvertToPassword(_tbPassword.Text);
                DialogResult = DialogResult.OK;
            }
            catch (FormatException ex)
            {
                TalviTro.Show(ex.Message);
                _tbPassword.Focus();
                _tbPassword.SelectAll();
            }
        }

        private void InitializeComponent()
        {
            this._lblMessage = new System.Windows.Forms.Label();
            this._tbPassword = new System.Windows.Forms.TextBox();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // _lblMessage
            //
            this._lblMessage.AutoSize = true;
            this._lblMessage.Location = new System.Drawing.Point(12, 15);
            this._lblMessage.Name = "_lblMessage";
            this._lblMessage.Text = "This gauge is protected. Enter the administrator password:";
            //
            // _tbPassword
            //
            this._tbPassword.Location = new System.Drawing.Point(15, 40);
            this._tbPassword.MaxLength = 4;
            this._tbPassword.Name = "_tbPassword";
            this._tbPassword.Size = new System.Drawing.Size(80, 20);
            this._tbPassword.UseSystemPasswordChar = true;
            //
            // _btnOK
            //
            this._btnOK.Location = new System.Drawing.Point(146, 75);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.Text = "OK";
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            //
            // _btnCancel
            //
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(227, 75);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.Text = "Cancel";
            //
            // PasswordForm
            //
            this.AcceptButton = this._btnOK;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(314, 110);
            this.Controls.Add(this._lblMessage);
            this.Controls.Add(this._tbPassword);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PeldeLia";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
