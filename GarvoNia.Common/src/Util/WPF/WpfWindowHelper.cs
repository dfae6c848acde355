/*
 * Extension methods that remove title-bar elements from a WPF window. Each reads the window's
 * Win32 style with GetWindowLong, clears bits and writes it back with SetWindowLong. Both need the
 * window's handle, because WindowInteropHelper.Handle is zero until the window has been created.
 */
using System.Windows;
using System.Windows.Interop;

namespace GarvoNia.Common.Util.WPF
{
    /// <summary>
    /// Some handy tricks to hide the close button on wpf window.
    /// </summary>
    static public class WpfWindowHelper
    {
        public const int GWL_STYLE = -16;
        public const int WS_SYSMENU = 0x80000;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern uint GetWindowLong(System.IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern uint SetWindowLong(System.IntPtr hwnd, int index, uint newStyle);


        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool SetWindowPos(System.IntPtr hwnd, System.IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        public static void HideSysMenu(this Window w)
        {
            var hWnd = new WindowInteropHelper(w).Handle;
            uint currentStyle = GetWindowLong(hWnd, GWL_STYLE);
            unchecked
            {
                // Clears only the WS_SYSMENU bit and keeps every other style bit as it was read.
                currentStyle &= (uint)~(WS_SYSMENU);
            }
            SetWindowLong(hWnd, GWL_STYLE, currentStyle);
        }

        public static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            System.IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);

            // Clears the bits 0x20000 and 0x10000 together in a single write.
            SetWindowLong(hwnd, GWL_STYLE, (uint)(currentStyle & ~0x20000 & ~0x10000));
        }
    }
}
