/*
 * Windows Forms dialog whose layout and controls InitializeComponent builds.
 */
using System.Windows.Forms;

namespace GarvoNia.Common.Util
{
    public partial class GenerateUnlockCode : Form
    {
        public GenerateUnlockCode()
        {
            InitializeComponent();
        }
    }
}
