/*
 * A two-valued connection status, with Connected as the zero default.
 */
namespace GarvoNia.Common
{
    public enum ConnectionState
    {
        Connected = 0,
        Disconnected = 1,
    }
}
