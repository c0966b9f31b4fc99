using System;
using System.ServiceModel;

namespace Torritix.Obviria.Storage.Example
{
    /// <summary>
    /// Does the service shell's part: serves Registry and Safeguard over NetTcp on localhost until
    /// Enter is pressed. Mono's NetTcp can't share a port between two hosts, so Safeguard takes the
    /// next port.
    /// </summary>
    public static class Program
    {
        private const int DEFAULT_PORT = 8731;

        public static void Main(string[] args)
        {
            var hosts = Open(args.Length > 0 ? int.Parse(args[0]) : DEFAULT_PORT);

            foreach (var host in hosts)
            {
                Console.WriteLine("Serving " + host.Description.Endpoints[0].Address);
            }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();

            foreach (var host in hosts)
            {
                host.Close();
            }
        }

        public static ServiceHost[] Open(int port)
        {
            return new[]
            {
                Open(new Registry(), typeof(IRegistry), "net.tcp://localhost:" + port + "/Registry"),
                Open(new Safeguard(), typeof(ISafeguard), "net.tcp://localhost:" + (port + 1) + "/Safeguard")
            };
        }

        private static ServiceHost Open(object service, Type contract, string address)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }
    }
}
