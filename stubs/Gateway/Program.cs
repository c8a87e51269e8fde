// Stand-in for the host program (the gateway): the console start of the services.
using System;
using System.IO;

namespace Gateway
{
    /// <summary>
    /// Starts the gateway with a system definition, prints each service's address and stops the
    /// services when a line is entered or standard input ends.
    /// </summary>
    public static class Program
    {
        /// <summary>Usage: Gateway [system definition file] [first port].</summary>
        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example", "SystemDefinition.xml");
            int port = args.Length > 1 ? int.Parse(args[1]) : Gateway.DefaultFirstPort;

            var gateway = new Gateway();
            string error = gateway.Start(file, port);
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            foreach (var service in gateway.Addresses)
            {
                Console.WriteLine("{0}: {1}", service.Key, service.Value);
            }
            Console.WriteLine("Gateway running. Enter a line (or close standard input) to stop.");
            Console.In.ReadLine();
            gateway.Stop();
            Console.WriteLine("Gateway stopped.");
            Gateway.Exit(0);
            return 0;
        }
    }
}
