/*
 * Lists removable drives and wraps each as a RemovableDrive. Its Connection is the drive name,
 * such as "E:\", and its FileSystem is a DirectoryInfo for that root. AddRange evaluates the query
 * at once, so the list reflects the drives present when Scan runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GarvoNia.Chassis
{
    public class RemovableDriveScanner : IConnectionScanner
    {
        public IEnumerable<IConnection> Scan()
        {
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable);
            var removableDrives = new List<IConnection>();
            var foundDrives = drives.Select(d => new RemovableDrive
                                                 {
                                                     Connection = d.Name,
                                                     FileSystem = new DirectoryInfo(d.Name)
                                                 });
            removableDrives.AddRange(foundDrives);
            return removableDrives;
        }

        public Task<IEnumerable<IConnection>> ScanAsync()
        {
            return Task.Factory.StartNew(Scan);
        }
    }
}
