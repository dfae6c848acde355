/*
 * Builds the general settings panel for either a chassis-attached pressure module or a remote
 * module. It fills the controls from the module and writes edits back as the user types. The first
 * constructor sets _chassis and _module, and the second sets only _remoteModule; every handler
 * picks its target from those fields. SetupPressureSettings runs only for pressure modules and
 * APMi remote modules, and it calls SetZeroLimitLimits before anything reads the limits. Handlers
 * ignore changes until the control is loaded, so the constructor's own text assignments are not
 * written back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia.HPCConfig.Config.Modules
{
    public partial class GeneralSettings
    {
        /// <summary>
        /// Null when built from a remote module; SetupPressureSettings checks its type to decide
        /// whether the over-pressure count is shown.
        /// </summary>
        private readonly ChassisHPC _chassis;
        private readonly ModuleHPC _module;
        /// <summary>
        /// Null when built for a ModuleHPC; handlers test _module first, so this is used only when
        /// _module is null.
        /// </summary>
        private readonly RemoteModuleBase _remoteModule;
        /// <summary>
        /// Bounds for the zero limit, set by SetZeroLimitLimits from the module model; both stay 0
        /// until SetupPressureSettings runs.
        /// </summary>
        private double _lowerZeroLimit;
        private double _upperZeroLimit;
        /// <summary>
        /// Inclusive range that IsFilterTimeValid accepts and the filter-time tooltip shows.
        /// </summary>
        private const double LowerFilterTime = 0.1;
        private const double UpperFilterTime = 5;

        public GeneralSettings(ChassisHPC chassis, ModuleHPC hpcModule)
        {
            _chassis = chassis;
            _module = hpcModule;
            InitializeComponent();

            // Assigned before the Loaded event, so MaximumDisplayResolutionChanged skips this
            // initial selection.
            MaximumResolutionComboBox.SelectedValue = hpcModule.MaximumDisplayResolution;

            // For any other module type the zero-limit, filter-time and over-pressure controls
            // keep their XAML state.
            if (hpcModule.Type == ModuleBase.ModuleTypes.Pressure)
            {
                SetupPressureSettings(_module.FilterTime, _module.ZeroLimit, _module.BaseUnit, _module.OverPressureCount);
            }
        }

        public GeneralSettings(RemoteModuleBase remoteModule)
        {
            _remoteModule = remoteModule;
            InitializeComponent();

            MaximumResolutionComboBox.SelectedValue = _remoteModule.MaxDisplayResolution;

            // Only APMi remote modules carry pressure settings; other remote modules show just the
            // resolution choice.
            if (_remoteModule is RemoteModuleAPMi apmi)
            {
                SetupPressureSettings(apmi.FilterTime, apmi.ZeroLimit, apmi.BaseUnit, apmi.OverPressureCount);
            }
        }

        /// <summary>
        /// Reveals the pressure controls and fills them from the given values; filter time shows
        /// one decimal and zero limit none, so a zero limit of 12.6 appears as 13.
        /// </summary>
        private void SetupPressureSettings(double filterTime, double zeroLimit, string baseUnit, int overPressure)
        {
            // Must run first so the tooltip below shows the model's limits rather than 0 and 0.
            SetZeroLimitLimits();

            ZeroLimitLabel.Visibility = Visibility.Visible;
            ZeroLimitTextBox.Visibility = Visibility.Visible;
            ZeroLimitTextBox.ToolTip = $"Zero limit must be an integer between {_lowerZeroLimit.ToString(CultureInfo.CurrentCulture)} and {_upperZeroLimit.ToString(CultureInfo.CurrentCulture)}";

            FilterTimeLabel.Visibility = Visibility.Visible;
            FilterTimeTextBox.Visibility = Visibility.Visible;
            FilterTimeTextBox.ToolTip = $"Filter time must be a single precision number between{string.Format(" {0} and {1}", LowerFilterTime, UpperFilterTime)}";

            FilterTimeTextBox.Text = filterTime.ToString("N1", CultureInfo.CurrentCulture);
            ZeroLimitTextBox.Text = zeroLimit.ToString("N0", CultureInfo.CurrentCulture);
            ZeroLimitUnitsLabel.Content = baseUnit;

            // The over-pressure count is read-only and shown only for an HPC50 chassis or an APMi
            // remote module.
            if (_chassis is ChassisHPC50 || _remoteModule is RemoteModuleAPMi)
            {
                OverPressureCountLabel.Visibility = Visibility.Visible;
                OverPressureCountValue.Visibility = Visibility.Visible;
                OverPressureCountValue.Content = overPressure;
            }
        }

        /// <summary>
        /// Validates the filter time on every keystroke. A valid value is written to the target; an
        /// invalid one turns the label and box red, marks the field invalid on a ModuleHPC and
        /// calls ClearChanges on the target.
        /// </summary>
        private void FilterTimeSettingChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // filter time must be a number between 0.1 and 5
                if (IsFilterTimeValid(FilterTimeTextBox.Text, out var filterTime))
                {
                    FilterTimeLabel.Foreground = Brushes.Black;
                    FilterTimeTextBox.Foreground = Brushes.Black;

                    // ModuleHPC also tracks validity per field by name; the remote APMi path only
                    // receives the value.
                    if (_module != null)
                    {
                        _module.FilterTime = filterTime;
                        _module.UpdateValid("FilterTime", true);
                    }
                    else if (_remoteModule is RemoteModuleAPMi apmi)
                    {
                        apmi.FilterTime = filterTime;
                    }
                }
                else
                {
                    FilterTimeLabel.Foreground = Brushes.Red;
                    FilterTimeTextBox.Foreground = Brushes.Red;

                    if (_module != null)
                    {
                        _module.UpdateValid("FilterTime", false);
                        _module.ClearChanges();
                    }
                    else if (_remoteModule is RemoteModuleAPMi apmi)
                    {
                        apmi.ClearChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Parses with the current culture, then counts the characters after the separator: "2.5"
        /// has one and passes, "2.55" has two and fails, "5" has none and passes. The value must
        /// also lie between 0.1 and 5. On a range failure the out value still holds the parsed
        /// number.
        /// </summary>
        private bool IsFilterTimeValid(string filterTimeText, out double filterTime)
        {
            filterTime = 0;

            if (double.TryParse(filterTimeText, out var parsedFilterTime))
            {
                filterTime = parsedFilterTime;
                var decimalPointIndex = filterTimeText.IndexOf(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator, StringComparison.Ordinal);
                // When the separator is absent, IndexOf returns -1 and the text counts as having
                // no decimals.
                var decimalPositions = decimalPointIndex == -1 ? 0 : filterTimeText.Length - decimalPointIndex - 1;
                if (decimalPositions <= 1 && filterTime >= LowerFilterTime && filterTime <= UpperFilterTime)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive check against the limits set by SetZeroLimitLimits; for a model with no table
        /// entry this is -15 to 15000.
        /// </summary>
        private bool IsZeroLimitValid(double psiZeroLimit)
        {
            return psiZeroLimit >= _lowerZeroLimit && psiZeroLimit <= _upperZeroLimit;
        }

        /// <summary>
        /// Writes the selected resolution to whichever target was given; Convert.ToInt32 turns a
        /// null selection into 0.
        /// </summary>
        private void MaximumDisplayResolutionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                if (_module != null)
                {
                    _module.MaximumDisplayResolution = System.Convert.ToInt32(MaximumResolutionComboBox.SelectedValue);
                }
                else if (_remoteModule != null)
                {
                    _remoteModule.MaxDisplayResolution = System.Convert.ToInt32(MaximumResolutionComboBox.SelectedValue);
                }
            }
        }

        /// <summary>
        /// Looks up the model's zero-limit range in two tables keyed by model name. For example,
        /// "10BAR" gives -15 to 100 and "3KPSI" gives 0 to 3000. Unknown models fall back to -15
        /// and 15000, the widest range in the tables.
        /// </summary>
        private void SetZeroLimitLimits()
        {
            var lowerModuleZeroLimits = new System.Collections.Generic.Dictionary<string, int>
            {
                {"30PSI", -15}, {"3BAR", -15}, {"300KPA", -15},
                { "100PSI", -15 },
                {"300PSI", -15}, {"10BAR", -15}, 
                {"1MPA", -15}, {"30BAR", -15}, {"3MPA", -15}, 
                { "1KPSI", 0}, 
                {"100BAR", 0}, {"10MPA", 0},
                { "3KPSI", 0 }, {"300BAR", 0}, {"30MPA", 0}, 
                { "10KPSI", 0 },
                { "700BAR", 0 }, { "70MPA", 0 }, 
                { "15KPSI", 0 }, { "1000BAR", 0 }, { "100MPA", 0 }
            };
            var upperModuleZeroLimits = new System.Collections.Generic.Dictionary<string, int>
            {
                {"30PSI", 30}, {"3BAR", 30}, {"300KPA", 30},
                { "100PSI", 100 },
                {"300PSI", 300}, {"10BAR", 100}, {"1MPA", 100}, {"30BAR", 300 },
                {"3MPA", 300},
                { "1KPSI", 1000 },
                { "100BAR", 1000 }, { "10MPA", 1000 },
                { "3KPSI", 3000 }, { "300BAR", 3000}, { "30MPA", 3000 },
                {"10KPSI",10000 }, 
                { "700BAR", 10000}, {"70MPA",10_000 }, 
                { "15KPSI", 15000 },
                {"1000BAR",15000 }, { "100MPA", 15000 }
            };

            if (_module != null)
            {
                // ModuleHPC model strings are matched whole.
                _lowerZeroLimit = lowerModuleZeroLimits.ContainsKey(_module.Model) ? lowerModuleZeroLimits[_module.Model] : -15;
                _upperZeroLimit = upperModuleZeroLimits.ContainsKey(_module.Model) ? upperModuleZeroLimits[_module.Model] : 15000;
            }
            else if (_remoteModule != null)
            {
                // Remote model strings are split on whitespace and only the last word is looked
                // up, so that word must match a table key exactly, including case.
                var model = _remoteModule.Model.Split().Last();
                _lowerZeroLimit = lowerModuleZeroLimits.ContainsKey(model) ? lowerModuleZeroLimits[model] : -15;
                _upperZeroLimit = upperModuleZeroLimits.ContainsKey(model) ? upperModuleZeroLimits[model] : 15000;
            }
        }

        /// <summary>
        /// Accepts only integers within the model limits; colours are reset to black first so that
        /// a corrected entry clears the red state.
        /// </summary>
        private void ZeroLimitSettingsChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                ZeroLimitLabel.Foreground = Brushes.Black;
                ZeroLimitTextBox.Foreground = Brushes.Black;

                // zero limit must be an integer value (just casting it later)
                if (int.TryParse(ZeroLimitTextBox.Text, out var zeroLimit) && IsZeroLimitValid(zeroLimit))
                {
                    // A value at the lower bound is stored as -14: typing -15 for a "30PSI" model
                    // passes validation but writes -14, while the box still shows -15.
                    if (zeroLimit <= -15)
                    {
                        zeroLimit = -14;
                    }

                    if (_module != null)
                    {
                        _module.ZeroLimit = zeroLimit;
                        _module.UpdateValid("ZeroLimit", true);
                    }
                    else if (_remoteModule is RemoteModuleAPMi apmi)
                    {
                        apmi.ZeroLimit = zeroLimit;
                    }
                }
                else
                {
                    ZeroLimitLabel.Foreground = Brushes.Red;
                    ZeroLimitTextBox.Foreground = Brushes.Red;

                    if (_module != null)
                    {
                        _module.UpdateValid("ZeroLimit", false);
                        _module.ClearChanges();
                    }
                    else if (_remoteModule is RemoteModuleAPMi apmi)
                    {
                        apmi.ClearChanges();
                    }
                }
            }
        }
    }
}
