/*
 * Declares COM interop for a shell drag-source helper that attaches a drag image to a COM data
 * object, built either from a bitmap described by ShDragImage or from a window handle and a point.
 * The structs use C#'s default sequential layout, so their fields marshal in declared order into
 * the native structures the interface receives.
 */
using System;
using System.Runtime.InteropServices;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace DragDropLib
{
    [ComImport]
    [ComVisible(true)]
    [Guid("DE5BF786-477A-11D2-839D-00C04FD918D0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDragSourceHelper
    {
        void InitializeFromBitmap(
            [In, MarshalAs(UnmanagedType.Struct)] ref ShDragImage dragImage,
            [In, MarshalAs(UnmanagedType.Interface)] ComIDataObject dataObject);

        void InitializeFromWindow(
            [In] IntPtr hwnd,
            [In] ref Win32Point pt,
            [In, MarshalAs(UnmanagedType.Interface)] ComIDataObject dataObject);
    }

    public struct ShDragImage
    {
        public Win32Size sizeDragImage;
        public Win32Point ptOffset;
        public IntPtr hbmpDragImage;
        public int crColorKey;
    }

    public struct Win32Point
    {
        public int x;
        public int y;
    }

    public struct Win32Size
    {
        public int cx;
        public int cy;
    }
}
