/*
 * Lets the user edit PDF signing options: the certificate file, reason, location, contact, and the
 * time server settings. Window_Loaded reads the current values from the settings, and the bound
 * properties raise PropertyChanged for the XAML. Window_Closing writes them back and saves when
 * the dialog is accepted. Both passwords come only from the password boxes at close and are never
 * stored in the settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
	/// <summary>
	/// Interaction logic for PDFSettingsDialog.xaml
	/// </summary>
	public partial class PDFSettingsDialog : Window, INotifyPropertyChanged
	{
		private ApplicationSettingsBase _settings;
		/// <summary>
		/// Path to the .pfx certificate. Callers can only read it; it is set from the settings or
		/// from the browse dialog.
		/// </summary>
		private string _PDFKey;
		private string _PDFReason;
		private string _PDFLocation;
		private string _PDFContact;
		private bool _TimeServerEnabled;
		private string _TimeServerURL;
		private string _TimeServerUser;
		/// <summary>
		/// Filled from the password box only when the dialog closes as accepted, and never saved.
		/// </summary>
		private string _PDFPassword;
		private string _TimeServerPassword;
		/// <summary>
		/// Screen rectangle of the owner, used to center the dialog. When null, the dialog centers
		/// on its owner instead.
		/// </summary>
		private Rectangle? _parentSize;

		#region Properties

		public string PDFKey
		{
			get { return _PDFKey; }
		}

		public string PDFReason
		{
			get { return _PDFReason; }
			// Raises PropertyChanged only on a real change, so setting the same value again does
			// not notify bindings. The other editable properties follow the same pattern.
			set
			{
				if (_PDFReason != value)
				{
					_PDFReason = value;
					OnPropertyChanged("PDFReason");
				}
			}
		}

		public string PDFLocation
		{
			get { return _PDFLocation; }
			set
			{
				if (_PDFLocation != value)
				{
					_PDFLocation = value;
					OnPropertyChanged("PDFLocation");
				}
			}
		}

		public string PDFContact
		{
			get { return _PDFContact; }
			set
			{
				if (_PDFContact != value)
				{
					_PDFContact = value;
					OnPropertyChanged("PDFContact");
				}
			}
		}

		public bool TimeServerEnabled
		{
			get { return _TimeServerEnabled; }
			set
			{
				if (_TimeServerEnabled != value)
				{
					_TimeServerEnabled = value;
					OnPropertyChanged("TimeServerEnabled");
				}
			}
		}

		public string TimeServerURL
		{
			get { return _TimeServerURL; }
			set
			{
				if (_TimeServerURL != value)
				{
					_TimeServerURL = value;
					OnPropertyChanged("TimeServerURL");
				}
			}
		}

		public string TimeServerUser
		{
			get { return _TimeServerUser; }
			set
			{
				if (_TimeServerUser != value)
				{
					_TimeServerUser = value;
					OnPropertyChanged("TimeServerUser");
				}
			}
		}

		public string PDFPassword
		{
			get { return _PDFPassword; }
		}

		public string TimeServerPassword
		{
			get { return _TimeServerPassword; }
		}

		#endregion

		public PDFSettingsDialog(ApplicationSettingsBase settings, Rectangle? parentsize)
		{
			InitializeComponent();
			_settings = settings;
			_parentSize = parentsize;
			// Binds the XAML to this window's own properties.
			this.DataContext = this;
		}

		private void _btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void _btnOK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
		    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if(_parentSize.HasValue)
		    {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                // Centers the dialog on the parent rectangle. For example, a parent with Top 100
                // and Height 600 and a dialog of height 200 gives Top = 100 + 300 - 100 = 300.
                this.Top = System.Convert.ToInt32(_parentSize.Value.Top + (_parentSize.Value.Height / 2)) - (this.Height / 2);
                this.Left = System.Convert.ToInt32(_parentSize.Value.Left + (_parentSize.Value.Width / 2)) - (this.Width / 2);
		    }

			// Assigned to the field directly because PDFKey has no setter. An empty key is shown
			// as "<None>" below.
			_PDFKey = (string)_settings.PropertyValues["PDFKey"].PropertyValue;
			PDFReason = (string)_settings.PropertyValues["PDFReason"].PropertyValue;
			PDFLocation = (string)_settings.PropertyValues["PDFLocation"].PropertyValue;
			PDFContact = (string)_settings.PropertyValues["PDFContact"].PropertyValue;
			TimeServerEnabled = (bool)_settings.PropertyValues["PDFTimeServerEnabled"].PropertyValue;
			TimeServerURL = (string)_settings.PropertyValues["PDFTimeServerURL"].PropertyValue;
			TimeServerUser = (string)_settings.PropertyValues["PDFTimeServerUser"].PropertyValue;

			if (_PDFKey == string.Empty)
			{
				SetLabelFileName(_lblPDFKey, "<None>");
			}
			else
			{
				SetLabelFileName(_lblPDFKey, _PDFKey);
			}

			_tbContact.Text = _PDFContact;
			_tbReason.Text = _PDFReason;
			_tbLocation.Text = _PDFLocation;

			_pbPDFPassword.Focus();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// A DialogResult that is still null at closing counts as accepted, the same as OK.
			if (DialogResult ?? true)
			{
				// Settings are written and saved only when a key was loaded, meaning it is not
				// null. The passwords are still captured even when that is not the case.
				if (_PDFKey != null)
				{
					_settings.PropertyValues["PDFKey"].PropertyValue = _PDFKey;
					_settings.PropertyValues["PDFReason"].PropertyValue = _PDFReason;
					_settings.PropertyValues["PDFLocation"].PropertyValue = _PDFLocation;
					_settings.PropertyValues["PDFContact"].PropertyValue = _PDFContact;
					_settings.PropertyValues["PDFTimeServerEnabled"].PropertyValue = TimeServerEnabled;
					_settings.PropertyValues["PDFTimeServerURL"].PropertyValue = TimeServerURL;
					_settings.PropertyValues["PDFTimeServerUser"].PropertyValue = TimeServerUser;
					_settings.Save();
				}
				_TimeServerPassword = _pbTimeserverPassword.Password;
				_PDFPassword = _pbPDFPassword.Password;
			}
		}

		private void _btnBrowsePDFKey_Click(object sender, RoutedEventArgs e)
		{
			// create a dialog with some initial sensible settings
			OpenFileDialog OFDlg = new OpenFileDialog();
			// The browser starts in the folder of the current certificate. It falls back to the
			// Personal folder when no key is set or when that folder no longer exists.
			if (_PDFKey == string.Empty)
			{
				OFDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
			else
			{
				OFDlg.InitialDirectory = Path.GetDirectoryName(_PDFKey);
			}

			//check if dir actually exists
			if (!Directory.Exists(OFDlg.InitialDirectory))
			{
				OFDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}

			OFDlg.CheckFileExists = true;
			OFDlg.CheckPathExists = true;
			OFDlg.DefaultExt = "*.pfx";
			OFDlg.Multiselect = false;
			OFDlg.RestoreDirectory = true;
            OFDlg.Filter = "Certificate(*.pfx)|*.pfx";
			OFDlg.FilterIndex = 0;

			bool? dlgres = OFDlg.ShowDialog();

			// A null result is treated as a confirmed selection.
			if (dlgres ?? true)
			{
				_PDFKey = OFDlg.FileName;
				SetLabelFileName(_lblPDFKey, _PDFKey);
			}
		}

		/// <summary>
		/// Fits a file path into the label's current width. It measures the rendered text and,
		/// while the text is too wide, shrinks the allowed character count in proportion to the
		/// overflow. PathCompactPathEx then abbreviates the path to that limit, and the result is
		/// measured again. For example, an 80-character path measuring 400 px in a 200 px label
		/// gives a limit of 80 / 2 = 40 characters.
		/// </summary>
		private void SetLabelFileName(Label label, string filename)
		{
			// use formatted text to find out how wide the string would be
			FormattedText ft = new FormattedText(filename,
				Thread.CurrentThread.CurrentCulture,
				label.FlowDirection,
				new Typeface(label.FontFamily, label.FontStyle,
					label.FontWeight, label.FontStretch),
				label.FontSize,
                label.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            StringBuilder compactpath = new StringBuilder(filename);

			int pointersize = compactpath.ToString().Length;
			while (ft.Width > label.ActualWidth)
			{
				pointersize = (int)(pointersize / (ft.Width / label.ActualWidth));
				PathCompactPathEx(compactpath, filename, pointersize, 0);
                 ft = new FormattedText(compactpath.ToString(),
													   Thread.CurrentThread.CurrentCulture,
													   label.FlowDirection,
													   new Typeface(label.FontFamily, label.FontStyle,
													   label.FontWeight, label.FontStretch),
													   label.FontSize,
													   label.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            }

			label.Content = compactpath.ToString();

		}

		/// <summary>
		/// Windows shell function that writes into pszOut a shortened form of szPath that fits
		/// within cchMax characters.
		/// </summary>
		[DllImport("shlwapi.dll")]
		private static extern bool PathCompactPathEx([Out] StringBuilder pszOut, string szPath, int cchMax, int dwFlags);

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propname)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propname));
			}
		}
		#endregion

        private void Window_Activated(object sender, EventArgs e)
        {
            try
            {
                // Brings the application's main window forward whenever this dialog is activated.
                // Any exception, for example when there is no main window, is ignored.
                Application.Current.MainWindow.Activate();
            }
            catch { }
        }
	}
}
