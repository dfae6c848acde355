namespace GarvoNia.Common.Util
{
    partial class GenerateUnlockCode
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GenerateUnlockCode));
            this.label1 = new System.Windows.Forms.Label();
            this._btnClose = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this._tbSerialNumber = new System.Windows.Forms.TextBox();
            this._tbUnlockCode = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this._btnCopyToClipboard = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // _btnClose
            // 
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this._btnClose, "_btnClose");
            this._btnClose.Name = "_btnClose";
            this._btnClose.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // _tbSerialNumber
            // 
            resources.ApplyResources(this._tbSerialNumber, "_tbSerialNumber");
            this._tbSerialNumber.Name = "_tbSerialNumber";
            this._tbSerialNumber.TextChanged += new System.EventHandler(this._tbSerialNumber_TextChanged);
            // 
            // _tbUnlockCode
            // 
            resources.ApplyResources(this._tbUnlockCode, "_tbUnlockCode");
            this._tbUnlockCode.Name = "_tbUnlockCode";
            this._tbUnlockCode.ReadOnly = true;
            this._tbUnlockCode.TextChanged += new System.EventHandler(this._tbUnlockCode_TextChanged);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // _btnCopyToClipboard
            // 
            resources.ApplyResources(this._btnCopyToClipboard, "_btnCopyToClipboard");
            this._btnCopyToClipboard.Name = "_btnCopyToClipboard";
            this._btnCopyToClipboard.UseVisualStyleBackColor = true;
            this._btnCopyToClipboard.Click += new System.EventHandler(this._btnCopyToClipboard_Click);
            // 
            // GenerateUnlockCode
            // 
            resources.ApplyResources(this, "$this");
            this.AcceptButton = this._btnClose;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnClose;
            this.Controls.Add(this._btnCopyToClipboard);
            this.Controls.Add(this._tbUnlockCode);
            this.Controls.Add(this.label4);
            this.Controls.Add(this._tbSerialNumber);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._btnClose);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GenerateUnlockCode";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void _tbSerialNumber_TextChanged(object sender, System.EventArgs e)
        {
            // Once we have six numbers, we can generate the code.
            if (_tbSerialNumber.Text.Trim().Length == 6)
            {
                int serialNumber;
                if (!int.TryParse(_tbSerialNumber.Text, out serialNumber))
                {
                    return;
                }
                _tbUnlockCode.Text = UnlockCode(serialNumber);
            }
        }

        /// <summary>
        /// The 4-digit unlock code the factory issues for a 6-digit serial number.
        /// </summary>
        public static string UnlockCode(int serialNumber)
        {
                System.Random random = new System.Random(serialNumber);
                int Offset = (int)(serialNumber % 100);
                for (int i = 0; i < Offset; i++)
                {
                    random.Next();
                }
                return random.Next(9999).ToString("D4");
        }

        private void _tbUnlockCode_TextChanged(object sender, System.EventArgs e)
        {
            _btnCopyToClipboard.Enabled = _tbUnlockCode.Text.Length > 0;
        }

        private void _btnCopyToClipboard_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.Text, _tbUnlockCode.Text);
        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button _btnClose;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox _tbSerialNumber;
        private System.Windows.Forms.TextBox _tbUnlockCode;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button _btnCopyToClipboard;
    }
}
