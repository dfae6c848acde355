/*
 * Decides whether an update is newer by comparing major, then minor, then patch against Build. An
 * update 1.0.5 against 1.1.0 is not newer, because its minor is lower.
 */
using System;
using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.Updates
{
	public static class ProductUpdateDetailExtensions
	{
		public static bool IsVersionAvailableNewerThanCurrentVersion(this ProductUpdateDetail productUpdate, Version currentVersion)
		{
			//Major Version checks
			if (productUpdate.MajorVersion > currentVersion.Major)
			{
				return true;
			}

			//Minor version Check
			if (productUpdate.MajorVersion.Equals(currentVersion.Major) && productUpdate.MinorVersion > currentVersion.Minor)
			{
				return true;
			}

			//Patch Version Check
			if (productUpdate.MajorVersion.Equals(currentVersion.Major) && productUpdate.MinorVersion.Equals(currentVersion.Minor) && productUpdate.PatchVersion > currentVersion.Build)
			{
				return true;
			}

			return false;
		}
	}
}
