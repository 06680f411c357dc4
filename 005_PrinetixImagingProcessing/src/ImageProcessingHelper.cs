namespace Prinetix.Imaging.Processing
{
    using System;
    using System.Drawing;

    using Prinetix.CameraLib;
    using SELVEZA.Image;

    /// <summary>
    /// Conversions and measurements on camera frames. A grabbed SBIGImage holds the readout's overscan columns,
    /// which no charge reaches, as its first rows (Camera turns the frame left); an IImage made from it keeps
    /// them as its first scan lines, which crop rectangles count from.
    /// </summary>
    public static class ImageProcessingHelper
    {
        /// <summary>
        /// Overscan rows of a 1x1 frame: 128 for the STT camera, 200 for the STF camera, as the crop tables use.
        /// </summary>
        private static int OverscanRows(Camera camera)
        {
            return camera.CameraType == CameraType.AndoriKon_BV ? 128 : 200;
        }

        /// <summary>
        /// The black level of a frame: the rounded mean of its overscan rows at the given vertical binning.
        /// </summary>
        public static int GetOverscanBiasValue(Camera camera, SBIGImage image, int verticalBins)
        {
            int rows = OverscanRows(camera) / Math.Max(1, verticalBins);
            if (image == null || image.PixelData == null || rows < 1 || rows > image.Height)
                throw new ArgumentException("The image has no overscan rows.");

            long sum = 0;
            for (int i = 0; i < rows * image.Width; i++)
                sum += image.PixelData[i];
            return (int)Math.Round((double)sum / (rows * image.Width));
        }

        /// <summary>
        /// A 16-bit IImage of the frame, built the way the capture commands build theirs, with MaxValue 65535.
        /// </summary>
        public static unsafe IImage SBIGImageToIImage(SBIGImage image)
        {
            Size size = new Size(image.Width, image.Height);
            IImage result;
            fixed (ushort* pixels = image.PixelData)
            {
                result = new ImageReader().CreateImageFromUshortBuffer(size, 16, ImageKind.Grayscale,
                    new Rectangle(Point.Empty, size), false, false, new IntPtr(pixels));
            }
            result.Data.MaxValue = 65535;
            result.ExpoTime = image.ExposureTime;
            return result;
        }

        /// <summary>
        /// The focus metric of a 16-bit image: the mean squared difference between neighbouring pixels, which
        /// grows as edges sharpen.
        /// </summary>
        public static double GetFocusMetric(IImage image)
        {
            return GetFocusMetric(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        /// <summary>
        /// The focus metric of a rectangle of the image, in rows from the first scan line as the crop rectangles
        /// and CropOverscanPixels count them.
        /// </summary>
        public static unsafe double GetFocusMetric(IImage image, Rectangle rect)
        {
            if (image.BitsPerPixel != 16)
                throw new ArgumentException("Only 16-bit images are supported.");
            rect.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (rect.Width < 2 || rect.Height < 2)
                throw new ArgumentException("The rectangle is smaller than 2 x 2 pixels inside the image.");

            byte* scan0 = (byte*)image.Data.Scan0.ToPointer();
            int stride = (int)image.Data.BufferWidth;
            double sum = 0;
            long count = 0;
            for (int row = rect.Top; row < rect.Bottom - 1; row++)
            {
                ushort* line = (ushort*)(scan0 + row * stride);
                ushort* next = (ushort*)(scan0 + (row + 1) * stride);
                for (int col = rect.Left; col < rect.Right - 1; col++)
                {
                    double dx = line[col + 1] - line[col];
                    double dy = next[col] - line[col];
                    sum += dx * dx + dy * dy;
                    count++;
                }
            }
            return sum / count;
        }

        /// <summary>
        /// Copies the part of the image that the crop rectangle keeps. The rectangle counts rows from the first
        /// scan line (the image as stored, bottom-up), so its Y skips the overscan rows. The copy keeps the image's
        /// file name, metadata, exposure, marker flags and acquire states.
        /// </summary>
        public static IImage CropOverscanPixels(IImage image, Rectangle crop)
        {
            IImage cropped = image.CopyRect(new Rectangle(crop.X, image.Height - crop.Bottom, crop.Width, crop.Height));
            cropped.FileName = image.FileName;
            cropped.ImageMetadata = image.ImageMetadata;
            cropped.ExpoTime = image.ExpoTime;
            cropped.IsMarkerImage = image.IsMarkerImage;
            cropped.HasMarkerImage = image.HasMarkerImage;
            ImageInfo from = ((ImageData)image.Data).Info, to = ((ImageData)cropped.Data).Info;
            to.AcquireState = from.AcquireState;
            to.AcquireStateRed = from.AcquireStateRed;
            to.AcquireStateGreen = from.AcquireStateGreen;
            to.AcquireStateBlue = from.AcquireStateBlue;
            return cropped;
        }
    }
}
