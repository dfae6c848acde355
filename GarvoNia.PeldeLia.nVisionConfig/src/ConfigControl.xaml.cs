/*
 * Builds the configuration screen for a chassis. Init hosts a WinForms chassis form, then creates
 * one button per recognised module by copying the platform button, and places each button in the
 * upper, lower or BARO panel. Each button's Tag holds its module form. When a button is checked,
 * _btnConfig_Checked swaps that form into the single WindowsFormsHost. Every form created is
 * recorded in _formsToDeinit so that Deinit can tear them all down, and calling Init again
 * replaces the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GarvoNia.Chassis;
using GarvoNia.Modules;
using GarvoNia.PeldeLia.FormPlugin;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.Chassis.Common.Util;

namespace GarvoNia.PeldeLia.nVisionConfig.Config
{
    /// <summary>
    /// Interaction logic for ConfigControl.xaml
    /// </summary>
    public partial class ConfigControl : UserControl, ICrystalPluginUI
    {
        #region Fields

        /// <summary>
        /// Holds the forms created by the most recent Init; Deinit calls Deinit, Close and Dispose
        /// on each one and then empties the list.
        /// </summary>
        List<CrystalPluginForm> _formsToDeinit = new List<CrystalPluginForm>();

        #endregion Fields

        #region Constructors

        public ConfigControl()
        {
            InitializeComponent();
        } // ConfigControl()

        #endregion Constructors

        #region Methods

        public bool Init( ChassisBase chassis, FirmwareManager firmwareManager )
        {
            // Starts the list empty so that it holds only the forms this call creates.
            _formsToDeinit.Clear();

            // add the chassis items
            _btnPlatform.DataContext = chassis;
            // Only an nVision chassis gets a chassis form; for any other chassis, this step leaves
            // the platform button's Tag and the host's child unchanged.
            if ( chassis is ChassisnVision )
            {
                var chassisForm = new ConfigChassisNVForm();
                chassisForm.Init( chassis as ChassisnVision, firmwareManager );
                chassisForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                // Setting TopLevel to false lets the form sit inside the WindowsFormsHost as a
                // child control instead of opening as its own window.
                chassisForm.TopLevel = false;
                _btnPlatform.Tag = chassisForm;
                // The chassis form is the one shown before any module button is checked.
                _wfHost.Child = chassisForm;

                _formsToDeinit.Add( chassisForm );
            }

            // clear any existing controls
            _spUpper.Children.Clear();
            _spLower.Children.Clear();
            _spBARO.Children.Clear();

            // add the modules
            if ( 0 == chassis.Modules.Count )
                _lblModulesHeader.Content = "No Modules";
            else
            {
                _lblModulesHeader.Content = "Modules";

                // create the new UI elements
                foreach ( ModuleBase module in chassis.Modules )
                {
                    // A module that is not a ModulenVision makes this cast throw, which ends Init.
                    ModulenVision kModulenV = (ModulenVision)module;
                    ConfigModuleForm configForm = null;
                    switch ( module.Type )
                    {
                        case ModuleBase.ModuleTypes.Pressure:
                            configForm = new ConfigPressureForm();
                            break;
                        case ModuleBase.ModuleTypes.RTD100:
                            configForm = new ConfigRTDForm();
                            break;
                        // MA20Plus falls through to the MA20 case, so both types use
                        // ConfigMA20Form.
                        case ModuleBase.ModuleTypes.MA20Plus:

                        case ModuleBase.ModuleTypes.MA20:
                            configForm = new ConfigMA20Form();
                            break;
                        case ModuleBase.ModuleTypes.BARO:
                            configForm = new ConfigBAROForm();
                            break;
                        case ModuleBase.ModuleTypes.Unknown:
                            configForm = new ConfigBrokenModuleForm();
                            break;
                        // Any other type leaves configForm null, so that module gets no form and
                        // no button.
                        default:
                            break;
                    }

                    if ( null != configForm )
                    {
                        // The form is recorded before its Init runs, so if Init throws, a later
                        // Deinit still disposes it.
                        _formsToDeinit.Add( configForm );
                        configForm.Init( kModulenV, firmwareManager );
                        configForm.TopLevel = false;
                        // Creates a button of the same runtime type as the platform button and
                        // copies its Style, so module buttons look and behave alike; that type
                        // needs a public parameterless constructor.
                        System.Windows.Controls.Control ctlConfig = Activator.CreateInstance( _btnPlatform.GetType() ) as Control;
                        ctlConfig.DataContext = kModulenV;
                        ctlConfig.Style = _btnPlatform.Style;
                        // _btnConfig_Checked reads this Tag to decide which form to show.
                        ctlConfig.Tag = configForm;

                        // Buttons are grouped by slot. The BARO position goes to the BARO
                        // panel. A position not listed here gets a form that is still
                        // deinitialized later, but it has no button.
                        switch ( kModulenV.Position )
                        {
                            case ModulenVision.ModulePosition.Upper:
                                _spUpper.Children.Add( ctlConfig );
                                break;
                            case ModulenVision.ModulePosition.Lower:
                                _spLower.Children.Add( ctlConfig );
                                break;
                            case ModulenVision.ModulePosition.BARO:
                                _spBARO.Children.Add( ctlConfig );
                                break;
                        } // switch ( kModulenV.Position )
                    }
                } // foreach ( ModuleBase module in chassis.Modules )
            }

            // Returns true on every path that completes.
            return true;
        } // Init()

        public void Deinit()
        {
            foreach ( var cpForm in _formsToDeinit )
            {
                // Each form is torn down inside its own try, so a failure in one form does not
                // stop the others from being closed and disposed.
                try
                {
                    cpForm.Deinit();
                    cpForm.Close();
                    cpForm.Dispose();
                }
                catch
                {
                    // eat it
                }
            }
            _formsToDeinit.Clear();

        }
        
        public void AvailableFirmwareChanged()
        {
            // no operation
        }
        public void ApplicationSettingsChanged()
        {
            // no operation
        }

        // when a module button is pressed, update the form shown on the right
        private void _btnConfig_Checked( object sender, RoutedEventArgs e )
        {
            Control btnControl = sender as Control;
            if ( null != btnControl )
            {
                // Only a Tag that holds a WinForms Form changes the hosted child; any other sender
                // leaves the current form showing.
                if ( null != btnControl.Tag && btnControl.Tag is System.Windows.Forms.Form )
                {
                    _wfHost.Child = btnControl.Tag as System.Windows.Forms.Form;
                }
            }
        } // _btnConfig_Checked()

        private void UserControl_Unloaded( object sender, RoutedEventArgs e )
        {
        }

        private void UserControl_Loaded( object sender, RoutedEventArgs e )
        {
        }

        #endregion Methods

    } // ConfigControl
} // GarvoNia.PeldeLia.nVisionConfig.Config
