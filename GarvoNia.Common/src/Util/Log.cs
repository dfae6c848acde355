using System.Diagnostics;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log
	{
		private static TraceSource ts;

		private static void Init(string name)
		{
			// TraceSource takes its listeners and level from the config entry of this name.
			ts = new TraceSource(name);
		}
	}
}
