/*
 * Drives start-up for the WPF application. A last-chance logger for unhandled exceptions is
 * registered first. On Startup it ends other copies that have no live window, or defers to one
 * that does, then creates the shared data folders. When the CallUpgrade flag is set it carries
 * user settings forward from an older version, then configures AutoMapper and points StartupUri at
 * the main window. The static folder paths are filled in during Startup and read elsewhere, such
 * as by the settings window when copying firmware. A failed assembly load shows an update notice
 * instead, unreadable settings are deleted before shutdown, and any other failure is shown and
 * rethrown.
 */
using NLog;
using System;
using System.IO;
using System.Windows;
using System.Configuration;
using GarvoNia.Common;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GarvoNia.PeldeLia.Updates.Configuration;
using StartupEventArgs = System.Windows.StartupEventArgs;
using UnhandledExceptionEventArgs = System.UnhandledExceptionEventArgs;
using System.Xml.Linq;
using System.Reflection;

namespace GarvoNia.PeldeLia
{
    public partial class App : Application
    {
        /// <summary>
        /// Root data folder under the machine-wide application data folder, ending in a backslash
        /// so names can be appended directly; null until
        /// ValidateApplicationSupportFilesAndDirectories runs during Startup.
        /// </summary>
        internal static string AppDataPath;

        /// <summary>
        /// Firmware subfolder of AppDataPath; the settings window copies chosen firmware files here
        /// by plain string concatenation.
        /// </summary>
        internal static string FirmwarePath;

        internal static string SoftwarePath;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read from the assembly's version metadata on each access rather than cached.
        /// </summary>
        internal static Version ApplicationVersion => typeof(App).Assembly.GetName().Version;

        public App()
        {
            _log.Debug("Creating event handler for catching last unhandled exception.");
            // Subscribed in the constructor so exceptions raised later, including during Startup,
            // reach the logger.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionLastChanceHandler;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                _log.Info($"PeldeLia {Assembly.GetExecutingAssembly().GetName().Version} starting");
                // Called first, so a duplicate launch is detected before any folders or settings
                // are touched.
                OnlyAllowOneInstanceOfPeldeLia();

                //Configures support files and directories
                ValidateApplicationSupportFilesAndDirectories();

                // Copy user settings if so instructed
                if (GarvoNia.PeldeLia.Properties.Settings.Default.CallUpgrade)
                {
                    // Copied before Upgrade is called, so the older settings file is already in
                    // place when the upgrade step runs.
                    CopyNewestUserSettingsFile();

                    // Update settings with new information
                    GarvoNia.PeldeLia.Properties.Settings.Default.Upgrade();

                    // Clear required upgrade flag
                    GarvoNia.PeldeLia.Properties.Settings.Default.CallUpgrade = false;
                    // Saving with CallUpgrade cleared keeps the copy-and-upgrade from repeating on
                    // later launches.
                    GarvoNia.PeldeLia.Properties.Settings.Default.Save();
                }

                System.Windows.Forms.Application.EnableVisualStyles();

                _log.Debug($"Launching main window");

                // A FileLoadException from here or any earlier step is handled below by opening
                // the update notification instead of the main window.
                AutoMapperConfiguration.Configure();

                // Launch updated main window
                this.StartupUri = new Uri("src/MainWindow.xaml", UriKind.Relative);
            }
            catch (FileLoadException ex)
            {
                _log.Debug("AutoMapper tried to load {0} and failed.", ex.FileName);
                this.StartupUri = new Uri("src/PeldeLiaUpdateNotification.xaml", UriKind.Relative);
            }
            catch (ConfigurationErrorsException ex)
            {
                _log.Warn("Configuration file could not be read");
                // Additional information: Filename of the faulty configuration file
                string filename = ex.Filename;
                if (string.IsNullOrEmpty(filename))
                {
                    // Some configuration errors carry the file name only on a nested
                    // ConfigurationErrorsException, so that is checked when the outer one has
                    // none.
                    if (ex.InnerException is ConfigurationErrorsException xx) filename = xx.Filename;
                }
                _log.Warn($"Attempting to repair the config file found at '{filename}'");

                // Delete user configuration file
                if (!string.IsNullOrEmpty(filename))
                {
                    // Removing the unreadable user.config lets the next launch start from default
                    // settings.
                    File.Delete(filename);
                    _log.Info("Deleted user.cofig");
                }
                else
                {
                    _log.Error("Could not determine location of user.config to delete.");
                }
                _log.Warn("Configuration file is unable to be read. Aborting");
                System.Windows.MessageBox.Show("User settings were corrupted and had to be reset. Please restart PeldeLia.");
                // Startup ends on this path without any StartupUri being set.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                // Rethrown after the message box so the exception keeps propagating instead of
                // being swallowed.
                throw;
            }
        }

        /// <summary>
        /// Builds a setting element with name and serializeAs attributes and a child value element
        /// holding value; the type argument is written as serializeAs.
        /// </summary>
        private XElement CreateSettingsElement(string name, object value, string type)
        {
            return new XElement("setting",
                new XAttribute("name", name),
                new XAttribute("serializeAs", type), new XElement("value", value));
        }

        /// <summary>
        /// Finds the newest older version folder of the per-user settings and copies its
        /// user.config beside the current version's folder, renaming the old settings section on
        /// the way. Every failure is logged or ignored, so an upgrade without a usable older file
        /// simply proceeds.
        /// </summary>
        private void CopyNewestUserSettingsFile()
        {
            // Find newest setting file
            try
            {
                _log.Debug($"Combining older user setting files");
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                string currentConfigFile = Path.GetDirectoryName(config.FilePath);
                string currentVersion = currentConfigFile.Split(Path.DirectorySeparatorChar).Last();

                // Compare config file version
                currentConfigFile += @"\..";
                // Now the per-application folder holding one subfolder per version; its parent is
                // searched for every folder matching PeldeLia.*exe*, so versions under other
                // application folders are found too.
                currentConfigFile = Path.GetFullPath(currentConfigFile);
                List<string> liVersions = Directory.EnumerateDirectories(Path.GetFullPath($"{currentConfigFile}\\.."), "PeldeLia.*exe*").ToList();
                string previousVersion = null;
                string previousVersionPath = null;
                liVersions.ForEach(f =>
                {
                    Directory.EnumerateDirectories(f).ToList().ForEach(vf =>
                    {
                        try
                        {
                            string version = vf.Split(Path.DirectorySeparatorChar).Last();
                            // Picks the highest version folder by numeric version comparison,
                            // skipping the current version folder itself.
                            Version parsedVersion = Version.Parse(version);
                            if (string.CompareOrdinal(currentVersion, version) != 0 && (string.IsNullOrWhiteSpace(previousVersion) || parsedVersion > Version.Parse(previousVersion)))
                            {
                                previousVersion = version;
                                previousVersionPath = vf;
                            }
                        }
                        catch (Exception)
                        {

                            //Don't really care
                        }
                    });
                });

                // Combine settings into one document
                if (!string.IsNullOrWhiteSpace(previousVersionPath))
                {
                    string sourcePath = previousVersionPath + @"\user.config";
                    // The copy goes into a folder named after the older version inside the current
                    // application folder, not back into the folder it was read from.
                    string destPath = currentConfigFile + ("\\" + previousVersion + @"\user.config");

                    _log.Info($"Copying user.config from {sourcePath} to {destPath}");
                    try
                    {
                        if (sourcePath != destPath) System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                        // The whole source is read into memory before the target is created, so
                        // reading and writing never overlap even if both paths match.
                        List<string> lines = File.ReadLines(sourcePath).ToList();
                        StreamWriter streamDest = File.CreateText(destPath);

                        lines.ForEach(line =>
                        {
                            // Renames the settings section so values stored under
                            // GarvoNia.nVision.Properties.Settings line up with this app's
                            // Settings class.
                            streamDest.WriteLine(line.Replace("GarvoNia.nVision.Properties.Settings", "GarvoNia.PeldeLia.Properties.Settings"));
                        });
                        streamDest.Close();
                    }
                    catch (Exception e)
                    {
                        _log.Debug($"Exception occured while copying user file settings : {e}");
                    }
                }
            }
            catch (Exception)
            {
                    
                //This method should never take down PeldeLia;
            }
        }

        /// <summary>
        /// Looks up processes with this one's name. Other instances whose main window handle is not
        /// a valid window are killed and the list is re-read. If any remaining other instance has a
        /// valid window, it is brought to the front and shutdown of this launch is requested.
        /// </summary>
        private void OnlyAllowOneInstanceOfPeldeLia()
        {
            _log.Debug("Only allow one instance of PeldeLia to run at a time.");
            //Allow more than version of the application to run; kill off unresponsive applications
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            bool waitForExisting = true;
            try
            {
                _log.Debug($"There are {processes.Length} instances of PeldeLia running");
                //2 instances = current & other running version
                if (processes.Length > 1)
                {
                    for (int dwIndex = 0; dwIndex < processes.Count(); dwIndex++)
                    {
                        if (processes[dwIndex].Id != currentProcess.Id && !Win32.IsWindow(processes[dwIndex].MainWindowHandle))
                        {
                            //Also keep a process whose window handle is valid; that means its responding
                            try
                            {
                                _log.Debug($"Killing PeldeLia instance with PID of {processes[dwIndex].Id}");
                                processes[dwIndex].Kill();
                                // Waits at most five seconds per killed process; a timeout or
                                // failure is ignored and the loop moves on.
                                processes[dwIndex].WaitForExit(5000);
                            }
                            catch
                            {
                                //Don't really care
                            }
                        }
                    }
                    // Re-read so the check below sees only the processes that survived.
                    processes = Process.GetProcessesByName(currentProcess.ProcessName);
                }
            }
            catch
            {
                //Don't really care
            }

            if (processes.Length > 1)
            {
                for (int dwIndex = 0; dwIndex < processes.Count(); dwIndex++)
                {
                    if (processes[dwIndex].Id != currentProcess.Id && Win32.IsWindow(processes[dwIndex].MainWindowHandle))
                    {
                        //Also keep a process whose window handle is valid; that means its responding
                        Win32.SetForegroundWindow(processes[dwIndex].MainWindowHandle);
                        // Any one responsive other instance is enough to end this launch.
                        waitForExisting = false;
                    }
                }
            }

            if (!waitForExisting)
            {
                //Another instance of the application is running
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Logs the type, message, stack and inner exception separately, then the whole object;
        /// with no inner exception the null-conditional calls log empty values.
        /// </summary>
        private void UnhandledExceptionLastChanceHandler(object sender, UnhandledExceptionEventArgs e)
        {
            var unhandledException = (Exception)e.ExceptionObject;
            _log.Error("An unhandled exception occurred in PeldeLia.");
            _log.Error($"Exception: {unhandledException.GetType()}");
            _log.Error($"Message: {unhandledException.Message}");
            _log.Error($"Full Stack Trace: {unhandledException.StackTrace}");
            _log.Error($"Inner Exception: {unhandledException.InnerException?.GetType()}");
            _log.Error($"Inner Message: {unhandledException.InnerException?.Message}");
            _log.Error(unhandledException);
        }

        private void ValidateApplicationSupportFilesAndDirectories()
        {
            _log.Debug($"Setting the application data directories");

            // CommonApplicationData is shared by all users of the machine, so these folders are
            // not per-user.
            AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\GarvoNia\PeldeLia\";
            if (!Directory.Exists(AppDataPath))
            {
                Directory.CreateDirectory(AppDataPath);
            }
            _log.Debug($"The application data directory is {AppDataPath}.");

            // Each subpath also ends in a backslash for direct concatenation with file names.
            FirmwarePath = AppDataPath + @"Firmware\";
            if (!Directory.Exists(FirmwarePath))
            {
                Directory.CreateDirectory(FirmwarePath);
            }

            _log.Debug($"The firmware data directory is {FirmwarePath}.");

            SoftwarePath = AppDataPath + @"Software\";
            if (!Directory.Exists(SoftwarePath))
            {
                Directory.CreateDirectory(SoftwarePath);
            }

            _log.Debug($"The software data directory is {SoftwarePath}.");
        }
    }
}
