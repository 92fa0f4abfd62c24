/*
 * Holds the data models for package sources and the packages they offer. PackageSourcesJSON wraps
 * a versioned list of PackageSource entries for data-contract serialisation; only members marked
 * DataMember are written, so each source's id and Packages dictionary exist in memory only.
 * PackageInfo describes one package from a source, with its known versions and its installed
 * version, plus checks for the current operating system and the user's release stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Core.Utils;
using SolbeTec;

namespace SolbeTec.Plugins.PackageManager
{
    /// <summary>
    /// Class used for serialising and deserialising the package sources file. Mainly for [DataMember] purposes.
    /// </summary>
    [DataContract]
    class PackageSourcesJSON
    {
        /// <summary>
        /// For versioning
        /// </summary>
        [DataMember]
        public Version SerialiseVersion { get; set; } = new Version("1.0.0");

		/// <summary>
		/// List of configured PackageSources
		/// </summary>
		[DataMember]
        public List<PackageSource> Sources { get; set; } = new List<PackageSource>();

        public PackageSourcesJSON() { }

        /// <summary>
        /// Stores the caller's list itself, so later changes to that list show through Sources.
        /// </summary>
        public PackageSourcesJSON(List<PackageSource> _sourceList)
        {
            Sources = _sourceList;
        }
    }

    [DataContract]
    class PackageSource
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string URL { get; set; }
        [DataMember]
        public string ReleaseStage { get; set; }
        [DataMember]
        public string Scopes { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Is this a default content source? Cannot be removed if so.
        /// </summary>
        [DataMember]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Static counter shared by all sources; each constructor call takes the next value, giving
        /// ids 0, 1, 2 in creation order.
        /// </summary>
        private static int ms_id = 0;
        public int id { get; private set; }

        public Dictionary<string, PackageInfo> Packages { get; private set; } = new Dictionary<string, PackageInfo>();

        public PackageSource(string _name, string _url, string _releaseStage, string _scopes = null, string _password = null)
        {
            Name = _name;
            URL = _url;
            ReleaseStage = _releaseStage;
            Scopes = _scopes;
            Password = _password;
            id = ms_id++;
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy keeps the same id and shares the same Packages
        /// dictionary as the original.
        /// </summary>
        public PackageSource Copy()
        {
            return (PackageSource)this.MemberwiseClone();
        }
    }

    class PackageInfo
    {
        public PackageSource PackageSource { get; private set; }
        public string ScopedName { get; set; }
        public string UnscopedName { get; set; }
        public string Scope { get; set; }
        public Version LatestVersion { get; set; }
        public List<Version> AvailableVersions { get; set; } = new List<Version>();
        public string Description { get; set; }
        public string License { get; set; }
        public string icon_base64 { get; set; }
        public bool QueriedVersions { get; set; } = false;

        public Version InstalledVersion { get; set; }

        public PackageInfo(PackageSource packageSource)
        {
            PackageSource = packageSource;
        }

        /// <summary>
        /// Platform keys are matched as substrings of Scope.
        /// </summary>
        private static string[] MacOSPlatformKeys = new[] { "mac-arm64", "mac-x64" };
        private static string[] LinuxPlatformKeys = new[] { "linux-aarch64", "linux-armv7l", "linux-x64" };
        private static string[] WindowsPlatformKeys = new[] { "win-x64" };

        /// <summary>
        /// A Scope that names no known key counts as valid everywhere; otherwise it is valid only
        /// when it names a key for the running OS. Example: a scope containing mac-arm64 is
        /// accepted on macOS and rejected on Windows and Linux.
        /// </summary>
        public bool ValidForPlatform()
        {
            var is_mac  = MacOSPlatformKeys.Any(s => Scope.Contains(s));
            var is_linux = LinuxPlatformKeys.Any(s => Scope.Contains(s));
            var is_win  = WindowsPlatformKeys.Any(s => Scope.Contains(s));

            if (!is_mac && !is_linux && !is_win)
            {
                return true;
            }

            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case global::Core.CoreOS.System.Enums.OSType.OSTYPE_MACOS:
                    return is_mac;

                case global::Core.CoreOS.System.Enums.OSType.OSTYPE_LINUX:
                    return is_linux;

                case global::Core.CoreOS.System.Enums.OSType.OSTYPE_WINDOWS:
                    return is_win;

                // Any other OS type rejects packages that name a platform.
                default:
                    return false;
            }
        }

        public bool ValidReleaseStage()
        {
            // Internal developers see every stage; anyone else sees only packages whose source
            // stage is exactly Release, and case counts.
            return IDE.CurrentUser.InternalDeveloper || PackageSource.ReleaseStage == "Release";
        }

        public bool IsInstalled => InstalledVersion != null;
    }
}
