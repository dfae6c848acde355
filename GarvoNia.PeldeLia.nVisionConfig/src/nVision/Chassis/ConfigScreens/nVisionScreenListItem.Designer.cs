namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens
{
    partial class nVisionScreenListItem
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
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._ckCheck = new System.Windows.Forms.CheckBox();
            this._pbImage = new System.Windows.Forms.PictureBox();
            this._lblText = new System.Windows.Forms.Label();
            this._pbHome = new System.Windows.Forms.PictureBox();
            this._lblPageNumber = new System.Windows.Forms.Label();
            this._btnFocus = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this._pbImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._pbHome)).BeginInit();
            this.SuspendLayout();
            // 
            // _ckCheck
            // 
            this._ckCheck.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
            this._ckCheck.AutoSize = true;
            this._ckCheck.BackColor = System.Drawing.Color.Transparent;
            this._ckCheck.Location = new System.Drawing.Point(285, 9);
            this._ckCheck.Name = "_ckCheck";
            this._ckCheck.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this._ckCheck.Size = new System.Drawing.Size(25, 14);
            this._ckCheck.TabIndex = 0;
            this._ckCheck.UseVisualStyleBackColor = false;
            this._ckCheck.CheckStateChanged += new System.EventHandler(this._ckChecked_CheckStateChanged);
            // 
            // _pbImage
            // 
            this._pbImage.BackColor = System.Drawing.Color.Transparent;
            this._pbImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this._pbImage.Location = new System.Drawing.Point(10, 9);
            this._pbImage.Margin = new System.Windows.Forms.Padding(0);
            this._pbImage.MaximumSize = new System.Drawing.Size(132, 84);
            this._pbImage.MinimumSize = new System.Drawing.Size(132, 84);
            this._pbImage.Name = "_pbImage";
            this._pbImage.Size = new System.Drawing.Size(132, 84);
            this._pbImage.TabIndex = 1;
            this._pbImage.TabStop = false;
            this._pbImage.Click += new System.EventHandler(this._pbImage_Click);
            // 
            // _lblText
            // 
            this._lblText.BackColor = System.Drawing.Color.Transparent;
            this._lblText.CausesValidation = false;
            this._lblText.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblText.Location = new System.Drawing.Point(146, 26);
            this._lblText.Name = "_lblText";
            this._lblText.Padding = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this._lblText.Size = new System.Drawing.Size(158, 42);
            this._lblText.TabIndex = 2;
            this._lblText.Text = "Average Measurement Upper";
            this._lblText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblText.UseMnemonic = false;
            this._lblText.Click += new System.EventHandler(this._lblText_Click);
            this._lblText.DoubleClick += new System.EventHandler(this._lblText_DoubleClick);
            // 
            // _pbHome
            // 
            this._pbHome.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._pbHome.BackColor = System.Drawing.Color.Transparent;
            this._pbHome.BackgroundImage = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.Home;
            this._pbHome.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this._pbHome.Location = new System.Drawing.Point(237, 63);
            this._pbHome.Name = "_pbHome";
            this._pbHome.Size = new System.Drawing.Size(40, 30);
            this._pbHome.TabIndex = 3;
            this._pbHome.TabStop = false;
            this._pbHome.Visible = false;
            this._pbHome.Click += new System.EventHandler(this._lblText_Click);
            this._pbHome.DoubleClick += new System.EventHandler(this._lblText_DoubleClick);
            // 
            // _lblPageNumber
            // 
            this._lblPageNumber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._lblPageNumber.BackColor = System.Drawing.Color.Transparent;
            this._lblPageNumber.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblPageNumber.Image = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.NmbrFrm_icon;
            this._lblPageNumber.Location = new System.Drawing.Point(281, 63);
            this._lblPageNumber.Margin = new System.Windows.Forms.Padding(0);
            this._lblPageNumber.Name = "_lblPageNumber";
            this._lblPageNumber.Size = new System.Drawing.Size(40, 30);
            this._lblPageNumber.TabIndex = 4;
            this._lblPageNumber.Text = "10";
            this._lblPageNumber.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblPageNumber.Click += new System.EventHandler(this._lblText_Click);
            this._lblPageNumber.DoubleClick += new System.EventHandler(this._lblText_DoubleClick);
            // 
            // _btnFocus
            // 
            this._btnFocus.Location = new System.Drawing.Point(227, 4);
            this._btnFocus.Name = "_btnFocus";
            this._btnFocus.Size = new System.Drawing.Size(0, 0);
            this._btnFocus.TabIndex = 5;
            this._btnFocus.Text = "button1";
            this._btnFocus.UseVisualStyleBackColor = true;
            // 
            // nVisionScreenListItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._btnFocus);
            this.Controls.Add(this._lblPageNumber);
            this.Controls.Add(this._pbHome);
            this.Controls.Add(this._lblText);
            this.Controls.Add(this._pbImage);
            this.Controls.Add(this._ckCheck);
            this.Name = "nVisionScreenListItem";
            this.Size = new System.Drawing.Size(327, 100);
            this.Load += new System.EventHandler(this.nVisionScreenListItem_Load);
            this.SizeChanged += new System.EventHandler(this.nVisionScreenListItem_SizeChanged);
            this.Click += new System.EventHandler(this.nVisionScreenListItem_Click);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.nVisionScreenListItem_Paint);
            this.Enter += new System.EventHandler(this.nVisionScreenListItem_Enter);
            this.Leave += new System.EventHandler(this.nVisionScreenListItem_Leave);
            this.ChangeUICues += new System.Windows.Forms.UICuesEventHandler(this.nVisionScreenListItem_ChangeUICues);
            this.SystemColorsChanged += new System.EventHandler(this.nVisionScreenListItem_SystemColorsChanged);
            ((System.ComponentModel.ISupportInitialize)(this._pbImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._pbHome)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox _ckCheck;
        private System.Windows.Forms.PictureBox _pbImage;
        private System.Windows.Forms.Label _lblText;
        private System.Windows.Forms.PictureBox _pbHome;
        private System.Windows.Forms.Label _lblPageNumber;
        private System.Windows.Forms.Button _btnFocus;
    }
}
