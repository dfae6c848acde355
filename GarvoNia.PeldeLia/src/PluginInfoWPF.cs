namespace GarvoNia.PeldeLia
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls; // NEED

    using Chassis;

    using GarvoNia.PeldeLia.FormPlugin;

    /// <summary>
    /// Summary description for PluginInfo.
    /// This is a wrapper class around an IPluginWPF. It handles
    /// lazy loading of the DLL assembly, and the lazy CreateUI
    /// of the object. The control than can be retrived through the
    /// Control property.
    /// </summary>
    public class PluginInfoWPF
    {
        private readonly string _className;

        private readonly Assembly _pluginAssembly;

        private UserControl _controlPlugin;

        private IPluginWPF _objPlugin;

        public PluginInfoWPF(Assembly pluginAssmebly, string className)
        {
            _pluginAssembly = pluginAssmebly;
            _className = className;
        }

        public UserControl Control
        {
            get
            {
                // The control is created once and cached; it is rebuilt on the next access only
                // after the Unloaded handler clears it.
                if (_controlPlugin == null)
                {
                    try
                    {
                        // Creating the UI goes through the lazily created plugin instance, so this
                        // is also where the plugin's assembly is loaded and its class
                        // instantiated.
                        _controlPlugin = IPluginWPF.CreateUI(Properties.Settings.Default);
                        _controlPlugin.Unloaded += _controlPlugin_Unloaded;
                    }
                    catch (NullReferenceException)
                    {
                        // A null plugin instance (class name not found in the assembly) ends up
                        // here, and the property returns null instead of throwing.
                        _controlPlugin = null;
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Raised when no assembly was given; the error is traced and the property
                        // returns null.
                        Trace.TraceError(ex.Message);
                    }
                }

                return _controlPlugin;
            }
        }

        public System.Collections.Generic.List<UserControl> Controls
        {
            get
            {
                return new System.Collections.Generic.List<UserControl>();
            }
        }

        public IPluginWPF IPluginWPF
        {
            get
            {
                // Without an assembly there is nothing to instantiate, so the Control getter
                // relies on this exception to return null.
                if (_pluginAssembly == null)
                {
                    throw new InvalidOperationException();
                }

                // lazy initialization of the plugin. We first check to see if we've
                // already got a valid plugin, if not we create it using the
                // classname.
                return _objPlugin
                       ?? (_objPlugin = (IPluginWPF)Assembly.LoadFrom(_pluginAssembly.Location).CreateInstance(_className));
            }
        }

        /// <summary>
        /// Clearing the cache on unload lets the next Control access build a fresh UI instead of
        /// reusing one that was detached from the visual tree.
        /// </summary>
        private void _controlPlugin_Unloaded(object sender, RoutedEventArgs e)
        {
            _controlPlugin = null;
        }
    }
}
