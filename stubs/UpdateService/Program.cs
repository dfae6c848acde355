// Stand-in for the update web service that PeldeLia asks for new releases (see UpdateServiceStandIn.cs).
// Usage: dotnet run --project stubs/UpdateService -- --port 8085 --folder <release folder>
// It serves until Ctrl+C.
using System;
using System.Threading;

namespace UpdateService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = null;
            var port = 0;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    int.TryParse(args[i + 1], out port);
                }
                else if (args[i] == "--folder")
                {
                    folder = args[i + 1];
                }
            }

            if (folder == null || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: UpdateService --port <port> --folder <release folder>");
                return 2;
            }

            using (var service = new UpdateServiceStandIn(folder, port))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                service.Start();
                Console.WriteLine($"Update service stand-in at {service.BaseUrl} serving {folder}");
                stop.Wait();
            }
            return 0;
        }
    }
}
