/*
 * Holds a SAMBA command value and optional data, such as a firmware stream.
 */
namespace GarvoNia.Chassis
{
	public class HpcSambaCommand : IChassisCommand
	{
		public object Command { get; set; }
		public object Data { get; set; }
	}
}
