// Replaces OpenCvSharp4.Extensions, which is not served here: BitmapConverter turns a Bitmap into a
// Mat and back through an in-memory PNG, so a 32-bit ARGB bitmap becomes CV_8UC4 BGRA and a 24-bit
// one CV_8UC3 BGR, and back.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat src)
        {
            // GDI+ reads from the stream for as long as the bitmap lives, so it stays open.
            return new Bitmap(new MemoryStream(src.ImEncode(".png")));
        }

        public static Mat ToMat(Bitmap src)
        {
            using (MemoryStream png = new MemoryStream())
            {
                src.Save(png, ImageFormat.Png);
                return Cv2.ImDecode(png.ToArray(), ImreadModes.Unchanged);
            }
        }
    }
}
