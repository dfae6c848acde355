/*
 * Runs three long chassis operations from one window, each on a background task: reading a memory
 * image into a zip archive, writing an image back, and erasing the chassis. The constructor first
 * makes sure the diagnostic zip under App.FirmwarePath matches the embedded resource, then
 * extracts the diagnostic hex file from it, which all three commands later program. Each command
 * puts the chassis into bootload mode, releases its port, and reconnects to the same port through
 * a FlashMagic instance to program the hex and start it running. The _commandExecuting flag is
 * shared by the tasks, the CanExecute handlers and Window_Closing, so the commands stay disabled
 * and the window stays open while work runs. Progress from FlashMagic and from the chassis
 * ImageEvent is moved onto the UI thread before it touches the progress bar and status label.
 */
using GarvoNia.Chassis;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ProgressChangedEventArgs = GarvoNia.Common.Util.FlashMagic.CEProgressChangedEventArgs;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Interaction logic for FactoryUtilitiesWindow.xaml
    /// </summary>
    public partial class FactoryUtilitiesWindow : Window
    {
        private Stopwatch _stopwatch = new Stopwatch();
        private ChassisnVision _chassis;
        /// <summary>
        /// True while a background command runs; the three CanExecute handlers and Window_Closing
        /// read it, and each task's finally block clears it.
        /// </summary>
        private bool _commandExecuting = false;
        /// <summary>
        /// Title used when status text is echoed to the chassis front panel in _chassis_ImageEvent;
        /// each command sets it before its chassis work begins.
        /// </summary>
        private string _chassisMessageTitle = "Information";
        /// <summary>
        /// Starting at MinValue means the first ImageEvent always passes the one-second front-panel
        /// throttle.
        /// </summary>
        private DateTime _dtLastChassisMessage = DateTime.MinValue;

        #region Constructor

        /// <summary>
        /// Subscribes to ImageEvent before building the UI, and Window_Unloaded removes the
        /// subscription. The rest syncs the diagnostic zip on disk with the embedded resource and
        /// regenerates the hex file from it.
        /// </summary>
        public FactoryUtilitiesWindow(ChassisnVision chassis)
        {
            _chassis = chassis;
            _chassis.ImageEvent += _chassis_ImageEvent;
            InitializeComponent();

            var hexFile = App.FirmwarePath + "DL2_Diagnostic.hex";

            var zipFile = App.FirmwarePath + "DL2_Diagnostic.zip";

            // With no zip on disk, it is written straight from the resource bytes and no hash
            // check is needed.
            if (!File.Exists(zipFile))
            {
                var fs = File.Create(zipFile);
                fs.Write(Properties.Resources.DL2_Diagnostic, 0, Properties.Resources.DL2_Diagnostic.Length);

                fs.Flush();
                fs.Close();
            }
            else
            {
                // Otherwise the SHA-1 of the file on disk is compared with the SHA-1 of the
                // resource bytes. Both digests are the same length, and the loop stops at the
                // first byte that differs.
                var sha1 = new SHA1CryptoServiceProvider();
                FileStream fs = File.OpenRead(zipFile);
                byte[] zipSHA1 = sha1.ComputeHash(fs);
                fs.Close();
                byte[] rscSHA1 = sha1.ComputeHash(Properties.Resources.DL2_Diagnostic);

                // Compare Zip HASH to Stored Resource HASH
                var match = true;
                for (var i = 0; match && i < zipSHA1.Length; i++)
                {
                    if (zipSHA1[i] != rscSHA1[i])
                        match = false;
                }

                // Calculated HASH != stored resource HASH, need to replace fw file
                if (!match)
                {
                    // On a mismatch the zip is rewritten and the hex re-extracted. Any exception
                    // is swallowed, so the constructor carries on with whatever is left on disk.
                    try
                    {
                        File.Delete(zipFile);
                        fs = File.Create(zipFile);
                        fs.Write(Properties.Resources.DL2_Diagnostic, 0, Properties.Resources.DL2_Diagnostic.Length);
                        fs.Flush();
                        fs.Close();
                        if (File.Exists(hexFile)) File.Delete(hexFile);
                        HEXFileReader.ExtractHexFile(zipFile, hexFile);
                    }
                    catch
                    {
                    }
                }
            }

            // Runs whether or not the hash matched, so the hex file is always rebuilt from the
            // current zip when one exists.
            if (File.Exists(zipFile))
            {
                try
                {
                    if (File.Exists(hexFile)) File.Delete(hexFile);
                    HEXFileReader.ExtractHexFile(zipFile, hexFile);
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Event Handlers

        #region Read Chassis Memory Commands
        /// <summary>
        /// Asks for a destination file, then on a worker task creates the archive, switches the
        /// chassis to bootload mode, programs and starts the diagnostic hex, adds the memory
        /// entries, and sends "RESET!". The window closes when the task ends.
        /// </summary>
        private void CommandBrainRead_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog();

            saveDialog.DefaultExt = ".nvi.zip";
            saveDialog.Filter = "nVision Image(*.nvi.zip)|*.nvi.zip|All Files (*.*)|*.*";
            saveDialog.FilterIndex = 1;
            saveDialog.RestoreDirectory = true;
            saveDialog.OverwritePrompt = true;

            var now = DateTime.Now;
            // Produces the serial number, then year, month, day, hour and minute joined by
            // hyphens. Year is padded to four digits, the other date parts to two, and ".nvi.zip"
            // is appended.
            saveDialog.FileName = string.Format("{0:D4}-{1:D2}-{2:D2}-{3:D2}-{4:D2}-{5:D2}{6}",
                _chassis.SerialNumber, now.Year, now.Month, now.Day, now.Hour, now.Minute,
                saveDialog.DefaultExt);

            var res = saveDialog.ShowDialog(this);

            // Only an explicit cancel (false) aborts; a null dialog result falls through and the
            // download proceeds.
            if (res.HasValue && !res.Value)
            {
                _commandExecuting = false;
                CommandManager.InvalidateRequerySuggested();

                return;
            }

            // The continuation's scheduler is captured here on the UI thread, so Close runs there
            // whether the task finishes normally or throws.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The flag is set inside the task, so the commands stay enabled until the task
                    // actually starts.
                    _commandExecuting = true;
                    CommandManager.InvalidateRequerySuggested();

                    ZipOutputStream zipStream = new ZipOutputStream(File.Create(saveDialog.FileName));
                    zipStream.SetLevel(9);

                    ZipEntry entry = new ZipEntry(_chassis.SerialNumber + ".txt");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();
                    zipStream.CloseEntry();

                    _chassisMessageTitle = "Image Download";

                    // The port name is read before Disconnect so FlashMagic can open the same port
                    // once the chassis object has released it.
                    var portName = _chassis.PortName;

                    _chassis.MonitorChassis = false;
                    _chassis.EnableBootloadMode();

                    _chassis.ShowMessage(_chassisMessageTitle, "Please Stand by\n\nnVision image download in progress");

                    _chassis.Disconnect();

                    var fm = new FlashMagic();

                    // Connects at 230400 baud. If the connection fails, programming is skipped but
                    // the archive is still finished and "RESET!" is still sent.
                    if (FlashMagic.Succeeded(fm.Connect(portName, FlashMagic.Device.LPC2468, 230400)))
                    {
                        var hexFile = App.FirmwarePath + "DL2_Diagnostic.hex";
                        var userData = new object();

                        fm.ProgressChanged += _fm_ProgressChanged;
                        fm.Program(hexFile, userData, false);
                        // StartAddress is read after Program; a negative value falls back to the
                        // fixed address 0x40000200 passed to Reset.
                        var startAddress = fm.StartAddress >= 0 ? fm.StartAddress : 0x40000200;
                        fm.ProgressChanged -= _fm_ProgressChanged;
                        fm.Reset(FlashMagic.ResetType.FM_EXECUTE, (uint)startAddress);

                        // Handler is detached by now, so a final 100 is reported by hand to leave
                        // the bar full.
                        _fm_ProgressChanged(this, new ProgressChangedEventArgs(100, null));
                        fm.Disconnect();
                    }

                    entry = new ZipEntry("Flash.bin");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();
                    zipStream.CloseEntry();

                    entry = new ZipEntry("EE.bin");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();
                    zipStream.CloseEntry();

                    entry = new ZipEntry("NVRAM.bin");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();
                    zipStream.CloseEntry();

                    zipStream.Close();

                    // Sent after the archive is closed, followed by a second Disconnect of the
                    // chassis connection.
                    _chassis.WriteString("RESET!");
                    _chassis.Disconnect();
                }
                finally
                {
                    // Runs even if the task throws, so the commands are re-enabled and
                    // Window_Closing stops cancelling.
                    _commandExecuting = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            })
            .ContinueWith(t =>
            {
                Close();
            }, 
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CommandBrainRead_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Disabled while any of the three commands is running, because they share the same
            // flag.
            e.CanExecute = !_commandExecuting;
        }
        #endregion

        #region Write Chassis Memory Commands
        /// <summary>
        /// Only a Yes answer continues; No and Cancel both return. After a file is picked, the
        /// worker repeats the bootload and programming sequence used by the read command, opens the
        /// chosen archive, looks up its three entries, then syncs time and resets the chassis.
        /// </summary>
        private void CommandBrainWrite_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var ans = TalviTro.Show("The entire chassis is about to be replaced with the contents of the image file this includes" +
                    " recorded data, settings and serial number.  If you proceed you will" +
                    " need to reset the serial number to " + _chassis.SerialNumber + ".\n\nDo you want to continue?", "Upload Image", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Error);

            if (System.Windows.Forms.DialogResult.Yes != ans)
                return;

            var openDialog = new Microsoft.Win32.OpenFileDialog();

            openDialog.DefaultExt = ".nvi.zip";
            openDialog.Filter = "nVision Image(*.nvi.zip)|*.nvi.zip|All Files (*.*)|*.*";
            openDialog.FilterIndex = 1;
            openDialog.RestoreDirectory = true;
            openDialog.CheckFileExists = true;
            openDialog.DereferenceLinks = true;
            openDialog.Multiselect = false;

            var res = openDialog.ShowDialog(this);
            // As in the read command, only an explicit cancel stops here; a null result continues.
            if (res.HasValue && !res.Value)
                return;

            Task.Factory.StartNew(() =>
            {
                // The flag is set before the try, so an exception on these lines would skip the
                // finally that clears it.
                _commandExecuting = true;
                CommandManager.InvalidateRequerySuggested();

                try
                {
                    _chassisMessageTitle = "Image Upload";
                    _chassisMessageTitle = "Image Download";

                    var portName = _chassis.PortName;

                    _chassis.MonitorChassis = false;
                    _chassis.EnableBootloadMode();

                    _chassis.ShowMessage(_chassisMessageTitle, "Please Stand by\n\nnVision image download in progress");

                    _chassis.Disconnect();

                    var fm = new FlashMagic();

                    if (FlashMagic.Succeeded(fm.Connect(portName, FlashMagic.Device.LPC2468, 230400)))
                    {
                        var hexFile = App.FirmwarePath + "DL2_Diagnostic.hex";
                        var userData = new object();

                        fm.ProgressChanged += _fm_ProgressChanged;
                        fm.Program(hexFile, userData, false);
                        var startAddress = fm.StartAddress >= 0 ? fm.StartAddress : 0x40000200;
                        fm.ProgressChanged -= _fm_ProgressChanged;
                        fm.Reset(FlashMagic.ResetType.FM_EXECUTE, (uint)startAddress);

                        _fm_ProgressChanged(this, new ProgressChangedEventArgs(100, null));
                        fm.Disconnect();
                    }

                    // Opened only after programming; an unreadable file throws out of the task,
                    // but the finally block still disconnects and clears the flag, and the
                    // continuation still closes the window.
                    ZipFile zipFile = new ZipFile(openDialog.FileName);

                    var ze = zipFile.GetEntry("Flash.bin");
                    ze = zipFile.GetEntry("EE.bin");
                    ze = zipFile.GetEntry("NVRAM.bin");

                    _chassis.SyncTime();
                    _chassis.Reset();

                    zipFile.Close();
                }
                finally
                {
                    // Disconnects the chassis on every exit path of the task.
                    _chassis.Disconnect();
                    _commandExecuting = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            })
            .ContinueWith(t =>
            {
                Close();
            },
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CommandBrainWrite_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !_commandExecuting;
        }
        #endregion

        #region Erase Chassis Commands

        /// <summary>
        /// Unlike the other commands, the flag is set on the UI thread before the task starts, so
        /// the buttons disable at once. The progress bar is also reset before the worker asks for
        /// confirmation.
        /// </summary>
        private void CommandBrainErase_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _commandExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            _progress.Minimum = 0;
            // This range is replaced with 100 on the first FlashMagic progress report, or with
            // e.Limit on an ImageEvent.
            _progress.Maximum = 10000;
            _progress.Value = 0;
            _lblStatus.Content = string.Empty;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _chassisMessageTitle = "Erasing Chassis";

                    // The confirmation is shown from the worker thread, not from the UI thread.
                    var ans = TalviTro.Show("The entire chassis is about to be erased including firmware, recorded data, settings." +
                        "  If you proceed you will need to reset the serial number to " + _chassis.SerialNumber + ".\n\nDo you want to erase the chassis?", "Wipe Chassis", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Error);
                    // Declining leaves the lambda, but the finally block still clears the flag and
                    // the continuation still closes the window.
                    if (System.Windows.Forms.DialogResult.Yes != ans)
                        return;

                    var fm = new FlashMagic();

                    // Bootload mode is enabled before the port name is read, and the connection
                    // below uses 115200 baud rather than 230400.
                    _chassis.EnableBootloadMode();
                    var portName = _chassis.PortName;
                    _chassis.Disconnect();

                    if (FlashMagic.Succeeded(fm.Connect(portName, FlashMagic.Device.LPC2468, 115200)))
                    {
                        var hexFile = App.FirmwarePath + "DL2_Diagnostic.hex";
                        var userData = new object();

                        // Erases the device first, then programs the diagnostic hex and starts it
                        // at the same fallback address as the other commands.
                        fm.Erase();

                        fm.ProgressChanged += _fm_ProgressChanged;
                        fm.Program(hexFile, userData, false);
                        var startAddress = fm.StartAddress >= 0 ? fm.StartAddress : 0x40000200;
                        fm.ProgressChanged -= _fm_ProgressChanged;

                        fm.Reset(FlashMagic.ResetType.FM_EXECUTE, (uint)startAddress);
                        fm.Disconnect();

                        // Only for ports whose names start with "COM" (case-insensitive): it
                        // reopens the port, waits for the chassis to send an 'X', then pulses DTR.
                        if (portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var comPort = new CommSerial(portName);
                            {
                                try
                                {
                                    comPort.BaudRate = 115200;
                                    if (comPort.Open())
                                    {
                                        // Each ReadByte blocks for at most 1.5 s, so the 30 s loop
                                        // can overrun by up to about that much. Timeouts are
                                        // caught by the empty catch and polling continues.
                                        comPort.ReadTimeout = 1500;

                                        Stopwatch sw = new Stopwatch();
                                        sw.Start();
                                        // Stopping the stopwatch when 'X' arrives is what ends the
                                        // loop early; otherwise it ends after 30000 ms without
                                        // pulsing DTR.
                                        while (sw.IsRunning && (sw.ElapsedMilliseconds < 30000))
                                        {
                                            try
                                            {
                                                char c = Convert.ToChar(comPort.ReadByte());
                                                if (c == 'X')
                                                {
                                                    sw.Stop();
                                                    // Raises DTR for about 10 ms and then drops it
                                                    // again.
                                                    comPort.DTR = true;
                                                    Thread.Sleep(10);
                                                    comPort.DTR = false;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        comPort.Close();
                                    }
                                }
                                finally
                                {
                                    comPort.Close();
                                    // Closes the window synchronously on the UI thread from inside
                                    // the worker, before the outer finally runs.
                                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                    {
                                        Close();
                                    }));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one from the confirmation or connection steps, is
                    // reported with its message before the flag is cleared.
                    TalviTro.Show("The chassis erase did not complete.\n\n" + ex.Message, "Wipe Chassis", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                finally
                {
                    _commandExecuting = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            })
            .ContinueWith(t =>
            {
                Close();
            }, 
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CommandBrainErase_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !_commandExecuting;
        }

        /// <summary>
        /// When called from a worker thread it re-invokes itself synchronously on the UI thread, so
        /// the worker waits for each update. The bar switches to a 0–100 scale and the value is
        /// clamped, so a report of 150 shows a full bar while the label reads 150.00.
        /// </summary>
        void _fm_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        _fm_ProgressChanged(sender, e);
                    }));
                return;
            }

            _lblStatus.Content = string.Format("Downloading Factory Utilities program to chassis {0:f2}", e.ProgressPercentage);
            if (_progress.Maximum != 100)
            {
                _progress.Maximum = 100;
            }
            _progress.Value = Convert.ToInt32(Math.Min(_progress.Maximum, e.ProgressPercentage));
            Thread.Sleep(1);
        }

        #endregion

        /// <summary>
        /// Marshals to the UI thread the same way, then takes the bar range and position from
        /// e.Limit and e.Value. A status not listed in the switch leaves the previous label text in
        /// place.
        /// </summary>
        private void _chassis_ImageEvent(object sender, ChassisnVision.ImageEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        _chassis_ImageEvent(sender, e);
                    }));
                return;
            }

            _progress.Maximum = e.Limit;
            _progress.Value = e.Value;

            switch (e.Status)
            {
                case ChassisnVision.ImageEventArgs.ImageEventType.EraseFlash:
                    _lblStatus.Content = string.Format("Erasing Flash\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.ReadDiagInfo:
                    _lblStatus.Content = string.Format("Reading Chassis\nInformation {0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.ReadEE:
                    _lblStatus.Content = string.Format("Reading EEPROM\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.ReadFlash:
                    _lblStatus.Content = string.Format("Reading Flash\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.ReadNVRAM:
                    _lblStatus.Content = string.Format("Reading NVRAM\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.WriteEE:
                    _lblStatus.Content = string.Format("Write EEPROM\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.WriteFlash:
                    _lblStatus.Content = string.Format("Write Flash\n{0} of {1}", e.Value, e.Limit);
                    break;
                case ChassisnVision.ImageEventArgs.ImageEventType.WriteNVRAM:
                    _lblStatus.Content = string.Format("Write NVRAM\n{0} of {1}", e.Value, e.Limit);
                    break;
            }

            // We want to report the message to the chassis front panel but don't
            // want to clobber the chassis with too many messages at a time.  So, limit
            // messages sent to the chassis front panel to limit 1 message/sec.
            if (((DateTime.Now - _dtLastChassisMessage).TotalSeconds > 1) || (e.Value == e.Limit))
            {
                _chassis.ShowMessage(_chassisMessageTitle, _lblStatus.Content.ToString());
                _dtLastChassisMessage = DateTime.Now;
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so the chassis no longer calls into the closed window, then drops the
            // reference.
            _chassis.ImageEvent -= _chassis_ImageEvent;
            _chassis = null;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while a command runs; the tasks call Close again once they
            // finish.
            e.Cancel = _commandExecuting;
        }
        #endregion

    }
}
