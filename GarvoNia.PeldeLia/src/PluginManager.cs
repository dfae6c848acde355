namespace GarvoNia.PeldeLia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using NLog;

    // This class defines a plugin manager. It searches a directory and
    // loads all of the assemblies that it finds. It extracts the types
    // that are contained within these assemblies and filters off
    // the types that implement the desired interface (say IPlugin).
    // It then wraps the valid plugins as PluginInfo objects.
    public class PluginManager
    {
        private DirectoryInfo _pluginFolder;

        // plugins are wrapped in PluginInfo objects.
        private List<PluginInfoWPF> _plugins = new List<PluginInfoWPF>();

        // Worker used to load plugins on background thread
        private BackgroundWorker _LoadPluginsWorker = new BackgroundWorker();

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        // ctor, simply stores the location of the plugin folder.
        public PluginManager(DirectoryInfo pluginDirectory)
        {
            // The folder is only read when a load runs, so it must exist at that point.
            _pluginFolder = pluginDirectory;
            // The work runs on a thread-pool thread, so Load must not touch UI objects.
            _LoadPluginsWorker.DoWork += LoadPluginsWorker_DoWork;
        }

        public void LoadAsync(string interfaceToLoad)
        {
            // Calling this again while a previous load is still running makes BackgroundWorker
            // throw InvalidOperationException.
            _LoadPluginsWorker.RunWorkerAsync(interfaceToLoad);
        }

        private void LoadPluginsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string interfaceToLoad = e.Argument as string;
            // A null or non-string argument silently loads nothing and leaves the current list as
            // it is.
            if (interfaceToLoad != null)
            {
                Load(interfaceToLoad);
            }
        }

        // One simple call to load the plugins. The plugin information found
        // in the DLLs of the plugin folder replaces the previously loaded list.
        private void Load(String interfaceToLoad)
        {
            // The outer lock serialises whole loads; the inner lock on the list is the same one
            // Plugins takes, so readers never see a half-filled list.
            lock (_LoadPluginsWorker)
            {
                lock (_plugins)
                {
                    // Clearing first means a folder with no matching DLLs leaves an empty list,
                    // not the previous results.
                    _plugins.Clear();

                    // The extension match is case-sensitive, so a file ending in ".DLL" is
                    // skipped.
                    var files = _pluginFolder.EnumerateFiles()
                        .Where(f => (f.Extension == ".dll"))
                        .ToList();

                    foreach (var file in files)
                    {
                        try
                        {
                            // One bad file is logged and skipped, so the remaining DLLs still
                            // load.
                            _plugins.AddRange(LoadPlugins(file.FullName, interfaceToLoad));
                        }
                        catch (Exception ex)
                        {
                            _log.Debug(
                                $"Loading plugins from {file.Name} threw exception {ex.GetType()} with message {ex.Message}.");
                        }
                    }
                }
            }
        }

        // This method retrieves the types of an assembly and extracts
        // all the public, non-abstract types that implement a particular
        // interface (say IPlugin).
        private IEnumerable<PluginInfoWPF> LoadPlugins(String dll, String interfaceToLoad)
        {
            var pluginInfos = new List<PluginInfoWPF>();

            try
            {
                // load the assembly (DLL)
                var assembly = Assembly.LoadFile(dll);

                // extract the types that are public classes and
                // implement the required interface.
                var types = assembly.GetExportedTypes().Where(
                        t => (t.IsPublic) && ((t.Attributes & TypeAttributes.Abstract) == 0)
                             && (null != t.GetInterface(interfaceToLoad)));

                foreach (var type in types)
                {
                    var info = new PluginInfoWPF(type.Assembly, type.FullName);
                    pluginInfos.Add(info);
                }
            }
            catch (BadImageFormatException)
            {
                _log.Debug("Could not load plugins from DLL " + dll + " because it is not a .NET assembly.");
            }
            catch (Exception e)
            {
                _log.Debug(
                    "Loading plugins from " + dll + " threw exception " + e.GetType().ToString() + " with message "
                    + e.Message + ".");
            }

            // Only non-empty results are logged; a failed or empty DLL produces no count line.
            if (pluginInfos.Count > 0)
            {
                _log.Debug($"{pluginInfos.Count} plugins loaded");
            }

            return pluginInfos;
        }

        // readonly accessor for the plugin info. An array is used to
        // prevent the caller from having access to the plugin collection
        // and editing it. This way the plugin info is read only.
        public IEnumerable<PluginInfoWPF> Plugins
        {
            get
            {
                PluginInfoWPF[] arr = null;

                // Copying under the lock gives callers a snapshot that later loads cannot change.
                lock (_plugins)
                {
                    arr = new PluginInfoWPF[_plugins.Count];
                    _plugins.CopyTo(arr);
                }

                return arr;
            }
        }
    }
}
