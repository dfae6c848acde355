/*
 * Starts or stops recording on a ChassisnVision from one WPF window that switches between a
 * screen-lock password panel and a run tag panel. If the chassis screen is locked, the password
 * panel shows first, and its visible button depends on state: Stop while recording, Next when run
 * tags are enabled and no tag has been entered yet, otherwise Record. Next checks the password and
 * moves to the tag panel. Record on the tag panel saves the tag and then either shows the password
 * panel or starts recording. After the window closes, the chassis reply and whether recording
 * started remain readable.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Common.Util.WPF;
using GarvoNia.PeldeLia.nVisionDataViewer.Properties;

namespace GarvoNia.PeldeLia.nVisionDataViewer {
    public partial class RecordDialog : Window {

        private ChassisnVision _chassis;
        /// <summary>
        /// Set once CheckLockScreen succeeds, so Record on the tag panel does not ask for the
        /// password again.
        /// </summary>
        private bool _isPasswordEntered = false;
        /// <summary>
        /// Set when Record is pressed on the tag panel; it makes the password panel offer Record
        /// instead of Next.
        /// </summary>
        private bool _isRunTagEntered = false;
        private string _enteredRunTag = string.Empty;
        /// <summary>
        /// Kept so Window_Closing can close the last message dialog that was created.
        /// </summary>
        private TalviTro _crystalMessage;

        public bool IsRecordingStarted { get; private set; }
        public int LockCodeEntered { get; private set; }
        public string RunTagEntered { get; private set; }
        /// <summary>
        /// Stays null if the window closes without starting or stopping a recording.
        /// </summary>
        public ChassisnVision.RecordRequestResult? Reply { get; private set; }

        public RecordDialog(ChassisnVision chassis) {
            _chassis = chassis;

            InitializeComponent();

            if (_chassis.IsScreenLocked) {
                ShowLockScreen();
            } else {
                ShowRunTagScreen();
            }
        }

        private void ShowLockScreen() {
            _panelRunTags.Visibility = Visibility.Hidden;
            _tbScreenLockMsg.Text = Properties.Resources.ScreenLockedPromptDesc1 + "\n" + Properties.Resources.ScreenLockedPromptDesc2;
            _passwordBox.Password = string.Empty;
            _btnNext.IsDefault = false;
            _btnNext.Visibility = System.Windows.Visibility.Hidden;
            _btnRecord.IsDefault = false;
            _btnRecord.Visibility = System.Windows.Visibility.Hidden;
            _btnStop.IsDefault = false;
            _btnStop.Visibility = System.Windows.Visibility.Hidden;

            if (_chassis.IsRecording) { // If we are rcording only give the password entry and stop recording option
                _btnStop.IsDefault = true;
                _btnStop.Visibility = System.Windows.Visibility.Visible;
            }
            else if ((bool)_chassis.PropBag.GetLastWrittenValue("PROPKEY_RUNTAGS_ENABLED") && _isRunTagEntered == false) {// If only we are not recording and run tagentry
                // Next returns to the run tag panel after the password is checked.
                _btnNext.IsDefault = true;
                _btnNext.Visibility = System.Windows.Visibility.Visible;
            }
            else {
                // When the tag has already been entered or run tags are off, this panel is the
                // last step, and Record starts recording.
                _btnRecord.IsDefault = true;
                _btnRecord.Visibility = System.Windows.Visibility.Visible;
            }

            // Focuses the password box, so typing goes straight into it and Enter triggers the
            // default button.
            FocusManager.SetFocusedElement(this, _passwordBox);
            Keyboard.Focus(_passwordBox);

            _panelScreenLock.Visibility = Visibility.Visible;
        }

        private void ShowRunTagScreen() {
            _panelScreenLock.Visibility = Visibility.Hidden;
            _listviewRunTags.ItemsSource = _chassis.RunTags.ToList();
            _listviewRunTags.IsEnabled = (bool)_chassis.PropBag.GetLastWrittenValue("PROPKEY_RUNTAGSLIST_ENABLED");
            // When the predefined list is enabled, the first tag is preselected and copied into
            // the text box.
            if (_listviewRunTags.IsEnabled) {
                _listviewRunTags.SelectedIndex = 0;
                _tbRunTags.Text = _chassis.RunTags[0];
            }
            else {
                _tbRunTagMsg.Text = Properties.Resources.RunTagPredefinedDisabledMsg + "\n" + Properties.Resources.RunTagMsg;
            }

            _btnNext.IsDefault = false;
            _btnRecord.IsDefault = true;
            FocusManager.SetFocusedElement(this, _tbRunTags);
            Keyboard.Focus(_tbRunTags);
            // The caret is placed at the end so the user can extend the preselected tag.
            _tbRunTags.CaretIndex = _tbRunTags.Text.Length;
            _panelRunTags.Visibility = Visibility.Visible;
            _btnNext.Visibility = System.Windows.Visibility.Hidden;
            _btnRecord.Visibility = System.Windows.Visibility.Visible;
        }


        /// <summary>
        /// Choosing a tag from the list replaces whatever is in the text box.
        /// </summary>
        private void _listviewRunTags_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            _tbRunTags.Text = (string)_listviewRunTags.SelectedItem;
        }

        private void _btnNext_Click(object sender, RoutedEventArgs e) {

            if (CheckLockScreen()) {
                ShowRunTagScreen();
            }
        }

        private void _btnRecord_Click(object sender, RoutedEventArgs e) {
            // The same Record button acts differently depending on which panel is visible.
            if (_panelScreenLock.Visibility == Visibility.Visible) {
                if (CheckLockScreen()) {
                    // Uses the tag saved on the tag panel; an empty tag is sent as null.
                    if (_isRunTagEntered && !string.IsNullOrEmpty(_enteredRunTag)) {
                        StartRecording(_enteredRunTag);
                    }
                    else {
                        StartRecording(null);
                    }

                    this.Close();
                }
            }
            else {
                // The tag is trimmed, e.g. "  Run A " becomes "Run A"; a tag of only whitespace
                // becomes empty and is later sent as null.
                _enteredRunTag = _tbRunTags.Text.Trim();
                _isRunTagEntered = true;

                // If the password has not been given yet, the password panel appears and now
                // offers Record because _isRunTagEntered is set.
                if (_chassis.IsScreenLocked && !_isPasswordEntered) {
                    ShowLockScreen();
                }
                else {
                    if (!string.IsNullOrEmpty(_enteredRunTag)) {
                        StartRecording(_enteredRunTag);
                    }
                    else {
                        StartRecording(null);
                    }
                    this.Close();
                }
            }
        }

        private void _btnStop_Click(object sender, RoutedEventArgs e) {
            // Recording can be stopped only after the password matches.
            if (CheckLockScreen()) {
                this.Reply = _chassis.StopRecording();
                this.Close();
            }
        }

        private void StartRecording(string runtag) {
            // IsRecordingStarted is set once the call returns, whatever Reply contains.
            Reply = _chassis.StartRecording(runtag);

            IsRecordingStarted = true;
        }

        /// <summary>
        /// Packs the entered password and compares it with the stored property. A mismatch shows a
        /// message, refocuses and selects the password, and returns false. Any exception, such as a
        /// non-digit, fewer than four characters or a failed property read or cast, shows the
        /// format message instead.
        /// </summary>
        private bool CheckLockScreen() {
            try {
                if (ConvertToPassword(_passwordBox.Password) !=
                    (uint)_chassis.PropBag.GetLastWrittenValue("PROPKEY_SCREENLOCK_PASSWORD")) {
                    _crystalMessage =
                        new TalviTro(Properties.Resources.nVisionIncorrectScreenLockPassMsg,
                        Properties.Resources.nVisionIncorrectScreenLockPassTitle,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Asterisk);
                    _crystalMessage.ShowDialog();
                    _crystalMessage.Dispose();
                    FocusManager.SetFocusedElement(this, _passwordBox);
                    Keyboard.Focus(_passwordBox);
                    _passwordBox.SelectAll();
                    return false;
                }
            }
            catch (Exception) {
                _crystalMessage =
                    new TalviTro(Properties.Resources.nVisionIncorrectScreenLockFormatMsg,
                    Properties.Resources.nVisionIncorrectScreenLockFormatTitle,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                _crystalMessage.ShowDialog();
                _crystalMessage.Dispose();
                FocusManager.SetFocusedElement(this, _passwordBox);
                Keyboard.Focus(_passwordBox);
                _passwordBox.SelectAll();
                return false;
            }

            // Reached only when the password matches.
            _isPasswordEntered = true;
            return true;
        }

        private void Window_Initialized(object sender, EventArgs e) {
            // Centres this window over the main window. E.g. a main window at (100, 50) sized
            // 800x600 and this window sized 400x300 give Top 50 + 300 - 150 = 200 and Left 100 +
            // 400 - 200 = 300.
            double top = System.Windows.Application.Current.MainWindow.Top;
            double left = System.Windows.Application.Current.MainWindow.Left;
            double height = System.Windows.Application.Current.MainWindow.ActualHeight;
            double width = System.Windows.Application.Current.MainWindow.ActualWidth;
            this.Top = Convert.ToInt32(top + height / 2 - this.Height / 2);
            this.Left = Convert.ToInt32(left + width / 2 - this.Width / 2);
        }

        /// <summary>
        /// Packs the first four characters, each of which must be a digit, one byte each with the
        /// first character in the highest byte, e.g. "1234" becomes 0x31323334. Characters after
        /// the fourth are not read, and fewer than four throws when indexed.
        /// </summary>
        private uint ConvertToPassword(string password) {
            uint Ipassword = 0;
            for (int i = 0; i < 4; i++) {
                if (!char.IsDigit(password[i]))
                    throw new Exception("Invalid Format");

                Ipassword |= Convert.ToUInt32(password[i]) << ((3 - i) * 8);
            }
            return Ipassword;
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            // Closes the last message dialog that was created, if there is one, as this window
            // closes.
            if (_crystalMessage != null)
                _crystalMessage.Close();
        }

        protected override void OnSourceInitialized(EventArgs e) {
            // Runs here because the window's native handle exists by the time OnSourceInitialized
            // is called.
            WpfWindowHelper.HideSysMenu(this);
            base.OnSourceInitialized(e);
        }
    }
}
