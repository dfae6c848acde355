/*
 * Downloads one Update's package to a given file and records verified files in a process-wide
 * dictionary keyed by Update, which callers read after Download returns. A file already on disk
 * that passes hash verification is registered without downloading. Otherwise the body is streamed
 * into the file while the thread blocks on the HTTP results, then it is verified again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GarvoNia.Updates.Objects;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	public class PackageDownloader
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly FileInfo _downloadFile;
		static ConcurrentDictionary<Update, FileInfo> downloadDictionary;
		private readonly Update _update;
		public PackageDownloader(Update update, FileInfo downloadFile)
		{
			_downloadFile = downloadFile;
			_update = update;
		}

		/// <summary>
		/// Created lazily on first access; keys match through Update.Equals, which compares
		/// product, release name and hash.
		/// </summary>
		public static ConcurrentDictionary<Update, FileInfo> DownloadedUpdates
		{
			get
			{
				if (downloadDictionary == null)
				{
					downloadDictionary = new ConcurrentDictionary<Update, FileInfo>();
					return downloadDictionary;
				}
				return downloadDictionary;
			}
		}

		public void Download()
		{
			var verifier = new UpdateHasher(_downloadFile);

			// An existing, verified file is reused; the download below then does not run, because
			// the key is now present.
			if (File.Exists(_downloadFile.FullName) && !DownloadedUpdates.ContainsKey(_update) && verifier.Verify(_update.UpdateHash))
			{
				DownloadedUpdates.TryAdd(_update, _downloadFile);
			}

			if (!DownloadedUpdates.ContainsKey(_update))
			{
				Logger.Info( $"Downloading update {_update.ReleaseName} from URI {_update.UpdateUri}" );
				HttpClient client = new HttpClient();
				// ResponseHeadersRead lets the body be copied to disk as a stream instead of being
				// buffered in memory first.
				Task<HttpResponseMessage> response = client.GetAsync( _update.UpdateUri, HttpCompletionOption.ResponseHeadersRead );
				using( FileStream stream = File.Create( _downloadFile.FullName ) )
				{
					response.Result.Content.ReadAsStreamAsync().Result.CopyTo( stream );
					stream.Flush();
				}

				// A download that fails verification is deleted and not cached, so callers find no
				// entry.
				if (File.Exists(_downloadFile.FullName) && verifier.Verify(_update.UpdateHash))
				{
					DownloadedUpdates.TryAdd(_update, _downloadFile);
				}
				else
				{
					File.Delete(_downloadFile.FullName);
				}
			}
		}

		public Task DownloadAsync()
		{
			// Runs Download on the thread pool; callers wait on the task before looking in
			// DownloadedUpdates.
			return Task.Factory.StartNew(Download, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}
	}
}
