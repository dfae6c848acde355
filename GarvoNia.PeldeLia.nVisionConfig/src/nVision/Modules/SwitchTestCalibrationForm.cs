/*
 * Runs a two-point calibration of a module's switch input in a dialog. A System.Timers timer polls
 * the module for a volt reading every 250 ms and stores it under a lock. A UI timer on the same
 * period converts that reading with the module's unmodified userspan and offset and drives a state
 * machine. After Start, it takes ten open-switch samples, waits for the value to drop by more than
 * 0.5, then takes ten closed samples, while a timeout timer prompts the user if the drop never
 * comes. The two trimmed means become a new offset and userspan, which are kept only within set
 * limits and are read by the caller through Offset and Userspan.
 */
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	public class SwitchTestCalibrationForm : Form
	{
		/// <summary>
		/// Sample index shared by the open and closed phases; it is reset to 0 on Start and when
		/// the open phase ends.
		/// </summary>
		private int _nIndex;
		/// <summary>
		/// Defaults to Start, which no case in the update tick handles, so before Start is pressed
		/// the tick only refreshes the reading labels.
		/// </summary>
		private SwitchTestCalibrationForm.State _state;
		private GarvoNia.Modules.nVisionModules.ModuleMA20 _module;
		private GarvoNia.Common.Unit.Units _unit;
		/// <summary>
		/// Latest volt reading, written on the reading timer's thread and read on the UI thread;
		/// both sides go through _readingLock.
		/// </summary>
		private double _reading;
		private float _offset;
		/// <summary>
		/// Ten samples per phase; the trimmed mean divides by Length - 2, so each array needs at
		/// least three entries.
		/// </summary>
		private double[] _openReadings = new double[10];
		private double[] _closedReadings = new double[10];
		/// <summary>
		/// Sentinels that Start resets and the trimmed means later replace.
		/// </summary>
		private double _openReading = double.MinValue;
		private double _closedReading = double.MaxValue;
		private Timer _takeReadingTimer = new Timer(250.0);
		private object _readingLock = new object();
		private IContainer components;
		private System.Windows.Forms.Timer _timerUpdate;
		private Label _lblCalibratedReading;
		private Label _lblInstructions;
		private Button _btnStart;
		private ProgressBar _progress;
		private Label label1;
		private Button _btnCancel;
		private TableLayoutPanel _pnlFactoryData;
		private Label _lblUserspan;
		private Label _lblOffset;
		private System.Windows.Forms.Timer _timerWaitingForSwitchClose;
		private PictureBox _pbVisualInstructions;
		private Button _btnResetToFactoryDefaults;
		private Button _btnFinished;
		private Label _lblStatus;
		private Label _lblUncalibratedReading;
		private Label label2;
		/// <summary>
		/// How many times the switch-close timeout may ask the user before giving up; Load resets
		/// it to 1.
		/// </summary>
		private int _numClosedWarnings = 1;
		private float _userspan = 1f;

		/// <summary>
		/// Holds the module's value unless a calibration passes or factory defaults are chosen.
		/// </summary>
		public float Offset => this._offset;

		public float Userspan => this._userspan;

		public SwitchTestCalibrationForm(GarvoNia.Modules.nVisionModules.ModuleMA20 module)
		{
			this._module = module;
			// Starting from the module's own values means a cancelled or rejected calibration
			// hands those values back unchanged.
			this._offset = this._module.SwitchOffset;
			this._userspan = this._module.SwitchUserspan;
			this.InitializeComponent();
			this._takeReadingTimer.AutoReset = true;
			this._takeReadingTimer.Elapsed += new System.Timers.ElapsedEventHandler(this._takeReadingTimer_Elapsed);
			// Finished occupies exactly the same spot as Start and replaces it once calibration
			// begins.
			this._btnFinished.Location = this._btnStart.Location;
			this._btnFinished.Size = this._btnStart.Size;
			this._module.ReadingUnit = GarvoNia.Common.Unit.Units.MILLIBAR;
			this._module.ReadingUnit = GarvoNia.Common.Unit.Units.VOLT;
		}

		/// <summary>
		/// Disables itself while reading so no further Elapsed is raised during the module call. If
		/// the module answers in another unit, it switches the module to VOLT and reads again; only
		/// a VOLT reading is stored.
		/// </summary>
		private void _takeReadingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			GarvoNia.Common.Unit.Units readingUnit;
			double reading;
			try
			{
				this._takeReadingTimer.Enabled = false;
				this._module.GetReading(out reading, out readingUnit);
				if (readingUnit != GarvoNia.Common.Unit.Units.VOLT)
				{
					this._module.ReadingUnit = GarvoNia.Common.Unit.Units.VOLT;
					this._module.GetReading(out reading, out readingUnit);
				}
				if (readingUnit == GarvoNia.Common.Unit.Units.VOLT)
				{
					lock (this._readingLock)
					{
						this._reading = reading;
						this._unit = readingUnit;
					}
				}
			}
			finally
			{
				// Re-arms only while the form is visible, so polling stops once the dialog is
				// hidden.
				this._takeReadingTimer.Enabled = this.Visible;
			}
		}

		/// <summary>
		/// Each tick in a reading phase consumes one sample, so each phase of ten samples takes
		/// about 2.5 s.
		/// </summary>
		private void _timerUpdate_Tick(object sender, EventArgs e)
		{
			double num = double.MinValue;
			lock (this._readingLock)
				num = this._reading;
			this._lblCalibratedReading.Text = num.ToString("f2");
			// Example: a reading of 2.0 with unmodified userspan 1.0 and offset 0.1 gives 1.9.
			double millibars = num / this._module.SwitchUserspanUnmodified - this._module.SwitchOffsetUnmodified;
			this._lblUncalibratedReading.Text = millibars.ToString("f2");
			switch (this._state)
			{
				case SwitchTestCalibrationForm.State.ReadingSwitchOpen:
					if (this._nIndex < this._openReadings.Length)
					{
						this._openReadings[this._nIndex++] = millibars;
						this._progress.Value = this._nIndex * 100 / this._openReadings.Length;
						break;
					}
					// On the eleventh tick all ten samples are in; the lowest and highest are
					// dropped and the other eight averaged. Example: samples 1 to 10 sum to 55,
					// minus 1 and 10 leaves 44, which gives 5.5.
					this._nIndex = 0;
					double num1 = 0.0;
					double num2 = double.MaxValue;
					double num3 = double.MinValue;
					for (int index = 0; index < this._openReadings.Length; ++index)
					{
						num1 += this._openReadings[index];
						num2 = Math.Min(num2, this._openReadings[index]);
						num3 = Math.Max(num3, this._openReadings[index]);
					}
					double num4 = num1 - num2;
					double num5 = num4 - num3;
					this._openReading = Math.Round(num5 / (this._openReadings.Length - 2), 2);
					this._state = SwitchTestCalibrationForm.State.ReadingSwitchClosed;
					this._lblInstructions.Text = Resources.SwitchCalibrationShortSwitchInstructions;
					this._pbVisualInstructions.Image = Resources.Switch_Wiz_Connect_Animation;
					this._lblStatus.Text = Resources.WaitingForSwitchToClose;
					this._lblStatus.Font = new Font(this._lblStatus.Font, FontStyle.Bold);
					this._progress.Value = 0;
					// Overrides the designer's 5000 ms, giving the switch 20 s to close.
					this._timerWaitingForSwitchClose.Interval = 20000;
					this._timerWaitingForSwitchClose.Enabled = true;
					break;
				case SwitchTestCalibrationForm.State.ReadingSwitchClosed:
					// Ticks where the value is not more than 0.5 below the open mean are skipped
					// without being counted, both while waiting and while sampling.
					if (this._openReading - millibars <= 0.5)
						break;
					if (this._lblStatus.Font.Bold)
						this._lblStatus.Font = new Font(this._lblStatus.Font, FontStyle.Regular);
					this._pbVisualInstructions.Image = Resources.Switch_Wiz_Connect;
					this._lblInstructions.Text = string.Empty;
					this._lblStatus.Text = Resources.TakingReadings;
					this._timerWaitingForSwitchClose.Enabled = false;
					// Bounds check uses the open array's length; both arrays hold ten.
					if (this._nIndex < this._openReadings.Length)
					{
						this._closedReadings[this._nIndex++] = millibars;
						this._progress.Value = this._nIndex * 100 / this._closedReadings.Length;
						break;
					}
					this._nIndex = 0;
					double num6 = 0.0;
					double num7 = double.MaxValue;
					double num8 = double.MinValue;
					for (int index = 0; index < this._closedReadings.Length; ++index)
					{
						num6 += this._closedReadings[index];
						num7 = Math.Min(num7, this._closedReadings[index]);
						num8 = Math.Max(num8, this._closedReadings[index]);
					}
					double num9 = num6 - num7;
					double num10 = num9 - num8;
					this._closedReading = Math.Round(num10 / (this._closedReadings.Length - 2), 2);
					// The result is applied on the next tick, in the Finished case.
					this._state = SwitchTestCalibrationForm.State.Finished;
					break;
				case SwitchTestCalibrationForm.State.Finished:
					this._btnResetToFactoryDefaults.Enabled = true;
					this._btnCancel.Enabled = true;
					this._timerUpdate.Enabled = false;
					this._takeReadingTimer.Enabled = false;
					this._lblStatus.Text = string.Empty;
					// Example: open 3.00 and closed 2.00 give offset -2 and userspan 1.0, which
					// are accepted. Open 5.00 and closed 1.00 give userspan 0.25, which is
					// rejected. Every closed sample lies more than 0.5 below the open mean, so the
					// gap stays positive.
					this._offset = -Convert.ToSingle(this._closedReading);
					this._userspan = Convert.ToSingle(1.0 / (this._openReading - this._closedReading));
					this._lblOffset.Text = this._offset.ToString("f5");
					this._lblUserspan.Text = this._userspan.ToString("f5");
					this._btnCancel.Enabled = true;
					// With userspan outside 0.5 to 2 or an offset beyond ±10, the module's values
					// are restored and Start stays disabled, leaving Cancel.
					if (this._userspan > 2.0 || this._userspan < 0.5 || ((double)Math.Abs(this._offset) > 10.0))
					{
						this._offset = this._module.SwitchOffset;
						this._userspan = this._module.SwitchUserspan;
						this._btnStart.Enabled = false;
						this._lblInstructions.Text = Resources.DidNotCalibrate;
						break;
					}
					this._btnFinished.Focus();
					this._btnFinished.Enabled = true;
					this._lblInstructions.Text = Resources.SwitchCalibrationSuccessful;
					break;
			}
		}

		private void _btnStart_Click(object sender, EventArgs e)
		{
			this._pbVisualInstructions.Image = Resources.Switch_Wiz_Disconnect;
			this._lblInstructions.Text = string.Empty;
			// Clears any earlier run so each Start begins with the open phase.
			this._nIndex = 0;
			this._openReading = double.MinValue;
			this._closedReading = double.MaxValue;
			this._state = SwitchTestCalibrationForm.State.ReadingSwitchOpen;
			this._timerUpdate.Enabled = true;
			this._takeReadingTimer.Enabled = true;
			this._lblStatus.Text = Resources.TakingReadings;
			this._btnStart.Enabled = false;
			// The disabled Finished button replaces Start until a calibration passes.
			this._btnStart.Visible = false;
			this._btnFinished.Visible = true;
			this._btnFinished.Enabled = false;
			this._btnResetToFactoryDefaults.Enabled = false;
		}

		private void SwitchTestCalibrationForm_Load(object sender, EventArgs e)
		{
			this._btnStart.Focus();
			this._numClosedWarnings = 1;
			this._lblInstructions.Text = Resources.SwitchCalibrationStartInstructions;
			this._pbVisualInstructions.Image = Resources.Switch_Wiz_Disconnect_Animation;
			this._lblStatus.Text = string.Empty;
			this._lblUserspan.Text = this._module.SwitchUserspan.ToString("f5");
			this._lblOffset.Text = this._module.SwitchOffset.ToString("f5");
			this._progress.Value = 0;
			// Polling starts on load, so the live readings update before Start is pressed.
			this._takeReadingTimer.Enabled = true;
			this._btnFinished.Visible = false;
			this._btnFinished.Enabled = false;
			// The factory-defaults button and factory data panel are hidden, and the height is cut
			// to end at the panel's top while keeping the non-client border.
			this.Controls.Remove(this._btnResetToFactoryDefaults);
			// Stretches the status label across the gap between Start and Cancel, with the same
			// margin on the right as on its left.
			this._lblStatus.Width = this._btnCancel.Left - this._btnStart.Right - 2 * (this._lblStatus.Left - this._btnStart.Right);
			this._pnlFactoryData.Visible = false;
			this.Height = this._pnlFactoryData.Top + (this.Height - this.ClientRectangle.Bottom);
		}

		private void SwitchTestCalibrationForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			this._timerUpdate.Enabled = false;
			this._takeReadingTimer.Enabled = false;
			this._timerWaitingForSwitchClose.Enabled = false;
		}

		/// <summary>
		/// One-shot, since it disables itself first. On the first timeout it pauses polling and
		/// asks about the ground connection. Yes or Cancel closes with Cancel, and No restarts the
		/// 20 s wait and polling. A later timeout cancels without asking.
		/// </summary>
		private void _timerWaitingForSwitchClose_Tick(object sender, EventArgs e)
		{
			this._timerWaitingForSwitchClose.Enabled = false;
			if (this._numClosedWarnings > 0)
			{
				this._timerUpdate.Enabled = false;
				this._takeReadingTimer.Enabled = false;
				--this._numClosedWarnings;
				DialogResult dialogResult = TalviTro.Show(Resources.DidYouConnectGroundToSwitch, this.Text, MessageBoxButtons.YesNoCancel);
				if (dialogResult == DialogResult.Yes)
				{
					TalviTro.Show(Resources.DidNotCalibrate);
					this.DialogResult = DialogResult.Cancel;
				}
				else if (dialogResult == DialogResult.No)
				{
					this._timerWaitingForSwitchClose.Enabled = true;
					this._timerUpdate.Enabled = true;
					this._takeReadingTimer.Enabled = true;
				}
				else
					this.DialogResult = DialogResult.Cancel;
			}
			else
			{
				this._timerUpdate.Enabled = false;
				this._takeReadingTimer.Enabled = false;
				TalviTro.Show(Resources.DidNotCalibrate);
				this.DialogResult = DialogResult.Cancel;
			}
		}

		/// <summary>
		/// The button closes the dialog through the Cancel DialogResult set in InitializeComponent.
		/// </summary>
		private void _btnCancel_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Zero offset and unit userspan reach the caller through the properties with OK.
		/// </summary>
		private void _btnResetToFactoryDefaults_Click(object sender, EventArgs e)
		{
			this._offset = 0.0f;
			this._userspan = 1f;
			this.DialogResult = DialogResult.OK;
		}

		private void _btnFinished_Click(object sender, EventArgs e)
		{
			// OK lets the caller take the accepted Offset and Userspan.
			TalviTro.Show(Resources.SwitchCalibrationChanged, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			this.DialogResult = DialogResult.OK;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Here _timerUpdate starts enabled at 250 ms and the switch-close timer gets 5000 ms.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(SwitchTestCalibrationForm));
			this._timerUpdate = new System.Windows.Forms.Timer(this.components);
			this._lblCalibratedReading = new Label();
			this._lblInstructions = new Label();
			this._btnStart = new Button();
			this._progress = new ProgressBar();
			this.label1 = new Label();
			this._btnCancel = new Button();
			this._pnlFactoryData = new TableLayoutPanel();
			this._lblUncalibratedReading = new Label();
			this.label2 = new Label();
			this._lblUserspan = new Label();
			this._lblOffset = new Label();
			this._timerWaitingForSwitchClose = new System.Windows.Forms.Timer(this.components);
			this._pbVisualInstructions = new PictureBox();
			this._btnResetToFactoryDefaults = new Button();
			this._btnFinished = new Button();
			this._lblStatus = new Label();
			Label label10 = new Label();
			Label label3 = new Label();
			this._pnlFactoryData.SuspendLayout();
			((ISupportInitialize)this._pbVisualInstructions).BeginInit();
			this.SuspendLayout();
			componentResourceManager.ApplyResources(label10, "label10");
			label10.Name = "label10";
			componentResourceManager.ApplyResources(label3, "label3");
			label3.Name = "label3";
			this._timerUpdate.Enabled = true;
			this._timerUpdate.Interval = 250;
			this._timerUpdate.Tick += new EventHandler(this._timerUpdate_Tick);
			componentResourceManager.ApplyResources(this._lblCalibratedReading, "_lblCalibratedReading");
			this._lblCalibratedReading.Name = "_lblCalibratedReading";
			componentResourceManager.ApplyResources(this._lblInstructions, "_lblInstructions");
			this._lblInstructions.Name = "_lblInstructions";
			componentResourceManager.ApplyResources(this._btnStart, "_btnStart");
			this._btnStart.Name = "_btnStart";
			this._btnStart.UseVisualStyleBackColor = true;
			this._btnStart.Click += new EventHandler(this._btnStart_Click);
			componentResourceManager.ApplyResources(this._progress, "_progress");
			this._progress.Name = "_progress";
			componentResourceManager.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			this._btnCancel.DialogResult = DialogResult.Cancel;
			componentResourceManager.ApplyResources(this._btnCancel, "_btnCancel");
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.UseVisualStyleBackColor = true;
			this._btnCancel.Click += new EventHandler(this._btnCancel_Click);
			componentResourceManager.ApplyResources(this._pnlFactoryData, "_pnlFactoryData");
			this._pnlFactoryData.Controls.Add(this._lblUncalibratedReading, 0, 1);
			this._pnlFactoryData.Controls.Add(this.label2, 0, 1);
			this._pnlFactoryData.Controls.Add(label10, 2, 0);
			this._pnlFactoryData.Controls.Add(this.label1, 0, 0);
			this._pnlFactoryData.Controls.Add(this._lblCalibratedReading, 1, 0);
			this._pnlFactoryData.Controls.Add(label3, 2, 1);
			this._pnlFactoryData.Controls.Add(this._lblUserspan, 3, 0);
			this._pnlFactoryData.Controls.Add(this._lblOffset, 3, 1);
			this._pnlFactoryData.Name = "_pnlFactoryData";
			componentResourceManager.ApplyResources(this._lblUncalibratedReading, "_lblUncalibratedReading");
			this._lblUncalibratedReading.Name = "_lblUncalibratedReading";
			componentResourceManager.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			componentResourceManager.ApplyResources(this._lblUserspan, "_lblUserspan");
			this._lblUserspan.Name = "_lblUserspan";
			componentResourceManager.ApplyResources(this._lblOffset, "_lblOffset");
			this._lblOffset.Name = "_lblOffset";
			this._timerWaitingForSwitchClose.Interval = 5000;
			this._timerWaitingForSwitchClose.Tick += new EventHandler(this._timerWaitingForSwitchClose_Tick);
			componentResourceManager.ApplyResources(this._pbVisualInstructions, "_pbVisualInstructions");
			this._pbVisualInstructions.Name = "_pbVisualInstructions";
			this._pbVisualInstructions.TabStop = false;
			this._btnResetToFactoryDefaults.DialogResult = DialogResult.Cancel;
			componentResourceManager.ApplyResources(this._btnResetToFactoryDefaults, "_btnResetToFactoryDefaults");
			this._btnResetToFactoryDefaults.Name = "_btnResetToFactoryDefaults";
			this._btnResetToFactoryDefaults.UseVisualStyleBackColor = true;
			this._btnResetToFactoryDefaults.Click += new EventHandler(this._btnResetToFactoryDefaults_Click);
			componentResourceManager.ApplyResources(this._btnFinished, "_btnFinished");
			this._btnFinished.Name = "_btnFinished";
			this._btnFinished.UseVisualStyleBackColor = true;
			this._btnFinished.Click += new EventHandler(this._btnFinished_Click);
			componentResourceManager.ApplyResources(this._lblStatus, "_lblStatus");
			this._lblStatus.Name = "_lblStatus";
			this.AcceptButton = this._btnStart;
			componentResourceManager.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this._btnCancel;
			this.ControlBox = false;
			this.Controls.Add(this._btnFinished);
			this.Controls.Add(this._btnResetToFactoryDefaults);
			this.Controls.Add(this._pbVisualInstructions);
			this.Controls.Add(this._pnlFactoryData);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._lblStatus);
			this.Controls.Add(this._progress);
			this.Controls.Add(this._btnStart);
			this.Controls.Add(this._lblInstructions);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SwitchTestCalibrationForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.FormClosing += new FormClosingEventHandler(this.SwitchTestCalibrationForm_FormClosing);
			this.Load += new EventHandler(this.SwitchTestCalibrationForm_Load);
			this._pnlFactoryData.ResumeLayout(false);
			this._pnlFactoryData.PerformLayout();
			((ISupportInitialize)this._pbVisualInstructions).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Start is the default; the tick advances ReadingSwitchOpen to ReadingSwitchClosed to
		/// Finished.
		/// </summary>
		private enum State
		{
			Start,
			ReadingSwitchOpen,
			ReadingSwitchClosed,
			Finished,
		}
	}
}
