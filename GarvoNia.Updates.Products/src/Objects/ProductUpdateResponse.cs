// Answer of the update web service to a ProductUpdate request (written from its callers in PeldeLia).
using System.Collections.Generic;

namespace GarvoNia.Updates.Objects
{
    public class ProductUpdateResponse
    {
        public List<ProductUpdateDetail> ProductUpdates { get; set; } = new List<ProductUpdateDetail>();
    }
}
