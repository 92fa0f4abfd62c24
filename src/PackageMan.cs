using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PackageManager
{
	/// <summary>
	/// Holds the package sources list, the icon cache and the install-in-progress flag shared by
	/// the package manager.
	/// </summary>
	static class PackageMan
	{
		public delegate void InstallBeginEvent(Dictionary<string, string> versionMap);
		public delegate void InstallCompleteEvent(GMPMResult result, Dictionary<string, string> versionMap);

		public static List<PackageSource> PackageSources { get; private set; } = new List<PackageSource>();
		public static WeakEvent<InstallCompleteEvent> OnUpdatePackagesCompleted = new WeakEvent<InstallCompleteEvent>();
		public static WeakEvent<InstallBeginEvent> OnUpdatePackagesBegin = new WeakEvent<InstallBeginEvent>();
		public static WeakEvent<Action> OnPackageSourcesUpdated = new WeakEvent<Action>();

		public static string InstallDir { get; private set; }
		
        private static string GetInstallDir()
        {
            return PreferencesManager.Get<string>(PackageManagerPrefs.PackagesInstallPathId, false);
        }
        
        private static string GetPackageOptionBuildType()
        {
            return PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsBuildType, false);
        }
        
        private static string GetPackageOptionTargetTriple()
        {
			return PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsTargetTriple, false);
        }

        private static string GetPackageOptionPlatform()
        {
			return PreferencesManager.Get<string>(PackageManagerPrefs.PackagesOptionsPlatform, false);
        }

		public static bool IsUpdating { get; private set; } = false;
		private static string SourcesFilePath { get => Path.Combine(InstallDir, kSourcesJsonFilename); }
		private static Dictionary<string, ImageRef> m_pkgIconCache = new Dictionary<string, ImageRef>();

		const string kSourcesJsonFilename = "package_sources.json";
		
		public const string kGMRT_Source = "GMRT";
		public const string kGMRT_Test_Source = "GMRT Test";
		public const string kGMRT_All_Source = "GMRT All";
		
		public const string kGMRT_ReleaseStage_Release = "Release";
		public const string kGMRT_ReleaseStage_Test = "Test";
		
		static bool mbInitialised = false;
		/// <summary>
		/// Only the first call does anything. Later calls do not reload sources or add more
		/// preference handlers.
		/// </summary>
		public static void Initialise()
		{
			if (mbInitialised)
				return;
			mbInitialised = true;
			InstallDir = GetInstallDir();
			LoadPackageSources();

			PreferencesManager.OnChange.DoEveryTime((changed) => { HandlePrefsChange(); });
			PreferencesManager.OnLoaded.DoEveryTime(HandlePrefsChange);
		}

		// handle pref changes
		private static void HandlePrefsChange()
		{
			// check that the install dir is the same
			var newInstallDir = GetInstallDir();
			// Sources are reloaded only when the install folder changes, because
			// package_sources.json lives inside it.
			if(newInstallDir != InstallDir)
			{
				// install dir is different - need to re-load the package list
				InstallDir = newInstallDir;
				LoadPackageSources();
				OnPackageSourcesUpdated?.Throw();
			}
		}

        private static void LoadPackageSources()
        {
            PackageSources?.Clear();

            // load the package sources database from the install folder and attempt to extract
            // a list of PackageSource s from it
            var sources = FileIO.ReadTextFile(SourcesFilePath);
            // A missing or empty sources file leaves the list empty. The built-in sources below
            // are still added.
            if (!string.IsNullOrEmpty(sources))
            {
                try
                {
                    var json = JsonConvert.DeserializeObject<PackageSourcesJSON>(sources);
                    if (json?.Sources != null)
                    {
                        PackageSources = json.Sources;
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be parsed is logged and the list stays empty, so only the
                    // built-in sources remain.
                    Log.WriteLine(eLog.Error, "PackageManager:Error loading package sources: '{0}' :{1}", sources, ex.Message);
                }
            }
			
			// GMRT
			var ourrelease = GetPackageSource(kGMRT_Source);
			List<String> ourscopes = new List<string>{
                    "@gmrt-group-release-win-x64",
                    "@gmrt-group-release-x86_64-pc-windows-msvc",
					"@gmrt-third-party-release-win-x64"
            };
			
			// The built-in source is written to disk only when it is absent from the loaded file.
			if(ourrelease == null)
			{
				var newps = new PackageSource(kGMRT_Source, "http://registry.example/", kGMRT_ReleaseStage_Release, string.Join(",", ourscopes), null);
				newps.IsDefault = true;
				PackageSources.Add(newps);
				SavePackageSources();
			}
			else
			{
				ourrelease.Name = kGMRT_Source;
				ourrelease.URL = "http://registry.example/";
				ourrelease.ReleaseStage = kGMRT_ReleaseStage_Release;
				ourrelease.Scopes = string.Join(",", ourscopes);
				// don't save here because this would stomp any custom setting the user has...
			}
			
			// The test and all-scopes sources are added only for internal developers. Existing
			// entries with those names are left as loaded.
			if(IDE.CurrentUser.InternalDeveloper)
			{
				List<String> internalscopes = new List<string>{
						"@gmrt-group-test-win-x64",
						"@gmrt-group-test-x86_64-pc-windows-msvc",
						"@gmrt-third-party-test-win-x64"
				};
				
				var test = GetPackageSource(kGMRT_Test_Source);
				if(test == null)
				{
					var newps = new PackageSource(kGMRT_Test_Source, "http://registry.example/", kGMRT_ReleaseStage_Test, string.Join(",", internalscopes), null);
					newps.IsDefault = true;
					PackageSources.Add(newps);
					SavePackageSources();
				}
				
				var all = GetPackageSource(kGMRT_All_Source);
				if(all == null)
				{
					// Null scopes means IsValidPackageScope accepts packages from every scope for
					// this source.
					var newps = new PackageSource(kGMRT_All_Source, "http://registry.example/", kGMRT_ReleaseStage_Release, null, null);
					newps.IsDefault = true;
					PackageSources.Add(newps);
					SavePackageSources();
				}
			}

        }

        /// <summary>
        /// Failures are logged, not thrown, so callers keep the in-memory list even when the file
        /// could not be written.
        /// </summary>
        private static void SavePackageSources()
        {
            // create the conf folder if it does not exist
            FileIO.CreateFolder(InstallDir);

            // save the sources list into package_sources.json in the install folder
            PackageSourcesJSON json = new PackageSourcesJSON(PackageSources);
            try
            {
                var sources = JsonConvert.SerializeObject(json, Formatting.Indented);
                FileSystem.WriteText(SourcesFilePath, sources, eFileMode.Create);
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Error, "PackageManager:Error saving package sources:{0}", ex.Message);
            }
        }

        /// <summary>
        /// A null list is ignored. The given list replaces the current one by reference, and
        /// listeners are notified before it is saved.
        /// </summary>
        public static void UpdateSources(List<PackageSource> sources)
        {
            if(sources == null)
                return;

            PackageSources = sources;
            OnPackageSourcesUpdated?.Throw();

            SavePackageSources();
        }

        /// <summary>
        /// Returns the first source whose name matches exactly, or null when there is none.
        /// </summary>
        public static PackageSource GetPackageSource(string name)
        {
            return PackageSources.FirstOrDefault(_ps => { return (_ps.Name == name); });
        }

        /// <summary>
        /// Returns the inner exception's message when there is one, otherwise the outer message.
        /// </summary>
        private static string LogException(Exception ex)
        {
            var exceptionMessage = ex.Message;
            Log.WriteLine(eLog.Error, "PackageManager: {0}", ex.Message);
            if (ex.InnerException != null)
            {
                Log.WriteLine(eLog.Error, "PackageManager:{0}", ex.InnerException.Message);
                exceptionMessage = ex.InnerException.Message;
            }

            return exceptionMessage;
        }

		/// <summary>
		/// Returns null when the package carries no icon data. Results are cached by scoped name.
		/// </summary>
		public static ImageRef GetPackageIcon(PackageInfo _pkg)
		{
			string pn = _pkg.ScopedName;

			if(_pkg.icon_base64 == null)
				return null;

			if(!m_pkgIconCache.TryGetValue(pn, out ImageRef imgref))
			{
				// add null to the cache - this stops us trying to create an icon constantly if it does not exist
				m_pkgIconCache[pn] = null;

				YoYoImage yoimg = null;
				try 
				{
					// load icon into YoYoImage
					var buffer = Convert.FromBase64String(_pkg.icon_base64);
					using(var stream = new MemoryStream(buffer))
					{
						yoimg = new YoYoImage(stream, "");
					}

					// convert to an ImageRef
					imgref = new ImageRef(pn, false, false);
					imgref.UpdateData((int)yoimg.Width, (int)yoimg.Height, yoimg.GetPixelsUint(0));
					// The cache holds this reference. ClearIconCache releases it.
					imgref.IncRefCount();

					// update cache entry with new ImageRef
					m_pkgIconCache[pn] = imgref;
				}
				catch(Exception)
				{
					// silent fail, we cant decode jpeg or incomplete data probably
				}
			}

			return imgref;
		}

		public static void ClearIconCache()
		{
			foreach(ImageRef iref in m_pkgIconCache.Values)
			{
				// Null entries stand for icons that failed to decode and hold no reference.
				iref?.DecRefCount();
			}
			m_pkgIconCache.Clear();
		}

		/// <summary>
		/// Reason None with an empty message, and any reason not listed here, shows no dialog.
		/// </summary>
		public static void ProcessGMPMResultFailure(GMPMResult result)
		{
			if(result.reason == GMPMFailReason.None)
			{
				if(!string.IsNullOrEmpty(result.message))
				{
					MessageDialog.ShowError("PackageMan_InstallExceptionArg", null, result.message);
				}
			}
			else if(result.reason == GMPMFailReason.InvokeMultiple)
			{
				MessageDialog.ShowError("Cronus_GMPM_InvokeMultiple");
			}
			else if(result.reason == GMPMFailReason.InvalidFile)
			{
				MessageDialog.ShowWarning("Cronus_GMPM_Invalid_Title", "Cronus_GMPM_Invalid_File");
			}
			else if(result.reason == GMPMFailReason.InvalidFileOrDir)
			{
				MessageDialog.ShowWarning("Cronus_GMPM_Invalid_Title", "Cronus_GMPM_Invalid_InstallDir");
			}
			else if(result.reason == GMPMFailReason.InvalidRemoteConfig)
			{
				MessageDialog.ShowWarning("Cronus_GMPM_Invalid_Title", "Cronus_GMPM_Invalid_Remote");
			}
			else if(result.reason == GMPMFailReason.ProcessFailure)
			{
				MessageDialog.ShowWarning("Cronus_GMPM_Failure_Title", "Cronus_GMPM_Failure", result.exitCode.ToString());
			}
			else if(result.reason == GMPMFailReason.UnpackFailure)
			{
				MessageDialog.ShowWarning("Node_Package_ExtractFailed_Title", result.message);
			}
			else if(result.reason == GMPMFailReason.GMPMInitFailure)
			{
				MessageDialog.ShowWarning("GMPM_Not_Initialised_Title", "GMPM_Not_Initialised_Body");
			}
		}

		public static bool IsValidPackageScope(string[] validScopes, string scope)
		{
			if(validScopes == null)
				return true;

			foreach(var vscope in validScopes)
			{
				if(string.IsNullOrWhiteSpace(vscope) || vscope.Trim() == scope)
					return true;
			}

			return false;
		}

        /// <summary>
        /// The source's package map is cleared on the calling thread and then filled on a worker
        /// thread. The callback always runs on the main thread. It gets an empty list if the
        /// registry request failed.
        /// </summary>
        public static void QuerySourceInfo(PackageSource source, Action<List<PackageInfo>> _onComplete)
        {
			// pre-format the scopes that this source is allowed to work with
			string[] validScopes = source.Scopes?.Split(",");

			Dictionary<string, PackageInfo> packages = source.Packages;
			packages.Clear();

            Task.Run(() =>
            {
                Dictionary<string, object> availablePackages = null;
                try
                {
                    // request an index of all the packages from the registry
                    availablePackages = GMPMUtil.GetAvailablePackages(source.URL);
                }
                catch (Exception ex)
                {
                    // something went wrong - log the error
                    LogException(ex);
                }

                if (availablePackages != null)
                {
					foreach (var pkg in availablePackages)
					{
						// this package in the registry index can have multiple versions available to use
						JObject package = pkg.Value as JObject;

						// scoped name, could be just the unscoped name if not a scoped package
						// eg. "@gm-contrib/sdk" or "sdk"
						string scopedName = (string)package["name"];
						
						// split the name up if it is scoped, to get the scope and the unscoped name
						string[] nameParts = scopedName.Split('/');
						string scope = "";
						string unscoped = "";
						// Only the first two slash-separated parts are used. "@a/b/c" gives scope
						// "@a" and unscoped name "b".
						if(nameParts.Length > 1)
						{
							scope = nameParts[0];
							unscoped = nameParts[1];
						}
						else
						{
							unscoped = nameParts[0];
						}

						// check that the scope is allowed for this source, and ignore the package if it is not.
						// this allows the user server registries to work in a mode where they only show the package types
						// that were released in a particular way. E.g. it can be used to separate out third party or testing packages
						if(!IsValidPackageScope(validScopes, scope))
						{
							continue;
						}

						string version = (string)package["version"];

						string description = (string)package["description"];
						string license = (string)package["license"];

						// icon details are as follows:
						// "gm":{
						//      "icon":{
						//             "mime":"image/png",
						//             "data":"<base64 encoded png>"
						//       }
						// }
						var iconJson = package["gm"]?["icon"];

						PackageInfo newpkg = new PackageInfo(source) {
							ScopedName = scopedName,
							UnscopedName = unscoped,
							Scope = scope,
							Description = description,
							License = license,
						};

						// System.Version only parses two to four numeric parts. "1" or
						// "1.2.3-beta" fails and leaves AvailableVersions and LatestVersion unset.
						Version.TryParse(version, out Version latestVersion);
						if (latestVersion != null)
						{
							newpkg.AvailableVersions = new List<Version>
							{
								latestVersion
							};

							// here we need to provide a semver compatible version
							newpkg.LatestVersion = latestVersion;
						}

						// pull out the icon/logo from the json, and convert it into a png
						if(iconJson != null)
						{
							var iconMime = (string)iconJson["mime"];
							var iconData = (string)iconJson["data"];
							
							// make sure this is really a png - not sure we need to do this really, but maybe we might
							// support other image types later and it will find its way into our GetPackageIcon() interface
							if(iconMime?.Contains("png") == true && iconData != null)
							{
								newpkg.icon_base64 = iconData;
							}
						}

						// A later index entry with the same scoped name replaces the earlier one.
						packages[scopedName] = newpkg;
					}

					// A failed installed-version lookup is only logged. The packages are still
					// returned, without InstalledVersion.
					try
					{
						// get a list of the packages, then query the current install folder to see which ones are
						// currently installed
						var pkgNames = source.Packages.Keys.ToList();
						Dictionary<String, Version> installedVersions = GMPMUtil.GetInstalledPackageVersions(InstallDir, pkgNames, GetPackageOptionBuildType(), GetPackageOptionTargetTriple(), GetPackageOptionPlatform(), source.ReleaseStage);
						if (installedVersions != null)
						{
							foreach (var versiondef in installedVersions)
							{
								if (packages.TryGetValue(versiondef.Key, out var pkginfo))
								{
									pkginfo.InstalledVersion = versiondef.Value;
								}
							}
						}
					}
					catch (Exception ex)
					{
						// something went wrong - log the error
						LogException(ex);
					}
				}

				// DoOnce queues a single callback after the next input pass, which moves the
				// result back to the main thread.
				WindowManager.OnPostInput.DoOnce(new PostInputEvent(() =>
				{
					// callback on main thread
					var pkgs = packages.Values.ToList();
					_onComplete?.Invoke(pkgs);
				}));
            });
        }

		public static void GetAvailablePackageVersions(PackageSource _psource, PackageInfo _pinfo, Action<List<Version>> _result)
		{
			// Neither the query nor the callback runs when GMPM is not initialised.
			if(!GMPMUtil.gmpmInitialised)
				return;

			List<Version> versions = null;
			Task.Run(() => {
				try
				{
					versions = GMPMUtil.GetPackageVersions(_psource.URL, _pinfo.ScopedName, GetPackageOptionBuildType(), GetPackageOptionTargetTriple(), GetPackageOptionPlatform(), _psource.ReleaseStage);
				}
				catch(Exception ex)
				{
					// something went wrong - log the error
                    Log.WriteLine(eLog.Error, ex.Message);
                    if( ex.InnerException != null)
						Log.WriteLine(eLog.Error, ex.InnerException.Message);
				}

				// The callback is skipped when the version query failed. It receives the list in
				// the order returned, while the package stores a descending copy.
				if(versions != null)
				{
					// dispatch post input - set available versions on main thread
					WindowManager.OnPostInput.DoOnce(new PostInputEvent(() => {
						_pinfo.AvailableVersions = versions.OrderByDescending(_v => _v).ToList();
						_result?.Invoke(versions);
					}));
				}
			});
		}

		/// <summary>
		/// Runs synchronously on the caller's thread. With no packages, the callback runs at once
		/// without querying.
		/// </summary>
		public static void QueryInstalledVersions(PackageSource _psource, Action _onComplete)
		{
            Dictionary<string, PackageInfo> packages = _psource.Packages;

			var pkgNames = packages.Keys.ToList();
			if (!pkgNames.Any())
            {
                _onComplete?.Invoke();
				return;
            }

            try
            {
                // get all of the currently installed versions
                Dictionary<String, Version> installedVersions = GMPMUtil.GetInstalledPackageVersions(InstallDir, pkgNames, GetPackageOptionBuildType(), GetPackageOptionTargetTriple(), GetPackageOptionPlatform(), _psource.ReleaseStage);
                if (installedVersions != null)
                {
                    foreach (var versiondef in installedVersions)
                    {
                        // set the keys for the PackageInfo we already have for any packages that are installed
                        if (packages.TryGetValue(versiondef.Key, out var pkginfo))
                        {
                            pkginfo.InstalledVersion = versiondef.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // something went wrong - log the error
                LogException(ex);
            }

            _onComplete?.Invoke();
		}

        public static bool UninstallPackage(PackageInfo package, out string errorMsg)
        {
            var success = false;
            errorMsg = null;
            try
            {
				// Only exit code 0 counts as success. On a non-zero exit, errorMsg stays null; it
				// is set only when an exception is thrown.
				success = (GMPMUtil.InvokeGMPMRunUninstallProcess(package.ScopedName, InstallDir, GetPackageOptionBuildType(), GetPackageOptionTargetTriple(), GetPackageOptionPlatform(), package.PackageSource.ReleaseStage) == 0);
                if(success)
                {
                    package.InstalledVersion = null;
                }
            }
            catch(Exception ex)
            {
				errorMsg = LogException(ex);
			}

            return success;
        }

		/// <summary>
		/// Installs one package by building a single-entry map from scoped name to version string.
		/// </summary>
		public static GMPMFailReason InstallPackageVersion(PackageSource psource, PackageInfo package, Version _version)
		{
			Dictionary<string, string> versionMap = new Dictionary<string, string>();
			versionMap[package.ScopedName] = _version.ToString();
			return GMPMInstallPackages(psource, versionMap);
		}

		private static GMPMFailReason GMPMInstallPackages(PackageSource psource, Dictionary<string, string> versionMap)
		{
			// Only one install may run at a time. IsUpdating is cleared in the completion callback
			// or on an exception.
			if (IsUpdating)
				return GMPMFailReason.InvokeMultiple;

			IsUpdating = true;
			OnUpdatePackagesBegin?.Throw(versionMap);

			try
			{
				GMPMUtil.InvokeGMPMRunInstallProcessFromDictionary(versionMap, InstallDir, psource.URL, GetPackageOptionBuildType(), GetPackageOptionTargetTriple(), GetPackageOptionPlatform(), psource.ReleaseStage, 
						(GMPMResult _result) => 
						{
							// update packages already input into json
							if (_result.success)
								QueryInstalledVersions(psource, null);

							IsUpdating = false;
							OnUpdatePackagesCompleted?.Throw(_result, versionMap);
						});
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Error, "GMPMInstallPackages Exception:{0}", ex.Message);
				IsUpdating = false;
				OnUpdatePackagesCompleted?.Throw(new GMPMResult(false, ex.Message), versionMap);
			}
			
			// None only means the install was started. The outcome arrives through
			// OnUpdatePackagesCompleted.
			return GMPMFailReason.None;
		}
	}
}
