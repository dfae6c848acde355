/*
 * Parses a firmware release name into a product name, a hardware version and a firmware version,
 * all set during construction. The lookup table is built before Parse runs, because Parse reads
 * it. Names containing an AxMi-style marker take the product straight from the name. Names
 * starting with "R" map their first two digits to a product through the table. Any other name gets
 * empty versions and an empty product name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GarvoNia.Updates.Products;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
	public class ProductHardwareFirmwareVersion
	{
		private readonly Logger _log = LogManager.GetCurrentClassLogger();

		public ProductHardwareFirmwareVersion(string firmwareReleaseName)
		{
			CreateProductLookup();
			Parse(firmwareReleaseName);
		}

		public Version FirmwareVersion { get; private set; }

		public Version HardwareVersion { get; private set; }

		public string ProductName { get; private set; }

		private Dictionary<string,string> _productLookup;

		private void CreateProductLookup()
		{
			_productLookup = new Dictionary<string, string>();
			
			_productLookup.Add("08", Product.NvisionChassis);
			_productLookup.Add("09", Product.NvisionPressureModule);
			_productLookup.Add("10", Product.NvisionRtd100Module);
			_productLookup.Add("11", Product.NvisionMa20Module);
			_productLookup.Add("12", Product.NvisionBaroModule);
			_productLookup.Add("13", Product.ApmChassis);
			_productLookup.Add("15", Product.Hpc40SeriesChassis);
			_productLookup.Add("16", Product.Hpc50SeriesChassis);

		}

		private void Parse(string firmwareReleaseName)
		{
			if( string.IsNullOrWhiteSpace(firmwareReleaseName))
			{
				// Blank input (null, empty or whitespace) is rejected before any pattern is tried.
				throw new ArgumentNullException("firmwareReleaseName", "Firmware release name must NOT be null");
			}
			
			// The match is not anchored and the "." matches any character; "ATMi 2.1.3" gives
			// ProductName "ATMi" and FirmwareVersion 2.1.3.
			Match pinnacleTempMatch = Regex.Match(firmwareReleaseName, @"(A[PTFQ]Mi).([\d.]+)", RegexOptions.Compiled);
			if(pinnacleTempMatch.Success)
			{
				_log.Debug(@"Found AxMi File : {"+firmwareReleaseName+"}");
				ProductName = pinnacleTempMatch.Groups[1].Value;
				HardwareVersion = new Version();
				FirmwareVersion = new Version(pinnacleTempMatch.Groups[2].Value);

				return;
			}

			if (firmwareReleaseName.StartsWith("R"))
			{
				// "R160000.1" gives product code "16" (HPC50), hardware "00" as 0.0.0, and
				// firmware "00" with ".1" as 0.1.0.
				Match match = Regex.Match(firmwareReleaseName, @"R(\d{2})(\d{2})(\d{2})\.(\d{1,4})", RegexOptions.Compiled);

				if (match.Success)
				{
					if(_productLookup.ContainsKey(match.Groups[1].Value))
					{
						ProductName = _productLookup[match.Groups[1].Value];
						HardwareVersion = new Version(Convert.ToInt32(match.Groups[2].Value), 0, 0);
						FirmwareVersion = new Version(Convert.ToInt32(match.Groups[3].Value), Convert.ToInt32(match.Groups[4].Value), 0);

						_log.Debug(@"Found File for Product {"+ProductName+"} : {" + firmwareReleaseName + "}");
					}
					else
					{
						// An R-name with an unknown code, or one that fails the pattern, leaves
						// all three properties null.
						_log.Warn(@"Firmware file appears to be for a unknown Crystal product: {" + firmwareReleaseName + "}");
					}
				}
			}
			else
			{
				_log.Warn(@"Unable to find a product for firmware file {" + firmwareReleaseName + "}");
				// Only names without a leading "R" reach this branch, which sets version 0.0 and
				// an empty product.
				HardwareVersion = new Version();
				FirmwareVersion = new Version();
				ProductName = "";
			}
		}
	}
}
