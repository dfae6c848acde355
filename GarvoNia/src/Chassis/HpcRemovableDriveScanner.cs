/*
 * Filters the RemovableDriveScanner results. For example, a drive named "E:\" is checked for
 * "E:\GarvoNia\Device.xml". The matching original connections are returned, and ToList runs every
 * file check during Scan rather than on later enumeration.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Keeps only removable drives that carry GarvoNia\Device.xml, which marks an instrument drive.
    /// </summary>
    public class HpcRemovableDriveScanner : IConnectionScanner
    {
        public IEnumerable<IConnection> Scan()
        {
            var rds = new RemovableDriveScanner();
            return rds.Scan()
                .Select(connection => new
                                      {
                                          connection,
                                          deviceFile = Path.Combine(connection.Connection, @"GarvoNia\Device.xml")
                                      })
                .Where(a => File.Exists(a.deviceFile))
                .Select(a => a.connection).ToList();
        }

        public Task<IEnumerable<IConnection>> ScanAsync()
        {
            return Task.Factory.StartNew(Scan);
        }
    }
}
