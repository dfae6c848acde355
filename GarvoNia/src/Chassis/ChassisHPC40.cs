/*
 * Specializes the HPC chassis for the HPC40 model. It adds an RTD module type and display name to
 * the base lookups, and reports a fixed model string and product ID. It also picks its picture
 * from the part number. The connection constructor wraps the connection string as a directory,
 * then keeps the connection.
 */
using System.Drawing;
using System.IO;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Properties;
using GarvoNia.Modules;

namespace GarvoNia.Chassis
{
    public class ChassisHPC40 : ChassisHPC
    {
        public ChassisHPC40(FileSystemInfo fileSystemInfo) : base(fileSystemInfo)
        {
            _moduleTypeLookup.Add("RTD", ModuleBase.ModuleTypes.RTD100);
            _moduleDisplayLookup.Add("RTD", "RTD");
        }

        public ChassisHPC40(IConnection connection) : this(new DirectoryInfo(connection.Connection))
        {
            _connection = connection;
        }

        public override string HpcModel()
        {
            return "HPC40";
        }

        public override ProductIDs ProductID => ProductIDs.HPC40Series;

        public override Image Image
        {
            get
            {
                // A part number ending in "1" gets the P1 picture; any other ending, such as "2",
                // gets the P1P2 picture.
                if (PartNumber.EndsWith("1"))
                {
                    return Resources.HPC40_P1_48;
                }

                return Resources.HPC40_P1P2_48;
            }
        }
    }
}
