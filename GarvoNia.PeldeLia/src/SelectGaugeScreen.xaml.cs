/*
 * Keeps a panel of gauge-selection controls in step with a ChassisManager and raises scan and
 * selection events for the host. Manager events may arrive on any thread, so each handler first
 * re-posts itself to the UI dispatcher and only then touches the panel. Chassis events add or
 * remove one control per chassis. Scan events bracket a scan: at the start, serial-port controls
 * are cleared; at the end, serial ports are probed again and answering devices get fresh controls.
 * When a child control reports a pick, the background scan is stopped before the finished and
 * selected events are raised, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using NLog;

using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Interaction logic for SelectGaugeScreen.xaml
    /// </summary>
    public partial class SelectGaugeScreen : UserControl
    {
        /// <summary>
        /// Matches the handler's signature so it can be queued through Dispatcher.BeginInvoke with
        /// the original arguments.
        /// </summary>
        private delegate void ChassisEventDelegate(
            object sender,
            ChassisManager.ChassisEventArgs e);

        private delegate void ScanEventDelegate(object sender, ChassisManager.ScanStatusEventArgs e);

        private readonly ChassisManager _chassisManager;

        private readonly MainWindow _host;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// InitializeComponent runs before the manager subscriptions so GaugeSelectPanel exists
        /// before any handler can reach it.
        /// </summary>
        public SelectGaugeScreen(ChassisManager chassisManager, MainWindow host)
        {
            _log.Debug($"Creating SelectGaugeScreen");
            InitializeComponent();

            _chassisManager = chassisManager;
            _chassisManager.ScanEvent += ChassisManagerOnScanEvent;
            _chassisManager.ChassisEvent += ChassisManagerOnChassisEvent;

            _host = host;
        }

        public event GaugeScanFinishedEvent GaugeScanFinished;

        public event GaugeScanStartedEvent GaugeScanStarted;

        public event SelectGaugeControlSelectedEvent SelectGaugeControlSelected;

        private void ChassisManagerOnChassisEvent(object sender, ChassisManager.ChassisEventArgs chassisEventArgs)
        {
            // A call from a worker thread is queued to run again on the UI thread, and this call
            // returns, so the body runs once and only on the dispatcher thread. WPF throws
            // InvalidOperationException when a UI element's children are changed from another
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ChassisEventDelegate(ChassisManagerOnChassisEvent), sender, chassisEventArgs);
                return;
            }

            _log.Debug("Received ChassisManagerOnChassisEvent for " + chassisEventArgs.Event);

            switch (chassisEventArgs.Event)
            {
                case ChassisManager.ChassisEventArgs.ChassisEvent.ChassisAdded:
                    // create a viewmodel to pass to the select gauge control. This way the select gauge control
                    // is not tightly bound to the chassis, which would introduce additional complexity and
                    // testing requirements.
                    var viewModel = CreateGaugeSelectViewModel(chassisEventArgs.Chassis);

                    // A chassis that already has a control is skipped, so a repeated ChassisAdded
                    // for the same chassis never stacks controls.
                    if (SelectGaugeControlAlreadyExists(viewModel))
                    {
                        break;
                    }

                    var selectGaugeControl = new SelectGaugeControl();
                    // An operational nVision gets the view-model control, and a ProgramCorrupt
                    // nVision gets a control built from the chassis itself. Every other case,
                    // including an nVision in any other state, gets the HPC control.
                    if (chassisEventArgs.Chassis is ChassisnVision
                        && chassisEventArgs.Chassis.State == ChassisBase.ChassisState.Operational)
                    {
                        selectGaugeControl = new NvisionSelectGaugeControl(viewModel);
                    }

                    else if (chassisEventArgs.Chassis is ChassisnVision
                             && chassisEventArgs.Chassis.State == ChassisBase.ChassisState.ProgramCorrupt)
                    {
                        selectGaugeControl = new CorruptNvisionSelectGaugeControl((ChassisnVision)chassisEventArgs.Chassis);
                    }
                    else
                    {
                        selectGaugeControl = new HpcSelectGaugeControl(viewModel);
                    }

                    // Each child's pick is routed through GaugeSelected, which turns it into this
                    // screen's events.
                    selectGaugeControl.GaugeSelected += GaugeSelected;

                    GaugeSelectPanel.Children.Add(selectGaugeControl);
                    break;

                case ChassisManager.ChassisEventArgs.ChassisEvent.ChassisRemoved:
                    // Cast requires every panel child to be a SelectGaugeControl, or it throws
                    // InvalidCastException. Only the first control whose chassis equals the
                    // removed one is removed; the duplicate check on add keeps that to one
                    // control.
                    var chassisToRemoveFromViewModels =
                        GaugeSelectPanel.Children.Cast<SelectGaugeControl>().FirstOrDefault(
                            child => child.AssociatedChassis.Equals(chassisEventArgs.Chassis));
                    if (chassisToRemoveFromViewModels != null)
                    {
                        GaugeSelectPanel.Children.Remove(chassisToRemoveFromViewModels);
                    }

                    break;
            }
        }

        private void ChassisManagerOnScanEvent(object sender, ChassisManager.ScanStatusEventArgs scanEventArgs)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new ScanEventDelegate(ChassisManagerOnScanEvent), sender, scanEventArgs);
                return;
            }

            switch (scanEventArgs.Status)
            {
                case ChassisManager.ScanStatus.ScanStarted:
                    _log.Debug("ChassisManager scan started");
                    GaugeScanStarted?.Invoke(this, new EventArgs());
                    // ToList takes a snapshot, so removing children inside the loop does not
                    // change the collection being enumerated.
                    foreach (SelectGaugeControl child in GaugeSelectPanel.Children.Cast<SelectGaugeControl>().ToList())
                    {
                        // Serial-port controls are rebuilt when each scan finishes, so they are
                        // cleared when a scan starts to avoid keeping stale or duplicate entries.
                        if (child is HpcSambaSelectGaugeControl)
                        {
                            GaugeSelectPanel.Children.Remove(child);
                        }
                    }

                    break;

                case ChassisManager.ScanStatus.ScanFinished:
                    {
                        _log.Debug("ChassisManager scan finished");

                        try
                        {
                            // Each port connection the scanner returns is probed with a temporary
                            // HPC40 chassis. A failure on one port is logged and the loop moves on
                            // to the next.
                            var scanner = new HpcSambaComPortScanner();
                            var connections = scanner.Scan();
                            foreach (var connection in connections)
                            {
                                using (var temporaryChassis = new HpcSambaChassis(
                                                                  connection,
                                                                  "HPC40"))
                                {
                                    try
                                    {
                                        temporaryChassis.Connect(); // send the Open command to the port

                                        var response = temporaryChassis.Read(
                                            new HpcSambaCommand
                                            {
                                                Command = HpcSambaCommandStructure.Summarize
                                            });

                                        // A control is added only when the Summarize reply is
                                        // true. A reply that is not a bool makes the cast throw,
                                        // and the inner catch logs it.
                                        if ((bool)response.Response)
                                        {
                                            GaugeSelectPanel.Children.Add(
                                                new HpcSambaSelectGaugeControl(temporaryChassis, _host));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Error("Error while trying read samba device");
                                        _log.Error(ex);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures in the scanner itself land here. GaugeScanFinished below is
                            // raised on both the success and the failure path, so listeners always
                            // see the scan end.
                            _log.Error("Error while searching for samba devices");
                            _log.Error(ex);
                        }

                        GaugeScanFinished?.Invoke(this, new EventArgs());
                    }

                    break;
            }
        }

        /// <summary>
        /// Flattens a chassis into the data the selection controls show. Unrecognised chassis types
        /// keep the Hpc40 type with an empty label. Positions or slots that are not matched leave
        /// their model as an empty string.
        /// </summary>
        private GaugeSelectViewModel CreateGaugeSelectViewModel(ChassisBase chassis)
        {
            var upperModuleModel = string.Empty;
            var lowerModuleModel = string.Empty;

            // Each module maps to whether its model is BARO, ignoring case, and
            // FirstOrDefault(enabled => enabled) returns the first true. For example, the models
            // "X" and "baro" give false then true, so the result is true. No match, or no modules
            // at all, gives false. This depends only on the model name, unlike isBaroEnabled.
            var isBaroInstalled = chassis.Modules.Select(m => m.Model.Equals("BARO", StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault(enabled => enabled);
            var isBaroEnabled = false;

            var gaugeType = GaugeType.Hpc40;
            var gaugeLabel = string.Empty;

            switch (chassis)
            {
                case ChassisHPC40 _:
                    gaugeType = GaugeType.Hpc40;
                    gaugeLabel = "HPC40";
                    _log.Debug($"Found {chassis.Modules} modules for HPC40");
                    break;

                case ChassisHPC50 _:
                    gaugeType = GaugeType.Hpc50;
                    gaugeLabel = "HPC50";
                    _log.Debug($"Found {chassis.Modules} modules for HPC50");
                    break;

                case ChassisnVision _:
                    gaugeType = GaugeType.Nvision;
                    gaugeLabel = "nVision";
                    _log.Debug($"Found {chassis.Modules} modules for nVision");
                    break;
            }

            // If two modules share a position or slot, the later one in the sequence overwrites
            // the earlier model.
            foreach (var module in chassis.Modules)
            {
                if (module is ModuleHPC)
                {
                    // For HPC modules, Position 1 is the upper model and Position 2 the lower one.
                    switch (module.Position)
                    {
                        case 1:
                            upperModuleModel = module.Model;
                            _log.Debug("found model " + module.Model + " for P1");
                            break;

                        case 2:
                            lowerModuleModel = module.Model;
                            _log.Debug("found model " + module.Model + " for P2");
                            break;
                    }
                }
                else if (module is Modules.nVisionModules.ModulenVision)
                {
                    // For nVision modules the slot order runs the other way: slot 1 is the lower
                    // sensor, slot 2 the upper, and slot 3 holds the BARO.
                    if (module.SlotNumber == 1)
                    {
                        _log.Debug("found lower sensor model " + module.Model);
                        lowerModuleModel = module.Model;
                    }
                    else if (module.SlotNumber == 2)
                    {
                        _log.Debug("found upper sensor model " + module.Model);
                        upperModuleModel = module.Model;
                    }
                    else if (module.SlotNumber == 3)
                    {
                        // Only a ModuleBARO in slot 3 sets isBaroEnabled. HPC chassis and nVision
                        // chassis without one keep false.
                        var baro = module as Modules.nVisionModules.ModuleBARO;
                        if (baro != null)
                        {
                            isBaroEnabled = baro.Enabled;
                            _log.Debug(
                                "BARO is installed and " + (isBaroEnabled ? "enabled" : "disabled") + " on nVision "
                                + chassis.SerialNumber);
                        }
                    }
                }
            }

            // GaugeId holds the chassis itself. SelectGaugeControlAlreadyExists compares it with
            // Equals against each control's AssociatedChassis.
            return new GaugeSelectViewModel
                       {
                           GaugeImage = chassis.Image.ToBitMapImage(),
                           GaugeId = chassis, 
                           GaugeType = gaugeType, 
                           GaugeLabel = gaugeLabel,
                           IsBaroEnabled = isBaroEnabled, 
                           IsBaroInstalled = isBaroInstalled, 
                           LowerModuleModel = lowerModuleModel,
                           SerialNumber = chassis.SerialNumber, 
                           UpperModuleModel = upperModuleModel
                       };
        }

        /// <summary>
        /// The background scan is stopped first, so no new chassis events start after a pick. The
        /// original sender, the child control, is forwarded rather than this screen.
        /// </summary>
        private void GaugeSelected(object sender, SelectGaugeEventArgs args)
        {
            _log.Debug($"User selected a gauge. Stopping background scan for more gauges.");
            _log.Debug($"Firing GaugeScanFinished and SelectGaugeControlSelected events");
            _chassisManager.StopBackgroundScan();
            GaugeScanFinished?.Invoke(this, new EventArgs());
            SelectGaugeControlSelected?.Invoke(sender, args);
        }

        /// <summary>
        /// This is a linear search of the panel by chassis equality. It relies on the same
        /// invariant that every child is a SelectGaugeControl.
        /// </summary>
        private bool SelectGaugeControlAlreadyExists(GaugeSelectViewModel viewModel)
        {
            foreach (SelectGaugeControl selectGaugeControl in GaugeSelectPanel.Children.Cast<SelectGaugeControl>())
            {
                if (selectGaugeControl.AssociatedChassis.Equals(viewModel.GaugeId))
                {
                    _log.Debug(
                        $"Select gauge control for chassis with serial number {selectGaugeControl.AssociatedChassis.SerialNumber} already exists.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handlers subscribed through these delegates run on the UI thread, because every raise
        /// happens after dispatcher marshalling or inside a UI event.
        /// </summary>
        public delegate void GaugeScanFinishedEvent(object sender, EventArgs args);

        public delegate void GaugeScanStartedEvent(object sender, EventArgs args);

        public delegate void SelectGaugeControlSelectedEvent(object sender, SelectGaugeEventArgs args);
    }
}
