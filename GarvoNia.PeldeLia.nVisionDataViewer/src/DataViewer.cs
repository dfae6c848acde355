/*
 * Acts as the WPF plugin entry point for the data viewer. It takes its name, description and icon
 * from resources and accepts only ChassisnVision chassis. It builds a DataViewerControl on the
 * first CreateUI call and returns that same control on every later call.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media;

using GarvoNia.Chassis;
using GarvoNia.PeldeLia.FormPlugin;
using GarvoNia.PeldeLia.nVisionDataViewer.Properties;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
  /// <summary>
  /// This is entry point of the plugin. It is used to identify the plugin and
  /// to create the GUI.
  /// </summary>
  public class DataViewer : IPluginWPF
  {

    #region Fields

    private ChassisBase _chassis;
    private UserControl _control;

    #endregion

    #region Properties

    /// <summary>
    /// Holds whatever chassis the host assigns; nothing in this class reads it.
    /// </summary>
    public ChassisBase Chassis 
    { 
      get { return _chassis; }
      set { _chassis = value; }
    }

    public string Name
    { 
      get { return Resources.DataViewerPluginName; }
    }

    public string Description 
    {
      get { return Resources.DataViewerPluginDescription; }
    }

    public bool IsCompatible(ChassisBase chassis)
    {
      bool retValue = false;
      if (chassis is ChassisnVision)
      {
        retValue = true;
      }

      return retValue;
    }

    /// <summary>
    /// The control is built once, so settings passed on later calls are ignored.
    /// </summary>
    public UserControl CreateUI(ApplicationSettingsBase settings)
    {
      if (_control == null)
      {
        _control = new DataViewerControl(settings);
      }
      return _control;
    }

    public ImageSource ImageSource
    {
      get
      {
        // Converts the embedded bitmap resource into a WPF ImageSource on every get.
        return ChassisBase.ToImageSource(GarvoNia.PeldeLia.nVisionDataViewer.Properties.Resources.CC_GUI_dataviewer);
      }
    }

    #endregion
   }//End class DataViewer
}
