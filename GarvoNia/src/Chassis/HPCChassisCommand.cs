/*
 * Holds a command value and optional data for an HPC chassis.
 */
namespace GarvoNia.Chassis
{
	public class HpcChassisCommand : IChassisCommand
    {
        public object Data { get; set; }
        public object Command { get; set; }
    }
}
