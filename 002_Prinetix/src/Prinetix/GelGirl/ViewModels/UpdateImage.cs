using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Renders an image for display as a 24-bit bitmap, with the display options of its AcquireState: auto
    /// contrast stretches the image's own range over the display range, negative inverts it, and saturation
    /// shows pixels at the image's maximum value in red. One channel of an RGB image can be shown alone, in grey.
    /// A display gamma (GammaValue) shows a value x of the 0..1 display range as x^(1/gamma).
    /// </summary>
    public class UpdateImage
    {
        /// <param name="channel">"Red", "Green" or "Blue" to show that channel of an RGB image alone; null for all.</param>
        public Bitmap UpdateDisplayImage(IImage image, AcquireState state, string channel = null)
        {
            ImageData data = (ImageData)image.Data;
            bool rgb = image.BitsPerPixel == 24 || image.BitsPerPixel == 48;
            int max = image.BitsPerPixel == 8 || image.BitsPerPixel == 24 ? 255 : Math.Max(1, (int)image.Data.MaxValue);
            int low = 0, high = max;
            double gamma = state == null || string.IsNullOrEmpty(state.GammaValue) ? 1 : double.Parse(state.GammaValue, CultureInfo.InvariantCulture);
            if (state != null && state.AutoContrast)
            {
                low = int.MaxValue;
                high = 0;
                for (int r = 0; r < image.Height; r++)
                    for (int c = 0; c < image.Width; c++)
                    {
                        int v = rgb ? Math.Max(data.GetRedData(r, c), Math.Max(data.GetGreenData(r, c), data.GetBlueData(r, c))) : data.GetData(r, c);
                        low = Math.Min(low, v);
                        high = Math.Max(high, v);
                    }
                if (high <= low)
                    high = low + 1;
            }

            Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] line = new byte[bits.Stride];
            for (int r = 0; r < image.Height; r++)
            {
                for (int c = 0; c < image.Width; c++)
                {
                    int red = rgb ? data.GetRedData(r, c) : data.GetData(r, c);
                    int green = rgb ? data.GetGreenData(r, c) : red;
                    int blue = rgb ? data.GetBlueData(r, c) : red;
                    if (rgb && channel != null)
                        red = green = blue = channel == "Red" ? red : channel == "Green" ? green : blue;
                    if (state != null && state.SaturationEnabled && Math.Max(red, Math.Max(green, blue)) >= max)
                    {
                        line[3 * c] = 0;
                        line[3 * c + 1] = 0;
                        line[3 * c + 2] = 255;
                        continue;
                    }
                    line[3 * c] = Display(blue, low, high, state, gamma);
                    line[3 * c + 1] = Display(green, low, high, state, gamma);
                    line[3 * c + 2] = Display(red, low, high, state, gamma);
                }
                Marshal.Copy(line, 0, new IntPtr(bits.Scan0.ToInt64() + (long)r * bits.Stride), bits.Stride);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        private static byte Display(int value, int low, int high, AcquireState state, double gamma)
        {
            int offset = Math.Min(Math.Max(value, low), high) - low;
            int v = gamma == 1 ? (int)(255L * offset / (high - low)) : (int)(255 * Math.Pow((double)offset / (high - low), 1 / gamma));
            return (byte)(state != null && state.NegativeDisplay ? 255 - v : v);
        }
    }
}
