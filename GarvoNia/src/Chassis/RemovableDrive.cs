/*
 * Connection for a removable drive: its root name plus a directory object.
 */
using System.IO;

namespace GarvoNia.Chassis
{
    public class RemovableDrive : IConnection
    {
        public FileSystemInfo FileSystem { get; set; }
        public string Connection { get; set; }
    }
}
