using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.PackageManager
{
	class PackageManagerPrefs
	{		
		/// <summary>
		/// Every preference id below starts with this prefix, so changing it changes the stored key
		/// of each one.
		/// </summary>
		public const string PMPrefIdPrefix = "machine.PackageMan.";

		/// <summary>
		/// Id of the packages install path preference.
		/// </summary>
		public const string PackagesInstallPathId = PMPrefIdPrefix + "packagesInstallPath";
		/// <summary>
		/// Id of the packages remote preference.
		/// </summary>
		public const string PackagesRemoteId = PMPrefIdPrefix + "packagesRemote";
		/// <summary>
		/// Id of the NPM Path preference.
		/// </summary>
		public const string NPMPathId = PMPrefIdPrefix + "npmPath";
		/// <summary>
		/// Id of the node Path preference.
		/// </summary>
		public const string NodePathId = PMPrefIdPrefix + "nodePath";
		/// <summary>
		/// Id of the packages options Build Type preference.
		/// </summary>
		public const string PackagesOptionsBuildType = PMPrefIdPrefix + "packagesOptionBuildTypeDebug";
		/// <summary>
		/// Id of the packages options target ABI preference.
		/// </summary>
		public const string PackagesOptionsTargetTriple = PMPrefIdPrefix + "PackagesOptionsTargetTriple";
		/// <summary>
		/// Id of the packages options target platform preference.
		/// </summary>
		public const string PackagesOptionsPlatform = PMPrefIdPrefix + "PackagesOptionsTargetPlatform";

		[Prefs(PackagesInstallPathId, 3, "Packages Install Directory", "packageman_packageInstallDir", ePrefType.Directory, "selectFolder")]
		public string packagesInstallDir { get; set; } = "";

		[Prefs(PackagesRemoteId, 5, "Registry", "packageman_defaultRemote", ePrefType.String)]
		public string packageRemote { get; set; } = "http://registry.example/";

		[Prefs(NPMPathId, 8, "NPM Path", null, ePrefType.String)]
		public string npmPath { get; set; } = "";

		[Prefs(NodePathId, 9, "Node Path", null, ePrefType.String)]
		public string nodePath { get; set; } = "";

		[Prefs(PackagesOptionsBuildType, "Build Type", null, ePrefType.ComboBox, "Debug", "Release")]
		public string packageOptionsBuildType { get; set; } = "Release";

		[Prefs(PackagesOptionsTargetTriple, "Target Triple", null, ePrefType.ComboBox, "x86_64-pc-windows-msvc", "wasm32-unknown-emscripten")]
		public string packagesOptionsTargetTriple { get; set; } = "x86_64-pc-windows-msvc";

		[Prefs(PackagesOptionsPlatform, "Platform", null, ePrefType.ComboBox, "win-x64")]
		public string packagesOptionsPlatform { get; set; } = "win-x64";

		public PackageManagerPrefs()
		{
			// Sets up at once if the feature is already allowed; otherwise retries on every
			// licence change, and the static flag in InitGMPM keeps setup to one run.
			if (IDE.Cronus_FeatureAllowed)
			{
				InitGMPM();
			}
			else
			{
				// Fills in the default install folder; setup itself waits behind the licence check.
				InitGMPM();
				IDE.OnLicenseChanged.DoEveryTime(() => { InitGMPM(); });
			}
		}
		private static string nodeRootPath = null;
		/// <summary>
		/// Static, so setup runs once per process however many preference objects are built or
		/// licence changes fire.
		/// </summary>
		private static bool GMPM_PrefsInitialised = false;

		public void InitGMPM()
		{
			// Runs on every call, even before the feature is allowed, so the install folder is
			// never left empty after construction.
			if (string.IsNullOrEmpty(packagesInstallDir))
			{
				// Default to user's documents dir
				packagesInstallDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "gmpm");
			}
			// Do not Init more than once
			if ( IDE.Cronus_FeatureAllowed && !GMPM_PrefsInitialised)
			{
				// Set before the assembly load, so a failed load is not retried on later licence
				// changes.
				GMPM_PrefsInitialised = true;

				GMPMUtil.LoadGMPMAssembly(MacroExpansion.Expand("${gmpm_path}"));
				if (!GMPMUtil.gmpmAssemblyLoaded) return;

				// init gmpm
				nodeRootPath = YoYoPath.Combine(MacroExpansion.Expand("${user_directory}"), "node");

				// Only failures need handling here; they are passed on to PackageMan.
				GMPMUtil.InitialiseGMPMWithNPM(nodeRootPath, npmPath, nodePath, result =>
				{
					if (!result.success)
					{
						PackageMan.ProcessGMPMResultFailure(result);
					}
				});
			}
		}

	}
}
