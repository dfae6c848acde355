using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// This "Crystal" version is shown modal and top-most
	/// to convey to the User that he must respond before continuing
	/// to interact with the program
	/// </summary>
	public partial class TalviTro : Form
	{
        /// <summary>
        /// Displays a MessageBox in the center of this application's MainWindow
        /// </summary>
        public static DialogResult Show(ref TalviTro talviTro, string message)
        {
            // With a WPF Application running, the title comes from its MainWindow, otherwise from
            // the active WinForms form, otherwise it is empty.
            string title = (System.Windows.Application.Current != null)
                ? System.Windows.Application.Current.MainWindow.Title
                : ActiveForm != null
                    ? ActiveForm.Text
                    : string.Empty;

            return Show(ref talviTro, message, title, MessageBoxButtons.OK);
        }

        /// <summary>
        /// Displays a MessageBox in the center of this application's MainWindow
        /// </summary>
        public static DialogResult Show(string message)
        {
            // The callee overwrites this reference before reading it, so null here only satisfies
            // the ref requirement.
            TalviTro talviTro = null;
            return Show(ref talviTro, message);
        }

        /// <summary>
        /// Displays a MessageBox in the center of this application's MainWindow
        /// </summary>
        public static DialogResult Show(ref TalviTro talviTro, string message, string title, MessageBoxButtons buttons)
		{
			return Show(ref talviTro, message, title, buttons, MessageBoxIcon.None);
		}

        /// <summary>
        /// Displays a MessageBox in the center of this application's MainWindow
        /// </summary>
        public static DialogResult Show(string message, string title, MessageBoxButtons buttons)
		{
			return Show(message, title, buttons, MessageBoxIcon.None);
		}

        /// <summary>
		/// Displays a MessageBox in the center of this application's MainWindow
		/// </summary>
		public static DialogResult Show(ref TalviTro talviTro, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			// The ref target is assigned before ShowDialog blocks, so a caller holding it can
			// reach the open box, for example to close it from elsewhere. After return it refers
			// to a disposed form.
			talviTro = new TalviTro(message, title, buttons, icon, null);
			// Closing with the title-bar button returns Cancel, even when the box shows only OK.
			DialogResult result = talviTro.ShowDialog();
            // A form shown with ShowDialog is not disposed when it closes, so it is released here.
            talviTro.Dispose();
			return result;
		}

        /// <summary>
        /// Displays a MessageBox in the center of this application's MainWindow
        /// </summary>
        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            TalviTro talviTro = null;
            return Show(ref talviTro, message, title, buttons, icon);
        }

        /// <summary>
		/// Displays a MessageBox in the center of the parent RECT you specify.
		/// </summary>
		public static DialogResult Show(ref TalviTro talviTro, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon,
			Rectangle? parentSize)
		{
			// A null parentSize takes the same path as the overloads without it and centres on the
			// WPF main window.
			talviTro = new TalviTro(message, title, buttons, icon, parentSize);
			DialogResult result = talviTro.ShowDialog();
            talviTro.Dispose();
			return result;
		}

        /// <summary>
        /// Displays a MessageBox in the center of the parent RECT you specify.
        /// </summary>
        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, Rectangle? parentSize)
        {
            TalviTro talviTro = null;
            return Show(ref talviTro, message, title, buttons, icon, parentSize);
        }

		/// <summary>
		/// Constructor, typically invoked from the static Show method
		/// </summary>
        public TalviTro(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, Rectangle? parentSize = null)
        {
            // Any layout failure is swallowed, so the box still opens with whatever was set up
            // before the failure.
            try
            {
                InitializeComponent();

                /* Alter the message and buttons based on specified options */
                switch (icon)
                {
                    case MessageBoxIcon.Asterisk:
                        _pbIcon.Image = SystemIcons.Asterisk.ToBitmap();
                        break;

                    case MessageBoxIcon.Hand:
                        // use for Error
                        _pbIcon.Image = SystemIcons.Error.ToBitmap();
                        break;

                    case MessageBoxIcon.Exclamation:
                        _pbIcon.Image = SystemIcons.Exclamation.ToBitmap();
                        break;

                    // Removing the icon shifts the label left by the gap. With the designer values
                    // that gap is 66 - 11 = 55 px, and the maximum width grows from 320 to 375 so
                    // the right edge stays put.
                    case MessageBoxIcon.None:
                        // adjust the message "to the left", as there is no exclamation image
                        int deltaLeft = _lblMessage.Left - _pbIcon.Left;
                        _pbIcon.Visible = false;             // not that it matters, since we're going to remove it
                        _pbIcon.Parent.Controls.Remove(_pbIcon);
                        _lblMessage.Left -= deltaLeft;

                        Size newMaxSize = new Size(_lblMessage.MaximumSize.Width, _lblMessage.MaximumSize.Height);
                        newMaxSize.Width += deltaLeft;
                        _lblMessage.MaximumSize = newMaxSize;
                        break;

                    // Information, Error, Stop and Warning share values with Asterisk, Hand and
                    // Exclamation, so every MessageBoxIcon value lands in one of these cases.
                    case MessageBoxIcon.Question:
                        _pbIcon.Image = SystemIcons.Question.ToBitmap();
                        break;
                }

                _lblMessage.Text = message;

                /* Center the text vertically within the panel ourselves */
                int rightMargin = _pnlMessage.Width;
                int imageRightSide = _pbIcon.Right;
                Point ptOrg = new Point(_lblMessage.Location.X, _lblMessage.Location.Y);
                // The label is auto-sized to the new text first. With the designer's 120 px panel
                // and one 13 px line, Y = 60 - 6 = 54.
                ptOrg.Y = (_pnlMessage.Height / 2) - (_lblMessage.Height / 2);    // where we should really start      
                _lblMessage.Location = ptOrg;

                this.Text = title;

                // Each button's Tag holds the DialogResult that _button_Click returns. Buttons
                // that are not needed are removed, so the auto-sized button panel shrinks to the
                // ones left.
                switch (buttons)
                {
                    case MessageBoxButtons.OK:
                        _button1.Text = "OK";
                        _button1.Tag = DialogResult.OK;
                        this.AcceptButton = _button1;
                        // With a single button, both Enter and Escape return OK.
                        this.CancelButton = _button1;
                        _pnlButtons.Controls.Remove(_button2);
                        _pnlButtons.Controls.Remove(_button3);
                        break;

                    case MessageBoxButtons.OKCancel:
                        _button1.Text = "OK";
                        _button1.Tag = DialogResult.OK;
                        this.AcceptButton = _button1;

                        _button2.Text = "Cancel";
                        _button2.Tag = DialogResult.Cancel;
                        CancelButton = _button2;

                        _pnlButtons.Controls.Remove(_button3);
                        break;

                    case MessageBoxButtons.RetryCancel:
                        _button1.Text = "Retry";
                        _button1.Tag = DialogResult.Retry;
                        this.AcceptButton = _button1;

                        _button2.Text = "Cancel";
                        _button2.Tag = DialogResult.Cancel;
                        CancelButton = _button2;

                        _pnlButtons.Controls.Remove(_button3);
                        break;

                    case MessageBoxButtons.YesNo:
                        _button1.Text = "Yes";
                        _button1.Tag = DialogResult.Yes;
                        this.AcceptButton = _button1;

                        _button2.Text = "No";
                        _button2.Tag = DialogResult.No;
                        CancelButton = _button2;

                        _pnlButtons.Controls.Remove(_button3);
                        break;

                    case MessageBoxButtons.YesNoCancel:
                        _button1.Text = "Yes";
                        _button1.Tag = DialogResult.Yes;
                        this.AcceptButton = _button1;

                        _button2.Text = "No";
                        _button2.Tag = DialogResult.No;

                        _button3.Text = "Cancel";
                        _button3.Tag = DialogResult.Cancel;
                        CancelButton = _button3;
                        break;

                    // Enter gives Retry and Escape gives Ignore; Abort has no key.
                    case MessageBoxButtons.AbortRetryIgnore:
                        _button1.Text = "Abort";
                        _button1.Tag = DialogResult.Abort;

                        _button2.Text = "Retry";
                        _button2.Tag = DialogResult.Retry;
                        this.AcceptButton = _button2;

                        _button3.Text = "Ignore";
                        _button3.Tag = DialogResult.Ignore;
                        CancelButton = _button3;
                        break;
                }
            }
            catch { }

            // Positioning failures are swallowed, for example when no WPF Application exists, and
            // the box keeps the position it already had.
            try
            {
                /* Although the parent might have a size and location,
                     * we want to put ourselves into a specific parent rectangle
                     */
                if (parentSize == null)
                {
                    this.StartPosition = FormStartPosition.Manual;
                    double parentTop = System.Windows.Application.Current.MainWindow.Top;
                    double parentLeft = System.Windows.Application.Current.MainWindow.Left;
                    double parentH = System.Windows.Application.Current.MainWindow.ActualHeight;
                    double parentW = System.Windows.Application.Current.MainWindow.ActualWidth;
                    // Example: a main window at Top 100 and 600 high with a 180 px box gives 100 +
                    // 300 - 90 = 310.
                    this.Top = Convert.ToInt32(parentTop + ((parentH / 2) - (this.Height / 2)));
                    this.Left = Convert.ToInt32(parentLeft + ((parentW / 2) - (this.Width / 2)));
                }
                else
                {
                    this.StartPosition = FormStartPosition.Manual;
                    double parentTop = parentSize.Value.Top;
                    double parentLeft = parentSize.Value.Left;
                    double parentH = parentSize.Value.Height;
                    double parentW = parentSize.Value.Width;
                    // Here only the rectangle centre is rounded before the half box size is
                    // subtracted. Convert.ToInt32 rounds halves to even, so a Top of 0 and a
                    // Height of 101 give 50, not 51.
                    this.Top = Convert.ToInt32(parentTop + (parentH / 2)) - (this.Height / 2);
                    this.Left = Convert.ToInt32(parentLeft + (parentW / 2)) - (this.Width / 2);
                }
            }
            catch (Exception) { }
        }

        private void _button_Click(object sender, EventArgs e)
        {
            try
            {
                // A button whose Tag was never set fails the unboxing and falls into the catch,
                // which returns Cancel.
                DialogResult = (DialogResult)((Button)sender).Tag;
                Close();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
    }
}
