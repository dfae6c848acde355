/*
 * Answers update questions for one firmware product by querying an UpdatesServiceQueries built
 * from the same request information, and compares the results against the current version captured
 * at construction. Each synchronous method runs a fresh query, so results are never cached between
 * calls. The async variants only run the matching synchronous method on the default thread-pool
 * scheduler, with no cancellation. Results are turned into Update objects through the static
 * AutoMapper Mapper.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using GarvoNia.PeldeLia.Updates.Data;
using GarvoNia.Updates.Objects;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	public class FirmwareUpdateManager : IUpdateManager
	{
		private readonly UpdatesServiceQueries _queries;
		private readonly Version _productVersion;
		private readonly string _product;
		public FirmwareUpdateManager(UpdateRequestInformation information)
		{
			_product = information.Product;
			_productVersion = information.CurrentVersion;
			_queries = new UpdatesServiceQueries(information);
		}
		public Task<bool> CheckForUpdateAsync()
		{
			return Task.Factory.StartNew(() => CheckForUpdate(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}
		public bool CheckForUpdate()
		{
			ProductUpdateDetail update = _queries.FindNewestUpdatesForProduct(_product);
			// The comparison works part by part; for example, an update 1.2.0 against a current
			// version of 1.1.5 is newer because of its minor part.
			return update.IsVersionAvailableNewerThanCurrentVersion(_productVersion);
		}
		public Task<Update> GetNewestUpdateAsync()
		{
			return Task.Factory.StartNew(() => GetNewestUpdate(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}
		public Update GetNewestUpdate()
		{
			ProductUpdateDetail update = _queries.FindNewestUpdatesForProduct(_product);
			if (update.IsVersionAvailableNewerThanCurrentVersion(_productVersion))
			{
				return Mapper.Map<Update>(update);
			}
			// When nothing newer exists, an empty Update is returned instead of null, so callers
			// must check its fields, such as ReleaseName.
			return new Update();
		}
		public List<Update> GetAvailableUpdates()
		{
			IEnumerable<ProductUpdateDetail> updates = _queries.FindAvailableUpdatesForProduct(_product);
			return Mapper.Map<List<Update>>(updates);
		}
		public Task<List<Update>> GetAvailableUpdatesAsync()
		{
			return Task.Factory.StartNew(() => GetAvailableUpdates(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}
	}
}
