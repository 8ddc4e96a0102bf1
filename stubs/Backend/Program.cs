// Stands in for the plug-in maker's backend: the command that starts it (mono InvoiceAI.Backend.Stub.exe --port 5080 [--seed file.json] [--releases folder]).
using System;
using System.Threading;

namespace InvoiceAI.Stubs.Backend
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var port = 5080;
            string seedPath = null, releases = null;
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, out port):
                        i++;
                        break;
                    case "--seed" when value != null:
                        seedPath = args[++i];
                        break;
                    case "--releases" when value != null:
                        releases = args[++i];
                        break;
                    default:
                        Console.Error.WriteLine("usage: InvoiceAI.Backend.Stub.exe --port N [--seed file.json] [--releases folder]");
                        return 2;
                }
            }

            var seed = seedPath == null ? new BackendSeed() : BackendSeed.Load(seedPath);
            if (releases != null) seed.ReleasesDir = releases;
            using var server = new BackendServer(seed);
            Console.WriteLine("Backend stand-in listening on " + server.Start(port));
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            return 0;
        }
    }
}
