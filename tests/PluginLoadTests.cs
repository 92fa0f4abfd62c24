/*
 * Checks a fresh PluginManager.Load of the plug-in: triggers registered for both modules and the
 * default preferences, while the licence check in IDE, which refuses here, leaves GMPM
 * uninitialised and the package manager window unopened. Unload must then remove the preferences
 * and triggers, and the test loads the plug-in again at the end.
 */
using System;
using System.IO;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.PackageManager;
using Xunit;

namespace PackageManager.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadingGivesTheCommandsAndPreferencesWhileTheLicenceKeepsThePackageToolShutAndUnloadingTakesThemAway()
        {
            Host.CloseWindows();
            // As in a new process: nothing has passed the licence gate yet.
            GMPMUtil.gmpmInitialised = false;

            PluginManager.Load(Host.Plugin);

            Assert.Contains(PluginManager.Functions, _f => _f.Trigger == "open_package_manager" && _f.ModuleType == typeof(PackageManagerModule));
            Assert.Contains(PluginManager.Functions, _f => _f.Trigger == "ide_loaded" && _f.ModuleType == typeof(PackageNotifierModule));
            // The default install path is a gmpm folder under the user's Documents.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "gmpm"), PreferencesManager.Get<string>(PackageManagerPrefs.PackagesInstallPathId, false));
            Assert.Equal("http://registry.example/", PreferencesManager.Get<string>(PackageManagerPrefs.PackagesRemoteId, false));
            Assert.Equal("Release", PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsBuildType, false));
            // These defaults are asserted whatever system the tests run on.
            Assert.Equal("x86_64-pc-windows-msvc", PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsTargetTriple, false));
            Assert.Equal("win-x64", PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsPlatform, false));

            // Loading alone does not initialise GMPM while the licence refuses.
            Assert.False(GMPMUtil.gmpmInitialised);
            PluginManager.Trigger("open_package_manager");
            // The trigger runs but opens no window behind the licence gate.
            Assert.Empty(Host.Windows.Windows);

            PluginManager.Unload();
            // After Unload the ids are no longer registered, so Get returns the default, null.
            Assert.Null(PreferencesManager.Get<string>(PackageManagerPrefs.PackagesInstallPathId, false));
            Assert.Null(PreferencesManager.Get<string>(PackageManagerPrefs.PackagesRemoteId, false));
            Assert.Empty(PluginManager.Functions);

            // The other tests share the host's state: leave the plug-in loaded.
            PluginManager.Load(Host.Plugin);
            Assert.Contains(PluginManager.Functions, _f => _f.Trigger == "open_package_manager");
            Assert.Equal("http://registry.example/", PreferencesManager.Get<string>(PackageManagerPrefs.PackagesRemoteId, false));
        }
    }
}
