using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace BRATANIX
{
    // This class converts images to the GCI format

    public class GCI
    {
        // Checks if a file is a valid image
        public static bool IsFileValid(string filename, bool portrait = false)
        {
            var retVal = false;

            try
            {
                var img = Image.FromFile(filename);
                var w = img.Width;
                var h = img.Height;
                if (portrait)
                {
                    var t = h;
                    h = w;
                    w = t;
                }
                // Only 480x272 passes; with portrait the sides are swapped first, so a 272x480
                // image passes instead.
                if (w == 480 && h == 272)
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        // Converts an image file into a GCI stream
        public static Stream ConvertToGci(string filename)
        {
            var img = Image.FromFile(filename);
            // Drawing into a 16bpp RGB565 bitmap lets GDI+ reduce the colors before the per-pixel
            // packing below.
            var tempBitmap = new Bitmap(img.Width, img.Height, PixelFormat.Format16bppRgb565);
            var outStream = new BinaryWriter(new MemoryStream());

            using (var g = Graphics.FromImage(tempBitmap))
            {
                var rect = new Rectangle(0, 0, tempBitmap.Width, tempBitmap.Height);
                g.DrawImage(img, rect, rect, GraphicsUnit.Pixel);
            }

            outStream.Write(new byte[] { 0x01, 0xe0, 0x01, 0x10, 0x10, 0x00 });
            // The scan is fixed at 480x272 whatever the image size, so the image must be at least
            // that wide and tall or GetPixel throws.
            for (var y = 0; y < 272; ++y)
            {
                for (var x = 0; x < 480; ++x)
                {
                    var c = tempBitmap.GetPixel(x, y);
                    var v = RGB888To565(c.R, c.G, c.B);

                    // High byte first, two bytes per pixel: 480*272*2 = 261120 bytes follow the
                    // 6-byte header.
                    outStream.Write((byte)(v >> 8));
                    outStream.Write((byte)(v & 255));
                }
            }

            outStream.BaseStream.Seek(0, SeekOrigin.Begin);

            return outStream.BaseStream;
        }

        // Converts RGB888 to RGB565
        private static ushort RGB888To565(byte r, byte g, byte b)
        {
            r >>= 3;
            g >>= 2;
            b >>= 3;

            // Red in bits 11-15, green 5-10, blue 0-4; e.g. white (255,255,255) gives 31,63,31 and
            // packs to 0xFFFF.
            return (ushort)(r << (6 + 5) | g << 5 | b);
        }
    }
}
