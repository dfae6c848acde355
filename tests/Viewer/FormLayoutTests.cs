using GarvoNia.PeldeLia.nVisionDataViewer;
using Xunit;

namespace PeldeLia.Tests.Viewer
{
    /// <summary>
    /// The viewer's forms take their whole layout from their resources (ApplyResources through
    /// ComponentResourceManager(typeof(form))); Mono's System.Windows.Forms cannot read them back on
    /// CoreCLR, so this checks they are embedded under the names the forms ask for.
    /// </summary>
    public class FormLayoutTests
    {
        [Fact]
        public void FormLayoutsAreEmbeddedUnderTheFormsNames()
        {
            string[] names = typeof(DataViewForm).Assembly.GetManifestResourceNames();
            Assert.Contains(typeof(DataViewForm).FullName + ".resources", names);
            Assert.Contains(typeof(DownloadChassisRunsForm).FullName + ".resources", names);
        }
    }
}
