namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration
{
    partial class WizardBAROChooseMethod
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.RadioButton _rd1PointCal;
        private System.Windows.Forms.RadioButton _rd2PointCal;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;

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
            this._rd1PointCal = new System.Windows.Forms.RadioButton();
            this._rd2PointCal = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _rd1PointCal
            // 
            this._rd1PointCal.AutoSize = true;
            this._rd1PointCal.Location = new System.Drawing.Point(21, 20);
            this._rd1PointCal.Name = "_rd1PointCal";
            this._rd1PointCal.Size = new System.Drawing.Size(110, 17);
            this._rd1PointCal.TabIndex = 0;
            this._rd1PointCal.TabStop = true;
            this._rd1PointCal.Text = "1 Point Calibration";
            this._rd1PointCal.UseVisualStyleBackColor = true;
            // 
            // _rd2PointCal
            // 
            this._rd2PointCal.AutoSize = true;
            this._rd2PointCal.Location = new System.Drawing.Point(21, 66);
            this._rd2PointCal.Name = "_rd2PointCal";
            this._rd2PointCal.Size = new System.Drawing.Size(110, 17);
            this._rd2PointCal.TabIndex = 1;
            this._rd2PointCal.TabStop = true;
            this._rd2PointCal.Text = "2 Point Calibration";
            this._rd2PointCal.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(42, 41);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(212, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Requires an accurate barometric reference.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(42, 86);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(279, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Requires a pressure source capable of 700 - 1100 mbar A";
            // 
            // WizardBAROChooseMethod
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(388, 120);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._rd2PointCal);
            this.Controls.Add(this._rd1PointCal);
            this.Name = "WizardBAROChooseMethod";
            this.Text = "Calibration Wizard - Choose Method";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
