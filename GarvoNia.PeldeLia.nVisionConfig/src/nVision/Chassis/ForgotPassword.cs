using System;
using System.Windows.Forms;
using GarvoNia.Common.Util;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis
{
    /// <summary>
    /// Recovers a lost admin password. The user enters the unlock code the factory issues for the
    /// chassis serial number; the dialog closes with OK only when the code is the one
    /// GenerateUnlockCode computes for that serial number.
    /// </summary>
    public class ForgotPassword : Form
    {
        private uint _SerialNumber;
        private System.ComponentModel.IContainer components;
        private Label _lblMessage;
        private Label _lblUnlockCode;
        private TextBox _tbUnlockCode;
        private Button _btnOK;
        private Button _btnCancel;

        public ForgotPassword(uint serialNumber)
        {
            _SerialNumber = serialNumber;
            InitializeComponent();
            // D6 pads the serial number to at least six digits, so 4321 is shown as 004321.
            _lblMessage.Text = string.Format("To remove the admin password, contact the factory with the serial number {0} and enter the unlock code you are given.", _SerialNumber.ToString("D6"));
        }

        /// <summary>
        /// True only for the factory unlock code of this serial number.
        /// </summary>
        internal static bool IsUnlockCode(uint serialNumber, string unlockCode)
        {
            // Surrounding spaces are ignored, but the rest must match exactly, including case. The
            // serial number is cast to int before the code is generated.
            return unlockCode.Trim() == GenerateUnlockCode.UnlockCode((int)serialNumber);
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            // The box takes at most four characters. Only a matching code closes the dialog with
            // OK.
            if (IsUnlockCode(_SerialNumber, _tbUnlockCode.Text))
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                // On a wrong code the dialog stays open, and the entry is selected so the user can
                // retype it at once.
                TalviTro.Show("The unlock code is not valid for this chassis.", "PeldeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _tbUnlockCode.Focus();
                _tbUnlockCode.SelectAll();
            }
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
        private void InitializeComponent()
        {
            this._lblMessage = new System.Windows.Forms.Label();
            this._lblUnlockCode = new System.Windows.Forms.Label();
            this._tbUnlockCode = new System.Windows.Forms.TextBox();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _lblMessage
            // 
            this._lblMessage.Location = new System.Drawing.Point(12, 9);
            this._lblMessage.Name = "_lblMessage";
            this._lblMessage.Size = new System.Drawing.Size(336, 44);
            this._lblMessage.TabIndex = 0;
            // 
            // _lblUnlockCode
            // 
            this._lblUnlockCode.AutoSize = true;
            this._lblUnlockCode.Location = new System.Drawing.Point(12, 66);
            this._lblUnlockCode.Name = "_lblUnlockCode";
            this._lblUnlockCode.Size = new System.Drawing.Size(70, 13);
            this._lblUnlockCode.TabIndex = 1;
            this._lblUnlockCode.Text = "Unlock code:";
            // 
            // _tbUnlockCode
            // 
            this._tbUnlockCode.Location = new System.Drawing.Point(100, 63);
            this._tbUnlockCode.MaxLength = 4;
            this._tbUnlockCode.Name = "_tbUnlockCode";
            this._tbUnlockCode.Size = new System.Drawing.Size(80, 20);
            this._tbUnlockCode.TabIndex = 2;
            // 
            // _btnOK
            // 
            this._btnOK.Location = new System.Drawing.Point(192, 100);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.TabIndex = 3;
            this._btnOK.Text = "OK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(273, 100);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.TabIndex = 4;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            // 
            // ForgotPassword
            // 
            this.AcceptButton = this._btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 135);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._tbUnlockCode);
            this.Controls.Add(this._lblUnlockCode);
            this.Controls.Add(this._lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ForgotPassword";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Forgot Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
