/*
 * A WPF user control that shows and edits calibration dates, a warning period in days and a
 * warning display mode for one of three targets: a remote module, an HPC module or a ChassisHPC50
 * chassis. Each constructor stores its target and calls Initialize, which builds the XAML, enters
 * read mode and loads values through UpdateUI. UpdateUI fills the edit controls from the target
 * and then copies them into read-only labels. The Edit, Accept and Cancel buttons switch between
 * the two control sets through SwitchMode. Accept runs SaveCalDates, which validates the input,
 * writes it back and leaves edit mode only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Chassis;
using GarvoNia.Modules;
using GarvoNia.Chassis.Common.RemoteModules;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace GarvoNia.PeldeLia.HPCConfig.Calibration
{
    /// <summary>
    /// Interaction logic for CalibrationDatesData.xaml
    /// </summary>
    public partial class CalibrationDatesData : UserControl
    {
        public enum DisplayMode { Read, Edit }
        /// <summary>
        /// Holds which control set is showing; it is set only in SwitchMode.
        /// </summary>
        protected DisplayMode _displayMode;

        ChassisHPC _chassis;
        RemoteModuleBase _remoteMod;
        ModuleHPC _moduleHPC;

        /// <summary>
        /// Maps each warning display option to its combo box text. The same strings fill the combo
        /// box and are searched by GetSelectedDisplayOption when saving, so a changed string
        /// affects both.
        /// </summary>
        public Dictionary<ChassisHPC.WarningDisplayOption, String> DisplayWarningTypes = new Dictionary<ChassisHPC.WarningDisplayOption, string>()
        {
            {ChassisHPC.WarningDisplayOption.Hidden,           "Disabled"},
            {ChassisHPC.WarningDisplayOption.AlternateWithReadings,   "Alternate with Readings"},
            {ChassisHPC.WarningDisplayOption.Always,        "Always"},
            {ChassisHPC.WarningDisplayOption.GaugeStartup,       "On Startup"},
        };

        /// <summary>
        /// The cal-on date as last loaded by UpdateUI; the date-select handler compares new picks
        /// against it.
        /// </summary>
        DateTime? _currentCalOn;
        /// <summary>
        /// GetCalDate rejects any date on or before this one, and the date-select handler ignores
        /// such picks.
        /// </summary>
        readonly DateTime _minCalDate = new DateTime(2014, 10, 1);

        public CalibrationDatesData(ChassisHPC hpcChassis)
        {
            _chassis = hpcChassis;
            Initialize();
        }

        public CalibrationDatesData(RemoteModuleBase remoteMod)
        {
            _remoteMod = remoteMod;
            Initialize();
        }

        public CalibrationDatesData(ModuleHPC moduleHPC)
        {
            _moduleHPC = moduleHPC;
            Initialize();
        }

        void Initialize()
        {
            InitializeComponent();
            SwitchMode(DisplayMode.Read);

            // The warning types are only added when the chassis is a ChassisHPC50, the only target
            // whose warning type is loaded and saved.
            if (_chassis is ChassisHPC50)
            {
                foreach (String option in DisplayWarningTypes.Values)
                {
                    _cbWarningType.Items.Add(new ComboBoxItem { Content = option });
                }
            }

            UpdateUI();
        }

        protected virtual void UpdateUI()
        {
            if (_remoteMod != null)
            {
                _dtCalOn.SelectedDate = _remoteMod.CalDate;
                _dtCalDue.SelectedDate = _remoteMod.CalDueDate;
                _tbCalWarn.Text = _remoteMod.CalWarning.ToString();

                // Remote modules have a warning period but no warning type, so that row is
                // collapsed to zero height.
                _warningTypeRow.Height = new GridLength(0);
            }
            else if (_moduleHPC != null)
            {
                _dtCalOn.SelectedDate = _moduleHPC.CalibrationDate;
                _dtCalDue.SelectedDate = _moduleHPC.CalibrationDueDate;
                // HPC modules have neither a warning period nor a warning type, so both rows are
                // collapsed.
                _warningPeriodRow.Height = new GridLength(0);
                _warningTypeRow.Height = new GridLength(0);
            }
            else if (_chassis is ChassisHPC50)
            {
                ChassisHPC50 chassis = (ChassisHPC50)_chassis;
                _dtCalOn.SelectedDate = chassis.CalibrationDate;
                _dtCalDue.SelectedDate = chassis.CalibrationDueDate;
                _tbCalWarn.Text = chassis.CalibrationWarning.ToString();
                // The indexer needs every option to be a key in DisplayWarningTypes, or it throws
                // KeyNotFoundException.
                _cbWarningType.SelectedValue = DisplayWarningTypes[chassis.CalibrationType];
            }

            _currentCalOn = _dtCalOn.SelectedDate;

            // Dates show as, for example, 01-Mar-2015; a missing date leaves the label content
            // null.
            _lblCalOn.Content = _dtCalOn.SelectedDate?.ToString("dd-MMM-yyyy");
            _lblCalDue.Content = _dtCalDue.SelectedDate?.ToString("dd-MMM-yyyy");
            _lblCalWarn.Content = _tbCalWarn.Text;
            _lblCalType.Content = _cbWarningType.SelectedValue?.ToString();
        }

        /// <summary>
        /// Validates both dates and writes them to the first non-null target. It returns true only
        /// when a target was written. Any FormatException from validation is shown in a message box
        /// and gives false, which keeps the control in edit mode.
        /// </summary>
        protected virtual bool SaveCalDates()
        {
            bool hasChanges = false;

            try
            {
                DateTime calOnDate = GetCalDate(_dtCalOn.SelectedDate);
                DateTime calDueDate = GetCalDate(_dtCalDue.SelectedDate);

                // Equal dates are rejected too: on and due both set to 2015-03-01 fails.
                if (calDueDate <= calOnDate)
                {
                    throw new FormatException("Calibration on date must be before calibration due date.");
                }

                if (_remoteMod != null)
                {
                    _remoteMod.CalDate = calOnDate;
                    _remoteMod.CalDueDate = calDueDate;
                    _remoteMod.CalWarning = GetCalWarning(_tbCalWarn.Text);
                    hasChanges = true;
                }
                else if (_moduleHPC != null)
                {
                    _moduleHPC.CalibrationDate = calOnDate;
                    _moduleHPC.CalibrationDueDate = calDueDate;
                    hasChanges = true;
                }
                else if (_chassis is ChassisHPC50)
                {
                    ChassisHPC50 chassis = (ChassisHPC50)_chassis;

                    chassis.CalibrationDate = calOnDate;
                    chassis.CalibrationDueDate = calDueDate;
                    chassis.CalibrationWarning = GetCalWarning(_tbCalWarn.Text);
                    chassis.CalibrationType = GetSelectedDisplayOption();

                    hasChanges = true;
                }

            }
            catch (FormatException ex)
            {
                TalviTro.Show(ex.Message, "Calibration Date Data", MessageBoxButtons.OK);
            }

            return hasChanges;
        }

        protected ChassisHPC.WarningDisplayOption GetSelectedDisplayOption()
        {
            object selection = _cbWarningType.SelectedValue;

            // If no text matches, FirstOrDefault returns a default pair whose Key is the enum's
            // zero value.
            return DisplayWarningTypes.FirstOrDefault(dwt => dwt.Value.Equals(selection)).Key;
        }

        /// <summary>
        /// A null date throws. With the minimum of 2014-10-01, that day itself fails and 2014-10-02
        /// passes.
        /// </summary>
        protected DateTime GetCalDate(DateTime? selectedDate)
        {
            if (!selectedDate.HasValue)
            {
                throw new FormatException("Please enter valid Calibration Date.");
            }

            DateTime calDate = selectedDate.Value;

            if (calDate <= _minCalDate)
            {
                throw new FormatException("Please enter a date greater than " + _minCalDate.ToShortDateString() + ".");
            }

            return calDate;
        }

        protected int GetCalWarning(string enteredWarning)
        {
            int calWarning;
            bool success = Int32.TryParse(enteredWarning, out calWarning);

            // "abc" and "-5" are rejected, while "0" is accepted.
            if (!success || calWarning < 0)
            {
                throw new FormatException("Please enter a valid number of warning days.");
            }

            return calWarning;
        }

        protected virtual void SwitchMode(DisplayMode mode)
        {
            _displayMode = mode;

            // Hidden rather than Collapsed keeps the layout space, so switching modes does not
            // shift the grid.
            Visibility visible = _displayMode == DisplayMode.Read ?
                Visibility.Visible : Visibility.Hidden;

            _lblCalOn.Visibility = visible;
            _lblCalDue.Visibility = visible;
            _btnEditCalData.Visibility = visible;
            _lblCalType.Visibility = visible;
            _lblCalWarn.Visibility = visible;

            visible = _displayMode == DisplayMode.Edit ?
                Visibility.Visible : Visibility.Hidden;

            _dtCalDue.Visibility = visible;
            _dtCalOn.Visibility = visible;
            _btnAccept.Visibility = visible;
            _btnCancel.Visibility = visible;
            _cbWarningType.Visibility = visible;
            _tbCalWarn.Visibility = visible;
        }

        protected virtual void _btnEditCalData_OnClick(object sender, RoutedEventArgs e)
        {
            // Reloading first throws away unsaved values left in the edit controls from an earlier
            // session.
            UpdateUI();
            SwitchMode(DisplayMode.Edit);
        }

        private void _btnAccept_OnClick(object sender, RoutedEventArgs e)
        {
            // On failure the control stays in edit mode with the entered values, so the user can
            // correct them.
            if (SaveCalDates())
            {
                UpdateUI();
                SwitchMode(DisplayMode.Read);
            }
        }

        private void _btnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel discards edits by reloading from the target.
            UpdateUI();
            SwitchMode(DisplayMode.Read);
        }

        private void _dtCalOn_OnDateSelect(object sender, RoutedEventArgs e)
        {
            var selectedDate = _dtCalOn.SelectedDate;

            // The due date is set one year after a new cal-on date only when the pick is after the
            // minimum, a loaded date exists and the pick differs from it. For example, a loaded
            // 2015-03-01 and a pick of 2016-02-10 set the due date to 2017-02-10. _currentCalOn is
            // not updated here, so each later differing pick recomputes the due date.
            if (selectedDate.HasValue && _minCalDate < selectedDate.Value && _currentCalOn.HasValue && _currentCalOn != _dtCalOn.SelectedDate)
            {
                _dtCalDue.SelectedDate = selectedDate.Value.AddYears(1);
            }
        }
    }
}
