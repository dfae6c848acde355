/*
 * Narrows the serial ports from ComPortScanner to those whose Win32_SerialPort record in WMI has a
 * PNPDeviceID matching a fixed vendor and product pattern. Each port gets its own WMI query, and a
 * port with no record is dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarvoNia.Chassis
{
    public class HpcSambaComPortScanner : IConnectionScanner
    {
        public IEnumerable<IConnection> Scan()
        {
            var cps = new ComPortScanner();

			var ports = cps.Scan();

            // Find Atmel SAM4S com ports
            var atmelVidPid = new Regex(@"VID.?03EB.*PID.?6124", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            var devices = new List<ComPort>();

            foreach (var port in ports)
            {
                // Backslashes and double quotes are escaped for the quoted WQL literal; a null
                // name becomes an empty string.
                var escapedPort = (port.Connection ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                var searchStr = $"SELECT Name, PNPDeviceID FROM Win32_SerialPort WHERE DeviceID = \"{escapedPort}\"";
                var portSearcher = new ManagementObjectSearcher(@"root\cimv2", searchStr);
                var foundDevices = portSearcher.Get().Cast<ManagementBaseObject>().Select(queryObj => new
                                                                                                      {
                                                                                                          name = (string)queryObj["Name"],
                                                                                                          pnpDeviceId = (string)queryObj["PNPDeviceID"]
                                                                                                      })
											.Select(d =>atmelVidPid.IsMatch(d.pnpDeviceId));
				// Only the first record is checked. No record gives false, so the port is skipped.
				var firstOrDefault = foundDevices.FirstOrDefault();
                // The kept port is re-wrapped under the same name.
                if (firstOrDefault) devices.Add(new ComPort(port.Connection));
            }

            return devices;
        }

        public Task<IEnumerable<IConnection>> ScanAsync( )
        {
            return Task.Factory.StartNew(Scan);
        }
    }
}
