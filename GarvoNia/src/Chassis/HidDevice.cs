/*
 * Connection holding a HID device interface path.
 */
namespace GarvoNia.Chassis
{
	public class HidDevice : IConnection
	{
		public string Connection { get; set; }
	}
}
