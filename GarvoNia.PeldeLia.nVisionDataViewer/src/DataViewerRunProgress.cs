/*
 * Shows one recorded run's download progress from a ChassisnVision as a WinForms row: a check box
 * with the run tag, a painted two-band gradient bar with a label, and a Graph button. Every
 * instance adds itself to a static list. One shared threading timer, created by the first
 * instance, walks that list about three times a second and calls CheckRun on each row that is not
 * yet complete. CheckRun moves to the UI thread, reads the run's totals from the chassis and sets
 * the bar properties, whose setters invalidate the panel so _panelProgress_Paint redraws it. A row
 * leaves the list when it is disposed or when the chassis reports a disconnect, which also removes
 * the row from its parent.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.PeldeLia.nVisionDataViewer.Properties;
using System.Collections.Generic;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    public class DataViewerRunProgress : UserControl, IDisposable
    {
        /// <summary>
        /// Used with Invoke so CheckRun can call itself again on the UI thread.
        /// </summary>
        delegate void CheckRunHandler();
        /// <summary>
        /// Shared by all rows; created by the first constructor call and never replaced, so its one
        /// callback serves every instance.
        /// </summary>
        private static System.Threading.Timer _timer;
        /// <summary>
        /// Rows polled by the timer; created by the first constructor and also used as the lock
        /// object for both iteration and removal.
        /// </summary>
        static List<DataViewerRunProgress> _controls;
        ChassisnVision _chassis = null;
        int _runNumber = -1;
        bool _complete = false;
        /// <summary>
        /// Set by the first poll that finds the run finished, so the row is only marked complete on
        /// the poll after that.
        /// </summary>
        bool _oncemore = false;
        /// <summary>
        /// Created on the first call that arrives off the UI thread and reused afterwards.
        /// </summary>
        CheckRunHandler _checkRunHandler = null;
		string _progressText = String.Empty;

        public bool Complete { get { return _complete; } }

        /// <summary>
        /// With a null chassis and run -1 the connection hook and initial values are skipped, but
        /// the instance still joins the list and starts the timer if needed.
        /// </summary>
        public DataViewerRunProgress() : this (null, -1) {}

        public DataViewerRunProgress(ChassisnVision chassis, int runNumber)
        {
            _chassis = chassis;
            _runNumber = runNumber;
            InitializeComponent();
            InitializeDrawingMembers();
            _panelProgress.Paint += new PaintEventHandler(_panelProgress_Paint);

            if (_chassis != null && runNumber >= 0)
            {
                _chassis.ConnectionChanged += new ConnectionChangedEventHandler(_chassis_ConnectionChanged);

                // A start time of DateTime.MaxValue takes the branch that shows only a placeholder
                // label; CheckRun fills in the values on a later tick.
                if (_chassis.RunStartTime(_runNumber) != DateTime.MaxValue)
                {
                    // Assigned to the fields directly, not through the private setters, so no
                    // range check or panel invalidation runs during construction.
                    _minimum = 0;
                    _maximum = _chassis.RunNumTotalPoints(runNumber);
                    _value = _chassis.RunNumDownloadedPoints(runNumber);
                    _progressText = string.Format(Resources.RunLabelFormat, _chassis.RunStartTime(_runNumber).ToString(Resources.RunLabelDateTimeFormat), _value);
                    CheckText = _chassis.RunTag(_runNumber);
                }
                else
                {
                    CheckText = "Retrieving run data...";
                }
            }

            if (_timer == null) 
            {
                // Due time 0 fires the first tick at once on a thread-pool thread; after that it
                // repeats every 333 ms.
                _timer = new System.Threading.Timer(CheckRunTick, null, 0, 333);
            }

            if (_controls == null)
            {
                _controls = new List<DataViewerRunProgress>();
                
            }
            // Instances are taken out of this list again when they are disposed or their
            // connection closes.
            _controls.Add(this);
        }

		private void _panelProgress_Paint(object sender, PaintEventArgs e)
		{
            // Filled width scales with the value over the range, e.g. panel width 400, Value 250,
            // Maximum 1000, Minimum 0 gives 400 * 250 / 1000 = 100 px; it stays 0 while Value is 0
            // or the range is empty.
            int progressWidth = 0;
            if (Value > 0 && Maximum > Minimum)
                progressWidth = _panelProgress.ClientRectangle.Width * Value / (Maximum - Minimum);

            // Each band is split at progressWidth: the part to the left gets the filled brush and
            // the rest gets the empty brush, using the rectangles cached by
            // InitializeDrawingMembers.
            Rectangle topFilledRect = new Rectangle(_topThirdRect.Location, new Size(progressWidth, _topThirdRect.Height));
            Rectangle topemptyRect = new Rectangle(topFilledRect.Width, _topThirdRect.Location.Y, _topThirdRect.Width - topFilledRect.Width, _topThirdRect.Height);
            Rectangle bottomFilledRect = new Rectangle(_bottomRect.Location, new Size(progressWidth, _bottomRect.Height));
            Rectangle bottomEmptyRect = new Rectangle(bottomFilledRect.Width, _bottomRect.Location.Y, _bottomRect.Width - bottomFilledRect.Width, _bottomRect.Height);
            // The bottom band is painted first because it starts one pixel above the end of the
            // top band; painting the top band afterwards covers that shared row.
            e.Graphics.FillRectangle(_bottomBrushFilled, bottomFilledRect);
			e.Graphics.FillRectangle(_bottomBrushEmpty, bottomEmptyRect);
			e.Graphics.FillRectangle(_topBrushFilled, topFilledRect);
			e.Graphics.FillRectangle(_topBrushEmpty, topemptyRect);

			// The label is drawn over both bands, then a border inset by one pixel on the right
			// and bottom so that it falls inside the client area.
			TextRenderer.DrawText(e.Graphics, _progressText, Font, _panelProgress.DisplayRectangle, ForeColor, TextFormatFlags.VerticalCenter);
			e.Graphics.DrawRectangle(new Pen(SystemColors.ControlDark), 0, 0, _panelProgress.DisplayRectangle.Width - 1, _panelProgress.DisplayRectangle.Height - 1);
		}

        /// <summary>
        /// Timer callback on a thread-pool thread; it polls every incomplete row in a single pass.
        /// </summary>
        private static void CheckRunTick(object stateInfo)
        {
            try
            {
                // Stops the timer for the length of the pass. Each row's Invoke blocks until the
                // UI thread runs it, so without this a slow pass could overlap the next tick.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

                if (_controls != null)
                {
                    // While this lock is held, RemoveControl (queued from Dispose or a disconnect)
                    // waits, so the list cannot change during the loop.
                    lock (_controls)
                    {
                        for (int i = 0; i < _controls.Count; i++)
                        {
                            // Complete rows are skipped and no longer query the chassis.
                            if (!_controls[i]._complete)
                                _controls[i].CheckRun();
                        }                        
                    }
                }
                return;
            }
            catch (Exception)
            {
                // Give up when there is problem in communication, 
                // If the problem is fatal enough it will notify throug _chassis_ConnectionChanged event and dispose us.
                return;
            }
            finally
            {
                // This restarts the shared timer for all rows.
                _timer.Change(333, 333);
            }
        }

        /// <summary>
        /// Off the UI thread, it calls itself again synchronously through Invoke, but only if the
        /// row is incomplete, has a chassis and a valid run number, and the chassis is connected.
        /// On the UI thread, it reads the run's tag and point counts and updates the bar, the label
        /// and the completion state.
        /// </summary>
        public void CheckRun()
        {
            if (this.InvokeRequired)
            {
                if (_checkRunHandler == null)
                    _checkRunHandler = new CheckRunHandler(CheckRun);

                if (!_complete && _checkRunHandler != null && _chassis != null && _chassis.Connected && _runNumber >= 0)
                    this.Invoke(_checkRunHandler);
            }
            else
            {
                try
                {
                    lock (_chassis)
                    {
                        if (_chassis.RunStartTime(_runNumber) != DateTime.MaxValue)
                        {
                            CheckText = _chassis.RunTag(_runNumber);
                            Maximum = _chassis.RunNumTotalPoints(_runNumber);
                            // The downloaded count is capped at Maximum, so the bar never fills
                            // past its end.
                            Value = Math.Min(_chassis.RunNumDownloadedPoints(_runNumber), Maximum);
                            // The row stays active while this is the run being recorded (the
                            // newest run, e.g. NumRuns 3 and runNumber 2 while recording), while
                            // points remain to download, or while the total is still 0.
                            if ((_chassis.IsRecording && _chassis.NumRuns == (_runNumber + 1)) ||
                                Value < Maximum || Maximum == 0)
                            {
                                ProgressText = String.Format(Resources.RunLabelFormat, _chassis.RunStartTime(_runNumber).ToString(Resources.RunLabelDateTimeFormat), Value);
                                _oncemore = false;
                                _complete = false;
                            }
                            else if (_oncemore == false) // Check one more time to see if we should update the last point one more time.
                            {
                                // The first poll that finds the run finished keeps the row active
                                // for one more tick, so the final counts are read once more before
                                // the row is marked complete.
                                _oncemore = true;
                                _complete = false;
                                ProgressText = String.Format(Resources.RunLabelFormat, _chassis.RunStartTime(_runNumber).ToString(Resources.RunLabelDateTimeFormat), Value);
                            }
                            else //When only we have up to date data
                            {
                                // From now on the timer skips this row, so the completed label is
                                // the last update.
                                _complete = true;
								ProgressText = String.Format(Resources.RunDownloadCompleteFormat, _chassis.RunStartTime(_runNumber).ToString(Resources.RunLabelDateTimeFormat), _value);
							}
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

		#region Public Properties
		[Browsable(true)]
        public string CheckText
        {
            // The check box text holds the run tag.
            get { return _ckRun.Text; }
            private set { _ckRun.Text = value; }
        }

        [Browsable(true)]
        public bool Checked
        {
            get { return _ckRun.Checked; }
            set { _ckRun.Checked = value; }
        }

        [Browsable(true)]
        public string ProgressText
        {
            get { return _progressText; }
            private set
            {
                // The panel is repainted only when the text actually changes, not on every tick.
                if (_progressText != value)
                {
                    _progressText = value;
                    _panelProgress.Invalidate();
                }
            }
        }

        [Browsable(true)]
		public int Minimum
		{
			get { return _minimum; }
			private set
			{
				// Negative values are rejected. Raising the minimum also raises the maximum if
				// needed, so Minimum <= Maximum always holds.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("Minimum must be greater than or equal to 0.");
				}

				if (_minimum != value)
				{
					_minimum = value;
					_maximum = Math.Max(_maximum, _minimum);
					_panelProgress.Invalidate();
				}
			}
		}

        [Browsable(true)]
		public int Maximum
		{
			get { return _maximum; }
			private set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("Maximum must be greater than or equal to 0.");
				}

				if (_maximum != value)
				{
					_maximum = value;
					// Lowering the maximum also lowers the minimum if needed, which keeps the same
					// ordering from the other side.
					_minimum = Math.Min(_minimum, _maximum);
					_panelProgress.Invalidate();
				}
			}
		}

        [Browsable(true)]
		public int Value
		{
			get { return _value; }
			private set
			{
				if (_value < _minimum || _value > _maximum)
				{
					throw new ArgumentOutOfRangeException(string.Format("Value of '{0}' is not valid for 'Value'. 'Value' should be between 'minimum' and 'maximum'.", value));
				}

				if (_value != value)
				{
					_value = value;
					_panelProgress.Invalidate();
                }
                // Runs on every set, even when the value is unchanged. With Minimum 0, the Graph
                // button is enabled once at least one point has been downloaded.
                _btnGraph.Enabled = value > Minimum ? true : false;
			}
		}

        [Browsable(true)]
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    // Invalidate only queues a repaint, so setting the flag right after it still
                    // reaches DataViewerRunProgress_Paint in time.
                    Invalidate();
                    _selected = value;
                }
            }
        }

		/// <summary>
		/// Lets a parent trigger the Graph button from code, which goes through _btnGraph_Click and
		/// raises GraphButtonClicked.
		/// </summary>
		public void GraphButtonPerformClick()
		{
			_btnGraph.PerformClick();
		}
		#endregion

		private void DataViewerRunProgress_Paint(object sender, PaintEventArgs e)
        {
            _panelProgress.Refresh();
            if (this.Selected)
            {
                // The selection highlight is a path along the left, top and right edges, inset by
                // Padding, and closed one pixel above the bottom. It is filled with a gradient
                // centred at 15% of the width on the top edge and outlined in black.
                GraphicsPath path = new GraphicsPath();
                Rectangle container = new Rectangle(new Point(0, 0), this.ClientRectangle.Size);
                container.Width -= 1;
                path.AddLine(container.Left + this.Padding.Left, container.Bottom, container.Left + this.Padding.Left, container.Top + this.Padding.Top);
                path.AddLine(container.Left + this.Padding.Left, container.Top + this.Padding.Top, container.Right - this.Padding.Right - 1, container.Top + this.Padding.Top);
                path.AddLine(container.Right - this.Padding.Right - 1, container.Top + this.Padding.Top, container.Right - this.Padding.Right - 1, container.Bottom);
                path.AddLine(container.Right - this.Padding.Right - 1, container.Bottom - 1, container.Left + this.Padding.Left, container.Bottom - 1);

                PathGradientBrush brush = new PathGradientBrush(path);
                brush.CenterPoint = new PointF(this.ClientRectangle.Width * 0.15F, 0);
                brush.CenterColor = Color.FromArgb(240, 240, 240);
                brush.SurroundColors = new Color[] { Color.FromArgb(145, 180, 219) };
                e.Graphics.FillRectangle(brush, this.ClientRectangle);

                Pen borderPen = new Pen(Color.Black);
                e.Graphics.DrawPath(borderPen, path);
            }
            // After the background is painted, the bar is drawn straight onto the panel through a
            // Graphics from CreateGraphics.
            _panelProgress_Paint(_panelProgress, new PaintEventArgs(_panelProgress.CreateGraphics(), _panelProgress.ClientRectangle));
        }

        /// <summary>
        /// Centres each child vertically. The check box sits at its left margin and the Graph
        /// button is right-aligned, e.g. width 715, button 50 and margin 3 give x = 662. The panel
        /// stretches between the two, minus their margins.
        /// </summary>
        private void DataViewerRunProgress_SizeChanged(object sender, EventArgs e)
        {
            SuspendLayout();
            int centerY = this.ClientRectangle.Height / 2;
            _ckRun.Location = new Point(_ckRun.Margin.Left, centerY - _ckRun.Height / 2);

            _btnGraph.Location = new Point(this.ClientRectangle.Width - _btnGraph.Width - _btnGraph.Margin.Right, centerY - _btnGraph.Height / 2);

            _panelProgress.Location = new Point(_ckRun.Location.X + _ckRun.Width + _ckRun.Margin.Right + _panelProgress.Margin.Left, centerY - _panelProgress.Height / 2);
            _panelProgress.Width = _btnGraph.Location.X - _btnGraph.Margin.Left - _panelProgress.Location.X - _panelProgress.Margin.Right;
            ResumeLayout();
        }

		/// <summary>
		/// Rebuilds the cached band rectangles and brushes from the panel's current size. For a
		/// height of 20, the top third is 6.67 px (stored as 6), and the bottom part starts at y
		/// 5.67 (stored as 5) with a height of 14.33 (stored as 14), so the two bands overlap by
		/// one row.
		/// </summary>
		private void InitializeDrawingMembers()
		{
			Rectangle parentRect = _panelProgress.ClientRectangle;

			RectangleF topThird = new RectangleF(0.0f, 0.0f, parentRect.Width, parentRect.Height / 3f);
			_topThirdRect = new Rectangle((int)topThird.Location.X, (int)topThird.Location.Y, (int)topThird.Size.Width, (int)topThird.Size.Height);
			_topBrushFilled = new LinearGradientBrush(topThird, Color.FromArgb(205, 255, 205), Color.FromArgb(0, 200, 40), 90f);

			_topBrushEmpty = new LinearGradientBrush(topThird, SystemColors.ControlLightLight, SystemColors.Control, 90f);

			RectangleF bottomPart = new RectangleF(0.0f, topThird.Height - 1, topThird.Width, parentRect.Height - topThird.Height + 1);
			_bottomRect = new Rectangle((int)bottomPart.X, (int)bottomPart.Y, (int)bottomPart.Width, (int)bottomPart.Height);
			_bottomBrushFilled = new LinearGradientBrush(bottomPart, Color.FromArgb(0, 200, 40), Color.FromArgb(28, 226, 51), 90f);

			_bottomBrushEmpty = new LinearGradientBrush(bottomPart, SystemColors.Control, SystemColors.ControlDark, 90f);
		}

        /// <summary>
        /// Keeps the cached geometry matched to the panel, whose width is changed by
        /// DataViewerRunProgress_SizeChanged.
        /// </summary>
        private void _panelProgress_SizeChanged(object sender, EventArgs e)
        {
            InitializeDrawingMembers();
        }
        
        public event EventHandler CheckChanged;
        /// <summary>
        /// Forwards the check box change with this row as the sender; exceptions are swallowed.
        /// </summary>
        private void _ckRun_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                lock (CheckChanged)
                {
                    if (CheckChanged != null)
                        CheckChanged(this, e);
                }
            }
            catch (Exception)
            {}
        }

        public event EventHandler GraphButtonClicked;
        /// <summary>
        /// Forwards the Graph button click with this row as the sender; exceptions are swallowed.
        /// </summary>
        private void _btnGraph_Click(object sender, EventArgs e)
        {
            try
            {
                lock (GraphButtonClicked)
                {
                    if (GraphButtonClicked != null)
                        GraphButtonClicked(this, e);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unhooks the chassis and takes the row out of the static list; the shared timer keeps
        /// running for the other rows.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_chassis != null)
            {
                _chassis.ConnectionChanged -= this._chassis_ConnectionChanged;
                // The removal is queued on the thread pool. The timer thread can hold the list
                // lock while blocked in Invoke waiting for the UI thread, so taking that lock here
                // on the UI thread could deadlock.
                ThreadPool.QueueUserWorkItem(RemoveControl, this);
            }
            _chassis = null;
            _runNumber = -1;
        }

        delegate void RemoveRunDelegate(Control parent, Control runToRemove);
        
        /// <summary>
        /// Removes the row from its parent; any exception is swallowed.
        /// </summary>
        private void RemoveRun(Control parent, Control runToRemove)
        {
            try
            {
                parent.Controls.Remove(runToRemove);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Acts only on a disconnect while the row has a parent. It unhooks the event, and clears
        /// the chassis and run number so CheckRun stops invoking. It then queues removal from the
        /// polled list and takes the row out of its parent on the UI thread.
        /// </summary>
        private void _chassis_ConnectionChanged(ConnectionChangedEventArgs e)
        {
            if (_chassis != null)
            {
                if (e.Property == ConnectionState.Disconnected && this.Parent != null)
                {
                    _chassis.ConnectionChanged -= this._chassis_ConnectionChanged;

                    _chassis = null;
                    _runNumber = -1;
                    // Takes only this row out of the list walked by the shared timer.
                    ThreadPool.QueueUserWorkItem(RemoveControl, this);
                    if (this.InvokeRequired)
                        this.Invoke(new RemoveRunDelegate(RemoveRun),this.Parent, this);
                    else
                        RemoveRun(this.Parent, this);
                }
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Does the same cleanup as IDisposable.Dispose, with the list removal queued for the
            // same reason.
            if (disposing)
            {
                if (_chassis != null)
                    _chassis.ConnectionChanged -= this._chassis_ConnectionChanged;
                _chassis = null;
                _runNumber = -1;
                ThreadPool.QueueUserWorkItem(RemoveControl, this);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on a thread-pool thread; the lock makes it wait until any timer pass in progress
        /// has finished.
        /// </summary>
        private static void RemoveControl(object row)
        {
            lock (_controls)
                _controls.Remove((DataViewerRunProgress)row);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._btnGraph = new System.Windows.Forms.Button();
            this._ckRun = new System.Windows.Forms.CheckBox();
            this._panelProgress = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // _btnGraph
            // 
            this._btnGraph.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this._btnGraph.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._btnGraph.Location = new System.Drawing.Point(662, 0);
            this._btnGraph.Name = "_btnGraph";
            this._btnGraph.Size = new System.Drawing.Size(50, 22);
            this._btnGraph.TabIndex = 2;
            this._btnGraph.Text = "Graph";
            this._btnGraph.UseVisualStyleBackColor = true;
            this._btnGraph.Click += new System.EventHandler(this._btnGraph_Click);
            // 
            // _ckRun
            // 
            this._ckRun.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this._ckRun.BackColor = System.Drawing.Color.Transparent;
            this._ckRun.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this._ckRun.Location = new System.Drawing.Point(1, 0);
            this._ckRun.Name = "_ckRun";
            this._ckRun.Size = new System.Drawing.Size(195, 22);
            this._ckRun.TabIndex = 0;
            this._ckRun.Text = "WWWWWWWWWWWWWWWWWWWW";
            this._ckRun.UseVisualStyleBackColor = false;
            this._ckRun.CheckedChanged += new System.EventHandler(this._ckRun_CheckedChanged);
            // 
            // _panelProgress
            // 
            this._panelProgress.Location = new System.Drawing.Point(196, 1);
            this._panelProgress.Name = "_panelProgress";
            this._panelProgress.Size = new System.Drawing.Size(460, 20);
            this._panelProgress.TabIndex = 3;
            this._panelProgress.SizeChanged += new System.EventHandler(this._panelProgress_SizeChanged);
            // 
            // DataViewerRunProgress
            // 
            this.Controls.Add(this._panelProgress);
            this.Controls.Add(this._btnGraph);
            this.Controls.Add(this._ckRun);
            this.Name = "DataViewerRunProgress";
            this.Size = new System.Drawing.Size(715, 28);
            this.SizeChanged += new System.EventHandler(this.DataViewerRunProgress_SizeChanged);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.DataViewerRunProgress_Paint);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components = null;
        private Button _btnGraph;
        private CheckBox _ckRun;
        private Panel _panelProgress;
		/// <summary>
		/// Bar brushes and band rectangles, rebuilt by InitializeDrawingMembers whenever the panel
		/// is resized.
		/// </summary>
		private LinearGradientBrush _topBrushEmpty;
		private LinearGradientBrush _topBrushFilled;
		private Rectangle _topThirdRect;
		private LinearGradientBrush _bottomBrushEmpty;
		private LinearGradientBrush _bottomBrushFilled;
		private Rectangle _bottomRect;
        /// <summary>
        /// Bar range and position; the Minimum and Maximum setters keep _minimum &lt;= _maximum.
        /// </summary>
        private int _minimum = 0;
		private int _maximum = 0;
		private int _value = 0;
        /// <summary>
        /// Read by DataViewerRunProgress_Paint to decide whether to draw the highlight.
        /// </summary>
        private bool _selected = false;
	}
}
