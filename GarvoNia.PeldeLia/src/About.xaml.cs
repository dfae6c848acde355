using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// The About box: the product name and version of the running PeldeLia.
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();

            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            _tbProductName.Text = fileVersion.ProductName;
            _tbVersion.Text = $"Version {App.ApplicationVersion}";
            _tbCopyright.Text = fileVersion.CompanyName;
        }
    }
}
