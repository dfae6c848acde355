namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    partial class DownloadChassisRunsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadChassisRunsForm));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this._pnlBelowChart = new System.Windows.Forms.Panel();
            this._cbBaroUnits = new System.Windows.Forms.ComboBox();
            this._ckExportBARO = new System.Windows.Forms.CheckBox();
            this._cbTimeFormat = new System.Windows.Forms.ComboBox();
            this._lblTimeFormat = new System.Windows.Forms.Label();
            this.btnExport = new System.Windows.Forms.Button();
            this._btnResetChart = new System.Windows.Forms.Button();
            this.panel3 = new System.Windows.Forms.Panel();
            this._cbRightModule = new System.Windows.Forms.ComboBox();
            this._cbLeftModule = new System.Windows.Forms.ComboBox();
            this._ckMatchYAxis = new System.Windows.Forms.CheckBox();
            this._ckLeftModule = new System.Windows.Forms.CheckBox();
            this._ckRightModule = new System.Windows.Forms.CheckBox();
            this._cbRightModuleUnit = new System.Windows.Forms.ComboBox();
            this._cbLeftModuleUnit = new System.Windows.Forms.ComboBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this._recIconImage = new System.Windows.Forms.PictureBox();
            this._btnToggleRecord = new System.Windows.Forms.Button();
            this._runsPanel = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this._zedGraph = new ZedGraph.ZedGraphControl();
            this._lblNoRunSelected = new System.Windows.Forms.Label();
            this._tooltipRecord = new System.Windows.Forms.ToolTip(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this._pnlBelowChart.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._recIconImage)).BeginInit();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this._pnlBelowChart, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.panel3, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel2, 0, 2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _pnlBelowChart
            // 
            this._pnlBelowChart.Controls.Add(this._cbBaroUnits);
            this._pnlBelowChart.Controls.Add(this._ckExportBARO);
            this._pnlBelowChart.Controls.Add(this._cbTimeFormat);
            this._pnlBelowChart.Controls.Add(this._lblTimeFormat);
            this._pnlBelowChart.Controls.Add(this.btnExport);
            this._pnlBelowChart.Controls.Add(this._btnResetChart);
            resources.ApplyResources(this._pnlBelowChart, "_pnlBelowChart");
            this._pnlBelowChart.Name = "_pnlBelowChart";
            this._pnlBelowChart.SizeChanged += new System.EventHandler(this._pnlBelowChart_SizeChanged);
            // 
            // _cbBaroUnits
            // 
            resources.ApplyResources(this._cbBaroUnits, "_cbBaroUnits");
            this._cbBaroUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbBaroUnits.FormattingEnabled = true;
            this._cbBaroUnits.Name = "_cbBaroUnits";
            // 
            // _ckExportBARO
            // 
            resources.ApplyResources(this._ckExportBARO, "_ckExportBARO");
            this._ckExportBARO.Name = "_ckExportBARO";
            this._ckExportBARO.UseVisualStyleBackColor = true;
            this._ckExportBARO.CheckedChanged += new System.EventHandler(this._ckExportBARO_CheckedChanged);
            // 
            // _cbTimeFormat
            // 
            resources.ApplyResources(this._cbTimeFormat, "_cbTimeFormat");
            this._cbTimeFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbTimeFormat.FormattingEnabled = true;
            this._cbTimeFormat.Name = "_cbTimeFormat";
            this._cbTimeFormat.SelectedIndexChanged += new System.EventHandler(this._cbTimeFormat_SelectedIndexChanged);
            // 
            // _lblTimeFormat
            // 
            resources.ApplyResources(this._lblTimeFormat, "_lblTimeFormat");
            this._lblTimeFormat.Name = "_lblTimeFormat";
            // 
            // btnExport
            // 
            resources.ApplyResources(this.btnExport, "btnExport");
            this.btnExport.Name = "btnExport";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // _btnResetChart
            // 
            resources.ApplyResources(this._btnResetChart, "_btnResetChart");
            this._btnResetChart.Name = "_btnResetChart";
            this._btnResetChart.UseVisualStyleBackColor = true;
            this._btnResetChart.Click += new System.EventHandler(this.btnResetChart_Click);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this._cbRightModule);
            this.panel3.Controls.Add(this._cbLeftModule);
            this.panel3.Controls.Add(this._ckMatchYAxis);
            this.panel3.Controls.Add(this._ckLeftModule);
            this.panel3.Controls.Add(this._ckRightModule);
            this.panel3.Controls.Add(this._cbRightModuleUnit);
            this.panel3.Controls.Add(this._cbLeftModuleUnit);
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";
            // 
            // _cbRightModule
            // 
            resources.ApplyResources(this._cbRightModule, "_cbRightModule");
            this._cbRightModule.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbRightModule.FormattingEnabled = true;
            this._cbRightModule.Name = "_cbRightModule";
            this._cbRightModule.DropDown += new System.EventHandler(this._cbModule_DropDown);
            this._cbRightModule.SelectedIndexChanged += new System.EventHandler(this._cbModule_SelectedIndexChanged);
            // 
            // _cbLeftModule
            // 
            this._cbLeftModule.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this._cbLeftModule, "_cbLeftModule");
            this._cbLeftModule.FormattingEnabled = true;
            this._cbLeftModule.Name = "_cbLeftModule";
            this._cbLeftModule.DropDown += new System.EventHandler(this._cbModule_DropDown);
            this._cbLeftModule.SelectedIndexChanged += new System.EventHandler(this._cbModule_SelectedIndexChanged);
            // 
            // _ckMatchYAxis
            // 
            resources.ApplyResources(this._ckMatchYAxis, "_ckMatchYAxis");
            this._ckMatchYAxis.Name = "_ckMatchYAxis";
            this._ckMatchYAxis.UseVisualStyleBackColor = true;
            this._ckMatchYAxis.CheckedChanged += new System.EventHandler(this._ckMatchYAxis_CheckedChanged);
            // 
            // _ckLeftModule
            // 
            resources.ApplyResources(this._ckLeftModule, "_ckLeftModule");
            this._ckLeftModule.Name = "_ckLeftModule";
            this._ckLeftModule.UseVisualStyleBackColor = true;
            this._ckLeftModule.CheckedChanged += new System.EventHandler(this._ckModule_CheckedChanged);
            // 
            // _ckRightModule
            // 
            resources.ApplyResources(this._ckRightModule, "_ckRightModule");
            this._ckRightModule.Name = "_ckRightModule";
            this._ckRightModule.UseVisualStyleBackColor = true;
            this._ckRightModule.CheckedChanged += new System.EventHandler(this._ckModule_CheckedChanged);
            // 
            // _cbRightModuleUnit
            // 
            resources.ApplyResources(this._cbRightModuleUnit, "_cbRightModuleUnit");
            this._cbRightModuleUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbRightModuleUnit.FormattingEnabled = true;
            this._cbRightModuleUnit.Name = "_cbRightModuleUnit";
            this._cbRightModuleUnit.SelectedIndexChanged += new System.EventHandler(this._cbUnit_SelectedIndexChanged);
            // 
            // _cbLeftModuleUnit
            // 
            this._cbLeftModuleUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this._cbLeftModuleUnit, "_cbLeftModuleUnit");
            this._cbLeftModuleUnit.FormattingEnabled = true;
            this._cbLeftModuleUnit.Name = "_cbLeftModuleUnit";
            this._cbLeftModuleUnit.SelectedIndexChanged += new System.EventHandler(this._cbUnit_SelectedIndexChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this._recIconImage);
            this.panel1.Controls.Add(this._btnToggleRecord);
            this.panel1.Controls.Add(this._runsPanel);
            this.panel1.Controls.Add(this.label1);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            this.panel1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panel1_MouseMove);
            // 
            // _recIconImage
            // 
            resources.ApplyResources(this._recIconImage, "_recIconImage");
            this._recIconImage.Name = "_recIconImage";
            this._recIconImage.TabStop = false;
            // 
            // _btnToggleRecord
            // 
            resources.ApplyResources(this._btnToggleRecord, "_btnToggleRecord");
            this._btnToggleRecord.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this._btnToggleRecord.ForeColor = System.Drawing.Color.Black;
            this._btnToggleRecord.Image = global::GarvoNia.PeldeLia.nVisionDataViewer.Properties.Resources.BtnRecIcon;
            this._btnToggleRecord.Name = "_btnToggleRecord";
            this._btnToggleRecord.UseVisualStyleBackColor = true;
            this._btnToggleRecord.Click += new System.EventHandler(this._btnToggleRecord_Click);
            // 
            // _runsPanel
            // 
            resources.ApplyResources(this._runsPanel, "_runsPanel");
            this._runsPanel.BackColor = System.Drawing.Color.White;
            this._runsPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._runsPanel.Name = "_runsPanel";
            this._runsPanel.Layout += new System.Windows.Forms.LayoutEventHandler(this._runsPanel_Layout);
            this._runsPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this._runsPanel_MouseMove);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this._zedGraph);
            this.panel2.Controls.Add(this._lblNoRunSelected);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // _zedGraph
            // 
            resources.ApplyResources(this._zedGraph, "_zedGraph");
            this._zedGraph.IsZoomOnMouseCenter = true;
            this._zedGraph.Name = "_zedGraph";
            this._zedGraph.ScrollGrace = 0D;
            this._zedGraph.ScrollMaxX = 0D;
            this._zedGraph.ScrollMaxY = 0D;
            this._zedGraph.ScrollMaxY2 = 0D;
            this._zedGraph.ScrollMinX = 0D;
            this._zedGraph.ScrollMinY = 0D;
            this._zedGraph.ScrollMinY2 = 0D;
            this._zedGraph.ContextMenuBuilder += new ZedGraph.ZedGraphControl.ContextMenuBuilderEventHandler(this._zedGraph_ContextMenuBuilder);
            // 
            // _lblNoRunSelected
            // 
            resources.ApplyResources(this._lblNoRunSelected, "_lblNoRunSelected");
            this._lblNoRunSelected.Name = "_lblNoRunSelected";
            // 
            // _tooltipRecord
            // 
            this._tooltipRecord.Active = false;
            // 
            // DownloadChassisRunsForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.ControlBox = false;
            this.Controls.Add(this.tableLayoutPanel1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DownloadChassisRunsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DownloadChassisRunsForm_FormClosing);
            this.Load += new System.EventHandler(this.DownloadChassisRunsForm_Load);
            this.VisibleChanged += new System.EventHandler(this.DownloadChassisRunsForm_VisibleChanged);
            this.tableLayoutPanel1.ResumeLayout(false);
            this._pnlBelowChart.ResumeLayout(false);
            this._pnlBelowChart.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._recIconImage)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private ZedGraph.ZedGraphControl _zedGraph;
        private System.Windows.Forms.Panel _pnlBelowChart;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Button _btnResetChart;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.ComboBox _cbRightModuleUnit;
        private System.Windows.Forms.ComboBox _cbLeftModuleUnit;
        private System.Windows.Forms.CheckBox _ckRightModule;
        private System.Windows.Forms.CheckBox _ckLeftModule;
        private System.Windows.Forms.ComboBox _cbTimeFormat;
        private System.Windows.Forms.Label _lblTimeFormat;
        private System.Windows.Forms.CheckBox _ckMatchYAxis;
        private System.Windows.Forms.ComboBox _cbRightModule;
        private System.Windows.Forms.ComboBox _cbLeftModule;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label _lblNoRunSelected;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.CheckBox _ckExportBARO;
        private System.Windows.Forms.ComboBox _cbBaroUnits;
        private System.Windows.Forms.Panel _runsPanel;
        private System.Windows.Forms.Button _btnToggleRecord;
        private System.Windows.Forms.ToolTip _tooltipRecord;
        private System.Windows.Forms.PictureBox _recIconImage;
    }
}
