/*
 * Shows a modal calibration editor for a ModuleRTD100 holding a calibration date, a due date, a
 * user span and an optional reference value. Checks live in the controls' Validating handlers.
 * These stay idle while the user edits, because the designer sets each input's CausesValidation to
 * false and every handler tests that flag. Clicking OK turns the flag on for the visible inputs,
 * runs ValidateChildren, then turns it off again, and any handler that cancels keeps the dialog
 * open. Each Validated handler copies its box's parsed number into the backing field that the
 * property getter returns.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Properties;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// Summary description for EditRTDCalData.
	/// </summary>
	public class EditRTDCalData : System.Windows.Forms.Form
	{
		private DateTime _dtMinCalDate = new DateTime(2009, 1, 1);
		private ModuleRTD100 _module;
		private System.ComponentModel.IContainer components;
		private TableLayoutPanel tableLayoutPanel1;
		private DateTimePicker _dtCalOn;
		private DateTimePicker _dtCalDue;
		private Label _lblRRef;
		private TextBox _tbUserspan;
		private TextBox _tbRRef;
		private Button _btnUserspanWizard;
		private Button _btnOK;
        private Button _btnCancel;
        private DateTime _initialCalOn;
        /// <summary>
        /// These bounds are used both in the range checks and, with two decimals, in the error
        /// text. Because they are public, callers can change them before showing the dialog.
        /// </summary>
        public float MinUserspan = 0.95F;
		public float MaxUserspan = 1.05F;
		private float _userSpan = 1.0F;
		public float MinRRef = 495F;
		public float MaxRRef = 505F;
		private float _RRef = 500.0F;
		public EditRTDCalData(ModuleRTD100 module)
		{
			_module = module;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Replaces the designer's 1969 minimum with the default minimum calibration date.
			_dtCalDue.MinDate = _dtMinCalDate;
			_dtCalOn.MinDate = _dtMinCalDate;
            _initialCalOn = _module.CalibrationDate;
		}

		private void _btnOK_Click(object sender, System.EventArgs e)
		{
			try  						 
			{
				// Hidden inputs keep the flag off, so hiding the reference row through ShowRRef
				// also takes it out of validation.
				_dtCalDue.CausesValidation = _dtCalDue.Visible;
				_dtCalOn.CausesValidation = _dtCalOn.Visible;
				_tbUserspan.CausesValidation = _tbUserspan.Visible;
				_tbRRef.CausesValidation = _tbRRef.Visible;
				// ValidateChildren returns false when any Validating handler sets Cancel;
				// DialogResult then stays unset and the dialog remains open.
				if (ValidateChildren())
				{
					DialogResult = DialogResult.OK;
				}
			}
			finally
			{
				// The finally block restores the flags even if a handler throws, so later focus
				// changes do not rerun the checks.
				_dtCalDue.CausesValidation = false;
				_dtCalOn.CausesValidation = false;
				_tbUserspan.CausesValidation = false;
				_tbRRef.CausesValidation = false;
			}
		}



		private void _btnCancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		public DateTime MinCalDate
		{
			set
			{
				this._dtMinCalDate = value;
				this._dtCalDue.MinDate = value;
				this._dtCalOn.MinDate = value;
			}
			get
			{
				return _dtMinCalDate;
			}
		}

		public DateTime CalOn
		{
			set
			{
				this._dtCalOn.Value = value;
			}
			get
			{
				return this._dtCalOn.Value;
			}
		}
		public DateTime CalDue
		{
			set
			{
				this._dtCalDue.Value = value;
			}
			get
			{
				return this._dtCalDue.Value;
			}
		}

		public float UserSpan
		{
			set
			{
				_userSpan = value;
				_tbUserspan.Text = _userSpan.ToString("F05");
			}
			get
			{
				return _userSpan;
			}
		}

		public float RRef
		{			
			set
			{	
				_RRef = value;	
				_tbRRef.Text = _RRef.ToString("F05");
			}
			get
			{
				return _RRef;
			}
		}
		
		/// <summary>
		/// The getter reports the label's visibility, which the setter keeps in step with the text
		/// box.
		/// </summary>
		public bool ShowRRef
		{
			set
			{
				_lblRRef.Visible = value;
				_tbRRef.Visible = value;
			}
			get
			{
				return _lblRRef.Visible;
			}
		}

		/// <summary>
		/// Only the minimum date is checked here, and ordering against the due date is left to
		/// _dtCalDue_Validating.
		/// </summary>
		private void _dtCalOn_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if( _dtCalOn.CausesValidation )
			{
				if( _dtCalOn.Value < MinCalDate )
				{
					TalviTro.Show("Please enter a date greater than " + _dtMinCalDate.ToShortDateString(), "Calibration Date", MessageBoxButtons.OK); 
					_dtCalOn.Focus();
					e.Cancel = true;
				}
			}
		}

		private void _dtCalDue_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if( _dtCalDue.CausesValidation )
			{
				if( _dtCalDue.Value < MinCalDate )
				{   
					TalviTro.Show("Please enter a date greater than " + _dtMinCalDate.ToShortDateString(), "Calibration Date", MessageBoxButtons.OK); 
					_dtCalDue.Focus();
					e.Cancel = true;
				} 
				else if( _dtCalDue.Value <= _dtCalOn.Value )
				{
					TalviTro.Show("Calibration Due date must be after Calibration On date.", "Calibration Due", MessageBoxButtons.OK);
					e.Cancel = true;
				}
			}	
		}


		private void _tbUserspan_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(_tbUserspan.CausesValidation)
			{
				string sMsg = string.Empty;
				try 
				{
					// Convert.ToSingle follows the current culture, and empty or non-numeric text
					// raises FormatException. An out-of-range value is turned into the same
					// exception, so every failure produces one shared message.
					float fVal = Convert.ToSingle(_tbUserspan.Text);
					if ((fVal < MinUserspan) || (fVal > MaxUserspan))
					{
						throw new FormatException();
					}
				} 
				catch (FormatException)
				{
					sMsg = string.Format(Resources.InvalidUserspanFormat, _tbUserspan.Text, MinUserspan.ToString("F2"), MaxUserspan.ToString("F2"));
				}
				catch (OverflowException)
				{
					sMsg = string.Format(Resources.InvalidUserspanFormat, _tbUserspan.Text, MinUserspan.ToString("F2"), MaxUserspan.ToString("F2"));
				}
				finally
				{
					// sMsg stays empty only when parsing and the range test both passed. Otherwise
					// the text is selected and focused so the user can retype it.
					if (string.Empty != sMsg)
					{
						e.Cancel = true;
						TalviTro.Show(sMsg, Text, MessageBoxButtons.OK);
						_tbUserspan.SelectAll();
						_tbUserspan.Focus();
					}
				}
			}
		}


		/// <summary>
		/// This runs only when Validating was not cancelled, so the parse normally succeeds; if it
		/// fails, the earlier _userSpan is kept.
		/// </summary>
		private void _tbUserspan_Validated(object sender, System.EventArgs e)
		{
			// grap the value from the textbox and put it directly into _userSpan
			try 
			{
				_userSpan = Convert.ToSingle(_tbUserspan.Text);
			} 
			catch (Exception) {}

		}

		private void _tbRRef_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(_tbRRef.CausesValidation)
			{
				string sMsg = string.Empty;
				try 
				{
					float fVal = Convert.ToSingle(_tbRRef.Text);
					// The default bounds accept 495 to 505 inclusive, so the default 500 passes
					// and 494.9 is rejected.
					if ((fVal < MinRRef) || (fVal > MaxRRef))
					{
						throw new FormatException();
					}
				} 
				catch (FormatException)
				{
					sMsg = string.Format(Resources.InvalidRRefFormat, _tbRRef.Text, MinRRef.ToString("F2"), MaxRRef.ToString("F2"));
				}
				catch (OverflowException)
				{
					sMsg = string.Format(Resources.InvalidRRefFormat, _tbRRef.Text, MinRRef.ToString("F2"), MaxRRef.ToString("F2"));
				}
				finally
				{
					if (string.Empty != sMsg)
					{
						TalviTro.Show(sMsg, Text, MessageBoxButtons.OK);
						_tbRRef.SelectAll();
						_tbRRef.Focus();
						e.Cancel = true;
					}
				}
			}
		}


		/// <summary>
		/// Like the user span, a failed parse leaves the earlier _RRef in place.
		/// </summary>
		private void _tbRRef_Validated(object sender, System.EventArgs e)
		{
			// grap the value from the textbox and put it directly into _RRef
			try 
			{
				_RRef = Convert.ToSingle(_tbRRef.Text);
			} 
			catch (Exception) {}
		}

        /// <summary>
        /// When the calibration date differs from the module's stored date, the due date becomes
        /// one year later, and this also happens when CalOn is set from code. AddYears clamps the
        /// day, so 29 February 2012 gives 28 February 2013.
        /// </summary>
        private void OnDtCalDateValueChanged(object sender, EventArgs args)
        {
            if(_initialCalOn != CalOn)
            {
                CalDue = CalOn.AddYears(1);
            }               
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditRTDCalData));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this._lblRRef = new System.Windows.Forms.Label();
            this._dtCalOn = new System.Windows.Forms.DateTimePicker();
            this._dtCalDue = new System.Windows.Forms.DateTimePicker();
            this._tbRRef = new System.Windows.Forms.TextBox();
            this._btnUserspanWizard = new System.Windows.Forms.Button();
            this._tbUserspan = new System.Windows.Forms.TextBox();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label9 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label11 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label3 = new System.Windows.Forms.Label();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label9
            // 
            resources.ApplyResources(label9, "label9");
            label9.Name = "label9";
            // 
            // label11
            // 
            resources.ApplyResources(label11, "label11");
            label11.Name = "label11";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this._lblRRef, 0, 3);
            this.tableLayoutPanel1.Controls.Add(label9, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this._dtCalOn, 1, 0);
            this.tableLayoutPanel1.Controls.Add(label11, 0, 1);
            this.tableLayoutPanel1.Controls.Add(label3, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this._dtCalDue, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this._tbRRef, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this._btnUserspanWizard, 2, 2);
            this.tableLayoutPanel1.Controls.Add(this._tbUserspan, 1, 2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _lblRRef
            // 
            resources.ApplyResources(this._lblRRef, "_lblRRef");
            this._lblRRef.Name = "_lblRRef";
            // 
            // _dtCalOn
            // 
            resources.ApplyResources(this._dtCalOn, "_dtCalOn");
            this._dtCalOn.CausesValidation = false;
            this._dtCalOn.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this._dtCalOn.MaxDate = new System.DateTime(2050, 12, 31, 0, 0, 0, 0);
            this._dtCalOn.MinDate = new System.DateTime(1969, 12, 31, 0, 0, 0, 0);
            this._dtCalOn.Name = "_dtCalOn";
            this._dtCalOn.Validating += new System.ComponentModel.CancelEventHandler(this._dtCalOn_Validating);
            this._dtCalOn.ValueChanged += OnDtCalDateValueChanged;
            // 
            // _dtCalDue
            // 
            resources.ApplyResources(this._dtCalDue, "_dtCalDue");
            this._dtCalDue.CausesValidation = false;
            this._dtCalDue.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this._dtCalDue.MaxDate = new System.DateTime(2050, 12, 31, 0, 0, 0, 0);
            this._dtCalDue.MinDate = new System.DateTime(1969, 12, 31, 0, 0, 0, 0);
            this._dtCalDue.Name = "_dtCalDue";
            this._dtCalDue.Validating += new System.ComponentModel.CancelEventHandler(this._dtCalDue_Validating);
            // 
            // _tbRRef
            // 
            resources.ApplyResources(this._tbRRef, "_tbRRef");
            this._tbRRef.CausesValidation = false;
            this._tbRRef.Name = "_tbRRef";
            this._tbRRef.Validating += new System.ComponentModel.CancelEventHandler(this._tbRRef_Validating);
            this._tbRRef.Validated += new System.EventHandler(this._tbRRef_Validated);
            // 
            // _btnUserspanWizard
            // 
            resources.ApplyResources(this._btnUserspanWizard, "_btnUserspanWizard");
            this._btnUserspanWizard.Name = "_btnUserspanWizard";
            this._btnUserspanWizard.UseVisualStyleBackColor = true;
            // 
            // _tbUserspan
            // 
            resources.ApplyResources(this._tbUserspan, "_tbUserspan");
            this._tbUserspan.CausesValidation = false;
            this._tbUserspan.Name = "_tbUserspan";
            this._tbUserspan.Validating += new System.ComponentModel.CancelEventHandler(this._tbUserspan_Validating);
            this._tbUserspan.Validated += new System.EventHandler(this._tbUserspan_Validated);
            // 
            // _btnOK
            // 
            resources.ApplyResources(this._btnOK, "_btnOK");
            this._btnOK.Name = "_btnOK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this._btnCancel, "_btnCancel");
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // EditRTDCalData
            // 
            this.AcceptButton = this._btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ControlBox = false;
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditRTDCalData";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
		#endregion

    }
}
