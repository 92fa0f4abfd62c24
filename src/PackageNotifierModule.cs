/*
 * Posts a notification when a newer gmrt runtime package is available, and opens a quick update
 * window when that notification's command runs. If GMPM is already initialised, the check runs at
 * once; otherwise it is retried on licence changes until one gets through. The check queries the
 * GMRT package source asynchronously, filters the list it gets back and compares installed and
 * latest versions.
 */
using System;
using System.Linq;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Windows;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User.Notifications;

namespace SolbeTec.Plugins.PackageManager
{
    [Module("Package Notifier","")]
    internal class PackageNotifierModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Fields & Properties
        
        private ModulePackage m_ide = null;
        private bool m_disposed = false;

        /// <summary>
        /// Shared by all instances and set only when a check actually starts, so licence changes
        /// that come before GMPM is ready keep retrying.
        /// </summary>
        private static bool mCheckedForUpdates = false;

        public ModulePackage Package => m_ide;
		#endregion

		#region IProvideIDE Methods

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            if (GMPMUtil.gmpmInitialised)
            {
                CheckForUpdates();
            }
            else
            {
                // Runs on every licence change; CheckForUpdates returns false while GMPM is
                // uninitialised, so this keeps trying until one check starts.
                IDE.OnLicenseChanged.DoEveryTime(() =>
                {
                    if (!mCheckedForUpdates)
                    {
                        CheckForUpdates();
                    }
                });
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false without setting the flag when GMPM is not ready; otherwise returns true
        /// once the query is issued, even if the GMRT source is missing, since results arrive later
        /// through the callback.
        /// </summary>
        private bool CheckForUpdates()
        {
            if (!GMPMUtil.gmpmInitialised) return false;
            
            mCheckedForUpdates = true;
            PackageMan.Initialise();
            PackageSource gmrt_ps = PackageMan.GetPackageSource(PackageMan.kGMRT_Source);
            
            if (gmrt_ps != null)
            {
                PackageMan.QuerySourceInfo(gmrt_ps, _pkgList =>
                {
                    // Look at all packages with gmrt-package scope.
                    foreach (var pkg in _pkgList.Where(_pkg => _pkg.ScopedName.StartsWith("@gmrt-group-") && _pkg.ValidForPlatform() && _pkg.ValidReleaseStage()).ToList())
                    {
                        // Only the package whose unscoped name is exactly gmrt and that has a
                        // latest version goes on; other group packages are skipped.
                        var package_name = pkg.UnscopedName;
                        // Filter for gmrt package itself, that has a latest version
                        if (package_name != "gmrt" || pkg.LatestVersion == null) continue;
                        // System.Version compares component by component, so installed 1.9.0
                        // against latest 1.10.0 counts as older and notifies; a package that is
                        // not installed also notifies.
                        if (pkg.InstalledVersion == null || pkg.InstalledVersion < pkg.LatestVersion || ForceUpdateTest)
                        {
                            // The arguments after the command id, the package and its latest
                            // version, line up with OpenQuickUpdateWindow's two parameters.
                            NotificationManager.AddNotification(NotificationManager.CreateLocalisedNotification(
                                "Notification_PackageManager",
                                "Notification_PackageUpdateAvailable", 
                                new[] { package_name },
                                CmdOpenQuickUpdate, pkg, pkg.LatestVersion));
                        }
                    }
                });
            }
            return true;
        }
        private const string CmdOpenQuickUpdate = "cmd_pkgman_quick_update";
        [PluginFunction(CmdOpenQuickUpdate,"","Opens the package manager quick update window", "command", null)]
        public void OpenQuickUpdateWindow(PackageInfo _package, System.Version _updateVersion)
        {
            QuickUpdateWindow qw = new QuickUpdateWindow();
            // CreateWindow returns null when the layout yields no Window; then nothing is added or
            // focused.
            Window w = qw.CreateWindow(_package, _updateVersion);
            if (w != null)
            {
                m_ide.WindowManager.AddWindow(w, false);
                m_ide.WindowManager.SetFocus(w);
            }
        }


        #endregion

        #region Debugging

        /// <summary>
        /// When true, the gmrt notification is posted even if the installed version is already
        /// current.
        /// </summary>
        private static bool ForceUpdateTest = false;

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PackageNotifierModule()
        {
            Dispose(false);
        }

        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
            {
                return;
            }
            else
            {
                // Release all unmanaged resources
                if (_alsoManaged)
                {
                    // Release all managed resources
                    m_disposed = true;
                }
            }
        }

        #endregion
    }
}
