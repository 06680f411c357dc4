using System;
using System.Drawing;
using SELVEZA.Image.Exceptions;

namespace SELVEZA.Image
{
    /// <summary>
    /// An image over an ImageData buffer, with its file name, exposure and metadata.
    /// </summary>
    public class Image : IImage
    {
        private ImageData data;

        /// <summary>
        /// An empty placeholder without data.
        /// </summary>
        public Image()
        {
        }

        public Image(int width, int height, int bitsPerPixel, ImageKind kind)
        {
            data = ImageData.Create(width, height, bitsPerPixel, kind) as ImageData;
            if (data == null)
                throw new ImageException("Unsupported bits per pixel: " + bitsPerPixel);
        }

        /// <summary>
        /// Wraps the given data, which the image then owns.
        /// </summary>
        public Image(ImageData data)
        {
            this.data = data;
        }

        public int Width { get { return data == null ? 0 : data.Width; } }

        public int Height { get { return data == null ? 0 : data.Height; } }

        public int BitsPerPixel { get { return data == null ? 0 : data.BitsPerPixel; } }

        public ImageKind Kind { get { return data == null ? ImageKind.Unknown : data.Kind; } }

        public IImageData Data { get { return data; } }

        public string FileName { get; set; }

        public SELVEZAImageMetadata ImageMetadata { get; set; }

        public double ExpoTime { get; set; }

        public bool IsMarkerImage { get; set; }

        public bool HasMarkerImage { get; set; }

        /// <summary>
        /// Copies a rectangle of this image into a new image of the same depth and kind.
        /// </summary>
        public IImage CopyRect(Rectangle rect)
        {
            Image copy = new Image(rect.Width, rect.Height, BitsPerPixel, Kind);
            copy.data.MaxValue = data.MaxValue;
            data.CopyRectToBuffer(rect, copy.data.Scan0, new Rectangle(0, 0, rect.Width, rect.Height), rect.Size,
                Kind, BitsPerPixel, (int)copy.data.BufferWidth, null, null, null);
            return copy;
        }

        public void Resize(Size newSize)
        {
            data.Resize(newSize);
        }

        /// <summary>
        /// A deep copy: the pixel buffer and the metadata are copied.
        /// </summary>
        public object Clone()
        {
            Image copy = new Image(data == null ? null : (ImageData)data.Clone());
            copy.FileName = FileName;
            copy.ExpoTime = ExpoTime;
            copy.IsMarkerImage = IsMarkerImage;
            copy.HasMarkerImage = HasMarkerImage;
            copy.ImageMetadata = ImageMetadata == null ? null : (SELVEZAImageMetadata)ImageMetadata.Clone();
            return copy;
        }

        public void Dispose()
        {
            if (data != null)
                data.Dispose();
        }
    }
}
