/*
 * Creates a hidden native window to receive WM_DEVICECHANGE messages. It turns device arrival,
 * removal-complete and device-node-change notifications into a DeviceChanged event. Arrival also
 * raises DeviceAdded and removal raises DeviceRemoved. All events pass a null EventArgs, and every
 * message is then forwarded to default processing.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Hints on making USB port detection:
	/// http://support.microsoft.com/default.aspx?kbid=837637 
	/// </summary>
	public class DeviceChangeNotify : NativeWindow
	{
		private const int WM_DEVICECHANGE = 0x0219	;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE  = 0x8004;
		private const int DBT_DEVNODES_CHANGED = 0x0007;

		public event EventHandler DeviceChanged;

		[Obsolete("use DeviceChanged", false)]
		public event EventHandler DeviceAdded;

		[Obsolete("use DeviceChanged", false)]
		public event EventHandler DeviceRemoved;

		public DeviceChangeNotify()
		{
			CreateParams cp = new CreateParams();

			cp.Parent = IntPtr.Zero;
			cp.Style = 0;      // make it window-less

			// The handle must exist for WndProc to receive any messages; style 0 leaves the window
			// invisible.
			CreateHandle(cp);
		}

		protected override void WndProc(ref Message m)
		{
            if (m.Msg == WM_DEVICECHANGE)
            {
                // we need to be a little lenient, since we could get already kicked by a port change
				if (m.WParam == (IntPtr)DBT_DEVICEARRIVAL
					|| m.WParam == (IntPtr)DBT_DEVICEREMOVECOMPLETE
					|| m.WParam == (IntPtr)DBT_DEVNODES_CHANGED)
				{
					if (DeviceChanged != null)
					{
						DeviceChanged(this, null);
					}

					if (m.WParam == (IntPtr)DBT_DEVICEARRIVAL)
					{
						if (DeviceAdded != null)
						{
							DeviceAdded(this, null);
						}
					}
					else if (m.WParam == (IntPtr)DBT_DEVICEREMOVECOMPLETE)
					{
						if (DeviceRemoved != null)
						{
							DeviceRemoved(this, null);
						}
					}
				}
			}

			// Every message is passed on, handled or not, so default processing still occurs.
			base.WndProc(ref m);
		}
	}
}
