/*
 * Lists serial port names and wraps each as a ComPort. The Select is lazy, so ComPort objects are
 * built only when the result is enumerated.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GarvoNia.Chassis
{
    public class ComPortScanner : IConnectionScanner
    {
        public IEnumerable<IConnection> Scan()
        {
            return SerialPort.GetPortNames().Select(p => new ComPort(p));
        }

        public Task<IEnumerable<IConnection>> ScanAsync()
        {
            return Task.Factory.StartNew(Scan);
        }
    }
}
