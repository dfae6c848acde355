using GarvoNia.Chassis;
using Xunit;
using Resources = GarvoNia.Chassis.Common.Properties.Resources;

namespace PeldeLia.Tests.Device
{
    /// <summary>
    /// The device library's strings and pictures come from its embedded resources
    /// (GarvoNia.Chassis.Properties.Resources); the screen list names each nVision screen from them.
    /// </summary>
    public class ResourcesTests
    {
        [Fact]
        public void ScreenNamesAndImages_ComeFromTheEmbeddedResources()
        {
            Assert.Equal("Numerical / Lower", ChassisnVision.GetScreenName(ChassisnVision.ScreenID.WID_SingleReadingLower));
            Assert.Equal("Differential", ChassisnVision.GetScreenName(ChassisnVision.ScreenID.WID_DifferentialReading));
            Assert.NotNull(Resources.nVision_48);
        }
    }
}
