/*
 * Registers the package manager as a host plugin: it gives the plugin's name, returns two commands
 * that create the package manager and package notifier modules, and passes initialise and unload
 * calls on to PackageManagerModule.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.PackageManager
{
    public sealed class PackageManagerEntryPoint : IPlugin
    {
        #region IPlugin interface
        public string Name => "PackageManager";

        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            // A new list is built on every call, so calling it again never duplicates commands.
            pluginCommands = new List<PluginFunction>();
            pluginCommands.Add(new PluginFunction("yy_open_package_manager", "open_package_manager", "Opens package manager", "create", typeof(PackageManagerModule)));
            pluginCommands.Add(new PluginFunction("yy_package_notifier", "ide_loaded", "starts package notifier", "create", typeof(PackageNotifierModule)));        
        
            PackageManagerModule.PluginInitialised();
        }


        public string FeatureFlag => null;
        
        public void Unload()
        {
            PackageManagerModule.Unload();
        }

        #endregion
    }
}
