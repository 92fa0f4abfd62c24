/*
 * Registers a plugin named PackageNotifier with the host: Initialise hands back an empty command
 * list, the feature flag is empty and Unload does nothing.
 */
using CorePlugins;
using CorePlugins.Attributes;
using System.Collections.Generic;

namespace SolbeTec.Plugins.PackageManager
{
    public class PackageNotifierEntryPoint : IPlugin
    {
        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new List<PluginFunction>();
        }

        public void Unload() { }

        public string Name => "PackageNotifier";

        public string FeatureFlag => "";
    }
}
