// Stand-in for the maker's framework (FrameworkCore), which is not part of this project: registry
// access by composite path such as HKLM\SOFTWARE\Torritix\Name, on the machine's real registry.
using Microsoft.Win32;
using Torritix.Obviria.Storage;

namespace Torritix.Obviria.FrameworkCore.Storage
{
    public static class Registry
    {
        public static object GetValue(string compositePath, object defaultValue)
        {
            var location = RegistryLocation.Parse(compositePath, true);

            using (var key = OpenBaseKey(location).OpenSubKey(location.KeyPath.ToString()))
            {
                return (key == null) ? defaultValue : key.GetValue(location.ValueName, defaultValue);
            }
        }

        public static void SetValue(string compositePath, object value, RegistryValueKind valueType)
        {
            var location = RegistryLocation.Parse(compositePath, true);

            using (var key = OpenBaseKey(location).CreateSubKey(location.KeyPath.ToString()))
            {
                key.SetValue(location.ValueName, value, valueType);
            }
        }

        public static void DeleteValue(string compositePath)
        {
            var location = RegistryLocation.Parse(compositePath, true);

            using (var key = OpenBaseKey(location).OpenSubKey(location.KeyPath.ToString(), true))
            {
                key?.DeleteValue(location.ValueName, false);
            }
        }

        public static void CreateKey(string compositePath)
        {
            var location = RegistryLocation.Parse(compositePath, false);
            OpenBaseKey(location).CreateSubKey(location.KeyPath.ToString()).Close();
        }

        public static void DeleteKey(string compositePath)
        {
            var location = RegistryLocation.Parse(compositePath, false);
            OpenBaseKey(location).DeleteSubKeyTree(location.KeyPath.ToString(), false);
        }

        public static bool KeyExists(string compositePath)
        {
            var location = RegistryLocation.Parse(compositePath, false);

            using (var key = OpenBaseKey(location).OpenSubKey(location.KeyPath.ToString()))
            {
                return key != null;
            }
        }

        private static RegistryKey OpenBaseKey(RegistryLocation location)
        {
            return RegistryKey.OpenBaseKey(location.Hive, RegistryView.Default);
        }
    }
}
