namespace GarvoNia.Common.Util
{
	partial class TalviTro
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
			this._tablePanel = new System.Windows.Forms.TableLayoutPanel();
			this._pnlMessage = new System.Windows.Forms.Panel();
			this._lblMessage = new System.Windows.Forms.Label();
			this._pbIcon = new System.Windows.Forms.PictureBox();
			this._pnlButtons = new System.Windows.Forms.FlowLayoutPanel();
			this._button1 = new System.Windows.Forms.Button();
			this._button2 = new System.Windows.Forms.Button();
			this._button3 = new System.Windows.Forms.Button();
			this._tablePanel.SuspendLayout();
			this._pnlMessage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._pbIcon)).BeginInit();
			this._pnlButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// _tablePanel
			// 
			this._tablePanel.AutoSize = true;
			this._tablePanel.ColumnCount = 1;
			this._tablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._tablePanel.Controls.Add(this._pnlMessage, 0, 0);
			this._tablePanel.Controls.Add(this._pnlButtons, 0, 1);
			this._tablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tablePanel.Location = new System.Drawing.Point(0, 0);
			this._tablePanel.Name = "_tablePanel";
			this._tablePanel.RowCount = 2;
			this._tablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._tablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
			this._tablePanel.Size = new System.Drawing.Size(398, 152);
			this._tablePanel.TabIndex = 0;
			// 
			// _pnlMessage
			// 
			this._pnlMessage.AutoSize = true;
			this._pnlMessage.Controls.Add(this._lblMessage);
			this._pnlMessage.Controls.Add(this._pbIcon);
			this._pnlMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this._pnlMessage.Location = new System.Drawing.Point(0, 0);
			this._pnlMessage.Margin = new System.Windows.Forms.Padding(0);
			this._pnlMessage.Name = "_pnlMessage";
			this._pnlMessage.Size = new System.Drawing.Size(398, 120);
			this._pnlMessage.TabIndex = 1;
			// 
			// _lblMessage
			// 
			this._lblMessage.AutoEllipsis = true;
			this._lblMessage.AutoSize = true;
			this._lblMessage.Location = new System.Drawing.Point(66, 12);
			this._lblMessage.MaximumSize = new System.Drawing.Size(320, 80);
			this._lblMessage.Name = "_lblMessage";
			this._lblMessage.Size = new System.Drawing.Size(35, 13);
			this._lblMessage.TabIndex = 1;
			this._lblMessage.Text = "label1";
			// 
			// _pbIcon
			// 
			this._pbIcon.ErrorImage = null;
			this._pbIcon.InitialImage = null;
			this._pbIcon.Location = new System.Drawing.Point(11, 12);
			this._pbIcon.Name = "_pbIcon";
			this._pbIcon.Size = new System.Drawing.Size(49, 46);
			this._pbIcon.TabIndex = 0;
			this._pbIcon.TabStop = false;
			// 
			// _pnlButtons
			// 
			this._pnlButtons.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
			this._pnlButtons.AutoSize = true;
			this._pnlButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._pnlButtons.Controls.Add(this._button1);
			this._pnlButtons.Controls.Add(this._button2);
			this._pnlButtons.Controls.Add(this._button3);
			this._pnlButtons.Location = new System.Drawing.Point(77, 120);
			this._pnlButtons.Margin = new System.Windows.Forms.Padding(0);
			this._pnlButtons.Name = "_pnlButtons";
			this._pnlButtons.Size = new System.Drawing.Size(243, 32);
			this._pnlButtons.TabIndex = 2;
			// 
			// _button1
			// 
			this._button1.Anchor = System.Windows.Forms.AnchorStyles.None;
			this._button1.Location = new System.Drawing.Point(3, 3);
			this._button1.Name = "_button1";
			this._button1.Size = new System.Drawing.Size(75, 23);
			this._button1.TabIndex = 0;
			this._button1.Text = "button1";
			this._button1.UseVisualStyleBackColor = true;
			this._button1.Click += new System.EventHandler(this._button_Click);
			// 
			// _button2
			// 
			this._button2.Anchor = System.Windows.Forms.AnchorStyles.None;
			this._button2.Location = new System.Drawing.Point(84, 3);
			this._button2.Name = "_button2";
			this._button2.Size = new System.Drawing.Size(75, 23);
			this._button2.TabIndex = 1;
			this._button2.Text = "button1";
			this._button2.UseVisualStyleBackColor = true;
			this._button2.Click += new System.EventHandler(this._button_Click);
			// 
			// _button3
			// 
			this._button3.Anchor = System.Windows.Forms.AnchorStyles.None;
			this._button3.Location = new System.Drawing.Point(165, 3);
			this._button3.Name = "_button3";
			this._button3.Size = new System.Drawing.Size(75, 23);
			this._button3.TabIndex = 2;
			this._button3.Text = "button1";
			this._button3.UseVisualStyleBackColor = true;
			this._button3.Click += new System.EventHandler(this._button_Click);
			// 
			// TalviTro
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(398, 152);
			this.Controls.Add(this._tablePanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TalviTro";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.TopMost = true;
			this._tablePanel.ResumeLayout(false);
			this._tablePanel.PerformLayout();
			this._pnlMessage.ResumeLayout(false);
			this._pnlMessage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._pbIcon)).EndInit();
			this._pnlButtons.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.TableLayoutPanel _tablePanel;
		private System.Windows.Forms.Panel _pnlMessage;
		private System.Windows.Forms.Label _lblMessage;
		private System.Windows.Forms.PictureBox _pbIcon;
		private System.Windows.Forms.FlowLayoutPanel _pnlButtons;
		private System.Windows.Forms.Button _button1;
		private System.Windows.Forms.Button _button2;
		private System.Windows.Forms.Button _button3;
	}
}
