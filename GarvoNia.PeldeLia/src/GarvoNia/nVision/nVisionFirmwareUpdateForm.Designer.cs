namespace GarvoNia.nVision
{
    partial class nVisionFirmwareUpdateForm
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
            this._lblTitle = new System.Windows.Forms.Label();
            this._panelMain = new System.Windows.Forms.FlowLayoutPanel();
            this._panelChassis = new System.Windows.Forms.Panel();
            this._lblChassisAvailable = new System.Windows.Forms.Label();
            this._lblChassisPercent = new System.Windows.Forms.Label();
            this._pbChassis = new System.Windows.Forms.PictureBox();
            this._lblChassisDescription = new System.Windows.Forms.Label();
            this._lblChassisStatus = new System.Windows.Forms.Label();
            this._lblFirmwareChassis = new System.Windows.Forms.Label();
            this._progressChassis = new System.Windows.Forms.ProgressBar();
            this._cbChassis = new System.Windows.Forms.ComboBox();
            this._ckChassis = new System.Windows.Forms.CheckBox();
            this._panelUpper = new System.Windows.Forms.Panel();
            this._lblUpperAvailable = new System.Windows.Forms.Label();
            this._lblUpperPercent = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this._pbUpper = new System.Windows.Forms.PictureBox();
            this._lblUpperDescription = new System.Windows.Forms.Label();
            this._lblUpperStatus = new System.Windows.Forms.Label();
            this._progressUpper = new System.Windows.Forms.ProgressBar();
            this._cbUpper = new System.Windows.Forms.ComboBox();
            this._ckUpper = new System.Windows.Forms.CheckBox();
            this._panelLower = new System.Windows.Forms.Panel();
            this._lblLowerAvailable = new System.Windows.Forms.Label();
            this._lblLowerPercent = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this._pbLower = new System.Windows.Forms.PictureBox();
            this._lblLowerDescription = new System.Windows.Forms.Label();
            this._lblLowerStatus = new System.Windows.Forms.Label();
            this._progressLower = new System.Windows.Forms.ProgressBar();
            this._cbLower = new System.Windows.Forms.ComboBox();
            this._ckLower = new System.Windows.Forms.CheckBox();
            this._panelBARO = new System.Windows.Forms.Panel();
            this._lblBAROAvailable = new System.Windows.Forms.Label();
            this._lblBAROPercent = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this._pbBARO = new System.Windows.Forms.PictureBox();
            this._lblBARODescription = new System.Windows.Forms.Label();
            this._lblBAROStatus = new System.Windows.Forms.Label();
            this._progressBARO = new System.Windows.Forms.ProgressBar();
            this._cbBARO = new System.Windows.Forms.ComboBox();
            this._ckBARO = new System.Windows.Forms.CheckBox();
            this._progressTotal = new System.Windows.Forms.ProgressBar();
            this._lblOverallStatus = new System.Windows.Forms.Label();
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            this._lblInstructions = new System.Windows.Forms.Label();
            this._lblOverallPercent = new System.Windows.Forms.Label();
            this._panelMain.SuspendLayout();
            this._panelChassis.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbChassis)).BeginInit();
            this._panelUpper.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbUpper)).BeginInit();
            this._panelLower.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbLower)).BeginInit();
            this._panelBARO.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbBARO)).BeginInit();
            this.SuspendLayout();
            // 
            // _lblTitle
            // 
            this._lblTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._lblTitle.AutoSize = true;
            this._lblTitle.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblTitle.Location = new System.Drawing.Point(12, 10);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(139, 19);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "Firmware Update";
            // 
            // _panelMain
            // 
            this._panelMain.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._panelMain.Controls.Add(this._panelChassis);
            this._panelMain.Controls.Add(this._panelUpper);
            this._panelMain.Controls.Add(this._panelLower);
            this._panelMain.Controls.Add(this._panelBARO);
            this._panelMain.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._panelMain.Location = new System.Drawing.Point(9, 52);
            this._panelMain.Margin = new System.Windows.Forms.Padding(0);
            this._panelMain.Name = "_panelMain";
            this._panelMain.Size = new System.Drawing.Size(615, 362);
            this._panelMain.TabIndex = 2;
            // 
            // _panelChassis
            // 
            this._panelChassis.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._panelChassis.Controls.Add(this._lblChassisAvailable);
            this._panelChassis.Controls.Add(this._lblChassisPercent);
            this._panelChassis.Controls.Add(this._pbChassis);
            this._panelChassis.Controls.Add(this._lblChassisDescription);
            this._panelChassis.Controls.Add(this._lblChassisStatus);
            this._panelChassis.Controls.Add(this._lblFirmwareChassis);
            this._panelChassis.Controls.Add(this._progressChassis);
            this._panelChassis.Controls.Add(this._cbChassis);
            this._panelChassis.Controls.Add(this._ckChassis);
            this._panelChassis.Location = new System.Drawing.Point(3, 3);
            this._panelChassis.Name = "_panelChassis";
            this._panelChassis.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this._panelChassis.Size = new System.Drawing.Size(612, 84);
            this._panelChassis.TabIndex = 1;
            this._panelChassis.Click += new System.EventHandler(this._chassis_Click);
            // 
            // _lblChassisAvailable
            // 
            this._lblChassisAvailable.AutoSize = true;
            this._lblChassisAvailable.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._lblChassisAvailable.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
            this._lblChassisAvailable.Location = new System.Drawing.Point(511, 4);
            this._lblChassisAvailable.Name = "_lblChassisAvailable";
            this._lblChassisAvailable.Size = new System.Drawing.Size(76, 17);
            this._lblChassisAvailable.TabIndex = 4;
            this._lblChassisAvailable.Tag = "firmware";
            this._lblChassisAvailable.Text = "R080001.00";
            this._lblChassisAvailable.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblChassisAvailable.Visible = false;
            // 
            // _lblChassisPercent
            // 
            this._lblChassisPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblChassisPercent.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblChassisPercent.Location = new System.Drawing.Point(495, 50);
            this._lblChassisPercent.Name = "_lblChassisPercent";
            this._lblChassisPercent.Size = new System.Drawing.Size(108, 13);
            this._lblChassisPercent.TabIndex = 6;
            this._lblChassisPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblChassisPercent.Visible = false;
            // 
            // _pbChassis
            // 
            this._pbChassis.Image = global::GarvoNia.PeldeLia.Properties.Resources.COMPort;
            this._pbChassis.Location = new System.Drawing.Point(22, 10);
            this._pbChassis.Name = "_pbChassis";
            this._pbChassis.Size = new System.Drawing.Size(48, 48);
            this._pbChassis.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._pbChassis.TabIndex = 9;
            this._pbChassis.TabStop = false;
            this._pbChassis.Tag = "picture";
            this._pbChassis.Click += new System.EventHandler(this._chassis_Click);
            // 
            // _lblChassisDescription
            // 
            this._lblChassisDescription.AutoSize = true;
            this._lblChassisDescription.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblChassisDescription.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblChassisDescription.Location = new System.Drawing.Point(74, 0);
            this._lblChassisDescription.Name = "_lblChassisDescription";
            this._lblChassisDescription.Padding = new System.Windows.Forms.Padding(0, 20, 0, 0);
            this._lblChassisDescription.Size = new System.Drawing.Size(134, 50);
            this._lblChassisDescription.TabIndex = 1;
            this._lblChassisDescription.Tag = "description";
            this._lblChassisDescription.Text = "Chassis\r\nFirmware: R080003.01";
            this._lblChassisDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblChassisDescription.Click += new System.EventHandler(this._chassis_Click);
            // 
            // _lblChassisStatus
            // 
            this._lblChassisStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._lblChassisStatus.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblChassisStatus.Location = new System.Drawing.Point(220, 1);
            this._lblChassisStatus.Name = "_lblChassisStatus";
            this._lblChassisStatus.Size = new System.Drawing.Size(193, 60);
            this._lblChassisStatus.TabIndex = 2;
            this._lblChassisStatus.Tag = "status";
            this._lblChassisStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblChassisStatus.Click += new System.EventHandler(this._chassis_Click);
            // 
            // _lblFirmwareChassis
            // 
            this._lblFirmwareChassis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._lblFirmwareChassis.AutoSize = true;
            this._lblFirmwareChassis.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblFirmwareChassis.Location = new System.Drawing.Point(419, 18);
            this._lblFirmwareChassis.Name = "_lblFirmwareChassis";
            this._lblFirmwareChassis.Size = new System.Drawing.Size(64, 30);
            this._lblFirmwareChassis.TabIndex = 3;
            this._lblFirmwareChassis.Text = "Available\r\nFirmware:";
            this._lblFirmwareChassis.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblFirmwareChassis.Click += new System.EventHandler(this._chassis_Click);
            // 
            // _progressChassis
            // 
            this._progressChassis.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._progressChassis.Location = new System.Drawing.Point(4, 66);
            this._progressChassis.Maximum = 1000;
            this._progressChassis.Name = "_progressChassis";
            this._progressChassis.Size = new System.Drawing.Size(599, 11);
            this._progressChassis.TabIndex = 7;
            this._progressChassis.Tag = "progress";
            this._progressChassis.Visible = false;
            // 
            // _cbChassis
            // 
            this._cbChassis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._cbChassis.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbChassis.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._cbChassis.FormattingEnabled = true;
            this._cbChassis.Location = new System.Drawing.Point(510, 23);
            this._cbChassis.Name = "_cbChassis";
            this._cbChassis.Size = new System.Drawing.Size(94, 23);
            this._cbChassis.TabIndex = 5;
            this._cbChassis.Tag = "firmware";
            this._cbChassis.SelectedIndexChanged += new System.EventHandler(this._cbFirmware_SelectedIndexChanged);
            this._cbChassis.Move += new System.EventHandler(this._cbChassis_Move);
            // 
            // _ckChassis
            // 
            this._ckChassis.AutoSize = true;
            this._ckChassis.Dock = System.Windows.Forms.DockStyle.Left;
            this._ckChassis.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._ckChassis.Location = new System.Drawing.Point(8, 0);
            this._ckChassis.Margin = new System.Windows.Forms.Padding(1);
            this._ckChassis.Name = "_ckChassis";
            this._ckChassis.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._ckChassis.Size = new System.Drawing.Size(15, 80);
            this._ckChassis.TabIndex = 0;
            this._ckChassis.Tag = "checkbox";
            this._ckChassis.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._ckChassis.UseVisualStyleBackColor = true;
            this._ckChassis.CheckedChanged += new System.EventHandler(this._ckCheckedChanged);
            // 
            // _panelUpper
            // 
            this._panelUpper.BackColor = System.Drawing.SystemColors.Control;
            this._panelUpper.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._panelUpper.Controls.Add(this._lblUpperAvailable);
            this._panelUpper.Controls.Add(this._lblUpperPercent);
            this._panelUpper.Controls.Add(this.label1);
            this._panelUpper.Controls.Add(this._pbUpper);
            this._panelUpper.Controls.Add(this._lblUpperDescription);
            this._panelUpper.Controls.Add(this._lblUpperStatus);
            this._panelUpper.Controls.Add(this._progressUpper);
            this._panelUpper.Controls.Add(this._cbUpper);
            this._panelUpper.Controls.Add(this._ckUpper);
            this._panelUpper.Location = new System.Drawing.Point(3, 93);
            this._panelUpper.Name = "_panelUpper";
            this._panelUpper.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this._panelUpper.Size = new System.Drawing.Size(612, 84);
            this._panelUpper.TabIndex = 2;
            this._panelUpper.Click += new System.EventHandler(this._upper_Click);
            // 
            // _lblUpperAvailable
            // 
            this._lblUpperAvailable.AutoSize = true;
            this._lblUpperAvailable.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._lblUpperAvailable.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
            this._lblUpperAvailable.Location = new System.Drawing.Point(511, 7);
            this._lblUpperAvailable.Name = "_lblUpperAvailable";
            this._lblUpperAvailable.Size = new System.Drawing.Size(2, 17);
            this._lblUpperAvailable.TabIndex = 4;
            this._lblUpperAvailable.Tag = "firmware";
            this._lblUpperAvailable.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblUpperAvailable.Visible = false;
            // 
            // _lblUpperPercent
            // 
            this._lblUpperPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblUpperPercent.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblUpperPercent.Location = new System.Drawing.Point(495, 49);
            this._lblUpperPercent.Name = "_lblUpperPercent";
            this._lblUpperPercent.Size = new System.Drawing.Size(108, 13);
            this._lblUpperPercent.TabIndex = 6;
            this._lblUpperPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblUpperPercent.Visible = false;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(419, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 30);
            this.label1.TabIndex = 3;
            this.label1.Text = "Available\r\nFirmware:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _pbUpper
            // 
            this._pbUpper.Image = global::GarvoNia.PeldeLia.Properties.Resources.COMPort;
            this._pbUpper.Location = new System.Drawing.Point(22, 10);
            this._pbUpper.Name = "_pbUpper";
            this._pbUpper.Size = new System.Drawing.Size(48, 48);
            this._pbUpper.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._pbUpper.TabIndex = 11;
            this._pbUpper.TabStop = false;
            this._pbUpper.Tag = "picture";
            this._pbUpper.Click += new System.EventHandler(this._upper_Click);
            // 
            // _lblUpperDescription
            // 
            this._lblUpperDescription.AutoSize = true;
            this._lblUpperDescription.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblUpperDescription.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblUpperDescription.Location = new System.Drawing.Point(70, 4);
            this._lblUpperDescription.Name = "_lblUpperDescription";
            this._lblUpperDescription.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this._lblUpperDescription.Size = new System.Drawing.Size(134, 55);
            this._lblUpperDescription.TabIndex = 1;
            this._lblUpperDescription.Tag = "description";
            this._lblUpperDescription.Text = "&Upper: RTD100\r\nSN:999999\r\nFirmware: R100001.00";
            this._lblUpperDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblUpperDescription.Click += new System.EventHandler(this._upper_Click);
            // 
            // _lblUpperStatus
            // 
            this._lblUpperStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._lblUpperStatus.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblUpperStatus.Location = new System.Drawing.Point(220, 1);
            this._lblUpperStatus.Name = "_lblUpperStatus";
            this._lblUpperStatus.Size = new System.Drawing.Size(193, 60);
            this._lblUpperStatus.TabIndex = 2;
            this._lblUpperStatus.Tag = "status";
            this._lblUpperStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblUpperStatus.Click += new System.EventHandler(this._upper_Click);
            // 
            // _progressUpper
            // 
            this._progressUpper.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._progressUpper.Location = new System.Drawing.Point(4, 65);
            this._progressUpper.Maximum = 1000;
            this._progressUpper.Name = "_progressUpper";
            this._progressUpper.Size = new System.Drawing.Size(599, 11);
            this._progressUpper.TabIndex = 7;
            this._progressUpper.Tag = "progress";
            this._progressUpper.Visible = false;
            // 
            // _cbUpper
            // 
            this._cbUpper.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._cbUpper.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbUpper.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._cbUpper.FormattingEnabled = true;
            this._cbUpper.Items.AddRange(new object[] {
            "R080001",
            "R080002",
            "R080003"});
            this._cbUpper.Location = new System.Drawing.Point(511, 23);
            this._cbUpper.Name = "_cbUpper";
            this._cbUpper.Size = new System.Drawing.Size(94, 23);
            this._cbUpper.TabIndex = 5;
            this._cbUpper.Tag = "firmware";
            this._cbUpper.SelectedIndexChanged += new System.EventHandler(this._cbFirmware_SelectedIndexChanged);
            this._cbUpper.Move += new System.EventHandler(this._cbUpper_Move);
            // 
            // _ckUpper
            // 
            this._ckUpper.AutoSize = true;
            this._ckUpper.Dock = System.Windows.Forms.DockStyle.Left;
            this._ckUpper.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._ckUpper.Location = new System.Drawing.Point(8, 0);
            this._ckUpper.Margin = new System.Windows.Forms.Padding(1);
            this._ckUpper.Name = "_ckUpper";
            this._ckUpper.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._ckUpper.Size = new System.Drawing.Size(15, 80);
            this._ckUpper.TabIndex = 0;
            this._ckUpper.Tag = "checkbox";
            this._ckUpper.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._ckUpper.UseVisualStyleBackColor = true;
            this._ckUpper.CheckedChanged += new System.EventHandler(this._ckCheckedChanged);
            // 
            // _panelLower
            // 
            this._panelLower.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._panelLower.Controls.Add(this._lblLowerAvailable);
            this._panelLower.Controls.Add(this._lblLowerPercent);
            this._panelLower.Controls.Add(this.label2);
            this._panelLower.Controls.Add(this._pbLower);
            this._panelLower.Controls.Add(this._lblLowerDescription);
            this._panelLower.Controls.Add(this._lblLowerStatus);
            this._panelLower.Controls.Add(this._progressLower);
            this._panelLower.Controls.Add(this._cbLower);
            this._panelLower.Controls.Add(this._ckLower);
            this._panelLower.Location = new System.Drawing.Point(3, 183);
            this._panelLower.Name = "_panelLower";
            this._panelLower.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this._panelLower.Size = new System.Drawing.Size(612, 84);
            this._panelLower.TabIndex = 3;
            this._panelLower.Click += new System.EventHandler(this._lower_Click);
            // 
            // _lblLowerAvailable
            // 
            this._lblLowerAvailable.AutoSize = true;
            this._lblLowerAvailable.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._lblLowerAvailable.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
            this._lblLowerAvailable.Location = new System.Drawing.Point(511, 8);
            this._lblLowerAvailable.Name = "_lblLowerAvailable";
            this._lblLowerAvailable.Size = new System.Drawing.Size(2, 17);
            this._lblLowerAvailable.TabIndex = 4;
            this._lblLowerAvailable.Tag = "firmware";
            this._lblLowerAvailable.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblLowerAvailable.Visible = false;
            // 
            // _lblLowerPercent
            // 
            this._lblLowerPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblLowerPercent.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblLowerPercent.Location = new System.Drawing.Point(495, 49);
            this._lblLowerPercent.Name = "_lblLowerPercent";
            this._lblLowerPercent.Size = new System.Drawing.Size(108, 13);
            this._lblLowerPercent.TabIndex = 6;
            this._lblLowerPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblLowerPercent.Visible = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(419, 18);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(64, 30);
            this.label2.TabIndex = 3;
            this.label2.Text = "Available\r\nFirmware:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _pbLower
            // 
            this._pbLower.Image = global::GarvoNia.PeldeLia.Properties.Resources.COMPort;
            this._pbLower.Location = new System.Drawing.Point(22, 10);
            this._pbLower.Name = "_pbLower";
            this._pbLower.Size = new System.Drawing.Size(48, 48);
            this._pbLower.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._pbLower.TabIndex = 13;
            this._pbLower.TabStop = false;
            this._pbLower.Tag = "picture";
            this._pbLower.Click += new System.EventHandler(this._lower_Click);
            // 
            // _lblLowerDescription
            // 
            this._lblLowerDescription.AutoSize = true;
            this._lblLowerDescription.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblLowerDescription.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblLowerDescription.Location = new System.Drawing.Point(70, 4);
            this._lblLowerDescription.Name = "_lblLowerDescription";
            this._lblLowerDescription.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this._lblLowerDescription.Size = new System.Drawing.Size(134, 55);
            this._lblLowerDescription.TabIndex = 1;
            this._lblLowerDescription.Tag = "description";
            this._lblLowerDescription.Text = "&Lower: 10KPSI \r\nSN: 999999\r\nFirmware: R090001.00";
            this._lblLowerDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblLowerDescription.Click += new System.EventHandler(this._lower_Click);
            // 
            // _lblLowerStatus
            // 
            this._lblLowerStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._lblLowerStatus.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblLowerStatus.Location = new System.Drawing.Point(220, 4);
            this._lblLowerStatus.Name = "_lblLowerStatus";
            this._lblLowerStatus.Size = new System.Drawing.Size(193, 60);
            this._lblLowerStatus.TabIndex = 2;
            this._lblLowerStatus.Tag = "status";
            this._lblLowerStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblLowerStatus.Click += new System.EventHandler(this._lower_Click);
            // 
            // _progressLower
            // 
            this._progressLower.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._progressLower.Location = new System.Drawing.Point(4, 65);
            this._progressLower.Maximum = 1000;
            this._progressLower.Name = "_progressLower";
            this._progressLower.Size = new System.Drawing.Size(599, 11);
            this._progressLower.TabIndex = 7;
            this._progressLower.Tag = "progress";
            this._progressLower.Visible = false;
            // 
            // _cbLower
            // 
            this._cbLower.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._cbLower.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbLower.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._cbLower.FormattingEnabled = true;
            this._cbLower.Items.AddRange(new object[] {
            "R080001",
            "R080002",
            "R080003"});
            this._cbLower.Location = new System.Drawing.Point(511, 23);
            this._cbLower.Name = "_cbLower";
            this._cbLower.Size = new System.Drawing.Size(94, 23);
            this._cbLower.TabIndex = 5;
            this._cbLower.Tag = "firmware";
            this._cbLower.SelectedIndexChanged += new System.EventHandler(this._cbFirmware_SelectedIndexChanged);
            this._cbLower.Move += new System.EventHandler(this._cbLower_Move);
            // 
            // _ckLower
            // 
            this._ckLower.AutoSize = true;
            this._ckLower.Dock = System.Windows.Forms.DockStyle.Left;
            this._ckLower.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._ckLower.Location = new System.Drawing.Point(8, 0);
            this._ckLower.Margin = new System.Windows.Forms.Padding(1);
            this._ckLower.Name = "_ckLower";
            this._ckLower.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._ckLower.Size = new System.Drawing.Size(15, 80);
            this._ckLower.TabIndex = 0;
            this._ckLower.Tag = "checkbox";
            this._ckLower.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._ckLower.UseVisualStyleBackColor = true;
            this._ckLower.CheckedChanged += new System.EventHandler(this._ckCheckedChanged);
            // 
            // _panelBARO
            // 
            this._panelBARO.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._panelBARO.Controls.Add(this._lblBAROAvailable);
            this._panelBARO.Controls.Add(this._lblBAROPercent);
            this._panelBARO.Controls.Add(this.label5);
            this._panelBARO.Controls.Add(this._pbBARO);
            this._panelBARO.Controls.Add(this._lblBARODescription);
            this._panelBARO.Controls.Add(this._lblBAROStatus);
            this._panelBARO.Controls.Add(this._progressBARO);
            this._panelBARO.Controls.Add(this._cbBARO);
            this._panelBARO.Controls.Add(this._ckBARO);
            this._panelBARO.Location = new System.Drawing.Point(3, 273);
            this._panelBARO.Name = "_panelBARO";
            this._panelBARO.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this._panelBARO.Size = new System.Drawing.Size(612, 84);
            this._panelBARO.TabIndex = 4;
            this._panelBARO.Click += new System.EventHandler(this._BARO_Click);
            // 
            // _lblBAROAvailable
            // 
            this._lblBAROAvailable.AutoSize = true;
            this._lblBAROAvailable.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._lblBAROAvailable.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
            this._lblBAROAvailable.Location = new System.Drawing.Point(511, 8);
            this._lblBAROAvailable.Name = "_lblBAROAvailable";
            this._lblBAROAvailable.Size = new System.Drawing.Size(2, 17);
            this._lblBAROAvailable.TabIndex = 4;
            this._lblBAROAvailable.Tag = "firmware";
            this._lblBAROAvailable.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblBAROAvailable.Visible = false;
            // 
            // _lblBAROPercent
            // 
            this._lblBAROPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblBAROPercent.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblBAROPercent.Location = new System.Drawing.Point(495, 49);
            this._lblBAROPercent.Name = "_lblBAROPercent";
            this._lblBAROPercent.Size = new System.Drawing.Size(108, 13);
            this._lblBAROPercent.TabIndex = 6;
            this._lblBAROPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblBAROPercent.Visible = false;
            // 
            // label5
            // 
            this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(419, 18);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(64, 30);
            this.label5.TabIndex = 3;
            this.label5.Text = "Available\r\nFirmware:";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _pbBARO
            // 
            this._pbBARO.Image = global::GarvoNia.PeldeLia.Properties.Resources.COMPort;
            this._pbBARO.Location = new System.Drawing.Point(22, 10);
            this._pbBARO.Name = "_pbBARO";
            this._pbBARO.Size = new System.Drawing.Size(48, 48);
            this._pbBARO.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this._pbBARO.TabIndex = 13;
            this._pbBARO.TabStop = false;
            this._pbBARO.Tag = "picture";
            this._pbBARO.Click += new System.EventHandler(this._BARO_Click);
            // 
            // _lblBARODescription
            // 
            this._lblBARODescription.AutoSize = true;
            this._lblBARODescription.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblBARODescription.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblBARODescription.Location = new System.Drawing.Point(70, 4);
            this._lblBARODescription.Name = "_lblBARODescription";
            this._lblBARODescription.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this._lblBARODescription.Size = new System.Drawing.Size(134, 55);
            this._lblBARODescription.TabIndex = 1;
            this._lblBARODescription.Tag = "description";
            this._lblBARODescription.Text = "&BARO\r\nSN: 999999\r\nFirmware: R090001.00";
            this._lblBARODescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblBARODescription.Click += new System.EventHandler(this._BARO_Click);
            // 
            // _lblBAROStatus
            // 
            this._lblBAROStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this._lblBAROStatus.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblBAROStatus.Location = new System.Drawing.Point(220, 4);
            this._lblBAROStatus.Name = "_lblBAROStatus";
            this._lblBAROStatus.Size = new System.Drawing.Size(193, 60);
            this._lblBAROStatus.TabIndex = 2;
            this._lblBAROStatus.Tag = "status";
            this._lblBAROStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblBAROStatus.Click += new System.EventHandler(this._BARO_Click);
            // 
            // _progressBARO
            // 
            this._progressBARO.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._progressBARO.Location = new System.Drawing.Point(4, 65);
            this._progressBARO.Maximum = 1000;
            this._progressBARO.Name = "_progressBARO";
            this._progressBARO.Size = new System.Drawing.Size(599, 11);
            this._progressBARO.TabIndex = 7;
            this._progressBARO.Tag = "progress";
            this._progressBARO.Visible = false;
            // 
            // _cbBARO
            // 
            this._cbBARO.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._cbBARO.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbBARO.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._cbBARO.FormattingEnabled = true;
            this._cbBARO.Items.AddRange(new object[] {
            "R080001",
            "R080002",
            "R080003"});
            this._cbBARO.Location = new System.Drawing.Point(511, 23);
            this._cbBARO.Name = "_cbBARO";
            this._cbBARO.Size = new System.Drawing.Size(94, 23);
            this._cbBARO.TabIndex = 5;
            this._cbBARO.Tag = "firmware";
            this._cbBARO.SelectedIndexChanged += new System.EventHandler(this._cbFirmware_SelectedIndexChanged);
            this._cbBARO.Move += new System.EventHandler(this._cbBARO_Move);
            // 
            // _ckBARO
            // 
            this._ckBARO.AutoSize = true;
            this._ckBARO.Dock = System.Windows.Forms.DockStyle.Left;
            this._ckBARO.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._ckBARO.Location = new System.Drawing.Point(8, 0);
            this._ckBARO.Margin = new System.Windows.Forms.Padding(1);
            this._ckBARO.Name = "_ckBARO";
            this._ckBARO.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._ckBARO.Size = new System.Drawing.Size(15, 80);
            this._ckBARO.TabIndex = 0;
            this._ckBARO.Tag = "checkbox";
            this._ckBARO.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._ckBARO.UseVisualStyleBackColor = true;
            this._ckBARO.CheckedChanged += new System.EventHandler(this._ckCheckedChanged);
            this._ckBARO.Click += new System.EventHandler(this._ckCheckedChanged);
            // 
            // _progressTotal
            // 
            this._progressTotal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._progressTotal.Location = new System.Drawing.Point(9, 449);
            this._progressTotal.Maximum = 0;
            this._progressTotal.Name = "_progressTotal";
            this._progressTotal.Size = new System.Drawing.Size(615, 25);
            this._progressTotal.TabIndex = 5;
            this._progressTotal.Visible = false;
            // 
            // _lblOverallStatus
            // 
            this._lblOverallStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._lblOverallStatus.AutoSize = true;
            this._lblOverallStatus.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblOverallStatus.Location = new System.Drawing.Point(12, 419);
            this._lblOverallStatus.Name = "_lblOverallStatus";
            this._lblOverallStatus.Size = new System.Drawing.Size(0, 16);
            this._lblOverallStatus.TabIndex = 3;
            this._lblOverallStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblInstructions
            // 
            this._lblInstructions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._lblInstructions.AutoSize = true;
            this._lblInstructions.Location = new System.Drawing.Point(12, 36);
            this._lblInstructions.Name = "_lblInstructions";
            this._lblInstructions.Size = new System.Drawing.Size(0, 14);
            this._lblInstructions.TabIndex = 1;
            // 
            // _lblOverallPercent
            // 
            this._lblOverallPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblOverallPercent.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblOverallPercent.Location = new System.Drawing.Point(509, 419);
            this._lblOverallPercent.Name = "_lblOverallPercent";
            this._lblOverallPercent.Size = new System.Drawing.Size(108, 22);
            this._lblOverallPercent.TabIndex = 4;
            this._lblOverallPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblOverallPercent.Visible = false;
            // 
            // nVisionFirmwareUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this.ClientSize = new System.Drawing.Size(636, 486);
            this.Controls.Add(this._lblOverallPercent);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblInstructions);
            this.Controls.Add(this._lblOverallStatus);
            this.Controls.Add(this._progressTotal);
            this.Controls.Add(this._panelMain);
            this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "nVisionFirmwareUpdateForm";
            this.Text = "FirmwareUpdateForm";
            this.Load += new System.EventHandler(this.FirmwareUpdateForm_Load);
            this.SizeChanged += new System.EventHandler(this.FirmwareUpdateForm_SizeChanged);
            this.Validating += new System.ComponentModel.CancelEventHandler(this.nVisionFirmwareUpdateForm_Validating);
            this._panelMain.ResumeLayout(false);
            this._panelChassis.ResumeLayout(false);
            this._panelChassis.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbChassis)).EndInit();
            this._panelUpper.ResumeLayout(false);
            this._panelUpper.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbUpper)).EndInit();
            this._panelLower.ResumeLayout(false);
            this._panelLower.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbLower)).EndInit();
            this._panelBARO.ResumeLayout(false);
            this._panelBARO.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbBARO)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel _panelMain;
        private System.Windows.Forms.Panel _panelChassis;
        private System.Windows.Forms.Panel _panelUpper;
        private System.Windows.Forms.ComboBox _cbUpper;
        private System.Windows.Forms.CheckBox _ckUpper;
        private System.Windows.Forms.Panel _panelLower;
        private System.Windows.Forms.ComboBox _cbLower;
        private System.Windows.Forms.CheckBox _ckLower;
        private System.Windows.Forms.ProgressBar _progressTotal;
        private System.Windows.Forms.Label _lblFirmwareChassis;
        private System.Windows.Forms.Label _lblOverallStatus;
        private System.Windows.Forms.ToolTip _toolTip;
        private System.Windows.Forms.Label _lblInstructions;
        private System.Windows.Forms.Label _lblUpperStatus;
        private System.Windows.Forms.Label _lblLowerStatus;
        private System.Windows.Forms.PictureBox _pbUpper;
        private System.Windows.Forms.Label _lblUpperDescription;
        private System.Windows.Forms.PictureBox _pbLower;
        private System.Windows.Forms.Label _lblLowerDescription;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label _lblTitle;
        private System.Windows.Forms.Label _lblChassisPercent;
        private System.Windows.Forms.Label _lblUpperPercent;
        private System.Windows.Forms.Label _lblLowerPercent;
        private System.Windows.Forms.Label _lblOverallPercent;
        private System.Windows.Forms.Label _lblUpperAvailable;
        private System.Windows.Forms.Label _lblLowerAvailable;
        private System.Windows.Forms.Panel _panelBARO;
        private System.Windows.Forms.Label _lblBAROAvailable;
        private System.Windows.Forms.Label _lblBAROPercent;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.PictureBox _pbBARO;
        private System.Windows.Forms.Label _lblBARODescription;
        private System.Windows.Forms.Label _lblBAROStatus;
        private System.Windows.Forms.ComboBox _cbBARO;
        private System.Windows.Forms.CheckBox _ckBARO;
        private System.Windows.Forms.Label _lblChassisAvailable;
        private System.Windows.Forms.PictureBox _pbChassis;
        private System.Windows.Forms.Label _lblChassisDescription;
        private System.Windows.Forms.Label _lblChassisStatus;
        private System.Windows.Forms.ProgressBar _progressChassis;
        private System.Windows.Forms.ComboBox _cbChassis;
        private System.Windows.Forms.CheckBox _ckChassis;
        private System.Windows.Forms.ProgressBar _progressUpper;
        private System.Windows.Forms.ProgressBar _progressLower;
        private System.Windows.Forms.ProgressBar _progressBARO;
    }
}
