// Stands in for the package tool behind GMPMUtil: hands on to npm and to the registry's HTTP API.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolbeTec.GUI;

namespace SolbeTec.Core.Utils
{
    public enum GMPMFailReason
    {
        None,
        InvokeMultiple,
        InvalidFile,
        InvalidFileOrDir,
        InvalidRemoteConfig,
        ProcessFailure,
        UnpackFailure,
        GMPMInitFailure,
    }

    public class GMPMResult
    {
        public bool success;
        public string message;
        public GMPMFailReason reason;
        public int exitCode;

        public GMPMResult(bool _success, string _message, GMPMFailReason _reason = GMPMFailReason.None, int _exitCode = 0)
        {
            success = _success;
            message = _message;
            reason = _reason;
            exitCode = _exitCode;
        }
    }

    /// <summary>
    /// The build type, target triple, platform and release stage that the calls take are not used.
    /// </summary>
    public static class GMPMUtil
    {
        public static bool gmpmAssemblyLoaded;
        public static bool gmpmInitialised;

        private static string ms_npmPath = "npm";
        private static string ms_nodePath;
        private static readonly HttpClient ms_http = new HttpClient();

        public static void LoadGMPMAssembly(string _path)
        {
            gmpmAssemblyLoaded = Directory.Exists(_path) || File.Exists(_path);
        }

        public static void InitialiseGMPMWithNPM(string _nodeRoot, string _npmPath, string _nodePath, Action<GMPMResult> _callback)
        {
            ms_npmPath = string.IsNullOrEmpty(_npmPath) ? "npm" : _npmPath;
            ms_nodePath = _nodePath;
            try
            {
                gmpmInitialised = RunNpm("--version") == 0;
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Error, "npm did not start: {0}", ex.Message);
                gmpmInitialised = false;
            }
            _callback(gmpmInitialised ? new GMPMResult(true, "") : new GMPMResult(false, "npm did not run", GMPMFailReason.GMPMInitFailure));
        }

        /// <summary>
        /// Each package of the registry, by name, with the manifest of its latest version.
        /// </summary>
        public static Dictionary<string, object> GetAvailablePackages(string _url)
        {
            var packages = new Dictionary<string, object>();
            foreach (var entry in JObject.Parse(GetText(_url, "-/all")).Properties().Where(_p => _p.Value is JObject))
            {
                var document = GetPackageDocument(_url, entry.Name);
                var latest = (string)document["dist-tags"]?["latest"];
                if (latest != null && document["versions"]?[latest] is JObject manifest)
                    packages[entry.Name] = manifest;
            }
            return packages;
        }

        public static List<Version> GetPackageVersions(string _url, string _name, string _buildType, string _targetTriple, string _platform, string _releaseStage)
        {
            var versions = new List<Version>();
            foreach (var entry in ((JObject)GetPackageDocument(_url, _name)["versions"]).Properties())
            {
                if (Version.TryParse(entry.Name, out var version))
                    versions.Add(version);
            }
            return versions;
        }

        public static Dictionary<string, Version> GetInstalledPackageVersions(string _dir, List<string> _names, string _buildType, string _targetTriple, string _platform, string _releaseStage)
        {
            var installed = new Dictionary<string, Version>();
            foreach (var name in _names)
            {
                var manifest = Path.Combine(_dir, "node_modules", name, "package.json");
                if (File.Exists(manifest) && Version.TryParse((string)JObject.Parse(File.ReadAllText(manifest))["version"], out var version))
                    installed[name] = version;
            }
            return installed;
        }

        /// <summary>
        /// Installs name@version for each entry on a background task; the result reaches the
        /// callback through WindowManager.OnPostInput.
        /// </summary>
        public static void InvokeGMPMRunInstallProcessFromDictionary(Dictionary<string, string> _versionMap, string _dir, string _url, string _buildType, string _targetTriple, string _platform, string _releaseStage, Action<GMPMResult> _callback)
        {
            Task.Run(() =>
            {
                GMPMResult result;
                if (string.IsNullOrEmpty(_dir))
                {
                    result = new GMPMResult(false, "", GMPMFailReason.InvalidFileOrDir);
                }
                else if (!Uri.TryCreate(_url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                {
                    result = new GMPMResult(false, "", GMPMFailReason.InvalidRemoteConfig);
                }
                else
                {
                    int exitCode = RunNpm(new[] { "install", "--prefix", _dir, "--registry", _url }.Concat(_versionMap.Select(_p => _p.Key + "@" + _p.Value)).ToArray());
                    result = exitCode == 0 ? new GMPMResult(true, "") : new GMPMResult(false, "", GMPMFailReason.ProcessFailure, exitCode);
                }
                WindowManager.OnPostInput.DoOnce(() => _callback(result));
            });
        }

        public static int InvokeGMPMRunUninstallProcess(string _name, string _dir, string _buildType, string _targetTriple, string _platform, string _releaseStage)
        {
            return RunNpm("uninstall", "--prefix", _dir, _name);
        }

        private static JObject GetPackageDocument(string _url, string _name) => JObject.Parse(GetText(_url, _name.Replace("/", "%2f")));

        private static string GetText(string _url, string _path)
        {
            return ms_http.GetStringAsync(new Uri(new Uri(_url), _path)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs npm and returns its exit code; what it says on failure goes to the log.
        /// </summary>
        private static int RunNpm(params string[] _args)
        {
            var start = new ProcessStartInfo(ms_npmPath) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in _args)
                start.ArgumentList.Add(arg);
            if (!string.IsNullOrEmpty(ms_nodePath))
                start.Environment["PATH"] = Path.GetDirectoryName(ms_nodePath) + Path.PathSeparator + start.Environment["PATH"];
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Log.WriteLine(eLog.Error, "npm {0}: {1}", string.Join(" ", _args), errors.Result);
                return process.ExitCode;
            }
        }
    }
}
