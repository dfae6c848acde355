/*
 * Offers a chosen release from a fixed list of updates, reusing AvailableUpdateButton for the
 * actual update. UpdateLoaded fills the labels and combo box from RemoteMod when set, otherwise
 * from the chassis type. ExecuteUpdate looks up the selected release by its full name, sets
 * Update, then hands over to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarvoNia.Chassis;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;

namespace GarvoNia.PeldeLia.Updates
{
	public class RevertUpdateButton : AvailableUpdateButton
	{
		private readonly IEnumerable<Update> _updates;

		public RevertUpdateButton(IEnumerable<Update> updates)
		{
			this.InitializeComponent();
			this._updates = updates;
		}

		protected override void ExecuteUpdate(object sender, ExecutedRoutedEventArgs e)
		{
			// The combo items come from _updates, so First finds a match unless the list changed
			// after loading.
			Update updateToUse = _updates.First(u => u.ReleaseName.Equals(((AvailableRelease)(AvailableReleasesComboBox.SelectedItem)).ReleaseName));
			Update = updateToUse;
			base.ExecuteUpdate(sender, e);
		}

		protected override void UpdateLoaded(object sender, System.Windows.RoutedEventArgs e)
		{
			string productName = "";
			string minorVersion = Chassis.FirmwareVersion;
			// The first seven characters are always taken, even when RemoteMod replaces the value
			// next; "R150103.1" shows as "R150103", and shorter strings throw.
			minorVersion = minorVersion.Substring(0, 7);

			if (RemoteMod != null)
			{
				productName = string.Format("{0} (Port {1})", RemoteMod.Model, RemoteMod.Position);
				minorVersion = RemoteMod.FirmwareVersion;
			}
			else if (this.Chassis is ChassisHPC40)
			{
				productName = Product.Hpc40SeriesChassis;
			}
			else if (this.Chassis is ChassisHPC50)
			{
				productName = Product.Hpc50SeriesChassis;
			}
			else
			{
				productName = Product.NvisionChassis;
			}

			this.UpdateNameTextBlock.Text = productName;
			this.CurrentVerrsionTextBlock.Text = "Current Version: " + minorVersion;
			foreach (Update productUpdate in this._updates)
			{
				string releaseName = productUpdate.ReleaseName;
				if (RemoteMod == null)
				{
					// Only the displayed text is shortened; ReleaseName stays full so
					// ExecuteUpdate can match it.
					releaseName = releaseName.Substring(0, 7);
				}

				AvailableRelease release = new AvailableRelease() { DisplayValue = releaseName, ReleaseName = productUpdate.ReleaseName };
				AvailableReleasesComboBox.Items.Add(release);
			}
			AvailableReleasesComboBox.SelectedIndex = 0;
			UpdateButton.Content = "Update " + productName;
		}

		private class AvailableRelease
		{
			public string DisplayValue { get; set; }
			public string ReleaseName { get; set; }

			/// <summary>
			/// The combo box shows ToString, so items display the shortened name.
			/// </summary>
			public override string ToString()
			{
				return DisplayValue;
			}
		}

	}
}
