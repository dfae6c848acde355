using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;

namespace GarvoNia.PeldeLia.Updates
{
	/// <summary>
	/// Finds the PeldeLia setups already downloaded into the software folder. A setup is saved as
	/// "PeldeLia" + ReleaseName + "Setup.exe", and its release name is its version, for example
	/// "PeldeLia1.2.0Setup.exe" is release 1.2.0.
	/// </summary>
	public class PeldeLiaUpdateFileLocator : ILocator
	{
		private const string SetupSuffix = "Setup.exe";
		private readonly DirectoryInfo _softwareDirectory;

		public PeldeLiaUpdateFileLocator()
		{
			_softwareDirectory = new DirectoryInfo(App.SoftwarePath);
		}

		public List<ProductUpdateDetail> Locate()
		{
			var details = new List<ProductUpdateDetail>();
			if (!_softwareDirectory.Exists)
			{
				return details;
			}

			IEnumerable<FileInfo> setupFiles = _softwareDirectory.EnumerateFiles().Where(f => f.Name.StartsWith(Product.PeldeLia, StringComparison.InvariantCultureIgnoreCase) && f.Name.EndsWith(SetupSuffix, StringComparison.InvariantCultureIgnoreCase));
			foreach (FileInfo entry in setupFiles)
			{
				string releaseName = entry.Name.Substring(Product.PeldeLia.Length, entry.Name.Length - Product.PeldeLia.Length - SetupSuffix.Length);
				Version version;
				if (!Version.TryParse(releaseName, out version))
				{
					continue;
				}

				details.Add(new ProductUpdateDetail
				{
					MajorVersion = version.Major,
					MinorVersion = version.Minor,
					PatchVersion = Math.Max(version.Build, 0),
					PackageHash = new UpdateHasher(entry).Create(),
					Product = Product.PeldeLia,
					ReleaseName = releaseName
				});
			}

			return details;
		}
	}
}
