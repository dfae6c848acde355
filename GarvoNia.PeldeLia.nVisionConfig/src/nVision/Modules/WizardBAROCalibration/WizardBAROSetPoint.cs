/*
 * Adapts the generic pressure set-point step to barometric calibration. Each instance belongs to
 * one calibration mode, and ShowStep hides it unless the mode stored by the choose-method step
 * matches. The constructor turns a recommended value given in PSIA into Torr for the base class.
 * This class adds a window title and a range check on the applied pressure. The base class's
 * StepValidated still records the point in "DataPoints".
 */
using System;
using System.ComponentModel;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using Units = GarvoNia.Common.Unit.Units;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration
{
    public partial class WizardBAROSetPoint : WizardPressureCalibrationSetPoint
    {

        /// <summary>
        /// The mode this step belongs to. It is compared with the user's choice in ShowStep.
        /// </summary>
        WizardBAROChooseMethod.BAROCalMode _calMode = WizardBAROChooseMethod.BAROCalMode.TwoPoint;

        /// <summary>
        /// The recommended value is given in PSI and passed to the base in Torr, the unit it works in.
        /// </summary>
        internal WizardBAROSetPoint(string title, string instructions, float recommendedSetPointPSI, Units defaultUnit, WizardBAROChooseMethod.BAROCalMode calMode)
            : base(title, instructions, Unit.Convert(recommendedSetPointPSI, Units.PSIA, Units.Torr), defaultUnit)
        {
            _calMode = calMode;
            InitializeComponent();
        }

        public override bool ShowStep
        {
            get
            {
                WizardBAROChooseMethod.BAROCalMode calMode = WizardBAROChooseMethod.BAROCalMode.TwoPoint;

                try
                {
                    // A missing or wrongly typed entry throws here. The empty catch then leaves
                    // the TwoPoint default, so only two-point steps show.
                    calMode = (WizardBAROChooseMethod.BAROCalMode)WizardProps[WizardBAROChooseMethod.kCalMode];
                }
                catch (Exception) { }

                return calMode == _calMode;
            }
        }



        public override void StepInitialize()
        {
            base.StepInitialize();

            WizardBAROChooseMethod.BAROCalMode calMode = WizardBAROChooseMethod.BAROCalMode.TwoPoint;

            if (WizardProps[WizardBAROChooseMethod.kCalMode] is WizardBAROChooseMethod.BAROCalMode)
            {
                calMode = (WizardBAROChooseMethod.BAROCalMode)WizardProps[WizardBAROChooseMethod.kCalMode];
            }

            // Only the title changes between modes. Every enum value is handled, so Text is always
            // replaced.
            switch (calMode)
            {
                case WizardBAROChooseMethod.BAROCalMode.OnePoint:
                    this.Text = "Calibration Wizard - 1 Point Calibration";
                    break;
                case WizardBAROChooseMethod.BAROCalMode.TwoPoint:
                    this.Text = "Calibration Wizard - 2 Point Calibration";
                    break;
            }
        }

        public override void StepValidating(CancelEventArgs e)
        {
            // Despite its name, this holds the number as typed, in the unit selected in _cbUnits.
            // This is why the range check below converts from that unit and not from Torr.
            double appliedPressureInTorr = double.NaN;

            try
            {
                appliedPressureInTorr = Convert.ToDouble(_tbApplied.Text);

            }
            catch (FormatException fe)
            {
                // Only a FormatException cancels the step and returns focus to the field. Other
                // exceptions are just written to debug output.
                e.Cancel = true;
                TalviTro.Show("Please enter a valid floating point number.");
                _tbApplied.Focus();
                _tbApplied.SelectAll();
                System.Diagnostics.Debug.WriteLine(fe.StackTrace);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.StackTrace);
            }

            if (!e.Cancel)
            {
                try
                {
                    // The result is discarded; the parse only checks that the indicated field
                    // holds a number.
                    Convert.ToDouble(_tbIndicated.Text);
                }
                catch (FormatException fe)
                {
                    e.Cancel = true;
                    TalviTro.Show("Please enter a valid floating point number.");
                    _tbIndicated.Focus();
                    _tbIndicated.SelectAll();

                    System.Diagnostics.Debug.WriteLine(fe.StackTrace);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                }
            }



            if (!e.Cancel)
            {
                // The check works in mbarA whatever unit was chosen. For example, 760 entered in
                // Torr is about 1013 mbarA and passes, while 400 Torr is about 533 mbarA and is
                // rejected.
                double appliedPressureInMBarA = Unit.Convert(appliedPressureInTorr, (_cbUnits.SelectedItem as Unit).Value, Units.mbarA);

                if (appliedPressureInMBarA < 600 || appliedPressureInMBarA > 1200)
                {
                    TalviTro.Show("Please enter a valid applied pressure");
                    _tbApplied.Focus();
                    _tbApplied.SelectAll();
                    e.Cancel = true;
                }
            }

        }

    }
}
