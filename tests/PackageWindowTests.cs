/*
 * Drives the package manager window through Host: listing by source and narrowing by search, the
 * details panel, installing, updating and uninstalling against the test registry, an icon that
 * fails to decode, and the dialog shown for each GMPM fail reason. Each test starts with
 * Host.Start and its own sources, so the list holds only packages from those scopes. Results that
 * arrive in the background are awaited with Host.WaitFor or Host.WaitForDialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.PackageManager;
using Xunit;

namespace PackageManager.Tests
{
    public class PackageWindowTests
    {
        [Fact]
        public void ChoosingASourceListsItsScopesPackagesAndSearchNarrowsThem()
        {
            // A registry that takes the request and holds its answer until it is stopped.
            var held = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 makes the system pick a free loopback port; connections are accepted but
            // nothing ever answers them.
            held.Start();
            // The sources are listed in this order, which is the order of the source combo's items
            // used below.
            var dir = Host.Start(Host.Source("Both", "@pmtest-a,@pmtest-b"), Host.Source("Only A", "@pmtest-a"),
                new PackageSource("Held", "http://127.0.0.1:" + ((IPEndPoint)held.LocalEndpoint).Port + "/", "Release", "@pmtest-a"));
            Host.Installed(dir, "@pmtest-b/beta", "1.0.0");
            var window = Host.OpenPackageManager();

            // The first source, "Both", is the one listed when the window opens.
            Assert.Equal(new[] { "alpha", "beta" }, Host.Listed(window));
            var alpha = Host.List(window).Children[0];
            // Latest is the higher of the two published versions, 1.0.0 and 1.1.0.
            Assert.Equal("1.1.0", alpha.FindGadget<Label>("version_latest").Caption);
            // Alpha is not installed, so its installed-version label is disabled.
            Assert.True(alpha.FindGadget<Label>("version_installed").RequestDisabled);
            Assert.Equal(2, alpha.FindGadget<Image>("icon").Frame.Width);
            var beta = Host.List(window).Children[1];
            Assert.Equal("1.0.0", beta.FindGadget<Label>("version_installed").Caption);
            // Beta was published without an icon, so its image has no frame.
            Assert.Null(beta.FindGadget<Image>("icon").Frame);

            var search = window.FindGadget<SearchBar>("search_bar");
            // "ALP" still matches "alpha", so the search ignores case.
            search.Type("ALP");
            Assert.Equal(new[] { "alpha" }, Host.Listed(window));
            search.Type("is:installed");
            Assert.Equal(new[] { "beta" }, Host.Listed(window));
            // Both terms must hold: the only installed package is beta, which does not match
            // "alpha".
            search.Type("is:installed alpha");
            Assert.Empty(Host.Listed(window));
            search.Type("");

            var sources = window.FindGadget<ComboBox>("source_combo").SelectionListBox;
            // Item 1 is "Only A", which lists alpha alone.
            sources.SelectListItem(1);
            Host.WaitFor(() => Host.Listed(window).SequenceEqual(new[] { "alpha" }));

            // The first source's answer comes while the newer choice is still waiting for its own.
            sources.SelectListItem(0);
            sources.SelectListItem(2);
            // Waits until the "Both" source has fetched both its packages, then a second of
            // pumping passes, and the list must still show nothing but the spinner for the held
            // request.
            Host.WaitFor(() => ((PackageSource)sources.Items[0].Tag).Packages.Count == 2);
            var settled = DateTime.Now.AddSeconds(1);
            Host.WaitFor(() => DateTime.Now > settled);
            Assert.Empty(Host.Listed(window));
            Assert.NotNull(window.FindGadget("progress_spinner"));
            // Stopping the listener ends the held request, and the spinner goes once that request
            // has finished.
            held.Stop();
            Host.WaitFor(() => window.FindGadget("progress_spinner") == null);
        }

        [Fact]
        public void ChoosingAPackageShowsItsDetailsVersionsAndInstallOrUpdate()
        {
            var dir = Host.Start(Host.Source("Both", "@pmtest-a,@pmtest-b"));
            Host.Installed(dir, "@pmtest-a/alpha", "1.0.0");
            var window = Host.OpenPackageManager();
            var details = window.FindGadget("package_details_panel");
            var versions = window.FindGadget<ComboBox>("package_version_combo");
            var button = window.FindGadget<Button>("btn_addupdate");
            // The details panel is disabled while no package is selected.
            Assert.True(details.RequestDisabled);

            Host.List(window).SelectItem(0);
            Assert.False(details.RequestDisabled);
            Assert.Equal("alpha", window.FindGadget<Label>("package_name").Caption);
            Assert.Equal("Both", window.FindGadget<Label>("package_source").Caption);
            // The description is "scope: " with the scope, a blank line, then the manifest's
            // description.
            Assert.Equal("scope: @pmtest-a\n\nTest package @pmtest-a/alpha", window.FindGadget<Label>("package_description").Caption);
            // Versions load in the background; they are listed newest first.
            Host.WaitFor(() => Host.Items(versions).Length == 2);
            Assert.Equal(new[] { "1.1.0", "1.0.0" }, Host.Items(versions));
            Assert.Equal("1.0.0", window.FindGadget<TextBox>("pkg_version_installed").Text);
            // The installed-version row fills its space when the package is installed and is
            // Absolute when it is not, as for beta below.
            Assert.Equal(eGridLayoutMode.Fill, window.FindGadget<Grid>("version_grid").GridRowLayout[0].Mode);
            // Alpha has 1.0.0 installed and 1.1.0 is newer, so the button offers an update.
            Assert.Equal("PackageMan_Update", button.LocalisedLabel);
            Assert.False(button.Deactivated);
            versions.SelectionListBox.SelectListItem(1);
            // Choosing 1.0.0, the version already installed, deactivates the button.
            Assert.True(button.Deactivated);

            Host.List(window).SelectItem(1);
            Assert.Equal("beta", window.FindGadget<Label>("package_name").Caption);
            Assert.Equal(eGridLayoutMode.Absolute, window.FindGadget<Grid>("version_grid").GridRowLayout[0].Mode);
            Assert.Equal("PackageMan_Install", button.LocalisedLabel);
            Assert.False(button.Deactivated);
        }

        [Fact]
        public void InstallThenUpdatePutsTheChosenVersionInTheInstallFolder()
        {
            var dir = Host.Start(Host.Source("Only A", "@pmtest-a"));
            var window = Host.OpenPackageManager();
            Host.List(window).SelectItem(0);
            var versions = window.FindGadget<ComboBox>("package_version_combo");
            Host.WaitFor(() => Host.Items(versions).Length == 2);
            // Item 1 is 1.0.0, since versions are listed newest first.
            versions.SelectionListBox.SelectListItem(1);

            var button = window.FindGadget<Button>("btn_addupdate");
            button.Click();
            // The spinner shows while the install runs.
            Assert.NotNull(window.FindGadget("progress_spinner", false));
            // A second click while the first install runs gives the InvokeMultiple error dialog.
            button.Click();
            Assert.Equal("Error", Host.WaitForDialog("Cronus_GMPM_InvokeMultiple").Kind);
            // The success dialog's single argument is the install folder.
            Assert.Equal(dir, Host.WaitForDialog("Cronus_GMPM_Success").Args.Single());
            Assert.Null(window.FindGadget("progress_spinner", false));
            Assert.Equal("1.0.0", Host.InstalledVersion(dir, "@pmtest-a/alpha"));
            Assert.Equal("1.0.0", window.FindGadget<TextBox>("pkg_version_installed").Text);
            Assert.Equal("1.0.0", Host.List(window).Children[0].FindGadget<Label>("version_installed").Caption);
            Assert.Equal("PackageMan_Update", button.LocalisedLabel);

            // Cleared so the next WaitForDialog cannot match the first success dialog.
            MessageDialog.Shown.Clear();
            // Item 0 is 1.1.0, the newer version.
            versions.SelectionListBox.SelectListItem(0);
            button.Click();
            Host.WaitForDialog("Cronus_GMPM_Success");
            Assert.Equal("1.1.0", Host.InstalledVersion(dir, "@pmtest-a/alpha"));
            Assert.Equal("1.1.0", window.FindGadget<TextBox>("pkg_version_installed").Text);
        }

        [Fact]
        public void UninstallRemovesThePackageFromTheFolderAndTheWindow()
        {
            var dir = Host.Start(Host.Source("Only B", "@pmtest-b"));
            Host.Installed(dir, "@pmtest-b/beta", "1.0.0");
            var window = Host.OpenPackageManager();
            Host.List(window).SelectItem(0);

            window.FindGadget<Button>("btn_uninstall").Click();

            // Asserted straight after Click with no wait, so the uninstall has finished by the
            // time Click returns.
            Assert.Null(Host.InstalledVersion(dir, "@pmtest-b/beta"));
            Assert.True(Host.List(window).Children[0].FindGadget<Label>("version_installed").RequestDisabled);
            Assert.Equal(eGridLayoutMode.Absolute, window.FindGadget<Grid>("version_grid").GridRowLayout[0].Mode);
            Assert.Equal("PackageMan_Install", window.FindGadget<Button>("btn_addupdate").LocalisedLabel);
        }

        [Fact]
        public void AnIconThatDoesNotDecodeLeavesTheDefaultIconAndTheWindowCloses()
        {
            Host.Start(Host.Source("Only C", "@pmtest-c"));
            var window = Host.OpenPackageManager();
            Assert.Equal("pman_pkg_default_icon", Host.List(window).Children[0].FindGadget<Image>("icon").StyleName);

            // Held on to before closing, so its children can still be checked after the window is
            // gone.
            var cell = window.FindGadget("package_list_cell");
            window.Close();
            Assert.Empty(Host.Windows.Windows);

            // A closed window no longer follows the install folder.
            Host.NewInstallFolder();
            Assert.Empty(cell.Children);
        }

        [Fact]
        public void AnInstallThatTheToolRefusesEndsInItsDialog()
        {
            Host.Start(Host.Source("Only A", "@pmtest-a"));
            var window = Host.OpenPackageManager();
            var alpha = (PackageInfo)Host.List(window).Children[0].Tag;

            // A remote that is not http gives the invalid-remote dialog.
            PackageMan.InstallPackageVersion(new PackageSource("Not http", "ftp://registry.example/", "Release"), alpha, new Version(1, 0, 0));
            Assert.Equal("Cronus_GMPM_Invalid_Title", Host.WaitForDialog("Cronus_GMPM_Invalid_Remote").Title);

            // 9.9.9 was never published, so the install fails and the failure dialog's argument is
            // a non-zero exit code.
            PackageMan.InstallPackageVersion(alpha.PackageSource, alpha, new Version(9, 9, 9));
            Assert.NotEqual(0, int.Parse(Host.WaitForDialog("Cronus_GMPM_Failure").Args.Single()));
        }

        [Fact]
        public void EachFailReasonShowsItsDialog()
        {
            // Each reason with the kind and key of the dialog it should show; for UnpackFailure
            // the message itself is the key.
            var expected = new (GMPMFailReason reason, string kind, string key)[]
            {
                (GMPMFailReason.None, "Error", "PackageMan_InstallExceptionArg"),
                (GMPMFailReason.InvokeMultiple, "Error", "Cronus_GMPM_InvokeMultiple"),
                (GMPMFailReason.InvalidFile, "Warning", "Cronus_GMPM_Invalid_File"),
                (GMPMFailReason.InvalidFileOrDir, "Warning", "Cronus_GMPM_Invalid_InstallDir"),
                (GMPMFailReason.InvalidRemoteConfig, "Warning", "Cronus_GMPM_Invalid_Remote"),
                (GMPMFailReason.ProcessFailure, "Warning", "Cronus_GMPM_Failure"),
                (GMPMFailReason.UnpackFailure, "Warning", "the message"),
                (GMPMFailReason.GMPMInitFailure, "Warning", "GMPM_Not_Initialised_Body"),
            };
            MessageDialog.Shown.Clear();
            // A failure with an empty message and reason None shows no dialog, while None with a
            // message below shows PackageMan_InstallExceptionArg.
            PackageMan.ProcessGMPMResultFailure(new GMPMResult(false, "", GMPMFailReason.None));
            Assert.Empty(MessageDialog.Shown);

            foreach (var (reason, kind, key) in expected)
                PackageMan.ProcessGMPMResultFailure(new GMPMResult(false, "the message", reason));

            // Compared in order: each call must add exactly one dialog, in the order of the calls.
            Assert.Equal(expected.Select(_e => (_e.kind, _e.key)), MessageDialog.Shown.Select(_d => (_d.Kind, _d.Key)));
        }
    }
}
