namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens
{
    partial class nVisionScreenListView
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
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._panelItems = new System.Windows.Forms.FlowLayoutPanel();
            this.nVisionScreenListItem1 = new GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens.nVisionScreenListItem();
            this._panelItems.SuspendLayout();
            this.SuspendLayout();
            // 
            // _panelItems
            // 
            this._panelItems.AutoScroll = true;
            this._panelItems.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._panelItems.Controls.Add(this.nVisionScreenListItem1);
            this._panelItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this._panelItems.Location = new System.Drawing.Point(0, 0);
            this._panelItems.Name = "_panelItems";
            this._panelItems.Size = new System.Drawing.Size(348, 176);
            this._panelItems.TabIndex = 0;
            // 
            // nVisionScreenListItem1
            // 
            this.nVisionScreenListItem1.AlwaysChecked = false;
            this.nVisionScreenListItem1.AlwaysUnChecked = false;
            this.nVisionScreenListItem1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.nVisionScreenListItem1.Checked = false;
            this.nVisionScreenListItem1.HomeScreen = true;
            this.nVisionScreenListItem1.Image = null;
            this.nVisionScreenListItem1.ImageLayout = System.Windows.Forms.ImageLayout.None;
            this.nVisionScreenListItem1.Location = new System.Drawing.Point(3, 3);
            this.nVisionScreenListItem1.Name = "nVisionScreenListItem1";
            this.nVisionScreenListItem1.Number = 1;
            this.nVisionScreenListItem1.ScreenID = GarvoNia.Chassis.ChassisnVision.ScreenID.PLL;
            this.nVisionScreenListItem1.Selected = false;
            this.nVisionScreenListItem1.Size = new System.Drawing.Size(322, 96);
            this.nVisionScreenListItem1.TabIndex = 0;
            this.nVisionScreenListItem1.TabStop = false;
            // 
            // nVisionScreenListView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Controls.Add(this._panelItems);
            this.Name = "nVisionScreenListView";
            this.Size = new System.Drawing.Size(348, 176);
            this._panelItems.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel _panelItems;
        private nVisionScreenListItem nVisionScreenListItem1;


    }
}
