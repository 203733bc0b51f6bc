// Stands in for the eQall provisioning and phonebook server: see ProvisioningServer.cs.
// Usage: provisioning <port> <folder>   (stops on Ctrl+C)
using System;
using System.Threading;

namespace com.daldator.eqall.stubs.provisioning
{
    /// <summary>
    /// Ctrl+C only signals the event, so the server is disposed before returning 0; bad arguments
    /// return 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("usage: provisioning <port> <folder>");
                return 1;
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new ProvisioningServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine($"provisioning: serving {args[1]} on http://127.0.0.1:{port}/ - Ctrl+C stops");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
