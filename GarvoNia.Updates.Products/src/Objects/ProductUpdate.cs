// Request of the update web service (written from its callers in PeldeLia): which releases of a product,
// for which hardware, are newer than a current version. Shared by PeldeLia and the service's stand-in.
using ServiceStack;

namespace GarvoNia.Updates.Objects
{
    public class ProductUpdate : IReturn<ProductUpdateResponse>
    {
        public string Product { get; set; }

        public SimpleVersion ProductHardwareVersion { get; set; }

        public SimpleVersion CurrentVersion { get; set; }

        public bool NewestVersionOnly { get; set; }
    }
}
