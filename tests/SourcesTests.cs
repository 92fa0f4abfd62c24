/*
 * Tests how package sources are edited, saved and reloaded. Each test calls Host.Start with one
 * configured source. It then drives the package manager window and its sources dialog, or calls
 * PackageMan directly. The checks read gadget captions, the saved package_sources.json file in the
 * folder that Host.Start returns, and PackageMan.PackageSources.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.PackageManager;
using Xunit;

namespace PackageManager.Tests
{
    public class SourcesTests
    {
        [Fact]
        public void TheSourcesDialogEditsACopyThatApplySavesAndCancelDrops()
        {
            var dir = Host.Start(Host.Source("Only A", "@pmtest-a"));
            var window = Host.OpenPackageManager();
            var combo = window.FindGadget<ComboBox>("source_combo");
            // Index 1 of the combo is GMRT, since "Only A" is listed first. The wait only ends
            // once the package list shows just "gmrt".
            combo.SelectionListBox.SelectListItem(1);
            Host.WaitFor(() => Host.Listed(window).SequenceEqual(new[] { "gmrt" }));

            window.FindGadget<Button>("btn_add_source").Click();
            var dialog = Host.Windows.Focused;
            var sources = dialog.FindGadget<ListBox>("sources_listbox");
            var name = dialog.FindGadget<TextBox>("name");
            // The dialog keeps GMRT's name, "GMRT", even after typing into the name box, and its
            // delete button is deactivated.
            sources.SelectListItem(1);
            name.Type("Renamed");
            Assert.Equal("GMRT", name.Text);
            Assert.True(dialog.FindGadget<Button>("button_delete").Deactivated);

            // Two adds in a row get the names "PackageSource" and "PackageSource1". The name box
            // then shows the newest one.
            dialog.FindGadget<Button>("button_add").Click();
            dialog.FindGadget<Button>("button_add").Click();
            Assert.Equal(new[] { "Only A", "GMRT", "PackageSource", "PackageSource1" }, sources.Items.Select(_g => ((Label)_g).Caption));
            Assert.Equal("PackageSource1", name.Text);
            Assert.False(dialog.FindGadget<Button>("button_delete").Deactivated);
            name.Type("packagesource");
            // The saved name checked below is "Mine", so the typed trailing slash does not
            // survive.
            name.Type("Mine/");
            dialog.FindGadget<TextBox>("url").Type("http://localhost/");
            dialog.FindGadget<TextBox>("scopes").Type("@pmtest-b");
            dialog.FindGadget<TextBox>("password").Type("secret");

            // Index 2 is "PackageSource". Deleting it leaves GMRT selected, not the following
            // item.
            sources.SelectListItem(2);
            dialog.FindGadget<Button>("button_delete").Click();
            Assert.Equal("GMRT", ((Label)sources.GadgetSelections.Single()).Caption);
            // Apply closes the dialog and keeps GMRT selected in the window's combo.
            dialog.FindGadget<Button>("btn_apply").Click();

            Assert.DoesNotContain(dialog, Host.Windows.Windows);
            Assert.Equal(new[] { "Only A", "GMRT", "Mine" }, Host.Items(combo));
            Assert.Equal("GMRT", ((Label)combo.SelectionListBox.GadgetSelections.Single()).Caption);
            var saved = JsonConvert.DeserializeObject<PackageSourcesJSON>(File.ReadAllText(Path.Combine(dir, "package_sources.json"))).Sources;
            Assert.Equal(new[] { "Only A", "GMRT", "Mine" }, saved.Select(_s => _s.Name));
            Assert.Equal(("http://localhost/", "@pmtest-b", "secret"), (saved[2].URL, saved[2].Scopes, saved[2].Password));

            // Adding a source and then cancelling leaves PackageSources with the three names saved
            // above.
            window.FindGadget<Button>("btn_add_source").Click();
            Host.Windows.Focused.FindGadget<Button>("button_add").Click();
            Host.Windows.Focused.FindGadget<Button>("btn_cancel").Click();
            Assert.Equal(new[] { "Only A", "GMRT", "Mine" }, PackageMan.PackageSources.Select(_s => _s.Name));
        }

        [Fact]
        public void SavedSourcesComeBackWhenTheSourcesLoadAgain()
        {
            var dir = Host.Start(Host.Source("Mine", "@pmtest-b"));
            PackageMan.Initialise();
            Host.NewInstallFolder();
            // Only GMRT is present here, so "Mine" is not yet loaded from the folder Host.Start
            // returned.
            Assert.Equal(new[] { "GMRT" }, PackageMan.PackageSources.Select(_s => _s.Name));

            try
            {
                // The flag is on only while the preference is set. "GMRT Test" and "GMRT All"
                // still show up after it is reset, so the sources reload inside the Set call.
                IDE.CurrentUser.InternalDeveloper = true;
                PreferencesManager.Set(PackageManagerPrefs.PackagesInstallPathId, dir);
            }
            finally
            {
                IDE.CurrentUser.InternalDeveloper = false;
            }
            Assert.Equal(new[] { "Mine", "GMRT", "GMRT Test", "GMRT All" }, PackageMan.PackageSources.Select(_s => _s.Name));
            Assert.Equal("@pmtest-b", PackageMan.GetPackageSource("Mine").Scopes);
        }

        [Fact]
        public void ANewInstallFolderReloadsTheSourcesAndTheOpenList()
        {
            Host.Start(Host.Source("Only A", "@pmtest-a"));
            var window = Host.OpenPackageManager();
            Assert.Equal(new[] { "alpha" }, Host.Listed(window));

            // The already open window's combo and package list follow the new folder's source
            // without reopening.
            Host.NewInstallFolder(Host.Source("Only B", "@pmtest-b"));

            Assert.Equal(new[] { "Only B", "GMRT" }, Host.Items(window.FindGadget<ComboBox>("source_combo")));
            Host.WaitFor(() => Host.Listed(window).SequenceEqual(new[] { "beta" }));
        }
    }
}
