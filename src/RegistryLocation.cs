using System;
using Microsoft.Win32;
using Torritix.Obviria.FrameworkCore.IO;

namespace Torritix.Obviria.Storage
{
    /// <summary>
    /// Defines registry location by root registry hive, key path and optional value name
    /// </summary>
    public struct RegistryLocation
    {
        private readonly RegistryHive _Hive;
        private readonly string _RootName;

        private Path<BackSlash> _KeyPath;
        private string _ValueName;

        /// <summary>
        /// Windows Registry hive part
        /// </summary>
        public RegistryHive Hive
        {
            get { return _Hive; }
        }

        /// <summary>
        /// Windows Registry root registry key identifier such as HKEY_LOCAL_MACHINE
        /// </summary>
        public string RootName
        {
            get { return _RootName; }
        }

        /// <summary>
        /// Registry location path relative to root registry key sections separated by '\' delimiter
        /// </summary>
        public Path<BackSlash> KeyPath
        {
            get { return _KeyPath; }
            set { _KeyPath = value; }
        }

        /// <summary>
        /// Registry value name which is a leaf in registry structure tree
        /// </summary>
        public string ValueName
        {
            get { return _ValueName; }
            set { _ValueName = value; }
        }

        /// <summary>
        /// Constructs registry location
        /// </summary>
        /// <param name="rootName">registry root key name e.g. HKEY_LOCAL_MACHINE</param>
        public RegistryLocation(
            string rootName)
            : this(rootName, new Path<BackSlash>())
        {
        }

        /// <summary>
        /// Constructs registry location
        /// </summary>
        /// <param name="rootName">registry root key name e.g. HKEY_LOCAL_MACHINE</param>
        /// <param name="keyPath">key path from registry root subkey relative to the root</param>
        public RegistryLocation(
            string rootName,
            Path<BackSlash> keyPath)
            : this(rootName, keyPath, string.Empty)
        {
        }

        /// <summary>
        /// Constructs registry location
        /// </summary>
        /// <param name="rootName">registry root key name e.g. HKEY_LOCAL_MACHINE</param>
        /// <param name="keyPath">key path from registry root subkey relative to the root</param>
        /// <param name="valueName">registry value name</param>
        public RegistryLocation(
            string rootName,
            Path<BackSlash> keyPath,
            string valueName)
        {
            // Both short and long hive names are accepted, ignoring case. A null rootName throws a
            // NullReferenceException here.
            switch (rootName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    _Hive = RegistryHive.LocalMachine;
                    // The root name is stored in long form, so "hklm" and "HKEY_LOCAL_MACHINE"
                    // give equal locations.
                    _RootName = "HKEY_LOCAL_MACHINE";
                    break;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    _Hive = RegistryHive.ClassesRoot;
                    _RootName = "HKEY_CLASSES_ROOT";
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    _Hive = RegistryHive.CurrentUser;
                    _RootName = "HKEY_CURRENT_USER";
                    break;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    _Hive = RegistryHive.CurrentConfig;
                    _RootName = "HKEY_CURRENT_CONFIG";
                    break;
                case "HKEY_USERS":
                case "HKU":
                    _Hive = RegistryHive.Users;
                    _RootName = "HKEY_USERS";
                    break;
                case "HKPD":
                case "HKEY_PERFORMANCE_DATA":
                    _Hive = RegistryHive.PerformanceData;
                    _RootName = "HKEY_PERFORMANCE_DATA";
                    break;
                default:
                    // An unknown root fails construction instead of falling back to a default
                    // hive.
                    throw new ArgumentOutOfRangeException("rootName", "'" + rootName + "' registry hive identifier is not recognized");
            }

            _KeyPath = keyPath;
            // A null value name becomes empty, so ValueName is never null after this constructor.
            _ValueName = valueName ?? string.Empty;
        }

        /// <summary>
        /// Parses already composed registry path into location
        /// </summary>
        /// <param name="compositePath">composed registry path</param>
        /// <param name="withValueName">indicates whether the path includes value name being a path leaf</param>
        /// <remarks>
        /// Value name is seeked after the last backslash and will be empty if backslash is the last character. Otherwise value will not exist and getter is expected to return default.
        /// </remarks>
        public static RegistryLocation Parse(string compositePath, bool withValueName)
        {
            // Parts are split on '\'. Part 0 is the hive name.
            var path = new Path<BackSlash>(compositePath);

            if (withValueName)
            {
                if (path.PartCount < 2)
                {
                    throw new ArgumentException(@"compositePath expected to have at least root registry name and value name where value name can be empty in the form 'ROOT_NAME\Part1\PartN\ValueName'", "compositePath");
                }

                // For "HKLM\SOFTWARE\Torritix\Name", the key path is "SOFTWARE\Torritix" (parts 1
                // to 2) and the value name is "Name".
                return new RegistryLocation(path[0], path.Subpath(1, path.PartCount - 2), path[path.PartCount - 1]);
            }
            else
            {
                if (path.PartCount < 1)
                {
                    throw new ArgumentException(@"compositePath expected to have at least root registry name where the key path can be empty in the form 'ROOT_NAME\Part1\PartN'", "compositePath");
                }

                // Every part after the root forms the key path. "HKLM" alone gives an empty key
                // path.
                return new RegistryLocation(path[0], path.Subpath(1, path.PartCount - 1));
            }
        }
    }
}
