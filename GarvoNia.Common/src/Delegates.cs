/*
 * Event handler signatures that each take a single event-args object and no sender.
 */
namespace GarvoNia.Common
{
    public delegate void LANMEREX_PropertyChangedEventHandler(LANMEREX_PropChangedEventArgs e);

    public delegate void ConnectionChangedEventHandler(ConnectionChangedEventArgs e);

    public delegate void FirmwareUpdateEventHandler(FirmwareUpdateEventArgs e);
}
