/*
 * Shows a modal calibration editor for a ModuleMA20: a calibration date, a due date, and an offset
 * and user span for both the milliamp and the VDC input. Callers fill the dialog through its
 * properties, whose setters write formatted text into the boxes, and they read the same properties
 * back after it closes. The OK handler parses and range-checks every box and both dates. Only when
 * all of them pass does it copy the parsed numbers into the backing fields and set DialogResult.
 * Moving the calibration date away from the module's stored date resets the due date to one year
 * later.
 */
using System;
using System.Resources;
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Properties;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// Summary description for EditMA20CalData.
	/// </summary>
	public class EditMA20CalData : System.Windows.Forms.Form
	{
		/// <summary>
		/// This is the lowest date either picker accepts. The constructor and MinCalDate push it
		/// onto both pickers, replacing the 1969 minimum set in InitializeComponent.
		/// </summary>
		private DateTime _dtMinCalDate = new DateTime(2009, 1, 1);
		private ModuleMA20 _module;
		private IContainer components;
		private DateTimePicker _dtCalOn;
		private DateTimePicker _dtCalDue;
		private TextBox _tbUserspan_mA;
		private TextBox _tbOffset_mA;
		private Button _btnUserspanWizard;
		private Button _btnOK;
        private Button _btnCancel;
        private DateTime _initialCalOn;
        private Button button1;
        /// <summary>
        /// These back the four numeric getters and change only through the setters or a successful
        /// OK, never while the user types, so after Cancel the getters return what the caller set.
        /// </summary>
        private float _userSpan_mA = 1.0F;
		private float _userSpan_VDC = 1.0F;
		private float _offset_mA = 0.0F;
		private float _offset_VDC = 0.0F;
		private TextBox _tbUserspan_VDC;
		private TextBox _tbOffset_VDC;
		/// <summary>
		/// The module must not be null, because its CalibrationDate is read once the controls exist
		/// and OnDtCalDateValueChanged compares against that stored date.
		/// </summary>
		public EditMA20CalData( ModuleMA20 module )
		{
			_module = module;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			_dtCalDue.MinDate = _dtMinCalDate;
			_dtCalOn.MinDate = _dtMinCalDate;
            _initialCalOn = _module.CalibrationDate;
		}

		private void _btnOK_Click(object sender, System.EventArgs e)
		{
			float offsetVDC, userSpanVDC, offsetmA, userSpanmA;
			// The checks run left to right and stop at the first failure, so the user sees one
			// message per click and nothing is stored until every box and both dates pass.
			if( ValidateOffset( _tbOffset_VDC.Text, out offsetVDC ) && ValidateUserspan( _tbUserspan_VDC.Text, out userSpanVDC ) 
				&& ValidateOffset( this._tbOffset_mA.Text, out offsetmA ) && ValidateUserspan( _tbUserspan_mA.Text, out userSpanmA )
				&& ValidateCalDates( _dtCalOn.Value, _dtCalDue.Value ) )
			{
				_offset_VDC = offsetVDC;
				_userSpan_VDC = userSpanVDC;
				_offset_mA = offsetmA;
				_userSpan_mA = userSpanmA;
				this.CalDue = this._dtCalDue.Value;
				this.CalOn = this._dtCalOn.Value;
				this.DialogResult = DialogResult.OK;
			}
		}



		private void _btnCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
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
				return this._dtMinCalDate;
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

		public float UserSpan_mA
		{
			set
			{
				this._userSpan_mA = value;
				// F05 shows five decimals, so 1.0 appears as 1.00000, while the offsets use F03
				// and show 0.000.
				this._tbUserspan_mA.Text = this._userSpan_mA.ToString( "F05" );
			}
			get
			{
				return _userSpan_mA;
			}
		}
		public float Offset_mA
		{
			set
			{
				this._offset_mA = value;
				this._tbOffset_mA.Text = _offset_mA.ToString( "F03" );
			}
			get
			{
				return this._offset_mA;
			}
		}
		public float UserSpan_VDC
		{
			set
			{
				this._userSpan_VDC = value;
				this._tbUserspan_VDC.Text = this._userSpan_VDC.ToString( "F05" );
			}
			get
			{
				return _userSpan_VDC;
			}
		}
		public float Offset_VDC
		{
			set
			{
				this._offset_VDC = value;
					this._tbOffset_VDC.Text = this._offset_VDC.ToString( "F03" );
			}
			get
			{
				return this._offset_VDC;
			}
		}

		private bool ValidateOffset( string offsetText, out float offset )
		{
			// float.TryParse follows the current culture's decimal separator, and the range is
			// inclusive, so both -1.000 and 1.000 are accepted.
			bool Results = float.TryParse( offsetText, out offset ) &&	-1.0F <= offset && offset <= 1.0F;
			if (!Results)
			{
				TalviTro.Show( string.Format( Resources.InvalidOffsetFormat, offsetText, (-1.0F).ToString("F3"), 1.0F.ToString("F3")));
			
			}
			return Results;
		}
		private bool ValidateUserspan( string userspanText, out float userspan )
		{
			// Text such as 1.06 parses but fails the inclusive 0.95 to 1.05 test, and it gets the
			// same message as text that does not parse.
			bool Results = float.TryParse( userspanText, out userspan) &&	0.95F <= userspan && userspan <= 1.05F;
			
			if (!Results)
			{
				TalviTro.Show(string.Format( Resources.InvalidUserspanFormat, userspanText, 0.95F.ToString("F2"), 1.05F.ToString("F2")));
			}
			return Results;
		}

		private bool ValidateCalDates( DateTime calOn, DateTime calDue )
		{
			if( calOn < this.MinCalDate )
			{
				TalviTro.Show("Please enter a date greater than " + _dtMinCalDate.ToShortDateString(), "Calibration Date", MessageBoxButtons.OK); 
				return false;
			}
			if( calDue < this.MinCalDate )
			{   
				TalviTro.Show("Please enter a date greater than " + _dtMinCalDate.ToShortDateString(), "Calibration Due", MessageBoxButtons.OK); 
				return false;
			} 
			// An equal due date is rejected too, so the due date must be strictly later than the
			// calibration date.
			if( calDue <= calOn )
			{
				TalviTro.Show("Calibration Due date must be after Calibration On date.", "Calibration Date", MessageBoxButtons.OK);
				return false;
			}
			return true;
		}

		private void EditMA20CalData_Load(object sender, System.EventArgs e)
		{
		
		}

        private void OnDtCalDateValueChanged(object sender, EventArgs args)
        {
            // Any change away from the module's stored date overwrites the due date, including a
            // CalOn set from code; for example, 10 March 2015 gives 10 March 2016. A caller
            // setting both dates must set CalOn before CalDue.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditMA20CalData));
            this._dtCalOn = new System.Windows.Forms.DateTimePicker();
            this._dtCalDue = new System.Windows.Forms.DateTimePicker();
            this._tbOffset_mA = new System.Windows.Forms.TextBox();
            this._tbUserspan_mA = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this._tbUserspan_VDC = new System.Windows.Forms.TextBox();
            this._tbOffset_VDC = new System.Windows.Forms.TextBox();
            this._btnUserspanWizard = new System.Windows.Forms.Button();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label9 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label11 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label lblOffset = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label3 = new System.Windows.Forms.Label();
            System.Windows.Forms.TableLayoutPanel tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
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
            // lblOffset
            // 
            resources.ApplyResources(lblOffset, "_lblOffset");
            lblOffset.Name = "_lblOffset";
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(lblOffset, 2, 2);
            tableLayoutPanel1.Controls.Add(label9, 0, 0);
            tableLayoutPanel1.Controls.Add(this._dtCalOn, 1, 0);
            tableLayoutPanel1.Controls.Add(label11, 0, 1);
            tableLayoutPanel1.Controls.Add(this._dtCalDue, 1, 1);
            tableLayoutPanel1.Controls.Add(label1, 1, 2);
            tableLayoutPanel1.Controls.Add(this._tbOffset_mA, 2, 3);
            tableLayoutPanel1.Controls.Add(this._tbUserspan_mA, 1, 3);
            tableLayoutPanel1.Controls.Add(label2, 0, 3);
            tableLayoutPanel1.Controls.Add(label3, 0, 4);
            tableLayoutPanel1.Controls.Add(this.button1, 3, 4);
            tableLayoutPanel1.Controls.Add(this._tbUserspan_VDC, 1, 4);
            tableLayoutPanel1.Controls.Add(this._tbOffset_VDC, 2, 4);
            tableLayoutPanel1.Controls.Add(this._btnUserspanWizard, 3, 3);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _dtCalOn
            // 
            resources.ApplyResources(this._dtCalOn, "_dtCalOn");
            tableLayoutPanel1.SetColumnSpan(this._dtCalOn, 2);
            this._dtCalOn.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this._dtCalOn.MaxDate = new System.DateTime(2050, 12, 31, 0, 0, 0, 0);
            this._dtCalOn.MinDate = new System.DateTime(1969, 12, 31, 0, 0, 0, 0);
            this._dtCalOn.Name = "_dtCalOn";
            this._dtCalOn.ValueChanged += OnDtCalDateValueChanged;
            // 
            // _dtCalDue
            // 
            resources.ApplyResources(this._dtCalDue, "_dtCalDue");
            tableLayoutPanel1.SetColumnSpan(this._dtCalDue, 2);
            this._dtCalDue.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this._dtCalDue.MaxDate = new System.DateTime(2050, 12, 31, 0, 0, 0, 0);
            this._dtCalDue.MinDate = new System.DateTime(1969, 12, 31, 0, 0, 0, 0);
            this._dtCalDue.Name = "_dtCalDue";
            // 
            // _tbOffset_mA
            // 
            resources.ApplyResources(this._tbOffset_mA, "_tbOffset_mA");
            this._tbOffset_mA.Name = "_tbOffset_mA";
            // 
            // _tbUserspan_mA
            // 
            resources.ApplyResources(this._tbUserspan_mA, "_tbUserspan_mA");
            this._tbUserspan_mA.Name = "_tbUserspan_mA";
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // _tbUserspan_VDC
            // 
            resources.ApplyResources(this._tbUserspan_VDC, "_tbUserspan_VDC");
            this._tbUserspan_VDC.Name = "_tbUserspan_VDC";
            // 
            // _tbOffset_VDC
            // 
            resources.ApplyResources(this._tbOffset_VDC, "_tbOffset_VDC");
            this._tbOffset_VDC.Name = "_tbOffset_VDC";
            // 
            // _btnUserspanWizard
            // 
            resources.ApplyResources(this._btnUserspanWizard, "_btnUserspanWizard");
            this._btnUserspanWizard.Name = "_btnUserspanWizard";
            this._btnUserspanWizard.UseVisualStyleBackColor = true;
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
            resources.ApplyResources(this._btnCancel, "_btnCancel");
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // EditMA20CalData
            // 
            this.AcceptButton = this._btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ControlBox = false;
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditMA20CalData";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.EditMA20CalData_Load);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
		#endregion
	}
}
