using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarvoNia.Common.Util;
using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.Updates
{
	/// <summary>
	/// Finds firmware for an HPC50 remote module (APMi, ATMi, AFMi, AQMi) in a folder. The files are
	/// named ReleaseName + ".bin", for example "APMi.1.0.5.bin" is release "APMi.1.0.5" of the APMi,
	/// firmware 1.0.5.
	/// </summary>
	public class AxMiFirmwareFileLocator : ILocator
	{
		private readonly DirectoryInfo _firmwareDirectory;
		private readonly Version _currentFirmwareVersion;
		private readonly string _product;

		public AxMiFirmwareFileLocator(string directory, Version currentVersion, string product)
		{
			_firmwareDirectory = new DirectoryInfo(directory);
			_currentFirmwareVersion = currentVersion;
			_product = product;
		}

		public List<ProductUpdateDetail> Locate()
		{
			IEnumerable<FileInfo> binFiles = _firmwareDirectory.EnumerateFiles().Where(f => f.Name.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase));
			var details = new List<ProductUpdateDetail>();
			foreach (FileInfo entry in binFiles)
			{
				string releaseName = entry.Name.Substring(0, entry.Name.IndexOf(".bin", StringComparison.InvariantCultureIgnoreCase));
				var file = new ProductHardwareFirmwareVersion(releaseName);

				if (string.Equals(file.ProductName, _product) && BINFileReader.IsBINFile(entry.FullName))
				{
					details.Add(new ProductUpdateDetail
					{
						MajorVersion = file.FirmwareVersion.Major,
						MinorVersion = file.FirmwareVersion.Minor,
						PatchVersion = Math.Max(file.FirmwareVersion.Build, 0),
						PackageHash = new UpdateHasher(entry).Create(),
						Product = _product,
						ReleaseName = releaseName
					});
				}
			}

			return details;
		}
	}
}
