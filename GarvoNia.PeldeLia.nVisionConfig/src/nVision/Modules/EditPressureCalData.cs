/*
 * Dialog that edits a pressure module's calibration dates, userspan and user offset. Every input
 * starts with CausesValidation off, so moving focus checks nothing; the OK click switches it on
 * for visible inputs, runs ValidateChildren and then switches it back off. The offset is held in
 * PSIG, while its text box shows it in a chosen display unit; typing, changing the unit, loading
 * and the wizard each convert between the two. A caller should set UserOffset and
 * OffsetDisplayUnit before showing the form, because Load builds the offset text and unit list
 * from them. The wizard hands its results back through its Properties dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Common;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using GarvoNia.LanroVio.Wizard;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	public partial class EditPressureCalData : Form
	{
		/// <summary>
		/// Earliest date accepted by both pickers; Load and the MinCalDate setter apply it, and the
		/// date Validating handlers reject anything before it.
		/// </summary>
		private System.DateTime _dtMinCalDate = new DateTime(2009,1,1);
		private ModulePressure _module;
		
		/// <summary>
		/// Inclusive userspan bounds checked by _tbUserspan_Validating.
		/// </summary>
		public float MinUserspan = 0.95f;
		public float MaxUserspan = 1.05f;

		/// <summary>
		/// Userspan returned to the caller; only a passing validation or the wizard updates it, so
		/// it stays 1.0 until one of them runs.
		/// </summary>
		private float _userSpan = 1.0f;

		/// <summary>
		/// Offset bounds in PSIG; _tbOffset_Validating converts them into the display unit before
		/// comparing.
		/// </summary>
		public float MinOffset = -1.0f;
		public float MaxOffset = 1.0f;

		/// <summary>
		/// Date the module held at construction, so OnDtCalDateValueChanged can tell a real edit
		/// from the starting value.
		/// </summary>
		private DateTime _initialCalOn;
		private double _userOffset;
		/// <summary>
		/// Null until the caller sets it or Load falls back to the module's default unit.
		/// </summary>
		private Unit _offsetDisplayUnit;
		
		public EditPressureCalData( ModulePressure module )
		{
			_module = module;
			InitializeComponent();
			_initialCalOn = _module.CalibrationDate;
		}
		
		private void _btnOK_Click( object sender, EventArgs e )
		{
			try
			{
				// Handlers skip their checks while this flag is off, so hidden inputs, such as a
				// hidden offset box, are never checked.
				_dtCalDue.CausesValidation = _dtCalDue.Visible;
				_dtCalOn.CausesValidation = _dtCalOn.Visible;
				_tbUserspan.CausesValidation = _tbUserspan.Visible;
				_tbOffset.CausesValidation = _tbOffset.Visible;
				_cbOffsetUnits.Visible = _tbOffset.Visible;

				// Any handler that cancels keeps the dialog open; on success the Validated
				// handlers store the userspan and offset before the dialog closes.
				if (ValidateChildren())
				{
					DialogResult = DialogResult.OK;
				}
			}
			finally
			{
				// Restored even if a handler throws, so later focus changes raise no messages.
				_dtCalDue.CausesValidation = false;
				_dtCalOn.CausesValidation = false;
				_tbUserspan.CausesValidation = false;
				_tbOffset.CausesValidation = false;
			}
		}
		
		private void _btnCancel_Click( object sender, EventArgs e )
		{
			DialogResult = DialogResult.Cancel;
		}

		public DateTime MinCalDate
		{
			get
			{
				return _dtMinCalDate;
			}
			set
			{
				_dtMinCalDate = value;
				_dtCalDue.MinDate = value;
				_dtCalOn.MinDate = value;
			}
		}

		public DateTime CalOn
		{
			get
			{
				return _dtCalOn.Value;
			}
			set
			{
				_dtCalOn.Value = value;
			}
		}

		public DateTime CalDue
		{
			get
			{
				return _dtCalDue.Value;
			}
			set
			{
				_dtCalDue.Value = value;
			}
		}

		public float UserSpan
		{
			get
			{
				return _userSpan;
			}
		}

		public double UserOffset
		{
			get
			{
				return _userOffset;
			}
			set
			{
				_userOffset = value;
			}
		}

		public bool ShowUserOffset
		{
			get
			{
				return _lblOffset.Visible;
			}
			set
			{
				_lblOffset.Visible = value;
				_tbOffset.Visible = value;
				_cbOffsetUnits.Visible = value;
			}
		}

		private void _dtCalOn_Validating( object sender, CancelEventArgs e )
		{
			if (_dtCalOn.CausesValidation)
			{
				if (_dtCalOn.Value < MinCalDate )
				{
					TalviTro.Show("Please enter a date greater than " + this._dtMinCalDate.ToShortDateString(), "Calibration Date", MessageBoxButtons.OK);
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Value includes the time of day, so a due date equal to the calibration date and time is
		/// rejected by the &lt;= test.
		/// </summary>
		private void _dtCalDue_Validating( object sender, CancelEventArgs e )
		{
			if (_dtCalDue.CausesValidation)
			{
				if (_dtCalDue.Value < MinCalDate )
				{
					TalviTro.Show("Please enter a date greater than " + this._dtMinCalDate.ToShortDateString(), "Calibration Date", MessageBoxButtons.OK);
					e.Cancel = true;
				}
				else if ( _dtCalDue.Value <= _dtCalOn.Value )
				{
					TalviTro.Show("Calibration Due date must be after Calibration On date.", "Calibration Due", MessageBoxButtons.OK);
					e.Cancel = true;
				}
			}
		}

		private void _tbUserspan_Validating( object sender, CancelEventArgs e )
		{
			if ( _tbUserspan.CausesValidation )
			{
				string error = string.Empty;
				try
				{
					// Out-of-range values are rethrown as FormatException so bad text and bad
					// values share one message; for example 1.06 is above 1.05 and is refused.
					float value = Convert.ToSingle( _tbUserspan.Text );
					if ( value < MinUserspan || value > MaxUserspan)
						throw new FormatException();
				}
				catch( FormatException )
				{
					error = string.Format( Resources.InvalidUserspanFormat, _tbUserspan.Text, MinUserspan.ToString("F2") , MaxUserspan.ToString("F2") );
				}
				catch( OverflowException )
				{
					error = string.Format( Resources.InvalidUserspanFormat, _tbUserspan.Text, MinUserspan.ToString("F2") , MaxUserspan.ToString("F2") );
				}
				finally
				{
					if ( string.Empty != error )
					{
						e.Cancel = true;
						TalviTro.Show( error, Text, MessageBoxButtons.OK );
					}
				}
			}
		}

		private void _tbUserspan_Validated( object sender, EventArgs e )
		{
			try
			{
				// A parse failure is swallowed and the previous userspan is kept.
				_userSpan = Convert.ToSingle( _tbUserspan.Text );
			}
			catch {}
		}

		private void _tbOffset_Validating( object sender, System.ComponentModel.CancelEventArgs e )
		{
			if ( _tbOffset.CausesValidation )
			{
				// Limits and input are rounded to the module's precision for the display unit; if
				// the limits come out as ±1.00 at precision 2, then 1.004 rounds to 1.00 and
				// passes while 1.006 rounds to 1.01 and fails.
				int precision = _module.GetPrecision( this._offsetDisplayUnit.Value );
				double minVal = Math.Round( Unit.Convert( MinOffset, Unit.Units.PSIG, this._offsetDisplayUnit.Value ), precision );
				double maxVal = Math.Round( Unit.Convert( MaxOffset, Unit.Units.PSIG, this._offsetDisplayUnit.Value ), precision );
				string error = string.Empty;
				try
				{
					double val = Convert.ToDouble( _tbOffset.Text );
					val = Math.Round( val, precision );

					if ( val < minVal || val > maxVal )
						throw new FormatException();
				}
				catch( FormatException )
				{
					try
					{
						// If the resource format cannot be applied, a fixed message is used
						// instead.
						error = string.Format( Resources.InvalidOffsetFormatWithUnits, _tbOffset.Text, minVal.ToString(), maxVal.ToString(), _offsetDisplayUnit.ShortName );
					}
					catch
					{
						error = "Offset value is invalid.";
					}
				}
				catch( OverflowException )
				{
					try
					{
						error = string.Format( Resources.InvalidOffsetFormatWithUnits, _tbOffset.Text, minVal.ToString(), maxVal.ToString(), _offsetDisplayUnit.ShortName );
					}
					catch
					{
						error = "Offset value is invalid.";
					}
				}
				finally
				{
					if ( string.Empty != error )
					{
						TalviTro.Show( error, Text, MessageBoxButtons.OK );
						e.Cancel = true;
					}
				}
			}
		}

		private void _tbOffset_Validated( object sender, EventArgs e )
		{
			try
			{
				// Only text the user typed is read back, so a value shown from the PSIG figure
				// doesn't replace it with its rounded form.
				if( _tbOffset.Modified )
					_userOffset =(float)Unit.Convert((double)Convert.ToSingle( _tbOffset.Text ), this._offsetDisplayUnit.Value, Unit.Units.PSIG );
			}
			catch {}
		}

		private void _btnUserspanWizard_Click( object sender, EventArgs e )
		{
			// Steps depend on the module type; the module and the current unit go in through
			// Properties, and SelectedUnit, UserOffset and Userspan come back out.
			WizardForm wlf = new WizardForm();
			wlf.Owner = this;

			wlf.Properties[ "Module" ] = _module;
			if ( _module is ModuleBARO )
			{
				wlf.AddStep( new GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration.WizardBAROStart() );
				wlf.AddStep( new WizardBAROChooseMethod() );
				wlf.AddStep( new WizardBAROSetPoint( Resources.BAROWizardOnePointTitle, Resources.BAROWizardOnePointInstructions, 14.503684f, this._module.DefaultUnit.Value, WizardBAROChooseMethod.BAROCalMode.OnePoint ) );
				wlf.AddStep( new WizardBAROSetPoint( Resources.BAROWizardTwoPointTitle, Resources.BAROWizardTwoPointLoInstructions, 10.152579f, _module.DefaultUnit.Value, WizardBAROChooseMethod.BAROCalMode.TwoPoint ) );
				wlf.AddStep( new WizardBAROSetPoint( Resources.BAROWizardTwoPointTitle, Resources.BAROWizardTwoPointHiInstructions, 15.954052f, _module.DefaultUnit.Value, WizardBAROChooseMethod.BAROCalMode.TwoPoint ) );
				wlf.AddStep( new WizardBAROFinish() );
			}
			else
			{
				// Set points at half and full MaxRange, expressed in the module's default unit.
				float val1 = _module.MaxRange/2;
				float val2 = _module.MaxRange;

				wlf.AddStep( new WizardPressureCalibrationStart() );
				wlf.AddStep( new WizardPressureCalibrationVent() );
				wlf.AddStep( new WizardPressureCalibrationSetPoint( Resources.PressureUserspanMidpointTitle, Resources.PressureUserspanMidpointInstructions, val1, this._module.DefaultUnit.Value ) );
				wlf.AddStep( new WizardPressureCalibrationSetPoint( Resources.PressureUserspanFullscaleTitle, Resources.PressureUserspanFullScaleInstructions, val2, this._module.DefaultUnit.Value ) );
				wlf.AddStep( new WizardPressureCalibrationFinish() );
			}

			wlf.Properties[ "SelectedUnit" ] = this._cbOffsetUnits.SelectedItem;

			if( DialogResult.OK == wlf.ShowDialog() )
			{
				Unit val = wlf.Properties[ "SelectedUnit" ] as Unit;
				if( null != val )
				{
					this._cbOffsetUnits.SelectedItem = val;
					this._offsetDisplayUnit = val;
				}
				else
				{
					// Without a unit from the wizard, the current combo choice is used to format
					// the offset.
					val = this._cbOffsetUnits.SelectedItem as Unit;
				}

				if( wlf.Properties.ContainsKey( "UserOffset" ) )
				{
					this._userOffset = (float)wlf.Properties[ "UserOffset" ];
					// The wizard's offset is in PSIG and is shown at the module's precision for
					// the display unit.
					float offsetInDisplayUnit = (float)Unit.Convert( this._userOffset, Unit.Units.PSIG, val.Value );
					this._tbOffset.Text = offsetInDisplayUnit.ToString( "f" + this._module.GetPrecision( val.Value ).ToString() );
				}

				if( wlf.Properties.ContainsKey( "Userspan" ) )
				{
					this._userSpan = (float)wlf.Properties[ "Userspan" ];
					this._tbUserspan.Text = this._userSpan.ToString( "f5" );
				}
			}
		}

		private void _cbOffsetUnits_SelectionChangeCommitted( object sender, EventArgs e )
		{
			try
			{
				// An untyped offset is converted from the stored PSIG value; a typed one is read
				// in the old unit and, after conversion, becomes the new PSIG value. Text that
				// fails to parse lands in the catch, which puts the previous unit back.
				if( !this._offsetDisplayUnit.Equals( (Unit)this._cbOffsetUnits.SelectedItem))
				{
					double offsetInDisplayUnit = this._userOffset;
					Unit.Units offsetInDisplayUnitUnits = Unit.Units.PSIG;
					Unit.Units selectedUnitUnits = ( (Unit)this._cbOffsetUnits.SelectedItem ).Value;
					bool isModified = this._tbOffset.Modified;
					if( isModified )
					{
						offsetInDisplayUnit = Convert.ToDouble( this._tbOffset.Text );
						offsetInDisplayUnitUnits = this._offsetDisplayUnit.Value;
					}

					offsetInDisplayUnit = Unit.Convert( offsetInDisplayUnit, offsetInDisplayUnitUnits, selectedUnitUnits );
					this._tbOffset.Text = offsetInDisplayUnit.ToString( "f" + this._module.GetPrecision( selectedUnitUnits ).ToString() );
					this._offsetDisplayUnit = (Unit)this._cbOffsetUnits.SelectedItem;
					if( isModified )
						this._userOffset = Unit.Convert( offsetInDisplayUnit, this._offsetDisplayUnit.Value, Unit.Units.PSIG );
				}
			}
			catch
			{
				this._cbOffsetUnits.SelectedItem = this._offsetDisplayUnit;
			}
		}

		public Unit OffsetDisplayUnit
		{
			get
			{
				return this._offsetDisplayUnit;
			}
			set
			{
				this._offsetDisplayUnit = value;
			}
		}

		private void EditPressureCalData_Load(object sender, System.EventArgs e)
		{
			// Must run before the offset text is built, which dereferences this unit.
			if( null == this._offsetDisplayUnit )
				this._offsetDisplayUnit = this._module.DefaultUnit;

			// Only BARO modules keep the wizard button.
			if( !( this._module is ModuleBARO ) )
				this._btnUserspanWizard.Enabled = this._btnUserspanWizard.Visible = false;

			this._dtCalDue.MinDate = this._dtMinCalDate;
			this._dtCalOn.MinDate = this._dtMinCalDate;
			this._tbUserspan.Text = this._module.UserSpan.ToString( "f5" );
			this._tbOffset.Text = Unit.Convert( this._userOffset, Unit.Units.PSIG, this._offsetDisplayUnit.Value ).ToString( "f" + this._module.GetPrecision( this._offsetDisplayUnit.Value ).ToString() );

			// The combo is bound to a copy of the module's enabled units.
			List<Unit> enabledUnits = new List<Unit>( this._module.EnabledUnits );
			this._cbOffsetUnits.DataSource = enabledUnits;
			// By code and bit, through a plain Unit: a user-unit default unit still holds the values
			// read at connect, which the module's edited user unit no longer equals.
			this._cbOffsetUnits.SelectedItem = new Unit( this._offsetDisplayUnit );
		}

		private void OnDtCalDateValueChanged(object sender, EventArgs args)
		{
			// Any calibration date other than the starting one sets the due date to a year later;
			// for example a new date moves the due date to the same day one year on.
			if (_initialCalOn != this.CalOn)
			{
				CalDue = CalOn.AddYears(1);
			}
		}
	}
}
