/*
 * Declares IUpdateManager, which fetches the newest update or all available updates and checks
 * whether one exists, each in blocking and Task forms. It also declares ILocator, which returns a
 * list of product update details.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GarvoNia.Updates.Objects;
using GarvoNia.PeldeLia.Updates;
using GarvoNia.Updates.Products;
using ServiceStack;

namespace GarvoNia.PeldeLia.Updates
{
    interface IUpdateManager
    {
        Task<Update> GetNewestUpdateAsync();
        Update GetNewestUpdate();
        List<Update> GetAvailableUpdates();
        Task<List<Update>> GetAvailableUpdatesAsync();

        bool CheckForUpdate();
        Task<bool> CheckForUpdateAsync();
    }

    public interface ILocator
    {
        List<ProductUpdateDetail> Locate();
    }
}
