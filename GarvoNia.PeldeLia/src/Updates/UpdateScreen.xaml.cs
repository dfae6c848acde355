/*
 * Builds an update list for the PeldeLia application, for each chassis passed in, and for the
 * remote modules of HPC50 chassis, adding one button to AvailableUpdateButtonStackPanel for each
 * update that is found. Every lookup starts an async query on an update manager, and its
 * continuation runs on the synchronization context that was current when the query started, so the
 * UI can be edited directly. When a chassis has no newer release and
 * Settings.Default.AllowAllFirmwareUpdates is set, the lookup falls back to a revert button that
 * lists the releases that are available. Button events drive UpdatingPanel, and after a chassis
 * update the removable drives are rescanned to find the device again. For an nVision chassis, a
 * Windows Forms form is hosted in place of the list and disposed when the control unloads.
 */
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.PeldeLia.Properties;
using GarvoNia.nVision;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;
using LoadingPanelSample.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace GarvoNia.PeldeLia.Updates;

/// <summary>
/// Interaction logic for UpdateScreen.xaml
/// </summary>
public partial class UpdateScreen
{
    private readonly Logger _log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Maps a chassis ProductID to the product string that both the firmware locator and the update
    /// request use. It is filled only by the IEnumerable constructor, so the chassis lookups depend
    /// on that constructor. An ID that is not in the map makes the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ProductIDs, string> _chassisToProductLookup;
    /// <summary>
    /// Set only when an nVision chassis is supplied, and checked by SwitchUpdateScreens to choose
    /// between the hosted form and the update list.
    /// </summary>
    private readonly ChassisnVision? _nVisionChassis;

    //The PeldeLia Constructor
    public UpdateScreen()
    {
        InitializeComponent();
        // Starts the async PeldeLia update query, and its button is added later. With
        // _nVisionChassis unset, SwitchUpdateScreens then shows the update list.
        AddPeldeLiaUpdate();
        SwitchUpdateScreens();
    }

    /// <summary>
    /// The UpdateControl constructor taking a nVision chassis as a parameter is only used to support updating the nVision firmware using the old
    /// nVisionFirmwareUpdateForm.
    /// </summary>
    /// <param name="nVisionChassis">an nVision chassis</param>
    [Obsolete("The UpdateControl constructor taking a nVision chassis as a parameter is only used to support updating the nVision firmware using the" +
        " old nVisionFirmwareUpdateForm. This will be removed in the future.")]
    public UpdateScreen(ChassisnVision nVisionChassis)
    {
        InitializeComponent();
        // The field must be assigned before SwitchUpdateScreens, which reads it to show the
        // nVision form. This constructor does not query for a PeldeLia update.
        _nVisionChassis = nVisionChassis;
        SwitchUpdateScreens();
    }

    //The constructor we will use going forward to update gauges
    public UpdateScreen(IEnumerable<ChassisBase> chassis)
    {
        InitializeComponent();
        AddPeldeLiaUpdate();

        // Built after AddPeldeLiaUpdate and before the loop, because CheckForChassisUpdate indexes
        // it while it runs.
        _chassisToProductLookup = new Dictionary<ProductIDs, string>()
        {
            { ProductIDs.HPC40Series, Product.Hpc40SeriesChassis },
            { ProductIDs.HPC50Series, Product.Hpc50SeriesChassis },
            { ProductIDs.APMFixture, Product.ApmChassis }
        };

        // Chassis are checked in enumeration order. Each check only starts an async query, so
        // buttons appear in the order the queries finish, not in this order.
        foreach (var c in chassis)
        {
            //Handle nVision updates
            if (c is ChassisnVision nvc)
            {
                // The first nVision chassis switches the screen to the hosted form, and the return
                // ends the constructor, so any chassis after it in the sequence are not checked.
                _nVisionChassis = nvc;
                SwitchUpdateScreens();
                return;
            }

            // Throws KeyNotFoundException at this point for any non-nVision chassis whose
            // ProductID is not HPC40Series, HPC50Series or APMFixture.
            CheckForChassisUpdate(c);

            //if it's an HPC50 chassis, check connected modules for updates
            if (c is ChassisHPC50 hpc50)
            {
                foreach (var remMod in hpc50.ConnectedRemoteModules)
                {
                    // Each connected remote module gets its own query and, when one is found, its
                    // own button that carries both the parent chassis and the module.
                    CheckForRemoteModuleUpdate(hpc50, remMod);
                }
            }
        }

    }

    /// <summary>
    /// Parses the chassis firmware string into a firmware version and a hardware version, and asks
    /// for the newest release that matches the hardware major version. The minor and patch parts
    /// are forced to 0, so for example hardware 3.2.1 is requested as 3.0.0.
    /// </summary>
    private void CheckForChassisUpdate(ChassisBase chassis)
    {
        //Get the product and hw information
        var softwareVersion = new ProductHardwareFirmwareVersion(chassis.FirmwareVersion);

        //Setup request information for the update manager
        var requestInformation = new UpdateRequestInformation()
        {
            CurrentVersion = softwareVersion.FirmwareVersion,
            HardwareVersion = new SimpleVersion
            {
                Major = softwareVersion.HardwareVersion.Major,
                Minor = 0,
                Patch = 0
            },
            Locator = new HpcFirmwareFileLocator(App.FirmwarePath, softwareVersion.FirmwareVersion,
                _chassisToProductLookup[chassis.ProductID]),
            Product = _chassisToProductLookup[chassis.ProductID]
        };

        //Create an update manager
        var c = new FirmwareUpdateManager(requestInformation);

        // The scheduler captured here is the UI one when the method is called from a constructor,
        // so the continuation can change controls. Reading Result rethrows the query's exception
        // as an AggregateException if the task faulted.
        c.GetNewestUpdateAsync().ContinueWith(updateTask =>
        {
            // An empty or whitespace ProductName is treated as no newer update.
            if (!string.IsNullOrWhiteSpace(updateTask.Result.ProductName))
            {
                UpdatesHeaderTextBlock.Text = "Available Updates";
                UpdatesSubHeaderTextBlock.Text = "The following updates are available for PeldeLia and your connected gauges.";
                UpdatesHeaderTextBlock.Visibility = Visibility.Visible;
                UpdatesSubHeaderTextBlock.Visibility = Visibility.Visible;

                // The button keeps the chassis so that the UpdateFinished handler can later find
                // it again by DeviceId.
                var availableUpdateButton = new AvailableUpdateButton(updateTask.Result)
                {
                    Chassis = chassis,
                    UpdateImage =
                    {
                        Source = chassis.Image.ToBitMapImage(),
                        Height = chassis.Image.Height,
                        Width = chassis.Image.Width
                    }
                };
                availableUpdateButton.UpdateStarted += SubscribeToUpdateStarted;
                availableUpdateButton.UpdateFinished += SubscribeToUpdateFinished;
                AvailableUpdateButtonStackPanel.Children.Add(availableUpdateButton);
            }
            else if (Settings.Default.AllowAllFirmwareUpdates)
            {
                // Runs only when no newer release exists, and lists the existing releases so the
                // firmware can be reinstalled or downgraded.
                HandleOlderFirmware(chassis);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Same flow as CheckForChassisUpdate, but the version comes straight from the module's
    /// firmware string, and the hardware version is fixed at 1.0.0.
    /// </summary>
    private void CheckForRemoteModuleUpdate(ChassisHPC50 chassis, RemoteModuleBase remoteModule)
    {
        // The try covers only the synchronous setup. An exception thrown inside the continuation
        // is not caught here.
        try
        {
            // System.Version throws on a null, malformed or out-of-range string. That exception is
            // logged below and no button is added for this module.
            var version = new System.Version(remoteModule.FirmwareVersion);

            //Setup request information for the update manager
            var requestInformation = new UpdateRequestInformation()
            {
                CurrentVersion = version,
                HardwareVersion = new SimpleVersion
                {
                    Major = 1,
                    Minor = 0,
                    Patch = 0
                },
                Locator = new AxMiFirmwareFileLocator(App.FirmwarePath, version, remoteModule.Model),
                Product = remoteModule.Model
            };

            //Create an update manager
            var updateManager = new FirmwareUpdateManager(requestInformation);

            // The module and the chassis are both captured, so the button, and later the
            // UpdateFinished handler, can tell that this is a remote module update.
            updateManager.GetNewestUpdateAsync().ContinueWith(updateTask =>
            {
                if (!string.IsNullOrWhiteSpace(updateTask.Result.ProductName))
                {
                    UpdatesHeaderTextBlock.Text = "Available Updates";
                    UpdatesSubHeaderTextBlock.Text = "The following updates are available for PeldeLia and your connected gauges.";
                    UpdatesHeaderTextBlock.Visibility = Visibility.Visible;
                    UpdatesSubHeaderTextBlock.Visibility = Visibility.Visible;

                    var availableUpdateButton = new AvailableUpdateButton(updateTask.Result)
                    {
                        Chassis = chassis,
                        RemoteMod = remoteModule,
                        UpdateImage =
                        {
                            Source = remoteModule.Image.ToBitMapImage(),
                            Height = remoteModule.Image.Height,
                            Width = remoteModule.Image.Width
                        }
                    };
                    availableUpdateButton.UpdateStarted += SubscribeToUpdateStarted;
                    availableUpdateButton.UpdateFinished += SubscribeToUpdateFinished;
                    AvailableUpdateButtonStackPanel.Children.Add(availableUpdateButton);
                }
                else if (Settings.Default.AllowAllFirmwareUpdates)
                {
                    HandleOlderFirmware(chassis, remoteModule);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch (Exception e)
        {
            // The null-conditional operators keep the log call from throwing, even though
            // remoteModule has already been dereferenced above.
            _log.Error("Exception occured while searching for updates for remote module " + remoteModule?.Model + " with sn " +
                       remoteModule?.SerialNumber);
            _log.Error(e);
        }
    }

    /// <summary>
    /// Queries for a newer PeldeLia application release. The hardware version 0.0.0 is sent because
    /// the application is not tied to any hardware.
    /// </summary>
    private void AddPeldeLiaUpdate()
    {
        var softwareUpdate = new PeldeLiaUpdateManager(new UpdateRequestInformation
        {
            CurrentVersion = App.ApplicationVersion,
            HardwareVersion = new SimpleVersion
            {
                Major = 0,
                Minor = 0,
                Patch = 0
            },
            Locator = new PeldeLiaUpdateFileLocator(),
            Product = Product.PeldeLia
        });
        
        // The task is kept in a variable because the continuation reads updateTask.Result, and
        // that is the same task as t.
        var updateTask = softwareUpdate.GetNewestUpdateAsync();
        
        updateTask.ContinueWith(t =>
        {
            // The header text blocks are not changed here, so a PeldeLia update alone adds a
            // button without making the headers visible.
            if (!string.IsNullOrWhiteSpace(updateTask.Result.ProductName))
            {
                var availableUpdateButton = new AvailableUpdateButton(t.Result);
                // Uses the application's icon resource at a fixed 48 by 48 size, because there is
                // no chassis image for the application.
                availableUpdateButton.UpdateImage.Source = Properties.Resources.PeldeLia.ToBitmap().ToBitMapImage();
                availableUpdateButton.UpdateImage.Height = 48;
                availableUpdateButton.UpdateImage.Width = 48;
                // Only UpdateStarted is subscribed here. A PeldeLia update therefore never
                // drives the completion or rescan logic in SubscribeToUpdateFinished.
                availableUpdateButton.UpdateStarted += SubscribeToUpdateStarted;
                AvailableUpdateButtonStackPanel.Children.Add(availableUpdateButton);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Fallback for a chassis that has no newer release. It builds the same request as
    /// CheckForChassisUpdate but fetches every available release instead of only the newest.
    /// </summary>
    private void HandleOlderFirmware(ChassisBase c)
    {
        //Get the product and hw information
        var softwareVersion = new ProductHardwareFirmwareVersion(c.FirmwareVersion);

        //Setup request information for the update manager
        var requestInformation = new UpdateRequestInformation()
        {
            CurrentVersion = softwareVersion.FirmwareVersion,
            HardwareVersion = new SimpleVersion
            {
                Major = softwareVersion.HardwareVersion.Major,
                Minor = 0,
                Patch = 0
            },
            Locator = new HpcFirmwareFileLocator(App.FirmwarePath, softwareVersion.FirmwareVersion,
                _chassisToProductLookup[c.ProductID]),
            Product = _chassisToProductLookup[c.ProductID]
        };

        //Create an update manager
        var firmwareUpdateManager = new FirmwareUpdateManager(requestInformation);

        // The result is an enumerable of releases, and an empty result adds no button.
        var availableUpdatesTask = firmwareUpdateManager.GetAvailableUpdatesAsync();
        // Holds the same reference as c, and supplies the image for the button that is created in
        // the continuation.
        var chassisForRevertButton = c;

        availableUpdatesTask.ContinueWith(t =>
        {
            if (t.Result.Any())
            {
                UpdatesHeaderTextBlock.Text = "Available Updates";
                UpdatesSubHeaderTextBlock.Text = "The following updates are available for PeldeLia and your connected gauges.";
                UpdatesHeaderTextBlock.Visibility = Visibility.Visible;
                UpdatesSubHeaderTextBlock.Visibility = Visibility.Visible;

                // The revert button gets the whole release list, and the combo box made visible
                // below lets the user pick one.
                var revertButton = new RevertUpdateButton(t.Result)
                {
                    Chassis = c
                };
                revertButton.UpdateImage.Source = chassisForRevertButton.Image.ToBitMapImage();
                revertButton.UpdateImage.Height = chassisForRevertButton.Image.Height;
                revertButton.UpdateImage.Width = chassisForRevertButton.Image.Width;
                revertButton.AvailableReleasesComboBox.Visibility = Visibility.Visible;
                revertButton.UpdateStarted += SubscribeToUpdateStarted;
                revertButton.UpdateFinished += SubscribeToUpdateFinished;
                AvailableUpdateButtonStackPanel.Children.Add(revertButton);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Fallback for a remote module, mirroring CheckForRemoteModuleUpdate. It has no try/catch, so
    /// a malformed module firmware string throws to the caller's continuation.
    /// </summary>
    private void HandleOlderFirmware(ChassisBase c, RemoteModuleBase mod)
    {
        var version = new System.Version(mod.FirmwareVersion);

        //Setup request information for the update manager
        var requestInformation = new UpdateRequestInformation()
        {
            CurrentVersion = version,
            HardwareVersion = new SimpleVersion
            {
                Major = 1,
                Minor = 0,
                Patch = 0
            },
            Locator = new AxMiFirmwareFileLocator(App.FirmwarePath, version, mod.Model),
            Product = mod.Model
        };

        //Create an update manager
        var firmwareUpdateManager = new FirmwareUpdateManager(requestInformation);

        var availableUpdatesTask = firmwareUpdateManager.GetAvailableUpdatesAsync();
        var chassisForRevertButton = c;
        var modForRevertButton = mod;

        // The button carries both the chassis and the module, so UpdateFinished takes the remote
        // module branch.
        availableUpdatesTask.ContinueWith(t =>
        {
            if (t.Result.Any())
            {
                UpdatesHeaderTextBlock.Text = "Available Updates";
                UpdatesSubHeaderTextBlock.Text = "The following updates are available for PeldeLia and your connected gauges.";
                UpdatesHeaderTextBlock.Visibility = Visibility.Visible;
                UpdatesSubHeaderTextBlock.Visibility = Visibility.Visible;

                var revertButton = new RevertUpdateButton(t.Result)
                {
                    Chassis = chassisForRevertButton,
                    RemoteMod = mod
                };
                revertButton.UpdateImage.Source = modForRevertButton.Image.ToBitMapImage();
                revertButton.UpdateImage.Height = modForRevertButton.Image.Height;
                revertButton.UpdateImage.Width = modForRevertButton.Image.Width;
                revertButton.AvailableReleasesComboBox.Visibility = Visibility.Visible;
                revertButton.UpdateStarted += SubscribeToUpdateStarted;
                revertButton.UpdateFinished += SubscribeToUpdateFinished;
                AvailableUpdateButtonStackPanel.Children.Add(revertButton);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Marshals every UI change through Dispatcher.BeginInvoke, because the event may be raised off
    /// the UI thread. For a chassis update, the drive scan and connect calls run on the raising
    /// thread.
    /// </summary>
    private void SubscribeToUpdateFinished(object sender, UpdateFinishedEventArgs args)
    {
        //Remote modules cannot be disconnected, the module will always be re-scanned and reappear 
        if (args.RemoteModule != null)
        {
            // A remote module result is shown straight from args.Success with no rescan, because
            // the module reappears under its chassis.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var newVersion = args.Update.ReleaseName;
                UpdatingPanel.IsLoading = false;
                UpdatingPanel.Message = args.Success ? $"Update Complete" : "Update Failed";
                UpdatingPanel.SubMessage = args.Success ? $"{args.Update.ProductName} ({args.RemoteModule.SerialNumber}) is updated to {newVersion}" : 
                    $"Updating {args.Update.ProductName} to {newVersion} failed";
                UpdatingPanel.DoneLoading(args.Success);
                UpdatingPanel.Visibility = Visibility.Visible;
            }));

            // The return keeps a remote module update out of the chassis rescan below.
            return;
        }
        
        // Rescans the removable drives to check whether the updated chassis came back after
        // flashing.
        var driveScanner = new HpcRemovableDriveScanner();
        var connections = driveScanner.Scan();
        // Assumes that the chassis on a non-remote update is a ChassisHPC. Any other type throws
        // InvalidCastException here.
        var upgradedChassis = (ChassisHPC)args.Chassis;

        //Let's determine if the chassis is connected
        var connected = false;
        // Connects each scanned chassis in turn until one with the same DeviceId is found. Chassis
        // after the match are not connected.
        foreach (var conn in connections)
        {
            var chassis = ChassisHPC.GetBaseChassis(conn);
            chassis.Connect(true, true);

            if (!upgradedChassis.DeviceId.Equals(chassis.DeviceId)) continue;
            connected = true;
            break;
        }

        //chassis is connected
        if (connected)
        {
            // The chassis branch always reports success, because finding the device again is taken
            // as proof that the update worked. args.Success is not read here.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var newVersion = args.Update.ReleaseName;

                // For chassis products, only the first 7 characters of the release name are shown.
                // For example, a 12-character name keeps characters 0 to 6, and a name shorter
                // than 7 characters throws.
                if (args.Update.ProductName.Contains("Chassis"))
                {
                    //strip the chassis version
                    newVersion = newVersion.Substring(0, 7);
                }

                UpdatingPanel.IsLoading = false;
                UpdatingPanel.Message = "Update Complete";
                UpdatingPanel.SubMessage = $"{args.Update.ProductName} ({args.Chassis.SerialNumber}) is updated to {newVersion}";
                UpdatingPanel.DoneLoading(true);
                UpdatingPanel.Visibility = Visibility.Visible;
            }));
        }
        else
        {
            // The device was not found again, so the progress panel is hidden and manual reconnect
            // steps are shown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdatingPanel.Visibility = Visibility.Hidden;
                UpdatingPanel.IsLoading = false;
                UpdatingPanel.DoneLoading(false);
                UnplugGaugeHeader.Text = "PeldeLia cannot find your updated gauge. Please try the following steps to fix the problem.";
                UnplugGaugeInstructions.Text = " 1. Close PeldeLia\n 2. Unplug the gauge\n 3. Remove the batteries from the gauge\n 4. Wait 10 seconds\n 5. Connect the gauge to the computer\n 6. Start PeldeLia\n\n Your gauge should be recognized by PeldeLia.";
                UnplugGaugeInstructions.Visibility = Visibility.Visible;
                UnplugGaugeHeader.Visibility = Visibility.Visible;
                // Moves the main window into its error instruction state after the reconnect
                // instructions are shown.
                MainWindowScreenManager.SetErrorInstructionState();
            }));
        }
    }

    /// <summary>
    /// Sets controls directly with no dispatcher, so it relies on the button raising UpdateStarted
    /// on the UI thread.
    /// </summary>
    private void SubscribeToUpdateStarted(object sender, UpdateStartedEventArgs args)
    {
        UpdatingPanel.Message = "Please wait...";
        UpdatingPanel.SubMessage = $"Updating {args.Update.ProductName} to update {args.Update.ReleaseName}";
        // Hides the list so that no other update can be started while this one is running.
        AvailableUpdatesStackPanel.Visibility = Visibility.Hidden;
        UpdatingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Chooses between the hosted nVision form and the WPF update list based on whether
    /// _nVisionChassis was set by a constructor.
    /// </summary>
    private void SwitchUpdateScreens()
    {
        if (_nVisionChassis != null)
        {
            (Application.Current.MainWindow as MainWindow)!.BottomBarMessage.Content = "nVision Firmware Update is Best Viewed at 100% Display Scale";
            // TopLevel must be false because a Windows Forms host cannot take a top-level form as
            // its child control.
            var upgradeForm = new nVisionFirmwareUpdateForm(_nVisionChassis!) { TopLevel = false };
            nVisionFirmwareUpdateHost.Child = upgradeForm;
            AvailableUpdatesStackPanel.Visibility = Visibility.Hidden;
            nVisionFirmwareUpdateHost.Visibility = Visibility.Visible;
        }
        else
        {
            // The default path for every constructor that has no nVision chassis.
            AvailableUpdatesStackPanel.Visibility = Visibility.Visible;
            nVisionFirmwareUpdateHost.Visibility = Visibility.Hidden;
        }
    }

    //Necessary for unloading the firmware host. This removes the nVision if open. The nVision is the only firmware update form that is a windows forms form.
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (nVisionFirmwareUpdateHost.Child != null)
        {
            // Disposing the form releases its Windows Forms resources, and clearing Child detaches
            // it so it is not disposed again on a later unload.
            nVisionFirmwareUpdateHost.Child.Dispose();
            nVisionFirmwareUpdateHost.Child = null;
        }
    }
}
