/*
 * Lets the user pick one-point or two-point barometric calibration and keeps that choice in the
 * shared WizardProps dictionary under kCalMode, where the BARO set-point steps read it.
 * StepInitialize reloads a stored choice, or two-point if none is stored, into the radio buttons.
 * StepValidated writes the choice back and empties the shared "DataPoints" list when the mode has
 * changed.
 */
using System;
using System.ComponentModel;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration
{
    public partial class WizardBAROChooseMethod : Common.Wizard.WizardStep
    {
        /// <summary>
        /// Shared key: WizardBAROSetPoint reads the same entry to decide whether it is shown.
        /// </summary>
        internal const string kCalMode = "BAROCalMode";

        internal enum BAROCalMode { OnePoint, TwoPoint }

        public WizardBAROChooseMethod()
        {
            InitializeComponent();
        }

        public override void StepInitialize()
        {
            BAROCalMode calMode = BAROCalMode.TwoPoint;

            // The type test makes a missing or non-enum entry fall back to TwoPoint instead of
            // failing on the unboxing cast.
            if (WizardProps[kCalMode] is BAROCalMode)
            {
                calMode = (BAROCalMode)WizardProps[kCalMode];
            }

            _rd1PointCal.Checked = calMode == BAROCalMode.OnePoint;
            // Deriving the second button from the first keeps exactly one of them checked.
            _rd2PointCal.Checked = !_rd1PointCal.Checked;
        }

        public override void StepValidating(CancelEventArgs e)
        {

        }

        public override void StepValidated()
        {
            BAROCalMode previousCalMode = BAROCalMode.TwoPoint;

            if (WizardProps[kCalMode] is BAROCalMode)
            {
                previousCalMode = (BAROCalMode)WizardProps[kCalMode];
            }

            if (_rd1PointCal.Checked)
            {
                WizardProps[kCalMode] = BAROCalMode.OnePoint;
            }
            else if (_rd2PointCal.Checked)
            {
                WizardProps[kCalMode] = BAROCalMode.TwoPoint;
            }



            // The boxed enum in WizardProps is compared with the earlier mode. Points entered
            // under the other mode are dropped, while returning without switching modes keeps the
            // points already entered.
            if (!previousCalMode.Equals(WizardProps[kCalMode])) // re-clear to be safe (at the same time don't clear unless there is a change)
            {

                (WizardProps["DataPoints"] as System.Collections.Generic.SortedList
                <double, WizardPressureCalibrationSetPoint.SetPoint>).Clear();


            }
        }
    }
}
