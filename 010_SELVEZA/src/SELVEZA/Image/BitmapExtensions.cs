/*
 * Bitmap extension methods that save as JPEG at quality 100, to a file path or a stream, by
 * finding the installed GDI+ JPEG encoder through GetEncoder and passing one Quality parameter.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace SELVEZA.Image
{
    public static class BitmapExtensions
    {
        public static void SaveJPG100(this Bitmap bmp, string filename)
        {
            EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new
                EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
            bmp.Save(filename, BitmapExtensions.GetEncoder(ImageFormat.Jpeg), encoderParameters);
        }

        public static void SaveJPG100(this Bitmap bmp, System.IO.Stream stream)
        {
            EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new
                EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
            bmp.Save(stream, BitmapExtensions.GetEncoder(ImageFormat.Jpeg), encoderParameters);
        }

        /// <summary>
        /// Searches the installed encoders in order for a matching format GUID and returns null
        /// when none matches, rather than throwing.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
    }
}
