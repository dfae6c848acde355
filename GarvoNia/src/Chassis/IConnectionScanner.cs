/*
 * Finds available connections, either synchronously through Scan or as a Task through ScanAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarvoNia.Chassis
{
    public interface IConnectionScanner
    {
        #region Methods

        IEnumerable<IConnection> Scan();

        Task<IEnumerable<IConnection>> ScanAsync();

        #endregion
    }
}
