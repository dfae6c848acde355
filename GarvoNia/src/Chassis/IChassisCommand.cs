/*
 * Pairs an untyped, settable command identifier with untyped data.
 */
namespace GarvoNia.Chassis
{
    public interface IChassisCommand
    {
        #region Properties

        object Command { get; set; }

        object Data { get; set; }

        #endregion
    }
}
