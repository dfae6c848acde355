// Stand-in for an nVision gauge: starts the Gauge TCP server (see Gauge.cs) on 127.0.0.1, port 3210
// unless another is given ("nVisionGauge [port] [--rtd-ma20]"), and runs until Enter or Ctrl+C.
// --rtd-ma20 puts an RTD100 and an MA20 in the bays in place of the pressure modules (Modules.cs).
using System;
using System.Linq;
using System.Threading;

namespace NVisionGauge
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] ports = args.Where(a => a != "--rtd-ma20").ToArray();
            int port = ports.Length > 0 ? int.Parse(ports[0]) : 3210;
            using (Gauge gauge = new Gauge(port, ports.Length < args.Length ? ModuleSet.RtdMa20 : ModuleSet.Pressure))
            {
                gauge.Start();
                Console.WriteLine("nVision gauge stand-in {0} (SN {1}) listening on 127.0.0.1:{2}", gauge.FirmwareVersion, gauge.SerialNumber, gauge.Port);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { try { if (Console.ReadLine() != null) stop.Set(); } catch { } }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
