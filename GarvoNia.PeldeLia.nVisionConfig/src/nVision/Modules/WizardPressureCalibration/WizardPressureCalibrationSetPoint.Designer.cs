namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration {
    partial class WizardPressureCalibrationSetPoint {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected internal System.Windows.Forms.TextBox _tbApplied;
        protected internal System.Windows.Forms.TextBox _tbIndicated;
        protected internal System.Windows.Forms.CheckBox _ckUseDisplayedValues;
        protected internal System.Windows.Forms.Label _lblInstructions;
        protected internal System.Windows.Forms.ComboBox _cbUnits;
        private System.Windows.Forms.Label _lblUnit;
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
            System.Windows.Forms.Label label1;
            System.Windows.Forms.Label label3;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardPressureCalibrationSetPoint));
            this._tbApplied = new System.Windows.Forms.TextBox();
            this._tbIndicated = new System.Windows.Forms.TextBox();
            this._ckUseDisplayedValues = new System.Windows.Forms.CheckBox();
            this._cbUnits = new System.Windows.Forms.ComboBox();
            this._lblUnit = new System.Windows.Forms.Label();
            this._lblInstructions = new System.Windows.Forms.Label();
            this._timerReading = new System.Windows.Forms.Timer(this.components);
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            label1 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(label1, 0, 0);
            tableLayoutPanel1.Controls.Add(label3, 0, 1);
            tableLayoutPanel1.Controls.Add(this._tbApplied, 1, 0);
            tableLayoutPanel1.Controls.Add(this._tbIndicated, 1, 1);
            tableLayoutPanel1.Controls.Add(this._ckUseDisplayedValues, 1, 2);
            tableLayoutPanel1.Controls.Add(this._cbUnits, 2, 0);
            tableLayoutPanel1.Controls.Add(this._lblUnit, 2, 1);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // _tbApplied
            // 
            resources.ApplyResources(this._tbApplied, "_tbApplied");
            this._tbApplied.Name = "_tbApplied";
            // 
            // _tbIndicated
            // 
            resources.ApplyResources(this._tbIndicated, "_tbIndicated");
            this._tbIndicated.Name = "_tbIndicated";
            // 
            // _ckUseDisplayedValues
            // 
            resources.ApplyResources(this._ckUseDisplayedValues, "_ckUseDisplayedValues");
            tableLayoutPanel1.SetColumnSpan(this._ckUseDisplayedValues, 2);
            this._ckUseDisplayedValues.Name = "_ckUseDisplayedValues";
            this._ckUseDisplayedValues.UseVisualStyleBackColor = true;
            this._ckUseDisplayedValues.CheckedChanged += new System.EventHandler(this._ckUseDisplayedValues_CheckedChanged);
            // 
            // _cbUnits
            // 
            resources.ApplyResources(this._cbUnits, "_cbUnits");
            this._cbUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbUnits.FormattingEnabled = true;
            this._cbUnits.Items.AddRange(new object[] {
            resources.GetString("_cbUnits.Items")});
            this._cbUnits.Name = "_cbUnits";
            this._cbUnits.SelectedIndexChanged += new System.EventHandler(this._cbUnits_SelectedIndexChanged);
            this._cbUnits.SelectionChangeCommitted += new System.EventHandler(this._cbUnits_SelectionChangeCommitted);
            // 
            // _lblUnit
            // 
            resources.ApplyResources(this._lblUnit, "_lblUnit");
            this._lblUnit.Name = "_lblUnit";
            // 
            // _lblInstructions
            // 
            resources.ApplyResources(this._lblInstructions, "_lblInstructions");
            this._lblInstructions.Name = "_lblInstructions";
            // 
            // _timerReading
            // 
            this._timerReading.Interval = 333;
            this._timerReading.Tick += new System.EventHandler(this._timerReading_Tick);
            // 
            // WizardPressureCalibrationSetPoint
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(tableLayoutPanel1);
            this.Controls.Add(this._lblInstructions);
            this.Name = "WizardPressureCalibrationSetPoint";
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
