// Stand-in for the workshop web service, command line: dotnet run --project stubs/WorkshopServer -- [port] [adminKey] [folder]
// (defaults 5077, no admin key, items kept in memory). Runs until Ctrl+C.
using System;
using System.Threading;

namespace WorkshopServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5077;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: WorkshopServer [port] [adminKey] [folder]");
                return 2;
            }
            string adminKey = args.Length > 1 ? args[1] : "";
            string folder = args.Length > 2 ? args[2] : null;

            var service = new Service();
            service.Start(port, adminKey, folder);
            Console.WriteLine("Workshop server listening on " + service.BaseUrl + (adminKey.Length > 0 ? " (admin key set)" : " (no admin key)") + (folder != null ? ", items in " + folder : ", items in memory"));

            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            service.Stop();
            return 0;
        }
    }
}
