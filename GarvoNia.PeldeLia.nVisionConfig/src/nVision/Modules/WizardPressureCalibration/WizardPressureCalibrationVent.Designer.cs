namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration {
    partial class WizardPressureCalibrationVent {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TextBox _tbIndicated;
        private System.Windows.Forms.ComboBox _cbUnits;
        private System.Windows.Forms.Timer _timerReading;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label label2;
            System.Windows.Forms.Label label1;
            System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
            System.Windows.Forms.Label label3;
            this._tbIndicated = new System.Windows.Forms.TextBox();
            this._cbUnits = new System.Windows.Forms.ComboBox();
            this._timerReading = new System.Windows.Forms.Timer(this.components);
            label2 = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            label3 = new System.Windows.Forms.Label();
            tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label2
            // 
            label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            label2.Location = new System.Drawing.Point(13, 46);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(293, 34);
            label2.TabIndex = 3;
            label2.Text = "To start the calibration process, first vent and zero the gauge then press \"Next\" to continue.";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            label1.Location = new System.Drawing.Point(12, 9);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(124, 19);
            label1.TabIndex = 2;
            label1.Text = "Vent the gauge";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 3;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            tableLayoutPanel1.Controls.Add(this._tbIndicated, 1, 0);
            tableLayoutPanel1.Controls.Add(this._cbUnits, 2, 0);
            tableLayoutPanel1.Controls.Add(label3, 0, 0);
            tableLayoutPanel1.Location = new System.Drawing.Point(12, 83);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            tableLayoutPanel1.Size = new System.Drawing.Size(344, 30);
            tableLayoutPanel1.TabIndex = 4;
            // 
            // _tbIndicated
            // 
            this._tbIndicated.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._tbIndicated.Location = new System.Drawing.Point(175, 5);
            this._tbIndicated.Name = "_tbIndicated";
            this._tbIndicated.ReadOnly = true;
            this._tbIndicated.Size = new System.Drawing.Size(62, 20);
            this._tbIndicated.TabIndex = 1;
            // 
            // _cbUnits
            // 
            this._cbUnits.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._cbUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbUnits.FormattingEnabled = true;
            this._cbUnits.Items.AddRange(new object[] {
            "mmHg"});
            this._cbUnits.Location = new System.Drawing.Point(243, 4);
            this._cbUnits.Name = "_cbUnits";
            this._cbUnits.Size = new System.Drawing.Size(98, 21);
            this._cbUnits.TabIndex = 3;
            this._cbUnits.SelectionChangeCommitted += new System.EventHandler(this._cbUnits_SelectionChangeCommitted);
            // 
            // label3
            // 
            label3.Anchor = System.Windows.Forms.AnchorStyles.Right;
            label3.AutoSize = true;
            label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            label3.Location = new System.Drawing.Point(84, 8);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(85, 13);
            label3.TabIndex = 0;
            label3.Text = "Displayed value:";
            // 
            // _timerReading
            // 
            this._timerReading.Interval = 333;
            this._timerReading.Tick += new System.EventHandler(this._timerReading_Tick);
            // 
            // WizardPressureCalibrationVent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(369, 129);
            this.Controls.Add(tableLayoutPanel1);
            this.Controls.Add(label2);
            this.Controls.Add(label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WizardUserspanVent";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Vent the gauge";
            this.VisibleChanged += new System.EventHandler(this.WizardUserspanVent_VisibleChanged);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
