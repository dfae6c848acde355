/*
 * A final wizard page that shows a fixed "Finished" heading and a results label. Its validation
 * and initialization hooks do nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GarvoNia.Common.Wizard;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration
{
	public class WizardPressureCalibrationFinish : WizardStep
	{
		private System.ComponentModel.IContainer components;

		public WizardPressureCalibrationFinish()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Takes no action in either branch.
		/// </summary>
		private void WizardUserspanFinish_VisibleChanged(object sender, EventArgs e)
		{
			if (this.Visible)
			{
				if (this.Disposing)
					return;
			}
		}

		public override void StepValidating(System.ComponentModel.CancelEventArgs e)
		{
		}

		public override void StepValidated()
		{
		}

		public override void StepInitialize()
		{
		}

		/// <summary>
		/// Always true, marking this page as the finish step.
		/// </summary>
		public override bool IsFinishStep
		{
			get
			{
				return true;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			Label label1 = new Label();
			Label lblResults = new Label();
			this.SuspendLayout();
			label1.AutoSize = true;
			label1.Font = new Font("Arial", 12f, FontStyle.Bold);
			label1.ImeMode = ImeMode.NoControl;
			label1.Location = new Point(12, 9);
			label1.Name = "label1";
			label1.Size = new Size(75, 19);
			label1.TabIndex = 1;
			label1.Text = "Finished";
			lblResults.ImeMode = ImeMode.NoControl;
			lblResults.Location = new Point(12, 39);
			lblResults.Name = "_lblResults";
			lblResults.Size = new Size(381, 73);
			lblResults.TabIndex = 2;
			lblResults.Text = "<DO NOT TRANSLATE>";
			this.AutoScaleDimensions = new SizeF(6f, 13f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(405, 121);
			this.ControlBox = false;
			this.Controls.Add((Control)lblResults);
			this.Controls.Add((Control)label1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardUserspanFinish";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.Text = "Finished";
			this.VisibleChanged += new EventHandler(this.WizardUserspanFinish_VisibleChanged);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
