/*
 * Host's static constructor points the user_directory and gmpm_path macros at a new temp folder
 * and the test output folder, loads the plug-in into PluginManager, and publishes the test
 * packages to the registry through npm, skipping versions that are already there. Each test then
 * calls Start, which clears what the last test left in the shared statics, initialises GMPM and
 * sets a fresh install folder through PreferencesManager.Set, so the plug-in gets an OnChange for
 * it. The other helpers read windows and gadgets, fake installed packages by writing node_modules
 * manifests, and move the plug-in's background work on by throwing WindowManager.OnPostInput in
 * WaitFor until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using CorePlugins.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.User.Notifications;
using Xunit;

// The plug-in and the host keep their state in statics, as in the IDE: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackageManager.Tests
{
    /// <summary>
    /// Does the host's part for the tests, and puts the test packages in the registry stand-in.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Serves both the HTTP lookup in Publish and npm's --registry, and Source gives every test
        /// source this same address.
        /// </summary>
        public const string Registry = "http://registry.example/";
        /// <summary>
        /// Its last part, "gmrt", is the name the update notification shows.
        /// </summary>
        public const string Gmrt = "@gmrt-group-release-x86_64-pc-windows-msvc/gmrt";
        /// <summary>
        /// Base64 PNG data that Publish puts in the manifest's gm.icon.data for both alpha
        /// versions; PackageWindowTests reads the decoded icon back.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGP4z8DwH4QZYAwAR8oH+WdZbrcAAAAASUVORK5CYII=";

        /// <summary>
        /// One Assembly object, loaded once per test process, is handed to every
        /// PluginManager.Load, including the reloads in PluginLoadTests.
        /// </summary>
        public static readonly Assembly Plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PackageManager.dll"));
        public static WindowManager Windows => PluginManager.WindowManager;

        /// <summary>
        /// Runs once, before any Host member is first used. The macros are set before
        /// PluginManager.Load. Gmrt gets 1.0.0 and 2.0.0 so that an installed 1.0.0 has a newer
        /// version to offer, and broken gets "AAAA" as icon data, which the icon test expects not
        /// to decode.
        /// </summary>
        static Host()
        {
            MacroExpansion.Macros["user_directory"] = NewFolder();
            MacroExpansion.Macros["gmpm_path"] = AppContext.BaseDirectory;
            PluginManager.Load(Plugin);
            Publish("@pmtest-a/alpha", "1.0.0", Png);
            Publish("@pmtest-a/alpha", "1.1.0", Png);
            Publish("@pmtest-b/beta", "1.0.0");
            Publish(Gmrt, "1.0.0");
            Publish(Gmrt, "2.0.0");
            Publish("@pmtest-c/broken", "1.0.0", "AAAA");
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each call makes a folder no other
        /// test uses; nothing here deletes it.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pkgman-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Begins behind the licence gate, with the two calls that preference setup makes once the
        /// licence allows it; then gives the plug-in a new install folder holding these sources.
        /// </summary>
        public static string Start(params PackageSource[] _sources)
        {
            // Windows, dialogs and notifications live in statics, so anything a previous test left
            // would be seen by this one.
            CloseWindows();
            MessageDialog.Shown.Clear();
            NotificationManager.Notifications.Clear();
            GMPMUtil.LoadGMPMAssembly(MacroExpansion.Expand("${gmpm_path}"));
            // The callback fails the test if GMPM does not report success; npm's working folder
            // goes under the user_directory macro.
            GMPMUtil.InitialiseGMPMWithNPM(Path.Combine(MacroExpansion.Expand("${user_directory}"), "node"), "", "", _result => Assert.True(_result.success));
            return NewInstallFolder(_sources);
        }

        public static void CloseWindows()
        {
            foreach (var window in Windows.Windows.ToList())
                window.Close();
        }

        public static string NewInstallFolder(params PackageSource[] _sources)
        {
            var dir = NewFolder();
            // With no sources, no package_sources.json is written at all.
            if (_sources.Length > 0)
                File.WriteAllText(Path.Combine(dir, "package_sources.json"), JsonConvert.SerializeObject(new PackageSourcesJSON(_sources.ToList())));
            // Set comes after the sources file is written, so the plug-in's OnChange handler finds
            // the file already in the folder.
            PreferencesManager.Set(PackageManagerPrefs.PackagesInstallPathId, dir);
            return dir;
        }

        public static PackageSource Source(string _name, string _scopes) => new PackageSource(_name, Registry, "Release", _scopes);

        /// <summary>
        /// Puts a package's manifest in the install folder, as an install leaves it.
        /// </summary>
        public static void Installed(string _dir, string _name, string _version)
        {
            // A scoped name holds a slash, so "@pmtest-a/alpha" gives the nested folder
            // node_modules/@pmtest-a/alpha.
            var dir = Directory.CreateDirectory(Path.Combine(_dir, "node_modules", _name)).FullName;
            File.WriteAllText(Path.Combine(dir, "package.json"), new JObject { ["name"] = _name, ["version"] = _version }.ToString());
        }

        public static string InstalledVersion(string _dir, string _name)
        {
            var manifest = Path.Combine(_dir, "node_modules", _name, "package.json");
            // Null when there is no manifest, which is how the uninstall test sees the package
            // gone.
            return File.Exists(manifest) ? (string)JObject.Parse(File.ReadAllText(manifest))["version"] : null;
        }

        public static Window OpenPackageManager()
        {
            PluginManager.Trigger("open_package_manager");
            // Focused is read right after the trigger, so the plug-in is expected to focus its new
            // window while the trigger runs.
            var window = Windows.Focused;
            // The spinner in the list cell disappears once the listing has loaded, so callers get
            // a filled list.
            WaitFor(() => window.FindGadget("package_list_cell").FindGadget("progress_spinner") == null);
            return window;
        }

        /// <summary>
        /// Single fails the test unless the cell holds exactly one PackagesListbox.
        /// </summary>
        public static PackagesListbox List(Window _window) => _window.FindGadget("package_list_cell").Children.OfType<PackagesListbox>().Single();

        public static string[] Listed(Window _window) => List(_window).Children.Select(_g => ((PackageInfo)_g.Tag).UnscopedName).ToArray();

        /// <summary>
        /// Assumes every item in the combo's list is a Label.
        /// </summary>
        public static string[] Items(ComboBox _combo) => _combo.SelectionListBox.Items.Select(_g => ((Label)_g).Caption).ToArray();

        /// <summary>
        /// Throws OnPostInput, as the host's loop does, until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> _condition)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each throw, so a condition that already holds
            // returns at once without throwing OnPostInput.
            while (!_condition())
            {
                // Fails the test after 90 seconds instead of looping forever.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(90), "timed out");
                WindowManager.OnPostInput.Throw();
                Thread.Sleep(20);
            }
        }

        public static DialogRecord WaitForDialog(string _key)
        {
            WaitFor(() => MessageDialog.Shown.Any(_d => _d.Key == _key));
            // First returns the earliest dialog with that key, so a test that expects the same key
            // again clears Shown first.
            return MessageDialog.Shown.First(_d => _d.Key == _key);
        }

        /// <summary>
        /// Publishes a test package unless the registry has that version already.
        /// </summary>
        public static void Publish(string _name, string _version, string _pngIcon = null)
        {
            using (var http = new HttpClient())
            {
                // The slash is sent as %2f so the scoped name stays one path segment:
                // "@pmtest-a/alpha" becomes "@pmtest-a%2falpha".
                var response = http.GetAsync(Registry + _name.Replace("/", "%2f")).Result;
                // A failed lookup, missing "versions" or a missing version all lead on to
                // publishing.
                if (response.IsSuccessStatusCode && JObject.Parse(response.Content.ReadAsStringAsync().Result)["versions"]?[_version] != null)
                    return;
            }
            var dir = NewFolder();
            var manifest = new JObject { ["name"] = _name, ["version"] = _version, ["description"] = "Test package " + _name, ["license"] = "MIT" };
            // Without an icon the manifest has no "gm" key at all.
            if (_pngIcon != null)
                manifest["gm"] = new JObject { ["icon"] = new JObject { ["mime"] = "image/png", ["data"] = _pngIcon } };
            File.WriteAllText(Path.Combine(dir, "package.json"), manifest.ToString());
            Npm(dir, "publish");
        }

        /// <summary>
        /// Works in a new empty folder, since unpublish takes the package and version as arguments.
        /// </summary>
        public static void Unpublish(string _name, string _version) => Npm(NewFolder(), "unpublish", _name + "@" + _version, "--force");

        static void Npm(string _dir, params string[] _args)
        {
            var start = new ProcessStartInfo("npm") { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // Each call also names the registry and passes an _authToken for the registry.example
            // host on the command line.
            foreach (var arg in _args.Concat(new[] { "--registry", Registry, "--//registry.example/:_authToken=stand-in" }))
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill and stall npm before WaitForExit.
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // On a non-zero exit the failure message is npm's error output.
                Assert.True(process.ExitCode == 0, errors.Result);
            }
        }
    }
}
