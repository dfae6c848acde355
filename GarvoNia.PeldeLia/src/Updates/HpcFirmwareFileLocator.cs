/*
 * Scans a local directory for .bin firmware images of one product and reads each image's header to
 * build ProductUpdateDetail entries. File names are first parsed with
 * ProductHardwareFirmwareVersion to keep only the requested product and to drop HPC40 images at
 * firmware 1.1.0 or lower. BINFileReader.IsBINFile must also accept a file before it is read.
 * ReadBinFile skips a 256-byte block, then reads three 16-byte ASCII fields in order (release tag,
 * processor, chassis), and fills a detail only when all three are recognised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;

namespace GarvoNia.PeldeLia.Updates
{
	public class HpcFirmwareFileLocator : ILocator
	{
		private readonly DirectoryInfo _firmwareDirectory;
		private readonly Version _currentFirmwareVersion;
		private readonly string _product;

		public HpcFirmwareFileLocator(string directory, Version currentVersion, string product)
		{
			_firmwareDirectory = new DirectoryInfo(directory);
			_currentFirmwareVersion = currentVersion;
			_product = product;
		}

		public List<ProductUpdateDetail> Locate()
		{
			// If the current firmware is exactly 1.1.0 on an HPC40 chassis, no candidates are
			// returned at all, so no update is ever offered.
			if (_currentFirmwareVersion.Equals( new Version(1, 1, 0)) && _product.Equals(Product.Hpc40SeriesChassis))
			{
				//stop 1.1.0 from ever updating because the bin files don't have headers
				return new List<ProductUpdateDetail>();
			}

			IEnumerable<FileInfo> binFiles = _firmwareDirectory.EnumerateFiles().Where(f => f.Name.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase));
			var details = new List<ProductUpdateDetail>();
			foreach (FileInfo entry in binFiles)
			{
				// The name up to the first ".bin" (case-insensitive) is parsed; "R150103.1.bin"
				// gives "R150103.1", which is product code 15 (HPC40), hardware 1, firmware 3.1.0.
				var file = new ProductHardwareFirmwareVersion(entry.Name.Substring(0, entry.Name.IndexOf(".bin", StringComparison.InvariantCultureIgnoreCase)));

				if (string.Equals(file.ProductName, Product.Hpc40SeriesChassis) && file.FirmwareVersion <= new Version(1,1,0))
				{
					//stop 1.1.0 from ever updating because the bin files don't have headers
					continue;
				}

				// Both the name-derived product and the file's BIN format must match before its
				// header is read.
				if (string.Equals(file.ProductName, _product) && BINFileReader.IsBINFile(entry.FullName))
				{
					ProductUpdateDetail detail = ReadBinFile(entry);
					// Only a recognised header assigns ReleaseName in ReadBinFile, so entries with
					// a blank name are dropped.
					if( !string.IsNullOrWhiteSpace(detail.ReleaseName))
					{
						details.Add(detail);
					}
				}
			}

			return details;
		}

		private ProductUpdateDetail ReadBinFile(FileInfo file)
		{
			var detail = new ProductUpdateDetail();
			var headerSize = 0x100;//256
			FileStream fileStream = File.OpenRead(file.FullName);
			// Position is 0 right after opening, so this reads exactly 256 bytes and leaves the
			// stream at the start of the header.
			byte[] jump = new byte[(headerSize - fileStream.Position)];
			fileStream.Read(jump, 0, jump.Length);
			//Read 16 bytes from the HPC Header (which should be located where the Jump has stopped).  This is where the Header Tag will be.
			byte[] headerTag = new byte[16];
			fileStream.Read(headerTag, 0, headerTag.Length);
			string headerTagString = Encoding.ASCII.GetString(headerTag).TrimEnd('\0');
			//our matches are of the form R150103.1
			const string headerTagPattern0 = @"\s*R(\d*)\.(\d*)";
			var headerTagregex0 = new Regex(headerTagPattern0, RegexOptions.Compiled | RegexOptions.IgnoreCase);
			// For a tag of "R150103.1", group 1 is "150103" and group 2 is "1"; a match may also
			// start with whitespace, which then stays in the release name.
			Match headertagmatch0 = headerTagregex0.Match(headerTagString);
			if (headertagmatch0.Success)
			{
				int prodID;
				// Characters 4 and 5 of group 1 become the major version: "150103" gives "03", so
				// 3. A group shorter than six digits makes Substring throw, and a failed parse
				// leaves 0.
				int.TryParse(headertagmatch0.Groups[1].Value.Substring(4, 2), out prodID);
				int versionID;
				int.TryParse(headertagmatch0.Groups[2].Value, out versionID);
				string releaseName = headertagmatch0.Value;
				//More Header reading
				byte[] processor = new byte[16];
				fileStream.Read(processor, 0, processor.Length);
				string processorString = Encoding.ASCII.GetString(processor).Trim('\0');
				const string processorPattern = @"SAM4SD(\d*)";
				var processorRegex = new Regex(processorPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
				// The chassis field is read only when the processor field contains SAM4SD;
				// otherwise the empty detail is returned.
				if (processorRegex.IsMatch(processorString))
				{
					byte[] chassis = new byte[16];
					fileStream.Read(chassis, 0, chassis.Length);
					string chassisString = Encoding.ASCII.GetString(chassis).Trim('\0');
					string productName = null;
					const string hpc40Pattern = @"HPC40";
					var hpc40Regex = new Regex(hpc40Pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
					if (hpc40Regex.IsMatch(chassisString))
					{
						productName = Product.Hpc40SeriesChassis;
					}

					const string hpc50Pattern = @"HPC50";
					var hpc50Regex = new Regex(hpc50Pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
					// If the chassis field contains both markers, HPC50 wins because it is checked
					// second.
					if (hpc50Regex.IsMatch(chassisString))
					{
						productName = Product.Hpc50SeriesChassis;
					}
					if( productName != null)
					{
						// The patch version is fixed at 0, and the hash is computed over the whole
						// image file.
						detail = new ProductUpdateDetail
						{
							MajorVersion = prodID,
							MinorVersion = versionID,
							PackageHash = new UpdateHasher(file).Create(),
							PatchVersion = 0,
							Product = productName,
							ReleaseName = releaseName
						};
					}
				}
			}
			fileStream.Close();
			fileStream.Dispose();
			return detail;
		}
	}
}
