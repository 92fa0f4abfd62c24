/*
 * Tests the plug-in's update notifier and its quick-update window. With gmrt 1.0.0 faked as
 * installed, the "ide_loaded" trigger should post one notification offering 2.0.0, and none once
 * 2.0.0 is installed. Activating that notification opens a window whose single button updates,
 * reports a failure, offers to try again, and finally closes the window.
 */
using System;
using System.Linq;
using System.Threading;
using CorePlugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.User.Notifications;
using Xunit;

namespace PackageManager.Tests
{
    public class NotifierTests
    {
        /// <summary>
        /// Waits for the first notification, then Single fails the test if more than one was
        /// posted.
        /// </summary>
        static Notification NotifyOfUpdate(string _dir)
        {
            Host.Installed(_dir, Host.Gmrt, "1.0.0");
            PluginManager.Trigger("ide_loaded");
            Host.WaitFor(() => NotificationManager.Notifications.Any());
            return NotificationManager.Notifications.Single();
        }

        [Fact]
        public void AtIdeLoadANewerRuntimeGivesOneNotification()
        {
            var notification = NotifyOfUpdate(Host.Start());

            Assert.Equal("cmd_pkgman_quick_update", notification.Command);
            Assert.Equal(Host.Gmrt, ((PackageInfo)notification.CommandArgs[0]).ScopedName);
            // CommandArgs holds the PackageInfo first and the offered Version second.
            Assert.Equal(new Version(2, 0, 0), notification.CommandArgs[1]);
            Assert.Equal(new[] { "gmrt" }, notification.BodyArgs);

            NotificationManager.Notifications.Clear();
            // The second round installs 2.0.0 into the folder Start set, so the notifier finds
            // nothing newer.
            Host.Installed(PackageMan.InstallDir, Host.Gmrt, "2.0.0");
            PluginManager.Trigger("ide_loaded");
            var gmrt = PackageMan.GetPackageSource("GMRT");
            // Waits until the GMRT source has read the installed 2.0.0, then pumps 25 more rounds
            // of about 20 ms each, giving a late notification time to show up before asserting
            // there is none.
            Host.WaitFor(() => gmrt.Packages.TryGetValue(Host.Gmrt, out var info) && info.InstalledVersion == new Version(2, 0, 0));
            for (int i = 0; i < 25; i++, Thread.Sleep(20))
                WindowManager.OnPostInput.Throw();
            Assert.Empty(NotificationManager.Notifications);
        }

        [Fact]
        public void TheQuickUpdateWindowUpdatesAndTriesAgainAfterAFailure()
        {
            var dir = Host.Start();
            var notification = NotifyOfUpdate(dir);
            // With 2.0.0 gone from the registry, the first update attempt has to fail; finally
            // republishes it so later tests and runs still find it.
            Host.Unpublish(Host.Gmrt, "2.0.0");
            try
            {
                NotificationManager.Activate(notification);
                var window = Host.Windows.Focused;
                var button = window.FindGadget<Button>("btn_update");
                Assert.Equal("2.0.0", window.FindGadget<Label>("label_version").Caption);
                Assert.Equal(new[] { "gmrt" }, window.LocaliseArgs);
                // The result panel stays hidden until an attempt ends.
                Assert.True(window.FindGadget("panel_done").RequestDisabled);

                button.Click();
                // Checked straight after Click: the updating panel shows and the button is
                // deactivated while the update runs.
                Assert.False(window.FindGadget("panel_updating").RequestDisabled);
                Assert.True(button.Deactivated);
                Host.WaitFor(() => !window.FindGadget("panel_done").RequestDisabled);
                Assert.Equal("PackageMan_UpdateFailed", window.FindGadget<Label>("label_result").LocalisationCaption);
                // After a failure the same button offers to try again.
                Assert.Equal("PackageMan_TryAgain", button.LocalisedLabel);

                Host.Publish(Host.Gmrt, "2.0.0");
                button.Click();
                Host.WaitFor(() => window.FindGadget<Label>("label_result").LocalisationCaption == "PackageMan_UpdateSuccessful");
                Assert.Equal("2.0.0", Host.InstalledVersion(dir, Host.Gmrt));
                Assert.Equal("Window_Close", button.LocalisedLabel);

                // After a success the button's third role is to close the window.
                button.Click();
                Assert.DoesNotContain(window, Host.Windows.Windows);
            }
            finally
            {
                Host.Publish(Host.Gmrt, "2.0.0");
            }
        }
    }
}
