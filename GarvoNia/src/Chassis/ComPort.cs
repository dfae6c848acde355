/*
 * Wraps a serial port name as a connection string.
 */
namespace GarvoNia.Chassis
{
	public class ComPort : IConnection
	{
		public ComPort(string port)
		{
			Connection = port;
		}

		public string Connection { get; set; }
	}
}
