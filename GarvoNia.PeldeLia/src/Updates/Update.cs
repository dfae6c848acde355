/*
 * Describes one downloadable release, with equality based only on product, release name and hash.
 */
using System;

namespace GarvoNia.PeldeLia.Updates
{
    public class Update
	{
		public string ProductName { get; set; }

		public string ReleaseName { get; set; }

		public string ReleaseNote { get; set; }

		public string UpdateHash { get; set; }

		public Uri UpdateUri { get; set; }

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// An instance of a derived type never equals a base Update, even with the same values.
			if (obj.GetType() != GetType()) return false;
			return Equals((Update)obj);
		}

		/// <summary>
		/// ReleaseNote and UpdateUri are left out, matching Equals, so two updates that differ only
		/// in URI share a PackageDownloader dictionary key.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = (ProductName != null ? ProductName.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (ReleaseName != null ? ReleaseName.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (UpdateHash != null ? UpdateHash.GetHashCode() : 0);
				return hashCode;
			}
		}

		protected bool Equals(Update other)
		{
			return string.Equals(ProductName, other.ProductName) && string.Equals(ReleaseName, other.ReleaseName) && string.Equals(UpdateHash, other.UpdateHash);
		}
	}
}
