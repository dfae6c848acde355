/*
 * Represents a connection as a single settable string.
 */
namespace GarvoNia.Chassis
{
    public interface IConnection
    {
        #region Properties

        string Connection { get; set; }

        #endregion
    }
}
