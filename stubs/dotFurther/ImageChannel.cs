// Replacement for the dotFurther imaging library (real name unknown, not served): the image channel types the
// product calls. A 16-bit channel keeps its pixels packed, row by row from the top, in unmanaged memory.
using System;
using System.Runtime.InteropServices;
using dotFurther.Imaging.Interfaces;

namespace dotFurther.Imaging.Interfaces
{
    public enum ImageChannelFormat { Grayscale8, Grayscale16, Grayscale32 }

    public interface IImageChannel
    {
        ImageChannelFormat Format { get; }
        /// <summary>The packed pixels, ImageWidth by ImageHeight, with no row padding.</summary>
        IntPtr ImageBuffer { get; }
        /// <summary>The size of ImageBuffer in bytes.</summary>
        int ImageBufferLength { get; }
        int ImageWidth { get; }
        int ImageHeight { get; }
    }
}

namespace dotFurther.Imaging
{
    public class ImageChannel16bpp : IImageChannel, IDisposable
    {
        public ImageChannelFormat Format { get { return ImageChannelFormat.Grayscale16; } }
        public IntPtr ImageBuffer { get; private set; }
        public int ImageBufferLength { get { return ImageWidth * ImageHeight * 2; } }
        public int ImageWidth { get; private set; }
        public int ImageHeight { get; private set; }

        ~ImageChannel16bpp()
        {
            Dispose();
        }

        /// <summary>
        /// Replaces the channel with width x height pixels given row by row from the top.
        /// </summary>
        public unsafe void LoadRowOrderedData(ushort[] data, int width, int height)
        {
            if (data == null || width <= 0 || height <= 0 || data.Length < width * height)
                throw new ArgumentException("The data does not hold width x height pixels.");
            Dispose();
            ImageBuffer = Marshal.AllocHGlobal(width * height * 2);
            ImageWidth = width;
            ImageHeight = height;
            ushort* pixels = (ushort*)ImageBuffer;
            for (int i = 0; i < width * height; i++)
                pixels[i] = data[i];
            GC.ReRegisterForFinalize(this);
        }

        /// <summary>
        /// Subtracts the given pixels, row by row from the top, from the channel's; results below 0 become 0.
        /// </summary>
        public unsafe void SubtractLocalData(ushort[] data)
        {
            if (data == null || data.Length < ImageWidth * ImageHeight)
                throw new ArgumentException("The data is smaller than the channel.");
            ushort* pixels = (ushort*)ImageBuffer;
            for (int i = 0; i < ImageWidth * ImageHeight; i++)
                pixels[i] = (ushort)Math.Max(0, pixels[i] - data[i]);
        }

        internal unsafe ushort[] ToArray()
        {
            ushort[] data = new ushort[ImageWidth * ImageHeight];
            ushort* pixels = (ushort*)ImageBuffer;
            for (int i = 0; i < data.Length; i++)
                data[i] = pixels[i];
            return data;
        }

        internal static ImageChannel16bpp FromArray(ushort[] data, int width, int height)
        {
            ImageChannel16bpp channel = new ImageChannel16bpp();
            channel.LoadRowOrderedData(data, width, height);
            return channel;
        }

        public void Dispose()
        {
            if (ImageBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(ImageBuffer);
            ImageBuffer = IntPtr.Zero;
            ImageWidth = ImageHeight = 0;
            GC.SuppressFinalize(this);
        }
    }

    public class ImageChannelStatistics
    {
        private readonly IImageChannel channel;

        public ImageChannelStatistics(IImageChannel channel)
        {
            this.channel = channel;
        }

        public unsafe int MaximumIntensity()
        {
            ushort* pixels = (ushort*)channel.ImageBuffer;
            int max = 0;
            for (int i = 0; i < channel.ImageWidth * channel.ImageHeight; i++)
                max = Math.Max(max, pixels[i]);
            return max;
        }
    }
}
