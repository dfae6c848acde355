/*
 * Converts a System.Drawing image into a WPF BitmapImage by encoding it as PNG into a memory
 * stream and decoding that stream.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using Bitmap = System.Drawing.Bitmap;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Graphics = System.Drawing.Graphics;

namespace GarvoNia.PeldeLia
{
    public static class ImageExtensions
    {
        public static BitmapImage ToBitMapImage(this System.Drawing.Image originalImage)
        {
            // The cast throws if the image is not a Bitmap.
            Bitmap pic = (Bitmap)originalImage;
            using (var memory = new MemoryStream())
            {
                pic.Save(memory, ImageFormat.Png);
                // Rewinds the stream after the write so the decoder reads the PNG from its first
                // byte.
                memory.Position = 0;
                var pnm = new BitmapImage();
                pnm.BeginInit();
                pnm.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream, so the image stays usable after the
                // using block disposes the stream.
                pnm.CacheOption = BitmapCacheOption.OnLoad;
                pnm.EndInit();

                return pnm;
            }
        }
    }
}
