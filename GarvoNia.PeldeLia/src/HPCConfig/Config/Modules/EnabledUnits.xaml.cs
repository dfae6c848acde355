/*
 * Builds an enabled-units editor for either a local HPC module or a remote APMi module: one
 * checkbox row per unit, plus a user-unit group with slope, offset and resolution. Each row's
 * PropertyChanged event rebuilds the module's enabled-unit list from all checked rows. It refuses
 * to let the last row be unchecked, then enables the user-unit group only while USER is enabled.
 * Slope and offset edits wait for a one-second pause, move to the UI thread, are range-checked and
 * are written to whichever module the constructor received.
 */
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows.Controls;
using Timer = System.Timers.Timer;
using TextBox = System.Windows.Controls.TextBox;
using Units = GarvoNia.Common.Unit.Units;

namespace GarvoNia.PeldeLia.HPCConfig.Config.Modules
{
    /// <summary>
    /// Interaction logic for EnabledUnits.xaml
    /// </summary>
    public partial class EnabledUnits
    {
        /// <summary>
        /// Only one of the two module fields is set, depending on which constructor ran; the other
        /// stays null, so every write below tests _module first and falls back to _apmiModule.
        /// </summary>
        protected ModuleHPC _module;
        protected RemoteModuleAPMi _apmiModule;
        /// <summary>
        /// Debounce timers are created on the first keystroke and then reused; their Elapsed events
        /// run on thread-pool threads, not the UI thread.
        /// </summary>
        protected Timer? _timerFactor;
        protected Timer? _timerOffset;

        /// <summary>
        /// Display order for pressure units: position in this list, not the module's own order,
        /// decides the row order.
        /// </summary>
        protected List<Units> _orderedPressureUnits =
        [
            Units.PSIA, Units.PSIG, Units.BAR, Units.BARG,
            Units.FT_H2O, Units.INCHES_H2O_4_DEGSC, Units.INCHES_H2O_20_DEGSC, Units.INCHES_H2O_60_DEGF,
            Units.INCHES_H2O_68_DEGF, Units.M_H2O, Units.MM_H2O, Units.INCHES_HG_0_DEGSC,
            Units.MM_HG_0_DEGSC, Units.MILLIBAR, Units.USER
        ];

        /// <summary>
        /// Bound to _lbAvailableUnits; each row's check state is copied into the module's
        /// EnabledUnits by checkBoxUnit_PropertyChanged.
        /// </summary>
        public ObservableCollection<CheckBoxUnit> AvailableUnits { get; set; }

        public EnabledUnits(ModuleHPC module)
        {
            InitializeComponent();
            _module = module;

            // The combo box index equals the number of decimal places, so index 2 shows 0.01 and
            // is stored directly as the resolution.
            _cbResolution.Items.Add(1.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.1.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.01.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.001.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.0001.ToString(System.Globalization.CultureInfo.CurrentCulture));
            // Format "f5" keeps the last entry in fixed notation, where default double formatting
            // would show 0.00001 in exponent form.
            _cbResolution.Items.Add(0.00001.ToString("f5", System.Globalization.CultureInfo.CurrentCulture));

            // Only pressure modules list units in the fixed order and show user-unit values.
            // Other module types list their available units as given.
            if (module.Type == ModuleBase.ModuleTypes.Pressure)
            {
                // Every ordered unit produces a row, even one the module does not offer, so a
                // pressure module always gets fifteen rows.
                foreach (var orderedPressureUnit in _orderedPressureUnits)
                {
                    // FirstOrDefault gives null when the module lacks an ordered unit. The USER
                    // check a few lines down uses a null-conditional to skip such units.
                    var availableUnit = _module.AvailableUnits.FirstOrDefault(f => f.Value == orderedPressureUnit);

                    // IsChecked is set in the initializer before the handler is attached, so
                    // building the rows writes nothing back to the module.
                    var unit = new CheckBoxUnit
                    {
                        Unit = availableUnit,
                        IsChecked = _module.EnabledUnits.Contains(availableUnit)
                    };
                    unit.PropertyChanged += checkBoxUnit_PropertyChanged;

                    AvailableUnits ??= new ObservableCollection<CheckBoxUnit>();

                    AvailableUnits.Add(unit);

                    // Only the USER row loads the stored slope, offset and resolution into the
                    // user-unit controls.
                    if (availableUnit?.Value == Units.USER)
                    {
                        _tbUserFactor.Text = module.UserUnitSlope.ToString();
                        _tbUserUnitOffset.Text = module.UserUnitOffset.ToString();
                        _cbResolution.SelectedIndex = module.UserUnitResolution;
                    }

                    // Refreshes the user-unit group's enabled state from the module's current list
                    // after each row is added.
                    SetUserUnitState();
                }
            }
            else
            {
                // Non-pressure modules keep the module's own unit order and get rows only for
                // units they offer.
                foreach (var unit in _module.AvailableUnits)
                {
                    var rowUnit = new CheckBoxUnit
                    {
                        Unit = unit,
                        IsChecked = _module.EnabledUnits.Contains(unit)
                    };
                    rowUnit.PropertyChanged += checkBoxUnit_PropertyChanged;
                    // Created lazily, so a module with no available units leaves AvailableUnits
                    // null when it is bound.
                    AvailableUnits ??= new ObservableCollection<CheckBoxUnit>();

                    AvailableUnits.Add(rowUnit);
                }
            }

            _lbAvailableUnits.ItemsSource = AvailableUnits;
        }

        /// <summary>
        /// Constructor for APMi
        /// </summary>
        /// <param name="apmi"></param>
        public EnabledUnits(RemoteModuleAPMi apmi)
        {
            // APMi modules are treated as pressure devices without a type check and use the same
            // fixed order.
            _orderedPressureUnits =
            [
                Units.PSIA, Units.PSIG, Units.BAR, Units.BARG,
                Units.FT_H2O, Units.INCHES_H2O_4_DEGSC, Units.INCHES_H2O_20_DEGSC, Units.INCHES_H2O_60_DEGF,
                Units.INCHES_H2O_68_DEGF, Units.M_H2O, Units.MM_H2O, Units.INCHES_HG_0_DEGSC,
                Units.MM_HG_0_DEGSC, Units.MILLIBAR, Units.USER
            ];

            InitializeComponent();
            _apmiModule = apmi;

            _cbResolution.Items.Add(1.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.1.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.01.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.001.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.0001.ToString(System.Globalization.CultureInfo.CurrentCulture));
            _cbResolution.Items.Add(0.00001.ToString("f5", System.Globalization.CultureInfo.CurrentCulture));

            AvailableUnits = new ObservableCollection<CheckBoxUnit>();

            foreach (var orderedPressureUnit in _orderedPressureUnits)
            {
                // A null result still yields a row with a null Unit; the null-conditional below
                // keeps such a row from matching USER.
                var availableUnit = apmi.AvailableUnits.FirstOrDefault(en => en.Value == orderedPressureUnit);

                var unit = new CheckBoxUnit
                {
                    Unit = availableUnit,
                    IsChecked = apmi.EnabledUnits.Contains(availableUnit)
                };
                unit.PropertyChanged += checkBoxUnit_PropertyChanged;

                AvailableUnits.Add(unit);

                if (availableUnit?.Value == Units.USER)
                {
                    _tbUserFactor.Text = _apmiModule.UserUnitSlope.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    _tbUserUnitOffset.Text = _apmiModule.UserUnitOffset.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    _cbResolution.SelectedIndex = _apmiModule.UserUnitResolution;
                }

                SetUserUnitState();
            }

            _lbAvailableUnits.ItemsSource = AvailableUnits;
        }

        /// <summary>
        /// Reads the module's stored list rather than the rows, so it reflects the last accepted
        /// change.
        /// </summary>
        private void SetUserUnitState()
        {
            // A fresh Unit(Units.USER) is looked up, so a match depends on how Unit defines
            // equality; _apmiModule is consulted only when _module is null.
            _gbUserUnit.IsEnabled = _module?.EnabledUnits.Contains(new Unit(Units.USER)) ?? _apmiModule.EnabledUnits.Contains(new Unit(Units.USER));
        }

        /// <summary>
        /// Receives property changes from every row; only IsChecked changes lead to a write.
        /// </summary>
        private void checkBoxUnit_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CheckBoxUnit.IsChecked))
            {
                // At least one unit must stay enabled
                if (AvailableUnits.Any(a => a.IsChecked)
                    && sender is CheckBoxUnit updatedUnit)
                {
                    // Rebuilds the whole list in row order rather than adding or removing one
                    // unit: with PSIA, BAR and USER checked and BAR then unchecked, the module
                    // receives [PSIA, USER].
                    var units = new List<Unit>();
                    foreach (var unit in AvailableUnits)
                    {
                        if (unit.IsChecked)
                        {
                            units.Add(unit.Unit);
                        }
                    }

                    if (_module != null)
                    {
                        _module.EnabledUnits = units;
                    }
                    else
                    {
                        _apmiModule.EnabledUnits = units;
                    }
                }
                else
                {
                    // Reached when the user unchecks the only checked row; re-checking it raises
                    // PropertyChanged again, and that nested call finds one checked row and stores
                    // a one-unit list.
                    if (sender is CheckBoxUnit changedUnit)
                    {
                        changedUnit.IsChecked = true;
                    }
                }

                // Runs after both branches, so the user-unit group follows the final state,
                // including a forced re-check.
                SetUserUnitState();
            }
        }

        /// <summary>
        /// Each keystroke restarts the one-second countdown, so the text is parsed only after
        /// typing pauses; typing "1", "2" and "5" within a second gives one parse of "125".
        /// </summary>
        private void _tbUserFactor_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_timerFactor == null)
            {
                _timerFactor = new Timer { Interval = 1000 };
                _timerFactor.Elapsed += _timerFactor_Elapsed;
            }

            // Stop followed by Start resets the interval from now instead of letting an earlier
            // countdown fire.
            _timerFactor.Stop();
            _timerFactor.Enabled = true;
            _timerFactor.Start();
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread; the else branch re-invokes this method on the UI
        /// thread, where the text box can be read.
        /// </summary>
        private void _timerFactor_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping first makes the timer fire once per pause rather than every second.
            _timerFactor!.Stop();
            if (this.Dispatcher?.CheckAccess() ?? false)
            {
                // Blank or whitespace text is ignored and the stored slope is kept.
                if (!string.IsNullOrWhiteSpace(_tbUserFactor.Text))
                {
                    try
                    {
                        // Convert.ToSingle parses with the current culture, and the error path
                        // writes the stored value back with the current culture too.
                        var userUnitSlope = Convert.ToSingle(_tbUserFactor.Text);
                        // Out-of-range values share the parse-error path: entering 123456 exceeds
                        // 99999, so the box is reset to the stored slope and the message is shown.
                        if (userUnitSlope is < -99999 or > 99999)
                        {
                            throw new FormatException();
                        }

                        if (_module != null)
                        {
                            _module.UserUnitSlope = userUnitSlope;
                        }
                        else
                        {
                            _apmiModule.UserUnitSlope = userUnitSlope;
                        }

                        // Asks WPF to re-evaluate command CanExecute states now that the module
                        // value has changed.
                        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                    }
                    catch (FormatException)
                    {
                        // Writing the box back raises TextChanged, which restarts the timer; a
                        // second later the restored value parses and is written again.
                        _tbUserFactor.Text = _module?.UserUnitSlope.ToString(System.Globalization.CultureInfo.CurrentCulture)
                                             ?? _apmiModule.UserUnitSlope.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        TalviTro.Show("Please enter a user factor between -99999 and 99999.");
                        _tbUserFactor.SelectAll();
                        _tbUserFactor.Focus();
                    }
                }
            }
            else
            {
                // Dispatcher.Invoke blocks the timer thread until the UI-thread call finishes.
                this.Dispatcher?.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    _timerFactor_Elapsed(sender, e);
                }));
            }
        }

        /// <summary>
        /// Same one-second debounce as the slope box, but with its own timer so the two edits do
        /// not restart each other's countdown.
        /// </summary>
        private void _tbUserUnitOffset_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_timerOffset == null)
            {
                _timerOffset = new Timer { Interval = 1000 };
                _timerOffset.Elapsed += _timerOffset_Elapsed;
            }

            _timerOffset.Stop();
            _timerOffset.Enabled = true;
            _timerOffset.Start();
        }

        private void _timerOffset_Elapsed(object? sender, ElapsedEventArgs e)
        {
            _timerOffset!.Stop();
            if (this.Dispatcher?.CheckAccess() ?? false)
            {
                if (!string.IsNullOrWhiteSpace(_tbUserUnitOffset.Text))
                {
                    try
                    {
                        // Parsed with the current culture, like the slope; values outside
                        // -99999..99999 go to the same reset-and-warn path.
                        var userUnitOffset = Convert.ToSingle(_tbUserUnitOffset.Text);
                        if (userUnitOffset is < -99999 or > 99999)
                        {
                            throw new FormatException();
                        }

                        if (_module != null)
                        {
                            _module.UserUnitOffset = userUnitOffset;
                        }
                        else
                        {
                            _apmiModule.UserUnitOffset = userUnitOffset;
                        }

                        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                    }
                    catch (FormatException)
                    {
                        // Restores whichever module's stored offset applies, which again raises
                        // TextChanged and restarts the offset timer.
                        _tbUserUnitOffset.Text = _module?.UserUnitOffset.ToString(System.Globalization.CultureInfo.CurrentCulture)
                                             ?? _apmiModule.UserUnitOffset.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        TalviTro.Show("Please enter a user offset between -99999 and 99999.");
                        _tbUserUnitOffset.SelectAll();
                        _tbUserUnitOffset.Focus();
                    }
                }
            }
            else
            {
                this.Dispatcher?.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    _timerOffset_Elapsed(sender, e);
                }));
            }
        }

        /// <summary>
        /// The index is written as the resolution byte, so choosing 0.001 stores 3.
        /// </summary>
        private void _cbResolution_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_module != null)
            {
                _module.UserUnitResolution = (byte)_cbResolution.SelectedIndex;
            }
            else
            {
                _apmiModule.UserUnitResolution = (byte)_cbResolution.SelectedIndex;
            }
        }
    }

    /// <summary>
    /// View model for one unit's checkbox row; its PropertyChanged event drives the editor's
    /// handler.
    /// </summary>
    public class CheckBoxUnit : INotifyPropertyChanged
    {
        private bool _isChecked;
        private Unit _Unit;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Raises the notification even when the value is unchanged, so the editor's forced
                // re-check always triggers a second pass.
                _isChecked = value;
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        public Unit Unit
        {
            get => _Unit;
            set { _Unit = value; NotifyPropertyChanged(nameof(Unit)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string strPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strPropertyName));
        }
    }
}
