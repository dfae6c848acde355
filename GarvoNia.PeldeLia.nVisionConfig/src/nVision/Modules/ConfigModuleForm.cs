using System;
using System.Windows.Forms;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.FormPlugin;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Modules.nVisionModules;
using System.Timers;
using System.ComponentModel;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
    public class ConfigModuleForm : CrystalPluginForm, IConfigModuleInit
    {
        #region Fields

        protected FirmwareManager _firmwareManager;
        /// <summary>
        /// Fixed earliest calibration date shared by the module forms: 1 January 2009.
        /// </summary>
        protected DateTime kDateMinCal = new DateTime( 2009, 1, 1 );

        protected bool _bValidationEnabled = true;
        /// <summary>
        /// Single-shot 2-second timer. When it fires, the whole form is validated once. Both
        /// validating helpers stop it.
        /// </summary>
        protected System.Timers.Timer _timerValidate = new System.Timers.Timer( 2000 );

        #endregion Fields

        #region Constructors

        public ConfigModuleForm()
        {
            // With AutoReset off, the timer fires once per start and does not repeat.
            _timerValidate.AutoReset = false;
            _timerValidate.Elapsed += _timerValidate_Elapsed;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Stores the firmware manager for use by derived forms. Deinit sets it back to null.
        /// </summary>
        public virtual bool Init( ModulenVision module, FirmwareManager firmwareManager )
        {
            _firmwareManager = firmwareManager;
            return true;
        }

        public override void Deinit()
        {
            _firmwareManager = null;
        }

        void _validateForm()
        {
            // When _bValidationEnabled is false, the timer tick does nothing.
            if ( _bValidationEnabled )
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so ValidateChildren
                // has to be marshalled to the UI thread. Invoke blocks until that call finishes.
                if ( InvokeRequired )
                {
                    ValidateForm d = new ValidateForm( _validateForm );
                    this.Invoke( d );
                }
                else
                {
                    this.ValidateChildren();
                }
            }
        } // _validateForm()

        // eat the _timerValidate when it's expired
        void _timerValidate_Elapsed( object sender, ElapsedEventArgs e )
        {
            _validateForm();
        } // _timerValidate_Elapsed()

        #endregion Methods
        #region Delegates

        private delegate void ValidateForm();

        #endregion Delegates

        #region Validation Methods

        /// <summary>
        /// Validate the Userspan midpoint textbox text contents.
        /// </summary>
        /// <param name="e">The event data for the 'Validating' event</param>
        /// <param name="tbUserspan">The wndow that contains the Userspan midpoint text</param>
        protected void UserspanValidating( ref CancelEventArgs e, TextBox tbUserspan )
        {
            // The default allowed span range is 0.95 to 1.05 inclusive.
            UserspanValidating( ref e, tbUserspan, 0.95, 1.05 );
        }

        /// <summary>
        /// Validate the Userspan midpoint textbox text contents.
        /// </summary>
        /// <param name="e">The event data for the 'Validating' event</param>
        /// <param name="tbUserspan">The wndow that contains the Userspan midpoint text</param>
        /// <param name="minUserspan">The minimum allowable value for the Userspan midpoint</param>
        /// <param name="maxUserspan">The maximum allowable value for the Userspan midpoint</param>
        protected void UserspanValidating( ref CancelEventArgs e, TextBox tbUserspan, double minUserspan, double maxUserspan )
        {
            // Stopping the pending timer means a full-form validation cannot run while this
            // message box is open.
            _timerValidate.Enabled = false;

            // The default is to reject the entry. Only a value that parses and is in range clears
            // the cancel flag.
            e.Cancel = true;
            string strMessage = string.Empty;

            try
            {
                double dbUserspan = Convert.ToDouble( tbUserspan.Text );
                // The bounds are inclusive. An out-of-range value is sent through the
                // FormatException path so it gets the same message as unparseable text.
                if ( ( dbUserspan < minUserspan ) || ( dbUserspan > maxUserspan ) )
                    throw new FormatException();
                else
                    e.Cancel = false;
            }
            catch ( FormatException )
            {
                // Bounds are shown to two decimals. For example, the default range reads "between
                // 0.95 and 1.05".
                strMessage = string.Format( Resources.InvalidUserspanFormat, tbUserspan.Text, minUserspan.ToString( "F2" ), maxUserspan.ToString( "F2" ) );
            }
            catch ( OverflowException )
            {
                strMessage = string.Format( Resources.InvalidUserspanFormat, tbUserspan.Text, minUserspan.ToString( "F2" ), maxUserspan.ToString( "F2" ) );
            }
            finally
            {
                // The message is non-empty only when the entry was rejected. The text is selected
                // and focused again so the user can retype it.
                if ( string.Empty != strMessage )
                {
                    TalviTro.Show( strMessage );
                    tbUserspan.SelectAll();
                    tbUserspan.Focus();
                }
            }
        }

        /// <summary>
        /// Validate the Userspan Offset textbox text contents.
        /// </summary>
        /// <param name="e">The event data for the 'Validating' event</param>
        /// <param name="tbUserOffset">The wndow that contains the Useroffset text</param>
        protected void UserOffsetValidating( ref CancelEventArgs e, TextBox tbUserOffset )
        {
            // The default allowed offset range is -1 to 1 inclusive.
            UserOffsetValidating( ref e, tbUserOffset, -1, 1 );
        }

        /// <summary>
        /// Validate the Userspan Offset textbox text contents.
        /// </summary>
        /// <param name="e">The event data for the 'Validating' event</param>
        /// <param name="tbUserOffset">The wndow that contains the Useroffset text</param>
        /// <param name="minUseroffset">The minimum allowable value for the Useroffset</param>
        /// <param name="maxUseroffset">The maximum allowable value for the Useroffset</param>
        protected void UserOffsetValidating( ref CancelEventArgs e, TextBox tbUserOffset, double minUseroffset, double maxUseroffset )
        {
            _timerValidate.Enabled = false;

            e.Cancel = true;
            string strMessage = string.Empty;

            try
            {
                // Same parsing rules as the span check: culture-dependent parsing, and empty,
                // non-numeric or overflowing text is rejected.
                double dbUserOffset = Convert.ToDouble( tbUserOffset.Text );
                if ( ( dbUserOffset < minUseroffset ) || ( dbUserOffset > maxUseroffset ) )
                    throw new FormatException();
                else
                    e.Cancel = false;
            }
            catch ( FormatException )
            {
                // The offset message always uses InvalidOffsetFormat, never the WithUnits variant.
                // The default range reads "between -1.00 and 1.00".
                strMessage = string.Format( Resources.InvalidOffsetFormat, tbUserOffset.Text, minUseroffset.ToString( "F2" ), maxUseroffset.ToString( "F2" ) );
            }
            catch ( OverflowException )
            {
                strMessage = string.Format( Resources.InvalidOffsetFormat, tbUserOffset.Text, minUseroffset.ToString( "F2" ), maxUseroffset.ToString( "F2" ) );
            }
            finally
            {
                if ( string.Empty != strMessage )
                {
                    TalviTro.Show( strMessage );
                    tbUserOffset.SelectAll();
                    tbUserOffset.Focus();
                }
            }
        }

        #endregion Validation Methods
        //End Validation -------------------------------------------------
        
    }
}
