/*
 * Holds the result object returned by a SAMBA chassis read.
 */
namespace GarvoNia.Chassis
{
	public class HpcSambaResponse : IChassisResponse
	{
		public object Response { get; set; }
	}
}
