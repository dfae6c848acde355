using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.Updates.Data
{
    public class UpdatesServiceQueries
    {
        private readonly UpdateRequestInformation _information;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public UpdatesServiceQueries(UpdateRequestInformation information)
        {
            _information = information;
        }

        /// <summary>
        /// Retrieves updates for a specific product from the Update Web Service
        /// </summary>
        /// <param name="product">Name of the product to lookup updates for</param>
        /// <returns>List of updates available</returns>
        public IEnumerable<ProductUpdateDetail> FindAvailableUpdatesForProduct(string product)
        {
            return RequestUpdates(product);
        }

        /// <summary>
        /// Retrieves the newest update for a specific product from the Update Web Service
        /// </summary>
        /// <param name="product">Name of the product to get the newest update for</param>
        /// <returns>Newest version available</returns>
        public ProductUpdateDetail FindNewestUpdatesForProduct(string product)
        {
            var updates = RequestUpdates(product, true);

            // An empty result yields a default-constructed detail rather than null, so callers
            // always get an object. Local downloads take part too, so the first entry may be a
            // downloaded package.
            return updates.Any() ? updates.FirstOrDefault() : new ProductUpdateDetail();
        }

        /// <summary>
        /// Merges locally downloaded updates with those reported by the Update Web Service
        /// </summary>
        /// <param name="product">Product to find updates for</param>
        /// <param name="latestUpdateOnly">True, if we only want the newest version</param>
        /// <returns>A list of updates newest first</returns>
        private IEnumerable<ProductUpdateDetail> RequestUpdates(string product, bool latestUpdateOnly = false)
        {
            Logger.Info($"Searching for updates for product ({product}). latest only = ({latestUpdateOnly})");
            // The local list is extended in place. A service entry whose ReleaseName already
            // exists locally is skipped, so the downloaded copy wins on duplicates.
            var updates = _information.Locator.Locate();
            Logger.Info($"Locator found {updates.Count} updates already downloaded");

            var address = ConfigurationManager.AppSettings["UpdateServiceUrl"];
            var service = new ServiceStack.JsonServiceClient(address) { Timeout = new TimeSpan(0, 0, 0, 5) };
            var request = new ProductUpdate()
            {
                CurrentVersion = new SimpleVersion()
                {
                    Major = _information.CurrentVersion.Major,
                    Minor = _information.CurrentVersion.Minor,
                    Patch = _information.CurrentVersion.Build
                },
                NewestVersionOnly = latestUpdateOnly,
                Product = product,
                ProductHardwareVersion = _information.HardwareVersion
            };

            // Only WebException is caught. Other failures propagate. On a web failure, the local
            // downloads are still returned.
            try
            {
                var response = service.Get(request);
                foreach (var update in response.ProductUpdates)
                {
                    Logger.Info($"Found update {update.ReleaseName}");
                    if (!updates.Any(u => u.ReleaseName.Equals(update.ReleaseName)))
                        updates.Add(update);
                }
            }
            catch (WebException e)
            {
                Logger.Error($"An error occured while attempting to load updates from {address}");
                Logger.Error(e);                
            }

            Logger.Info($"Returning {updates.Count} updates for product {product}");
            // Newest first by major, minor, patch, then release name, all descending. For example,
            // 2.1.0 sorts before 1.9.5.
            return updates.Any() ? updates.OrderByDescending(u => u.MajorVersion).ThenByDescending(u => u.MinorVersion).ThenByDescending(u => u.PatchVersion).ThenByDescending(u => u.ReleaseName).Distinct() : new List<ProductUpdateDetail>();
        }
    }
}
