/*
 * Collects one calibration point, the pressure actually applied and the value the gauge shows, for
 * a recommended set point held in Torr. StepInitialize takes the pressure module from
 * WizardProps["Module"], fills the unit list from the module's enabled units and picks a unit
 * shared with other steps through "SelectedUnit". It then pre-fills empty text boxes from the
 * recommendation. An optional checkbox starts a timer that copies the module's live reading into
 * the indicated box. StepValidating only checks that both fields parse. StepValidated converts
 * both to Torr and stores them in the shared "DataPoints" list under the recommended set point, so
 * revisiting the step replaces its point.
 */
using System;
using System.ComponentModel;
using GarvoNia.Common;
using GarvoNia.Modules.nVisionModules;
using Units = GarvoNia.Common.Unit.Units;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration {
    public partial class WizardPressureCalibrationSetPoint : Common.Wizard.WizardStep {

        /// <summary>
        /// One recorded pair. StepValidated stores both values in Torr: actual is the applied
        /// pressure and displayed is the gauge's value.
        /// </summary>
        internal struct SetPoint
        {
            internal double actual;
            internal double displayed;
        }

        /// <summary>
        /// The same key is spelled out literally in WizardPressureCalibrationVent, so all these
        /// steps share one unit choice.
        /// </summary>
        const string kSelectedUnit = "SelectedUnit";

        Units _defaultUnit = Units.Torr;

        /// <summary>
        /// In Torr. This is also the key of this step's entry in "DataPoints".
        /// </summary>
        protected internal double _recommendedSetPoint;

        /// <summary>
        /// Set in StepInitialize. The timer tick, the validation and the pre-fill all dereference
        /// it.
        /// </summary>
        ModulePressure _module;

        public WizardPressureCalibrationSetPoint(string title, string instructions, double recommendedSetPoint, Units defaultUnit) {
            _defaultUnit = defaultUnit;
            Text = title;
            _recommendedSetPoint = recommendedSetPoint;
            // add setpoint instructions
            InitializeComponent();
            // The label only exists after InitializeComponent, so the instructions are set after
            // that call.
            _lblInstructions.Text = instructions;
        }

        public override void StepInitialize() {
            _module = WizardProps["Module"] as ModulePressure;

            // set the combo box to the preferred Units
            if (_cbUnits.DataSource == null) {
                // The data source is bound only once, so later visits keep the list and its
                // current selection.
                System.Collections.Generic.List<Unit> units = new System.Collections.Generic.List<Unit>();
                units.AddRange(_module.EnabledUnits);
                _cbUnits.DataSource = units;
            }

            Unit us = new Unit(_defaultUnit);
            if (_cbUnits.Items.Count > 0) {
                // When the default unit is not among the module's units, the first listed unit is
                // used instead.
                if (_cbUnits.Items.IndexOf(us) == -1) {
                    us = _cbUnits.Items[0] as Unit;
                }
                // A unit stored by an earlier step or selection wins over the default. Otherwise
                // this step's pick is stored so later steps agree.
                if (WizardProps.ContainsKey(kSelectedUnit)) {
                    us = WizardProps[kSelectedUnit] as Unit;
                }
                else {
                    WizardProps[kSelectedUnit] = us;
                }
                _cbUnits.SelectedItem = us;
            }

            //  populate tb... only if it's blank, don't overwrite what the user may have entered
            if (_tbApplied.Text.Length == 0) {
                // For example, a 760 Torr recommendation shown in mbarA converts to about 1013.25,
                // and becomes "1013.3" if GetPrecision returns 1. When the list is empty, us keeps
                // the default unit.
                float actual = (float)Unit.Convert(_recommendedSetPoint, Units.Torr, us.Value);
                _tbApplied.Text = Math.Round(actual, _module.GetPrecision(us.Value)).ToString();
            }

            // Starting the indicated value equal to the applied one gives an unchanged calibration
            // if the user edits nothing.
            if (_tbIndicated.Text.Length == 0) {
                _tbIndicated.Text = _tbApplied.Text;
            }
            if (WizardProps.ContainsKey("UseDisplayedValue")) {
                _ckUseDisplayedValues.Checked = (bool)WizardProps["UseDisplayedValue"];
                // Assigning Checked raises CheckedChanged only when the value changes, so the
                // timer is set here explicitly. The immediate tick fills the box without waiting
                // 333 ms.
                _timerReading.Enabled = _ckUseDisplayedValues.Checked;
                if (_timerReading.Enabled) {
                    _timerReading_Tick(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// SelectionChangeCommitted fires only for user choices, so selections made in code are not
        /// stored back.
        /// </summary>
        void _cbUnits_SelectionChangeCommitted(object sender, EventArgs e) {
            WizardProps[kSelectedUnit] = _cbUnits.SelectedItem;
        }
        /// <summary>
        /// SelectedIndexChanged also fires for selections made in code, so the unit label follows
        /// both.
        /// </summary>
        void _cbUnits_SelectedIndexChanged(object sender, EventArgs e) {
            _lblUnit.Text = _cbUnits.SelectedItem.ToString();
        }

        void _ckUseDisplayedValues_CheckedChanged(object sender, EventArgs e) {
            // Stored so other set-point steps start with the same setting. While live readings are
            // on, the box is read-only.
            WizardProps["UseDisplayedValue"] = _ckUseDisplayedValues.Checked;
            _tbIndicated.ReadOnly = _ckUseDisplayedValues.Checked;
            _timerReading.Enabled = _ckUseDisplayedValues.Checked;
        }

        void _timerReading_Tick(object sender, EventArgs e) {
            Units us = (_cbUnits.SelectedItem as Unit).Value;
            double reading = _module.GetReading(us);
            // For example, a precision of 2 formats with "f2", so 1013.256 shows as "1013.26".
            _tbIndicated.Text = reading.ToString("f" + _module.GetPrecision(us).ToString());
        }

        public override void StepValidating(System.ComponentModel.CancelEventArgs e) {
            // make sure user entered valid set point.
            try {
                double fVal = Convert.ToDouble(_tbApplied.Text);

            }
            catch (FormatException fe) {
                e.Cancel = true;
                Common.Util.TalviTro.Show("Please enter a valid floating point number.");
                _tbApplied.Focus();
                _tbApplied.SelectAll();
                System.Diagnostics.Debug.WriteLine(fe.StackTrace);
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine(ex.StackTrace);
            }

            if (!e.Cancel) {
                try {
                    // The rounding result is discarded. Like the applied check, this only tests
                    // that the text parses.
                    Math.Round(Convert.ToDouble(_tbIndicated.Text), _module.GetPrecision((_cbUnits.SelectedItem as Unit).Value));
                }
                catch (FormatException fe) {
                    Common.Util.TalviTro.Show("Please enter a valid floating point number.");
                    _tbIndicated.Focus();
                    _tbIndicated.SelectAll();
                    e.Cancel = true;
                    System.Diagnostics.Debug.WriteLine(fe.StackTrace);
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                }
            }
        }

        public override void StepValidated() {
            try {
                System.Collections.Generic.SortedList<double, SetPoint> sorter = WizardProps["DataPoints"] as System.Collections.Generic.SortedList<double, SetPoint>;
                SetPoint s;
                // record the data
                s = new SetPoint();
                // Both values are converted from the selected unit to Torr, so points entered in
                // different units can be compared.
                s.actual = Unit.Convert(Convert.ToDouble(_tbApplied.Text), (_cbUnits.SelectedItem as Unit).Value, Units.Torr);
                s.displayed = Unit.Convert(Convert.ToDouble(_tbIndicated.Text), (_cbUnits.SelectedItem as Unit).Value, Units.Torr);
                sorter[_recommendedSetPoint] = s;
            }
            catch (Exception e) {
                // Any failure, including a missing list, is only logged, and the step moves on
                // without recording a point.
                System.Diagnostics.Debug.WriteLine(e.StackTrace);
            }
        }

    }
}
