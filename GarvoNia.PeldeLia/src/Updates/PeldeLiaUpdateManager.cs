/*
 * Answers update questions for the application's own product, always querying Product.PeldeLia
 * instead of reading the product from the request information. The request information is used
 * only for the current version and to build the query object. Each synchronous method runs a fresh
 * query, and its async twin runs it on the default thread-pool scheduler with no cancellation.
 * Newer releases are chosen with IsVersionAvailableNewerThanCurrentVersion, and results are mapped
 * to Update with AutoMapper.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using GarvoNia.PeldeLia.Updates.Data;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	public class PeldeLiaUpdateManager : IUpdateManager
	{
		private readonly UpdatesServiceQueries _queries;
		private readonly Version _currentVersion;
		private readonly Logger _log = LogManager.GetCurrentClassLogger();

		public PeldeLiaUpdateManager(UpdateRequestInformation information)
		{
			_currentVersion = information.CurrentVersion;
			_queries = new UpdatesServiceQueries(information);
		}

		public Task<bool> CheckForUpdateAsync()
		{
			_log.Debug($"Starting async check for PeldeLia update");
			return Task.Factory.StartNew(() => CheckForUpdate(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		public bool CheckForUpdate()
		{
			ProductUpdateDetail update = _queries.FindNewestUpdatesForProduct( Product.PeldeLia );
			// The extension compares major, minor, then patch against Build, so an update 2.0.0
			// against a current version of 1.9.9 returns true.
			return update.IsVersionAvailableNewerThanCurrentVersion(_currentVersion);
		}

		public Task<List<Update>> GetAvailableUpdatesAsync()
		{
			return Task.Factory.StartNew(() => GetAvailableUpdates(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		public List<Update> GetAvailableUpdates()
		{
			IEnumerable<ProductUpdateDetail> updates = _queries.FindAvailableUpdatesForProduct(Product.PeldeLia);
			// Every available release is mapped, including ones that are not newer than the
			// current version.
			return Mapper.Map<List<Update>>(updates);
		}

		public Task<Update> GetNewestUpdateAsync()
		{
			return Task.Factory.StartNew(() => GetNewestUpdate(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		public Update GetNewestUpdate()
		{
			ProductUpdateDetail update = _queries.FindNewestUpdatesForProduct(Product.PeldeLia);
			if (update.IsVersionAvailableNewerThanCurrentVersion(_currentVersion))
			{
				return Mapper.Map<Update>(update);
			}
			// An empty Update, not null, means no newer release exists.
			return new Update();
		}
	}
}
