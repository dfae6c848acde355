// A version as the update web service exchanges it (written from its callers in PeldeLia).
namespace GarvoNia.Updates.Objects
{
    public class SimpleVersion
    {
        public int Major { get; set; }

        public int Minor { get; set; }

        public int Patch { get; set; }
    }
}
