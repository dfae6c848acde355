using System.Diagnostics;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	/// <summary>
	/// Installs a downloaded PeldeLia update by starting its setup.
	/// </summary>
	public class PeldeLiaUpdateInstaller
	{
		private readonly Logger _log = LogManager.GetCurrentClassLogger();

		public void Install(string setupFile)
		{
			_log.Info($"Starting PeldeLia setup {setupFile}");
			Process.Start(setupFile);
		}
	}
}
