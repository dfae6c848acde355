/*
 * Computes the result of the calibration wizard from the module, calibration mode, recorded data
 * points and selected unit stored in WizardProps. The one-point mode corrects only the offset, and
 * the two-point mode fits a new span and offset through two points; the outcome is reported on
 * _lblResults. Finish is enabled only when the values fall within range. New values are written
 * back to WizardProps as UserOffset (in PSIG) and, for two points, Userspan, and only when they
 * differ from the module's current ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Common.Wizard;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;
using GarvoNia.Common;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration
{
	public class WizardBAROFinish : WizardStep
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label _lblResults;
		/// <summary>
		/// Set by StepInitialize; false until a calculation succeeds, which keeps Finish disabled.
		/// </summary>
		private bool _isFinishEnabled;

		public WizardBAROFinish()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

		public override bool IsFinishStep => true;

        public override bool IsFinishEnabled => _isFinishEnabled;

		public override void StepInitialize()
		{
			ModuleBARO module = WizardProps["Module"] as ModuleBARO;
			// The module keeps its offset in PSIG; the wizard works in mmHg, like its data points.
			float moduleOffset = (float)Unit.Convert(module.UserOffset, Unit.Units.PSIG, Unit.Units.MillimetersMercury);
			WizardBAROChooseMethod.BAROCalMode calMode = (WizardBAROChooseMethod.BAROCalMode)WizardProps["BAROCalMode"];
			SortedList<double, WizardPressureCalibrationSetPoint.SetPoint> dataPoints =
				WizardProps["DataPoints"] as SortedList<double, WizardPressureCalibrationSetPoint.SetPoint>;
			
			switch (calMode)
			{
				case WizardBAROChooseMethod.BAROCalMode.OnePoint:
					
					// The old offset is shifted by the first point's error, rounded to 5 places:
					// offset 0.02, actual 760.05 and displayed 760.00 give 0.07000.
					float newOffset = (float)Math.Round(moduleOffset + (dataPoints[dataPoints.Keys[0]].actual - dataPoints[dataPoints.Keys[0]].displayed), 5);
					// The allowed range is plus or minus 0.1 mmHg; beyond it Finish stays disabled
					// and nothing is written.
					if (Math.Abs(newOffset) > .1f)
					{
						_isFinishEnabled = false;
						_lblResults.Text = $"Calibration failed, offset value of {newOffset:f5} is out of range.";
					}
					else
					{
						_isFinishEnabled = true;
						// An unchanged offset leaves UserOffset unwritten.
						if (newOffset == moduleOffset)
						{
							_lblResults.Text = $"Calibration successful, no changes required.\n\nOffset value of {newOffset:f5} is unchanged.";
						}
						else
						{
							_lblResults.Text = string.Format(Resources.BAROWizardOnePointSuccessful, newOffset.ToString("f5"));
							WizardProps["UserOffset"] = (float)Unit.Convert(newOffset, Unit.Units.MillimetersMercury, Unit.Units.PSIG);
						}
					}
					break;

				case WizardBAROChooseMethod.BAROCalMode.TwoPoint:
					double actual1 = dataPoints[dataPoints.Keys[0]].actual;
					double actual2 = dataPoints[dataPoints.Keys[1]].actual;
					// Removing the current offset and span turns each displayed reading back into
					// the module's raw reading, so the fit below is made against raw values.
					double displayed1 = (dataPoints[dataPoints.Keys[0]].displayed - moduleOffset) / module.UserSpan;
					double displayed2 = (dataPoints[dataPoints.Keys[1]].displayed - moduleOffset) / module.UserSpan;

					// Equal applied values would give a zero span, and equal raw values a division
					// by zero, so the step stops here with Finish disabled.
					if (actual1 == actual2)
					{
						_isFinishEnabled = false;
						_lblResults.Text = "Applied values cannot be the same, press the 'Back' button and correct the entries";
						return;
					}
					if (displayed1 == displayed2)
					{
						_isFinishEnabled = false;
						_lblResults.Text = "Displayed values cannot be the same, press the 'Back' button and correct the entries";
						return;
					}
					Unit selectedUnit = WizardProps["SelectedUnit"] as Unit;
					int decimalPlaces = module.GetPrecision(selectedUnit.Value);
					//Calculate the precision for units
					string precLocal = "f" + decimalPlaces;
					// The digit budget is the integer digits of the shorter raw value plus the
					// unit's decimal places: raw values 700.x and 800.x with 2 decimals give 5.
					int significantDigits = Math.Min(Math.Truncate(displayed1).ToString().Length, Math.Truncate(displayed2).ToString().Length) + decimalPlaces;

					// Straight line through the two points: raw 700 and 800 applied as 700.7 and
					// 800.8 give span 100.1/100 = 1.001 and offset 700.7 - 1.001*700 = 0.
					double newUserspan = (actual2 - actual1) / (displayed2 - displayed1);
					double newOffsetVal = actual1 - newUserspan * displayed1;
					// The span keeps as many decimals as the budget leaves after its integer
					// digits: with a budget of 5, 1.001 has one integer digit and is rounded to 4
					// places.
					double newUserspanRounded = Math.Round(newUserspan, Math.Max(0, significantDigits - Math.Truncate(newUserspan).ToString().Length));
					double newOffsetValRounded = newOffsetVal;

					if (selectedUnit != null)
					{
						// Get the offset in current read unit
						newOffsetValRounded = Unit.Convert(newOffsetVal, Unit.Units.MillimetersMercury, selectedUnit.Value);
					}

					// The rounded span must lie within 0.95 to 1.05.
					if (Math.Round(Math.Abs(1 - newUserspanRounded), Math.Max(0, significantDigits - Math.Truncate(newUserspanRounded).ToString().Length)) > .05)
					{
						const double LowerUserspanSpec = 0.95;
						const double UpperUserspanSpec = 1.05;
						_isFinishEnabled = false;
						_lblResults.Text = string.Format(
							Resources.BAROWizardInvalidCalibration,
							"userspan", newUserspanRounded.ToString("f5"), LowerUserspanSpec.ToString("f5"), UpperUserspanSpec.ToString("f5"));
					}
					else
					{
						// The offset limit of plus or minus 0.1 mmHg is tested on the unrounded
						// value; the limits are converted to the selected unit only for the
						// message.
						if (Math.Abs(newOffsetVal) > .1)
						{
							_isFinishEnabled = false;
							var lowerOffsetSpecValue = Unit.Convert(-0.1, Unit.Units.MillimetersMercury, selectedUnit.Value);
							var upperOffsetSpecValue = Unit.Convert(0.1, Unit.Units.MillimetersMercury, selectedUnit.Value);
							_lblResults.Text = string.Format(
								Resources.BAROWizardInvalidCalibration,
								"offset", string.Format("{0} {1}", newOffsetValRounded.ToString(precLocal), selectedUnit.ShortName),
								lowerOffsetSpecValue.ToString(precLocal), upperOffsetSpecValue.ToString(precLocal));
						}
						else
						{
							_isFinishEnabled = true;
							// Compares the rounded span and the unrounded mmHg offset with the
							// module's current values; a match writes nothing.
							if (newUserspanRounded == module.UserSpan && newOffsetVal == moduleOffset)
							{
								_lblResults.Text = string.Format("Calibration successful no changes required.\n\nUserspan {0:f5} unchanged.\nOffset {1} {2} unchanged.", newUserspanRounded, newOffsetVal.ToString(precLocal), selectedUnit.ShortName);
							}
							else
							{
								// Decimals shown are the budget minus the span's integer digits:
								// 1.001 with a budget of 5 prints as 1.0010.
								string precLocal2 = "f" + Math.Max(0, significantDigits - newUserspanRounded.ToString("f0").Length);
								_lblResults.Text = string.Format(Resources.BAROWizardTwoPointSuccessful, newUserspanRounded.ToString(precLocal2), newOffsetValRounded.ToString(precLocal), selectedUnit.ShortName);
								// The stored span is the rounded value, while the stored offset is
								// unrounded and converted to PSIG.
								WizardProps["Userspan"] = (float)newUserspanRounded;
								WizardProps["UserOffset"] = (float)Unit.Convert(newOffsetVal, Unit.Units.MillimetersMercury, Unit.Units.PSIG);
							}
						}
					}
					break;
			}
		}

		public override void StepValidating(CancelEventArgs e)
		{

		}

		public override void StepValidated()
		{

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
			this._lblResults = new System.Windows.Forms.Label();
			var label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
			label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			label1.Location = new System.Drawing.Point(12, 7);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(75, 19);
			label1.TabIndex = 1;
			label1.Text = "Finished";
			// 
			// _lblResults
			// 
			this._lblResults.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this._lblResults.Location = new System.Drawing.Point(12, 32);
			this._lblResults.Name = "_lblResults";
			this._lblResults.Size = new System.Drawing.Size(381, 96);
			this._lblResults.TabIndex = 2;
			this._lblResults.Text = "<DO NOT TRANSLATE>";
			// 
			// WizardBAROFinish
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(405, 137);
			this.ControlBox = false;
			this.Controls.Add(this._lblResults);
			this.Controls.Add(label1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WizardBAROFinish";
			this.Text = "Calibration Wizard - Finished";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
