using GarvoNia.Common.Util;
using Xunit;

namespace PeldeLia.Tests.Common
{
    public class XmlHelpersTests
    {
        /// <summary>
        /// A save that cannot write its file must not look like a save that did.
        /// </summary>
        [Fact]
        public void AFailedSaveThrows()
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.xml");

            Assert.Throws<DirectoryNotFoundException>(() => XMLHelpers.SerializeToXml(new[] { 1, 2 }, fileName));
        }
    }
}
