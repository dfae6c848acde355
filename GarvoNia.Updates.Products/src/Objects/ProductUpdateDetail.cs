// One release of a product as the update web service and PeldeLia's file locators describe it (written from
// its callers in PeldeLia). PackageHash is the package's MD5 in upper-case hex.
using System;

namespace GarvoNia.Updates.Objects
{
    public class ProductUpdateDetail
    {
        public string Product { get; set; }

        public string ReleaseName { get; set; }

        public string ReleaseNote { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int PatchVersion { get; set; }

        public string PackageHash { get; set; }

        public Uri PackageUri { get; set; }
    }
}
