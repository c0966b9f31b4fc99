/*
 * Runs the example's hosts from port 18731 and drives both services through real NetTcp channels:
 * it writes a registry value and reads it back, and it runs a Protect/Unprotect round trip.
 * Safeguard is reached on 18732 because Program.Open puts it on the next port.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Text;
using Microsoft.Win32;
using Torritix.Obviria.Storage.Example;
using Xunit;

namespace Torritix.Obviria.Storage.Tests
{
    public sealed class HostTests
    {
        [Fact]
        public void Host_ServesRegistryAndSafeguardOverNetTcp()
        {
            var hosts = Program.Open(18731);
            // The client binding has to match the hosts' NetTcpBinding with no security, or the
            // channels cannot connect.
            var binding = new NetTcpBinding(SecurityMode.None);
            var registry = new ChannelFactory<IRegistry>(binding, "net.tcp://localhost:18731/Registry").CreateChannel();
            var safeguard = new ChannelFactory<ISafeguard>(binding, "net.tcp://localhost:18732/Safeguard").CreateChannel();

            try
            {
                // The test runner's own module name makes it an admin client, and a write under
                // the Tests key needs that.
                registry.InitSecurity(Path.GetFileName(Environment.GetCommandLineArgs()[0]), 1);
                registry.SetValue(@"HKLM\SOFTWARE\Torritix\UpdateService\Tests\Name", "served", RegistryValueKind.String);

                Assert.Equal("served", registry.GetValue(@"HKLM\SOFTWARE\Torritix\UpdateService\Tests\Name", "default"));

                var data = Encoding.UTF8.GetBytes("secret");

                Assert.Equal(data, safeguard.Unprotect(safeguard.Protect(data, null), null));
            }
            finally
            {
                ((IClientChannel)registry).Abort();
                ((IClientChannel)safeguard).Abort();

                // The client channels were aborted just above, which ends their sessions, so
                // closing the hosts doesn't wait on them.
                foreach (var host in hosts)
                {
                    host.Close();
                }

                // Cleanup goes straight to the registry. Passing false keeps it from throwing when
                // the write never created the key.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Torritix\UpdateService\Tests", false);
            }
        }
    }
}
