/*
 * A WPF control that shows and edits the user span and offset of one module, which is either a
 * ModuleHPC or a RemoteModuleBase depending on the constructor used. It opens in read-only mode,
 * with labels and an edit button. The edit button reloads the module's values and swaps in text
 * boxes. Accept parses and range-checks the text, writes it into the module through UpdateModules
 * and returns to read-only mode, while Cancel reloads and returns without writing. For remote
 * modules, and for HPC modules of pressure type, the offset is held in psig but shown and typed in
 * the module's base unit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Globalization;
using GarvoNia.Common;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using MessageBox = GarvoNia.Common.Util.TalviTro;
using UserControl = System.Windows.Controls.UserControl;

namespace GarvoNia.PeldeLia.HPCConfig.Calibration
{
    /// <summary>
    /// Interaction logic for CalibrationData.xaml
    /// </summary>
    public partial class CalibrationData : UserControl
    {
        /// <summary>
        /// Inclusive bounds for the typed span, checked in ParseAndValidateEntries: 0.95 and 1.05
        /// pass, while 1.06 is rejected.
        /// </summary>
        public const float MinUserspan = 0.95f;
        public const float MaxUserspan = 1.05f;
        /// <summary>
        /// Inclusive bounds for the typed offset, checked in the displayed unit before any
        /// conversion to psig, so the range allowed in psig depends on the module's base unit.
        /// </summary>
        public const float MinOffset = -1;
        public const float MaxOffset = 1;

        /// <summary>
        /// Only one of these is set, by whichever constructor runs; every method tests _moduleHPC
        /// first and falls back to _remoteMod.
        /// </summary>
        private readonly RemoteModuleBase _remoteMod = null;
        private readonly ModuleHPC _moduleHPC = null;


        public CalibrationData(ModuleHPC module)
        {
            _moduleHPC = module;
            Startup();
        }

        public CalibrationData(RemoteModuleBase remoteModule)
        {
            _remoteMod = remoteModule;
            Startup();
        }

        /// <summary>
        /// Runs after the constructor has assigned the module field, because UpdateUIFromModule
        /// reads it to fill the freshly created XAML elements.
        /// </summary>
        private void Startup()
        {
            InitializeComponent();
            SetEditable(false);
            UpdateUIFromModule();
        }

        /// <summary>
        /// UpdateUIFromModule - Fills the labels and text boxes with the module's span and offset.
        /// </summary>
        protected void UpdateUIFromModule()
        {
            // If neither module is set, these empty strings are what the labels and boxes show.
            string userSpan = "";
            string offset = "";
            string offsetUnits = "";


            if (_moduleHPC != null)
            {
                double o = _moduleHPC.UserOffset;

                // Pressure modules keep their offset in psig, so it is converted to the
                // module's base unit for display.
                if (_moduleHPC.Type == ModuleBase.ModuleTypes.Pressure)
                {
                    Unit.Units convTo = Unit.FromString(_moduleHPC.BaseUnit);
                    o = Unit.Convert(_moduleHPC.UserOffset, Unit.Units.psig, convTo);
                }

                // The span always shows five decimals in the current culture, such as "1.00021";
                // the offset's decimal count comes from BaseUnitPrecision, so a precision of 3
                // builds the format "f3".
                userSpan = _moduleHPC.UserSpan.ToString(@"f5", CultureInfo.CurrentCulture);
                offset = o.ToString(@"f" + _moduleHPC.BaseUnitPrecision.ToString(), CultureInfo.CurrentCulture);
                offsetUnits = _moduleHPC.BaseUnit;
            }
            else if (_remoteMod != null)
            {
                Unit.Units unit = Unit.FromString(_remoteMod.BaseUnit);
                // Remote offsets are converted from psig regardless of module type.
                double offsetVal = Unit.Convert(_remoteMod.Offset, Unit.Units.psig, unit);

                userSpan = _remoteMod.Span.ToString(@"f5", CultureInfo.CurrentCulture);
                offset = offsetVal.ToString(@"f" + _remoteMod.BaseUnitPrecision.ToString(), CultureInfo.CurrentCulture);
                offsetUnits = _remoteMod.BaseUnit;
            }

            // The read-only label joins value and unit, while the edit box gets the bare number so
            // it can be parsed back.
            _lblOffset.Content = offset + " " + offsetUnits;
            _lblUserspan.Content = userSpan;

            _tbOffset.Text = offset;
            // UpdateModules later reads this label's text to know which unit the typed offset is
            // in.
            _lblOffsetUnits.Content = offsetUnits;
            _tbUserSpan.Text = userSpan;
        }

        /// <summary>
        /// Stores validated values in whichever module is set, then reloads the display so the
        /// labels show what was stored, including any rounding from the unit conversion. Remote
        /// modules always take the offset in psig, but HPC modules take the psig value only when
        /// their type is pressure; otherwise the typed number is stored as is.
        /// </summary>
        protected void UpdateModules(float userSpan, float offset)
        {
            // The conversion runs even for non-pressure HPC modules, but its result is then
            // ignored.
            Unit.Units convFrom = Unit.FromString(_lblOffsetUnits.Content.ToString());
            double pressure = Unit.Convert(offset, convFrom, Unit.Units.psig);

            if (_moduleHPC != null)
            {
                bool isPressureValue = _moduleHPC.Type == ModuleBase.ModuleTypes.Pressure;

                _moduleHPC.UserSpan = userSpan;
                // The psig value is a double and is narrowed to float for UserOffset.
                _moduleHPC.UserOffset = isPressureValue ? (float) pressure : offset;
            }
            else if (_remoteMod != null)
            {
                _remoteMod.Span = userSpan;
                _remoteMod.Offset = pressure;
            }

            UpdateUIFromModule();
        }

        /// <summary>
        /// SetEditable - Show or Hide the UI elements associated with edit fields. 
        /// If an element belongs to MVS, hide it.
        /// </summary>
        /// <param name="canEdit"></param>
        protected void SetEditable(bool canEdit)
        {
            // Button and Offset Value
            Visibility hideWhenEdit = canEdit ? Visibility.Hidden : Visibility.Visible;
            // Read-only mode shows the labels and the edit button; edit mode shows the boxes, the
            // unit label and Accept/Cancel. Hidden keeps their layout space, unlike the Collapsed
            // used below.
            _lblOffset.Visibility = hideWhenEdit;
            _lblUserspan.Visibility = hideWhenEdit;
            _btnEditCalData.Visibility = hideWhenEdit;

            // Textboxes
            Visibility showTextboxesWhenEdit = canEdit ? Visibility.Visible : Visibility.Hidden;
            _tbOffset.Visibility = showTextboxesWhenEdit;
            _tbUserSpan.Visibility = showTextboxesWhenEdit;
            _lblOffsetUnits.Visibility = showTextboxesWhenEdit;

            // Accept/Cancel Buttons
            _btnAccept.Visibility = showTextboxesWhenEdit;
            _btnCancel.Visibility = showTextboxesWhenEdit;

            // Meta: Hide Stuff for MVS
            if (_moduleHPC?.Type.Equals(ModuleBase.ModuleTypes.Pressure) == true ||
                _remoteMod is RemoteModuleAPMi)
            {
                // This runs after the toggles above, so for these modules the offset row stays
                // collapsed in both modes and only the span can be edited.
                _lblLabelOffset.Visibility = Visibility.Collapsed;
                _lblOffset.Visibility = Visibility.Collapsed;
                _tbOffset.Visibility = Visibility.Collapsed;
                _lblOffsetUnits.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Attempts to parse value (and sanity check them) from the textboxes
        /// </summary>
        /// <param name="userspan"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private bool ParseAndValidateEntries(out float userspan, out float offset)
        {
            // The outputs are zeroed so they are assigned on every failure path.
            userspan = 0;
            offset = 0;

            try
            {
                // Parsing uses the current culture, the same one used to fill the boxes, so a
                // decimal comma survives the round trip.
                userspan = float.Parse(_tbUserSpan.Text, CultureInfo.CurrentCulture);
                // The offset box is parsed even when collapsed; it still holds the text
                // UpdateUIFromModule put there.
                offset = float.Parse(_tbOffset.Text, CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
                // An empty or non-numeric box ends up here, and the control stays in edit mode
                // with the typed text intact.
                MessageBox.Show(@"Userspan and Offset must be decimal numbers.", @"Error Occured", MessageBoxButtons.OK);
                return false;
            }

            // The offset is checked before the span, so when both are out of range only the offset
            // message appears.
            if (offset < MinOffset || MaxOffset < offset)
            {
                MessageBox.Show(string.Format(@"Offset must be between {0} and {1}", MinOffset, MaxOffset), @"Error Occured", MessageBoxButtons.OK);
                return false;
            }

            if (userspan < MinUserspan || MaxUserspan < userspan)
            {
                MessageBox.Show(string.Format(@"Userspan must be between {0} and {1}", MinUserspan, MaxUserspan), @"Error Occured", MessageBoxButtons.OK);
                return false;
            }

            return true;
        }


        #region Event Handlers

        /// <summary>
        /// Reloads before revealing the boxes, so they show current module values rather than text
        /// left from an abandoned edit.
        /// </summary>
        protected virtual void _btnEditCalData_OnClick(object sender, RoutedEventArgs e)
        {
            UpdateUIFromModule();
            SetEditable(true);
        }

        private void _btnAccept_OnClick(object sender, RoutedEventArgs e)
        {
            float userspan;
            float offset;

            // On failure a message has already been shown, and edit mode stays open.
            if (ParseAndValidateEntries(out userspan, out offset))
            {
                UpdateModules(userspan, offset);
                SetEditable(false);
            }
        }

        private void _btnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Discards the typed text by refilling every field from the module.
            UpdateUIFromModule();
            SetEditable(false);
        }

        #endregion
    }
}
