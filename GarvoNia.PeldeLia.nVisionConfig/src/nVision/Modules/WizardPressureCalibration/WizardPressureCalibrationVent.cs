/*
 * Asks the user to vent and zero the gauge while a 333 ms timer shows the module's live reading in
 * a unit shared with other steps through "SelectedUnit". Showing the step fills the unit list,
 * restores the shared unit and starts the timer; hiding it stops the timer. StepValidating asks
 * for confirmation when the last reading is more than two display digits away from zero.
 * StepValidated records the zero point at key 0, creating "DataPoints" if it is absent.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.Common;
using Units = GarvoNia.Common.Unit.Units;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration {
    public partial class WizardPressureCalibrationVent : Common.Wizard.WizardStep {

        ModulePressure _module;
        /// <summary>
        /// The start value makes the zero check fail and ask for confirmation if no reading has
        /// been taken yet.
        /// </summary>
        double _lastReading = double.MinValue;

        public WizardPressureCalibrationVent() {
            InitializeComponent();
        }

        void _timerReading_Tick(object sender, EventArgs e) {
            Units us = (_cbUnits.SelectedItem as Unit).Value;
            _lastReading = _module.GetReading(us);
            _tbIndicated.Text = _lastReading.ToString("f" + _module.GetPrecision(us).ToString());
        }

        void WizardUserspanVent_VisibleChanged(object sender, EventArgs e) {
            // Hiding or disposing the step stops polling, so the module is not read while the step
            // is not visible.
            if (!Visible || Disposing) {
                _timerReading.Enabled = false;
                return;
            }
            if (_cbUnits.DataSource == null) {
                List<Unit> units = new List<Unit>();
                units.AddRange(_module.EnabledUnits);
                _cbUnits.DataSource = units;
            }

            Unit us = new Unit(Units.Torr);
            if (_cbUnits.Items.Count > 0) {
                // Unlike the set-point step, no default unit is tried: the first listed unit is
                // used unless one is already stored.
                us = _cbUnits.Items[0] as Unit;
                if (WizardProps.ContainsKey("SelectedUnit")) {
                    us = WizardProps["SelectedUnit"] as Unit;
                }
                else {
                    WizardProps["SelectedUnit"] = us;
                }
                _cbUnits.SelectedItem = us;
            }
            _timerReading.Enabled = true;
            // The immediate tick shows a value at once, without waiting 333 ms.
            _timerReading_Tick(this, new EventArgs());
        }

        void _cbUnits_SelectionChangeCommitted(object sender, EventArgs e) {
            WizardProps["SelectedUnit"] = _cbUnits.SelectedItem;
        }

        public override void StepValidating(CancelEventArgs e) {
            Unit u = _cbUnits.SelectedItem as Unit;
            string s = _lastReading.ToString("f" + _module.GetPrecision(u.Value).ToString());
            // The allowance is two steps of the last displayed digit. For example, a precision of
            // 2 gives 2 × 0.01 = 0.02, so a reading of 0.03 asks for confirmation and anything but
            // Yes cancels.
            double allowance = 2.0 * (1.0 / Math.Pow(10, _module.GetPrecision(u.Value)));
            if (Math.Abs(_lastReading) > allowance) {
                if (Common.Util.TalviTro.Show(Properties.Resources.ZeroWarning, Properties.Resources.Warning, MessageBoxButtons.YesNo) != DialogResult.Yes) {
                    e.Cancel = true;
                }
            }
        }

        public override void StepValidated() {
            System.Collections.Generic.SortedList<double, WizardPressureCalibrationSetPoint.SetPoint> sorter = WizardProps["DataPoints"] as System.Collections.Generic.SortedList<double, WizardPressureCalibrationSetPoint.SetPoint>;
            if (sorter == null) {
                WizardProps["DataPoints"] = (sorter = new System.Collections.Generic.SortedList<double, WizardPressureCalibrationSetPoint.SetPoint>());
            }
            // record the data
            WizardPressureCalibrationSetPoint.SetPoint sp = new WizardPressureCalibrationSetPoint.SetPoint();
            sp.actual = 0.0;
            // The displayed value is taken from the box's formatted text in the selected unit, so
            // it carries the display rounding.
            sp.displayed = Convert.ToSingle(_tbIndicated.Text);
            // Key 0 holds the vent point, and storing it again on a later pass replaces it.
            sorter[0] = sp;
        }

        public override void StepInitialize() {
            // The visibility handler and the timer dereference _module, so they rely on this
            // having run first.
            _module = WizardProps["Module"] as ModulePressure;
        }
    }
}
