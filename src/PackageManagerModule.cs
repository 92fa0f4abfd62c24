/*
 * Runs a package manager window that lists the packages of a chosen source, shows details for the
 * selected package, and lets the user install, update or uninstall its versions. Initialise builds
 * the window through CreateWindow and then wires gadget and PackageMan event handlers. Choosing a
 * source starts an asynchronous query through SelectSource, and choosing a package runs
 * SelectPackage and PopulateAvailableVersions. The window sits in a static field shared by every
 * instance, so a second activation focuses the open window instead of building another. Dispose
 * detaches from PackageMan's events, and m_disposed makes late query callbacks return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.FileSystem;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using CorePlugins.Attributes;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.IntegrationTesting;
using SolbeTec.GUI.Gadgets.Inspector;
using static SolbeTec.GUI.Gadgets.TextEditBox;
using static SolbeTec.GUI.Gadgets.TextBox;
using SolbeTec.Core.Music;

namespace SolbeTec.Plugins.PackageManager
{
	[Module("Package Manager", "")]
	internal class PackageManagerModule : IProvideIDE, IDisposable, IShortcutContext
	{
		/// <summary>
		/// Set by Initialise and stays null until then.
		/// </summary>
		ModulePackage m_ide = null;

		public ModulePackage Package => m_ide;

		/// <summary>
		/// Shared by all instances: Initialise uses it to detect an open window, and the window's
		/// OnDestroyed handler clears it.
		/// </summary>
		static Window m_window;
		SearchBar mSearchBar;
		ComboBox mSourceCombo;
		Button mBtnEditSources;
		GUIBase mPkgDetailsPanel;
		Image mPkgIcon;
		Label mPkgName;
		Label mPkgSource;
		Label mPkgDescription;
		Grid mVersionGrid;
		TextBox mPkgInstalledVersion;
		Button mPkgUninstallBtn;
		ComboBox mPkgVersionCombo;
		Button mPkgUpdateBtn;
		GUIBase mPackageListCell;
		PackagesListbox mPackagesListbox;
		GUIBase mLoadingSpinner;
		GUIBase mUpdatingSpinner;
		/// <summary>
		/// The source whose query result is still wanted; SelectSource's callback compares against
		/// it by reference and drops results for any other source.
		/// </summary>
		PackageSource mCurrentSource;
		/// <summary>
		/// Null while nothing is selected, and the details panel is disabled in that state; the
		/// update and uninstall handlers do nothing while it is null.
		/// </summary>
		PackageInfo mCurrentPackage;
		/// <summary>
		/// Holds at most one open dialog at a time; reset to null when that dialog is destroyed.
		/// </summary>
		Window mSourcesDialog;
		/// <summary>
		/// Set only on the managed dispose path and checked by the asynchronous query callbacks.
		/// </summary>
		private bool m_disposed;

		/// <summary>
		/// Registers the preferences type when the plugin loads; Unload removes it again.
		/// </summary>
		public static void PluginInitialised()
		{
			PreferencesManager.Register(typeof(PackageManagerPrefs));
		}

		public static void Unload()
		{
			PreferencesManager.Unregister(typeof(PackageManagerPrefs));
		}

		/// <summary>
		/// The gadget handlers below read fields filled by CreateWindow, so the window must be
		/// built before any of them are wired.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			// close if we're already running
			if (m_ide.Params == null || !GMPMUtil.gmpmInitialised)
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}
			else if (m_window != null)
			{
				_ide.WindowManager.SetFocus(m_window, true, false, false);
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			// PackageMan is initialised before the sources combo is filled from
			// PackageMan.PackageSources.
			PackageMan.Initialise();

			CreateWindow();
			
			// Stays disabled until SelectPackage receives a non-null package.
			mPkgDetailsPanel.RequestDisabled = true;

			PopulateSourcesCombo();
			// Only items tagged with a PackageSource change the source; items with any other tag
			// are ignored.
			mSourceCombo.OnSelectionChange.DoEveryTime(_g =>
			{
				if (_g.Tag is PackageSource ps)
					SelectSource(ps);
			});

			mSearchBar.OnSearchTextUpdated.DoEveryTime(_searchText =>
			{
				mPackagesListbox.SearchText = _searchText;
			});

			// Only the first selected package is shown; an empty selection gives null, which
			// clears and disables the details panel.
			mPackagesListbox.OnSelectionChanged += (List<PackageInfo> _selList) =>
			{
				SelectPackage(_selList.FirstOrDefault());
			};
			// The update button is deactivated when the chosen version equals the installed one,
			// so reinstalling the same version is blocked; choosing any other version activates it
			// again.
			mPkgVersionCombo.OnSelectionChange.DoEveryTime(_g =>
			{
				if (_g?.Tag is Version v && mCurrentPackage != null)
				{
					mPkgUpdateBtn.Deactivated = mCurrentPackage.InstalledVersion == v;
				}
			});
			// Installs whichever version is selected in the combo; a reason other than None is
			// wrapped in a failed GMPMResult so it goes through the same failure handling as
			// OnUpdatePackagesCompleted.
			mPkgUpdateBtn.OnButtonClick.DoEveryTime(delegate
			{
				if (mPkgVersionCombo.SelectionListBox.GadgetSelections.FirstOrDefault()?.Tag is Version v && mCurrentPackage != null)
				{
					GMPMFailReason reason = PackageMan.InstallPackageVersion(mCurrentPackage.PackageSource, mCurrentPackage, v);
					if(reason != GMPMFailReason.None) PackageMan.ProcessGMPMResultFailure(new GMPMResult(false, "", reason));
				}
			});
			// On success the list and the version rows are rebuilt from the package's new state;
			// on failure an error is shown only when a message came back, so an empty message
			// fails silently.
			mPkgUninstallBtn.OnButtonClick.DoEveryTime(delegate
			{
				if (mCurrentPackage != null)
				{
					if(PackageMan.UninstallPackage(mCurrentPackage, out string _exceptionMsg))
					{
						mPackagesListbox.RequestUpdateGadgets();
						PopulateAvailableVersions(mCurrentPackage);
					}
					else if (!string.IsNullOrEmpty(_exceptionMsg))
					{
						MessageDialog.ShowError("PackageMan_UninstallExceptionArg", null, _exceptionMsg);
					}
				}
			});
			// These handlers are attached to PackageMan's events and must be removed in Dispose;
			// otherwise PackageMan would keep calling into a disposed module.
			PackageMan.OnUpdatePackagesBegin.DoEveryTime(OnUpdatePackagesBegin);
			PackageMan.OnUpdatePackagesCompleted.DoEveryTime(OnUpdatePackagesCompleted);
			PackageMan.OnPackageSourcesUpdated.DoEveryTime(OnPackageSourcesUpdated);

			PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);

			// Selecting the first source goes through the combo, so the selection handler above
			// starts that source's query.
			mSourceCombo.SelectionListBox.SelectFirstItem();

			// If an update was already running when the window opened, the overlay is shown here
			// because OnUpdatePackagesBegin has not run for it.
			if (PackageMan.IsUpdating)
				ShowUpdatingSpinner(true);
		}

		/// <summary>
		/// Rebuilds the combo from PackageMan.PackageSources, with each label tagged with its
		/// source; the previous selection is lost, so callers reselect afterwards.
		/// </summary>
		private void PopulateSourcesCombo()
		{
			mSourceCombo.RemoveAllItems();
			foreach (var source in PackageMan.PackageSources)
			{
				Label lbl = new Label(source.Name);
				lbl.Tag = source;
				mSourceCombo.AddItem(lbl);
			}
		}

		/// <summary>
		/// Reloads the current source when the packages install path preference changes; any
		/// changed key that contains that id counts as a match.
		/// </summary>
		private void OnPrefsChange(List<string> _changed)
		{
			if(_changed.Any(_s=>_s.Contains(PackageManagerPrefs.PackagesInstallPathId)))
			{
				if (mCurrentSource != null)
					SelectSource(mCurrentSource);
			}
		}

		/// <summary>
		/// The combo is rebuilt, so the current source is looked up by id rather than by reference.
		/// For example, if current id 3 now sits at index 2, index 2 is selected; if id 3 is gone,
		/// the first source is selected.
		/// </summary>
		private void OnPackageSourcesUpdated()
		{
			int foundIndex = -1;

			PopulateSourcesCombo();

			if (mCurrentSource != null)
			{
				foundIndex = mSourceCombo.SelectionListBox.Items.FindIndex(_g =>
				{
					int? psId = (_g.Tag as PackageSource)?.id;
					int currentSourceid = mCurrentSource.id;
					return psId == currentSourceid;
				});
			}

			if (foundIndex >= 0)
				mSourceCombo.SelectionListBox.SelectListItem(foundIndex);
			else
				mSourceCombo.SelectionListBox.SelectFirstItem();
		}

		private void OnUpdatePackagesBegin(Dictionary<string, string> _versionMap)
		{
			ShowUpdatingSpinner(true);
		}

		/// <summary>
		/// A failed result goes only to the failure handler, and nothing is refreshed. On success,
		/// the list and the current package's versions are refreshed, where a null package is
		/// ignored by PopulateAvailableVersions, and the install directory is reported.
		/// </summary>
		private void OnUpdatePackagesCompleted(GMPMResult _result,
			Dictionary<string, string> _versionMap)
		{
			ShowUpdatingSpinner(false);

			if(!_result.success)
			{
				PackageMan.ProcessGMPMResultFailure(_result);
				return;
			}

			mPackagesListbox.RequestUpdateGadgets();
			PopulateAvailableVersions(mCurrentPackage);

			MessageDialog.ShowSuccess("Cronus_GMPM_Success_Title", "Cronus_GMPM_Success", PackageMan.InstallDir);
		}

		/// <summary>
		/// The same spinner gadget is attached to the list cell and detached again; it is destroyed
		/// only in Dispose.
		/// </summary>
		private void ShowLoadingSpinner(bool _show)
		{
			if(_show)
			{
				mPackageListCell.AddGadget(mLoadingSpinner);
			}
			else
			{
				mLoadingSpinner.RemoveFromParent();
			}
		}

		/// <summary>
		/// This spinner is placed on the window's whole client panel, covering it while packages
		/// update.
		/// </summary>
		void ShowUpdatingSpinner(bool _show)
		{
			if(_show)
			{
				m_window.ClientPanel.AddGadget(mUpdatingSpinner);
			}
			else
			{
				mUpdatingSpinner.RemoveFromParent();
			}
		}

		/// <summary>
		/// The list and details are cleared first, so the previous source's packages are not shown
		/// while the new query runs.
		/// </summary>
		private void SelectSource(PackageSource psource)
		{
			mPackagesListbox.SourceList = null;
			SelectPackage(null);

			mCurrentSource = psource;

			ShowLoadingSpinner(true);

			PackageMan.QuerySourceInfo(psource, delegate (List<PackageInfo> _pkgList)
			{
				// The query completes later, possibly after the module is disposed and its gadgets
				// destroyed, or after another source was chosen, so the result is dropped in those
				// cases.
				if (m_disposed || psource != mCurrentSource)
					return;

				mPackagesListbox.SourceList = _pkgList;
				ShowLoadingSpinner(false);
			});
		}

		/// <summary>
		/// A null package clears the selection and disables the details panel; otherwise the panel
		/// is enabled and filled.
		/// </summary>
		private void SelectPackage(PackageInfo _pkg)
		{
			if (_pkg == null)
			{
				mCurrentPackage = null;
				mPkgDetailsPanel.RequestDisabled = true;
				return;
			}

			mCurrentPackage = _pkg;
			mPkgDetailsPanel.RequestDisabled = false;
			
			// When an icon is found, it is shown as the image's frame on an empty style; otherwise
			// the default icon style is used.
			var icon = PackageMan.GetPackageIcon(mCurrentPackage);
			if (icon != null)
			{
				mPkgIcon.StyleName = "pman_pkg_empty_icon";
				mPkgIcon.SetFrame(icon);
			}
			else
			{
				mPkgIcon.StyleName = "pman_pkg_default_icon";
			}

			mPkgName.Caption = _pkg.UnscopedName;
			mPkgSource.Caption = _pkg.PackageSource.Name;
			mPkgDescription.Caption =
				"scope: " + _pkg.Scope + "\n\n" +
				_pkg.Description;
				
			// The rows are filled at once from whatever versions are known, then again when the
			// query returns.
			PopulateAvailableVersions(_pkg);
			// Only query available versions once
			if(!_pkg.QueriedVersions)
			{
				_pkg.QueriedVersions = true;
				// The callback rebuilds the rows only if the same package is still selected, so a
				// slow reply cannot overwrite another package's details.
				PackageMan.GetAvailablePackageVersions(_pkg.PackageSource, _pkg, delegate(List<Version> _versions)
				{
					if (m_disposed)
						return;

					if (_pkg == mCurrentPackage)
						PopulateAvailableVersions(mCurrentPackage);
				});
			}
		}

		/// <summary>
		/// Destroyed is checked because query callbacks can arrive after the window's gadgets are
		/// gone.
		/// </summary>
		private void PopulateAvailableVersions(PackageInfo _pkg)
		{
			if (_pkg == null || mPkgVersionCombo.Destroyed)
				return;

			// Row 0 fills when the package is installed, and the installed version text is set
			// then; otherwise it is made absolute at size zero and the button reads Install.
			GridLayout[] rowLayout = mVersionGrid.GridRowLayout;

			if (_pkg.IsInstalled)
			{
				rowLayout[0] = new GridLayout(0f, eGridLayoutMode.Fill, false);
				mPkgInstalledVersion.Text = _pkg.InstalledVersion.ToString();
				mPkgUpdateBtn.LocalisedLabel = "PackageMan_Update";
			}
			else
			{
				rowLayout[0] = new GridLayout(0f, eGridLayoutMode.Absolute, false);
				mPkgUpdateBtn.LocalisedLabel = "PackageMan_Install";
			}

			mVersionGrid.GridRowLayout = rowLayout;

			mPkgVersionCombo.RemoveAllItems(false);
			if(_pkg.AvailableVersions != null)
			{
				foreach(var v in _pkg.AvailableVersions)
				{
					Label lbl = new Label(v.ToString());
					lbl.Tag = v;
					mPkgVersionCombo.AddItem(lbl);
				}
			}

			// The first version is selected after rebuilding, so the selection handler can update
			// the button for the new list.
			mPkgVersionCombo.SelectionListBox.SelectFirstItem();
		}

		/// <summary>
		/// Builds the window from a named layout, finds its gadgets by name, inserts a new
		/// PackagesListbox into the list cell, and registers and focuses the window.
		/// </summary>
		private void CreateWindow()
		{
			// create a client window
			List<IGadget> layout = m_ide.WindowManager.CreateLayout("PackageManagerWindowV2");
			var newWindow = layout[0] as Window;
			if(newWindow == null)
				return;

			mSearchBar = newWindow.FindGadget<SearchBar>("search_bar", true);
			mSourceCombo = newWindow.FindGadget<ComboBox>("source_combo", true);
			mBtnEditSources = newWindow.FindGadget<Button>("btn_add_source", true);
			mPackageListCell = newWindow.FindGadget("package_list_cell", true);

			mPackagesListbox = new PackagesListbox();
			mPackageListCell.AddChildGadget(mPackagesListbox);

			mPkgDetailsPanel = newWindow.FindGadget("package_details_panel", true);
			mPkgIcon = newWindow.FindGadget<Image>("package_icon", true);
			mPkgName = newWindow.FindGadget<Label>("package_name", true);
			mPkgSource = newWindow.FindGadget<Label>("package_source", true);
			mPkgDescription = newWindow.FindGadget<Label>("package_description", true);
			mVersionGrid = newWindow.FindGadget<Grid>("version_grid", true);
			mPkgInstalledVersion = newWindow.FindGadget<TextBox>("pkg_version_installed", true);
			mPkgInstalledVersion.ReadOnly = true;
			mPkgUninstallBtn = newWindow.FindGadget<Button>("btn_uninstall", true);
			mPkgVersionCombo = newWindow.FindGadget<ComboBox>("package_version_combo", true);
			mPkgUpdateBtn = newWindow.FindGadget<Button>("btn_addupdate", true);

			mBtnEditSources.OnButtonClick.DoEveryTime(OpenEditSourcesDialog);

			m_window = newWindow;

			m_ide.WindowManager.AddWindow(m_window, false, false);
			m_ide.WindowManager.SetFocus(m_window, true, false, false);

			// Closing the window clears the shared static field, so a later Initialise builds a
			// fresh window, and deactivates this module.
			m_window.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
			{
				m_window = null;
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
			});

			// create a loading spinner gadget
			layout = m_ide.WindowManager.CreateLayout("PkgMan_ProgressSpinner");
			// Two separate spinners come from the same layout so each can be attached to a
			// different parent independently.
			mLoadingSpinner = layout[0] as GUIBase;

			// create an updating spinner gadget
			layout = m_ide.WindowManager.CreateLayout("PkgMan_ProgressSpinner");
			mUpdatingSpinner = layout[0] as GUIBase;
			mUpdatingSpinner.ContentColour = new Colour(0x60000000);
			// The updating overlay is anchored at zero on the left and bottom so it stretches
			// across the client panel.
			mUpdatingSpinner.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Absolute);
			mUpdatingSpinner.Bottom = new GUIAlignmentInput(0f, eGUIAlignmentMode.Absolute);
			mUpdatingSpinner.FindGadget<Label>("label").LocalisationCaption = "PackageMan_Updating";
		}

		/// <summary>
		/// Any earlier dialog is destroyed first, so only one sources dialog exists at a time.
		/// </summary>
		private void OpenEditSourcesDialog()
		{
			mSourcesDialog?.Destroy();
			mSourcesDialog = new EditSourcesDialog();
			m_ide.WindowManager.AddWindow(mSourcesDialog, false, false);
			m_ide.WindowManager.SetFocus(mSourcesDialog, true, false, false);
			mSourcesDialog.OnDestroyed.DoEveryTime(_g => mSourcesDialog = null);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~PackageManagerModule()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only the managed path does any work; the finalizer path neither detaches events nor sets
		/// m_disposed.
		/// </summary>
		private void Dispose(bool _alsoManaged)
		{
			if (m_disposed)
				return;

			if(_alsoManaged)
			{
				m_disposed = true;

				PackageMan.OnUpdatePackagesBegin.Remove(OnUpdatePackagesBegin);
				PackageMan.OnUpdatePackagesCompleted.Remove(OnUpdatePackagesCompleted);
				PackageMan.OnPackageSourcesUpdated.Remove(OnPackageSourcesUpdated);
				PreferencesManager.OnChange.Remove(OnPrefsChange);

				PackageMan.ClearIconCache();
				mSourcesDialog?.Destroy();
				mLoadingSpinner?.Destroy();
				mUpdatingSpinner?.Destroy();
			}
		}

		/// <summary>
		/// Edits copies of the package sources: Cancel discards them, and only Apply passes the
		/// edited list to PackageMan.UpdateSources.
		/// </summary>
		private class EditSourcesDialog : Window
		{
			ListBox mSourcesListbox;
			Button mButtonAdd;
			Button mButtonDelete;
			TextBox mTextName;
			TextBox mTextURL;
			TextBox mTextScopes;
			TextBox mTextPassword;
			Button mButtonApply;
			Button mButtonCancel;

			/// <summary>
			/// The copy shown in the text boxes; while it is null, the edit handlers change
			/// nothing.
			/// </summary>
			PackageSource mSelectedSource;
			List<PackageSource> mSources;

			public EditSourcesDialog() :
			base(eWindowFlags.StayOnTop)
			{
				StyleName = "pman_sources_window";

				var rootLayout = LayoutManager.CreateLayout("PkgMan_SourcesDialog")[0] as Window;
				var rootPanel = rootLayout.FindGadget("root_panel", true);
				AddChildGadget(rootPanel, true);

				mSourcesListbox = rootPanel.FindGadget<ListBox>("sources_listbox", true);
				mButtonAdd = rootPanel.FindGadget<Button>("button_add", true);
				mButtonDelete = rootPanel.FindGadget<Button>("button_delete", true);
				mTextName = rootPanel.FindGadget<TextBox>("name", true);
				// Characters that are invalid in file names cannot be typed into the name.
				mTextName.InvalidChars = new string(YoYoPath.GetInvalidFileNameChars());
				mTextURL = rootPanel.FindGadget<TextBox>("url", true);
				mTextScopes = rootPanel.FindGadget<TextBox>("scopes", true);
				mTextPassword = rootPanel.FindGadget<TextBox>("password", true);
				mButtonApply = rootPanel.FindGadget<Button>("btn_apply", true);
				mButtonCancel = rootPanel.FindGadget<Button>("btn_cancel", true);

				// Name is a special type of input in that it duplicates list boxes' handling by executing 'completed'
				// while the user's typing. We should only rename the package source when it's unique!
				mTextName.OnInputComplete.DoEveryTime(delegate(string _str)
				{
					// A rename applies only when the name is non-empty and no source, including
					// the selected one, already has it ignoring case. With "Main" and "Extra",
					// typing "main" on Extra keeps "Extra".
					if (mSelectedSource!=null && !string.IsNullOrEmpty(_str) &&
						mSources.FirstOrDefault(_s=> _s.Name.Equals(_str, StringComparison.OrdinalIgnoreCase))==null)
					{
						mSelectedSource.Name = _str; 
					}
				});
				// An empty URL is ignored, while scopes and password accept empty text.
				mTextURL.OnInputComplete.DoEveryTime(delegate(string _str) 
				{
					if (mSelectedSource != null && !string.IsNullOrEmpty(_str))
						mSelectedSource.URL = _str;
				});
				mTextScopes.OnInputComplete.DoEveryTime(delegate(string _str)
				{
					if (mSelectedSource != null)
						mSelectedSource.Scopes = _str;
				});
				mTextPassword.OnInputComplete.DoEveryTime(delegate(string _str)
				{
					if (mSelectedSource != null)
						mSelectedSource.Password = _str;
				});

				// Create a copy of the list we can modify as we like
				mSources = PackageMan.PackageSources.Select(_ps => _ps.Copy()).ToList();
				foreach (var source in mSources)
				{
					Label lbl = new Label(source.Name);
					lbl.Tag = source;
					mSourcesListbox.AddListItem(lbl);
				}

				// A null gadget gives a null source, which clears and disables the fields.
				mSourcesListbox.OnGadgetSelected.DoEveryTime(delegate (GUIBase _g, int index)
				{
					var source = _g?.Tag as PackageSource;
					SelectSource(source);
				});

				mButtonAdd.OnButtonClick.DoEveryTime(AddNewSource);
				// Default sources cannot be deleted. After removal the item above is selected; for
				// example, deleting index 2 selects index 1, while deleting index 0 gives -1 and
				// clears the selection.
				mButtonDelete.OnButtonClick.DoEveryTime(delegate()
				{
					var label = mSourcesListbox.GadgetSelections.FirstOrDefault();
					var source = label?.Tag as PackageSource;
					if (source != null && !source.IsDefault)
					{
						int index = mSourcesListbox.Items.IndexOf(label)-1;  // jump up one
						mSourcesListbox.RemoveListItem(label);
						mSources.Remove(source);

						if (index >= 0 && index < mSourcesListbox.Items.Count)
							mSourcesListbox.SelectListItem(index);
						else
							SelectSource(null);
					}
				});
				mButtonCancel.OnButtonClick.DoEveryTime(delegate () { Destroy(); });
				mButtonApply.OnButtonClick.DoEveryTime(ApplyChanges);

				// With no sources, the fields start disabled.
				if (mSourcesListbox.Items.Any())
					mSourcesListbox.SelectFirstItem();
				else
					SelectSource(null);
			}

			/// <summary>
			/// For a default source the name is read-only and delete is deactivated; the null
			/// branch leaves the delete button as it was.
			/// </summary>
			private void SelectSource(PackageSource source)
			{
				mSelectedSource = source;

				if (source != null)
				{
					mTextName.Text = source.Name;
					mTextURL.Text = source.URL;
					mTextScopes.Text = source.Scopes;
					mTextPassword.Text = source.Password;
					mTextName.Deactivated = mTextURL.Deactivated =
					mTextScopes.Deactivated = mTextPassword.Deactivated = false;
					mButtonDelete.Deactivated = source.IsDefault;
					mTextName.ReadOnly = source.IsDefault;
				}
				else
				{
					mTextName.Deactivated = mTextURL.Deactivated =
					mTextScopes.Deactivated = mTextPassword.Deactivated = true;
					mTextName.Text = string.Empty;
					mTextURL.Text = string.Empty;
					mTextScopes.Text = string.Empty;
					mTextPassword.Text = string.Empty;
				}
			}

			/// <summary>
			/// Picks the first free name ignoring case. If "PackageSource" and "packagesource1"
			/// exist, i reaches 2 and the name is "PackageSource2". The URL comes from the
			/// remote-packages preference.
			/// </summary>
			private void AddNewSource()
			{
				string baseName = "PackageSource";
				string name = baseName;
				int i = 0;
				while (mSources.Find(_s => _s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) != null)
					name = baseName + (++i);

				string url = PreferencesManager.Get<string>(PackageManagerPrefs.PackagesRemoteId, false);
				// Ignore scope/pw for now, not a feature yet in GMPM
				var newSource = new PackageSource(name, url, "Release", null, null);
				mSources.Add(newSource);
				Label lbl = new Label(newSource.Name);
				lbl.Tag = newSource;
				mSourcesListbox.AddListItem(lbl);
				mSourcesListbox.SelectByTag(new PackageSource[] { newSource });
				SelectSource(newSource);
			}

			/// <summary>
			/// Passes the whole edited copy list to PackageMan, then closes the dialog.
			/// </summary>
			private void ApplyChanges()
			{
				PackageMan.UpdateSources(mSources);
				Close();
			}
		}
	}
}
