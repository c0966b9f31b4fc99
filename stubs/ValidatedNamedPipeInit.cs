// Stand-in for the product's service shell, which is not part of this project: its check of the
// calling client. The client is found by its main module on a process command line in /proc, and
// has admin rights when that process runs as root.
using System;
using System.IO;
using System.Linq;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe
{
    public static class ValidatedNamedPipeInit
    {
        private static string _MainModuleName;

        public static void InitializeCallingProcess(string mainModuleName, long initialSequence)
        {
            // This stand-in does not follow message sequence numbers.
            _MainModuleName = mainModuleName;
        }

        public static bool IsClientHavingAdminRights()
        {
            if (string.IsNullOrEmpty(_MainModuleName))
            {
                return false;
            }

            foreach (var processFolder in Directory.GetDirectories("/proc").Where(folder => Path.GetFileName(folder).All(char.IsDigit)))
            {
                try
                {
                    var arguments = File.ReadAllText(Path.Combine(processFolder, "cmdline")).Split('\0');

                    if (arguments.Any(argument => string.Equals(Path.GetFileName(argument), _MainModuleName, StringComparison.OrdinalIgnoreCase)) &&
                        File.ReadAllLines(Path.Combine(processFolder, "status")).Any(line => line.StartsWith("Uid:") && line.Split('\t')[2] == "0"))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The process ended while it was read.
                }
            }

            return false;
        }
    }
}
