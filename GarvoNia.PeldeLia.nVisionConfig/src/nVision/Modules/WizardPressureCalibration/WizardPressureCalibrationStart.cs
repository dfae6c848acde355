/*
 * On initialization, stores a new empty sorted list as WizardProps["DataPoints"], discarding
 * earlier points. Later steps add to it, keyed by their set point.
 */
using System.ComponentModel;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration {
    public partial class WizardPressureCalibrationStart : Common.Wizard.WizardStep {

        public WizardPressureCalibrationStart() {
            InitializeComponent();
        }

        public override void StepValidating(CancelEventArgs e) {
        }

        public override void StepValidated() {
        }

        public override void StepInitialize() {
            WizardProps["DataPoints"] = new System.Collections.Generic.SortedList<double, WizardPressureCalibrationSetPoint.SetPoint>();
        }
    }
}
