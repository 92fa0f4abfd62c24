// Stands in for the IDE host: licence state, user, macros, paths, log and file work, and the OS type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SolbeTec.Core.Utils
{
    public static class IDE
    {
        /// <summary>
        /// The licence check: the stand-in always refuses.
        /// </summary>
        public static bool Cronus_FeatureAllowed => false;

        public static WeakEvent<Action> OnLicenseChanged { get; } = new WeakEvent<Action>();

        public static User CurrentUser { get; } = new User();
    }

    public class User
    {
        public bool InternalDeveloper { get; set; }
    }

    public static class MacroExpansion
    {
        /// <summary>
        /// Set by the host, for example user_directory and gmpm_path.
        /// </summary>
        public static Dictionary<string, string> Macros { get; } = new Dictionary<string, string>();

        public static string Expand(string _text)
        {
            return Regex.Replace(_text, @"\$\{(\w+)\}", _m => Macros.TryGetValue(_m.Groups[1].Value, out var value) ? value : _m.Value);
        }
    }

    public static class YoYoPath
    {
        public static string Combine(params string[] _parts) => Path.Combine(_parts);

        public static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();
    }

    public enum eLog
    {
        Error,
    }

    public static class Log
    {
        public static void WriteLine(eLog _level, string _format, params object[] _args)
        {
            Console.Error.WriteLine(_level + ": " + (_args.Length == 0 ? _format : string.Format(_format, _args)));
        }
    }

    public static class FileIO
    {
        /// <summary>
        /// The file's text, or null when there is no such file.
        /// </summary>
        public static string ReadTextFile(string _path) => File.Exists(_path) ? File.ReadAllText(_path) : null;

        public static void CreateFolder(string _path) => Directory.CreateDirectory(_path);
    }
}

namespace SolbeTec.FileAPI
{
    public enum eFileMode
    {
        Create,
    }

    public static class FileSystem
    {
        public static void WriteText(string _path, string _text, eFileMode _mode) => File.WriteAllText(_path, _text);
    }
}

namespace Core.CoreOS.System.Enums
{
    public enum OSType
    {
        OSTYPE_UNKNOWN,
        OSTYPE_WINDOWS,
        OSTYPE_MACOS,
        OSTYPE_LINUX,
    }
}

namespace Core.CoreOS.System
{
    public static class Platform
    {
        public static Enums.OSType OSType =>
            global::System.OperatingSystem.IsWindows() ? Enums.OSType.OSTYPE_WINDOWS :
            global::System.OperatingSystem.IsMacOS() ? Enums.OSType.OSTYPE_MACOS :
            global::System.OperatingSystem.IsLinux() ? Enums.OSType.OSTYPE_LINUX : Enums.OSType.OSTYPE_UNKNOWN;
    }
}

// Namespaces that the plug-in's using lines name and that hold nothing it calls: an empty namespace
// leaves no trace in an assembly, so each keeps one internal marker.
namespace SolbeTec.Core.FileSystem { internal static class NamespaceMarker { } }
namespace SolbeTec.Core.Music { internal static class NamespaceMarker { } }
namespace SolbeTec.Plugins.IntegrationTesting { internal static class NamespaceMarker { } }
