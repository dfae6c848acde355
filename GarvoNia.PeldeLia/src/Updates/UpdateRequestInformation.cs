/*
 * Carries the product, current firmware and hardware versions, and a file locator to the update
 * managers.
 */
using System;
using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.Updates
{

	public class UpdateRequestInformation
	{
		public string Product { get; set; }

		public Version CurrentVersion { get; set; }

		public SimpleVersion HardwareVersion { get; set; }

		public ILocator Locator { get; set; }
	}
}
