/*
 * Acts as the opening page of the calibration wizard; apart from its localized labels, its only
 * logic seeds the shared WizardProps state with an empty data-point list.
 */
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Common.Wizard;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration
{
	public class WizardBAROStart : WizardStep
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label3;

		public WizardBAROStart()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

		}

		public override void StepValidating(CancelEventArgs e)
		{

		}

		public override void StepValidated()
		{
        }

		public override void StepInitialize()
		{
			// Each run replaces the list, dropping any points held before. It is kept sorted by
			// its double key, and the finish step reads its first one or two entries in that
			// order.
			WizardProps["DataPoints"] = new System.Collections.Generic.SortedList<double, WizardPressureCalibrationSetPoint.SetPoint>();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardBAROStart));
			this.label3 = new System.Windows.Forms.Label();
			var label1 = new System.Windows.Forms.Label();
			var label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			resources.ApplyResources(label1, "label1");
			label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(label2, "label2");
			label2.Name = "label2";
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// $this
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.label3);
			this.Controls.Add(label2);
			this.Controls.Add(label1);
			this.Name = "WizardBAROStart";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

	}
}
