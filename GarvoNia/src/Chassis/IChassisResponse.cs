/*
 * Holds one untyped, settable response value that IChassis.Read returns.
 */
namespace GarvoNia.Chassis
{
    public interface IChassisResponse
    {
        #region Properties

        object Response { get; set; }

        #endregion
    }
}
