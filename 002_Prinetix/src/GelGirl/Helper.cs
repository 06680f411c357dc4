using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prinetix.GelGirl.ViewModels;

namespace GelGirl
{
    /// <summary>
    /// Conversions for CaptureAvatar: a webcam frame for display, and the captured picture saved as PNG.
    /// </summary>
    public static class Helper
    {
        public static ImageSource LoadBitmap(Bitmap bitmap)
        {
            return Utility.Bitmap2BitmapImage(bitmap);
        }

        public static void SaveCapturedImage(BitmapSource image, string path)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (FileStream stream = new FileStream(path, FileMode.Create))
                encoder.Save(stream);
        }
    }
}
