/*
 * Re-flashes a chassis reached through HpcSambaChassis with firmware chosen by the user's HPC40 or
 * HPC50 button. SelectionClicked switches panels, and RecoverHpcChassis builds request information
 * from a fixed baseline release name and a locator over App.FirmwarePath. FirmwareUpdateManager
 * then finds the newest release, and LoadFirmware downloads and verifies it and writes it to the
 * device. The task continuations run off the UI thread, so every UI change goes through
 * Dispatcher.BeginInvoke. On success, the screen waits, then scans removable drives for a device
 * with the saved Id and opens its configuration screen.
 */
using GarvoNia.PeldeLia.HPCConfig.Calibration;
using GarvoNia.Chassis;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	/// <summary>
	/// Interaction logic for RecoveryScreen.xaml
	/// </summary>
	public partial class RecoveryScreen : UserControl
	{
		private readonly Logger _log = LogManager.GetCurrentClassLogger();
		private readonly IChassis _chassis;
		private readonly MainWindow _host;
		/// <summary>
		/// The Id is kept as a string and later parsed as a Guid to find the same device after it
		/// restarts.
		/// </summary>
		private readonly string _sambaChassisId;

		public RecoveryScreen(IChassis chassis, MainWindow host)
		{
			this.InitializeComponent();
			this._chassis = chassis;
			this._host = host;

			this._sambaChassisId = chassis.Id;

		}

		private bool LoadFirmware(Update update)
		{
			bool result = false;
			try
			{
				// The file is named after the release in App.FirmwarePath, the same directory the
				// locator scans, and the downloader reuses it if it exists there and verifies.
				string firmwarePath = Path.Combine( App.FirmwarePath, update.ReleaseName + ".bin" );
				PackageDownloader downloader = new PackageDownloader( update, new FileInfo(firmwarePath) );
				// Blocking is acceptable here because LoadFirmware runs inside a thread-pool
				// continuation, not on the UI thread.
				downloader.DownloadAsync().Wait();

				FileInfo foundFile;
				// An entry exists only when the file passed hash verification.
				PackageDownloader.DownloadedUpdates.TryGetValue( update, out foundFile );
				if( foundFile != null )
				{

					using (FileStream stream = File.OpenRead(foundFile.FullName))
					{
						// A chassis that is not an HpcSambaChassis throws here, and the catch
						// below turns that into a false result.
						HpcSambaChassis samba = (HpcSambaChassis)_chassis;
						samba.Connect();
						samba.Write(new HpcSambaCommand()
						{
							Command = HpcSambaCommandStructure.UpdateFirmware,
							Data = stream
						});

						samba.Disconnect();
						result = true;
					}
				}
				else
				{
					_log.Warn($"Unable to find file for update {update.ReleaseName}");
				}
			}
			catch(Exception ex)
			{
				_log.Error($"Exception encounted during gauge recovery. Ex message : {ex.Message}");
				_log.Error(ex);
			}

			return result;
		}
		private void SelectionClicked(object sender, RoutedEventArgs e)
		{
			//figure out which product button was clicked

			Button button = (Button)sender;

			string product = "";

			// An unrecognised button leaves the product empty, which falls through to the HPC50
			// baseline in RecoverHpcChassis.
			if (button.Equals(this.HPC50Button))
			{
				product = Product.Hpc50SeriesChassis;
			}
			else if (button.Equals(this.HPC40Button))
			{
				product = Product.Hpc40SeriesChassis;
			}

			SelectionPanel.Visibility = Visibility.Hidden;
			RecoveryPanel.Visibility = Visibility.Visible;

			_log.Debug($"Loading gauge recovery screen for chassis {this._chassis.GetType().Name} ({this._chassis.Id})");
			MainWindowScreenManager.SetGaugeRecoveryState();

			RecoveryPanel.Message = $"Recovering...";
			RecoveryPanel.SubMessage = $"Recovering Gauge";

			RecoverHpcChassis(product);
		}

		private void RecoverHpcChassis(string product)
		{
			_log.Debug("Entering RecoverHpcChassis");


			ProductHardwareFirmwareVersion version;
			if( product.Equals(Product.Hpc40SeriesChassis))
			{
				// This baseline gives firmware 3.1.0 and hardware 1, so only a located release
				// above 3.1.0 is chosen. The HPC50 baseline gives 0.1.0 and hardware 0.
				version = new ProductHardwareFirmwareVersion("R150103.1");
			}
			else
			{
				version = new ProductHardwareFirmwareVersion("R160000.1");
			}

			UpdateRequestInformation updateRequestInformation = new UpdateRequestInformation
			{
				CurrentVersion = version.FirmwareVersion,
				HardwareVersion = new SimpleVersion()
				{
					Major = version.HardwareVersion.Major,
					Minor = 0,
					Patch = 0
				},
				Locator = new HpcFirmwareFileLocator(App.FirmwarePath, version.FirmwareVersion, product),
				Product = product
			};

			_log.Debug( "Finding newest available update for the HPC" );
			FirmwareUpdateManager manager = new FirmwareUpdateManager( updateRequestInformation );
			// The first continuation turns a faulted or cancelled lookup into false; the second
			// reports either outcome.
			manager.GetNewestUpdateAsync()//lets just assume that we have one here
				.ContinueWith( t =>
				{
					if( t.IsFaulted || t.IsCanceled )
					{
						_log.Error( $"Unable to find newest update for gauge recovery. Ex message : {t.Exception?.Message}" );
						return false;
					}
					return LoadFirmware( t.Result );
				} )
				.ContinueWith( t =>
				{
					_log.Debug( $"Gauge recovery has finished with success = {t.Result}" );
					this.Dispatcher.BeginInvoke((Action)(() =>
					{
						this.RecoveryPanel.IsLoading = false;
						this.RecoveryPanel.Message = t.Result ? "Recovery Complete" : "Recovery Failed";
						this.RecoveryPanel.SubMessage = t.Result ? "Your gauge has been recovered. Please wait while PeldeLia reconnects." : "Gauge recovery has failed. Please try again.";
						this.RecoveryPanel.DoneLoading( t.Result );
					}));

					if( t.Result )
					{
						// This runs on the continuation thread, so its 15-second wait does not
						// freeze the UI.
						SwitchToRecoveredChassis();
					}
					else
					{
						this.Dispatcher.BeginInvoke((Action) (() =>
						{
							_host.AppMode = AppMode.Error;
						}));
					}
				} );
			_log.Debug("Exiting RecoverHpcChassis");
		}

		private void SwitchToRecoveredChassis()
		{
			Stopwatch sw = new Stopwatch();
			sw.Start();
			//esentially sleep for 15 seconds
			int sleepDuration = 15 * 1000;
			// Spins until 15000 ms have elapsed, giving the device time to come back as a drive.
			while (sw.IsRunning)
			{
				if (sw.ElapsedMilliseconds >= sleepDuration)
				{
					sw.Stop();
				}
			}

			// Each connection is connected and read to learn its DeviceId, and the search stops at
			// the first match; with no match, the screen stays on the completion message.
			foreach (IConnection availableConnection in new HpcRemovableDriveScanner().Scan())
			{
				ChassisHPC baseChassis = ChassisHPC.GetBaseChassis(availableConnection);
				baseChassis.Connect();
				baseChassis.Read();
				if (baseChassis.DeviceId.Equals(new Guid(this._sambaChassisId)))
				{
					this.Dispatcher.BeginInvoke((Action)(() =>
					{
						this._host.Chassis = baseChassis;
						MainWindowScreenManager.ChangeScreen(new GarvoNia.PeldeLia.HPCConfig.Calibration.ConfigControl(baseChassis));
						MainWindowScreenManager.SetGaugeConfigurationState();
					}));
					return;
				}
			}
		}
	}
}
