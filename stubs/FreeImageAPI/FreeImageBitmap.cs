// Replacement for the FreeImage.NET wrapper, which is not served: only the members the product calls, each
// handing the work to the native FreeImage library (Debian's libfreeimage.so.3).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
    public enum FREE_IMAGE_FORMAT { FIF_JPEG = 2, FIF_TIFF = 18 }

    [Flags]
    public enum FREE_IMAGE_LOAD_FLAGS { DEFAULT = 0, JPEG_ACCURATE = 0x2 }

    [Flags]
    public enum FREE_IMAGE_SAVE_FLAGS { TIFF_NONE = 0x0800, TIFF_LZW = 0x4000 }

    public enum FREE_IMAGE_FILTER { FILTER_BILINEAR = 2 }

    public enum FREE_IMAGE_COLOR_CHANNEL { FICC_RED = 1, FICC_GREEN = 2, FICC_BLUE = 3 }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    public class FreeImageBitmap : IDisposable
    {
        const string Library = "libfreeimage.so.3";
        const int FIT_BITMAP = 1, FIT_UINT16 = 2, FIT_RGB16 = 9;

        [DllImport(Library)] static extern IntPtr FreeImage_AllocateT(int type, int width, int height, int bpp, uint redMask, uint greenMask, uint blueMask);
        [DllImport(Library)] static extern IntPtr FreeImage_Load(FREE_IMAGE_FORMAT fif, string filename, FREE_IMAGE_LOAD_FLAGS flags);
        [DllImport(Library)] static extern bool FreeImage_Save(FREE_IMAGE_FORMAT fif, IntPtr dib, string filename, FREE_IMAGE_SAVE_FLAGS flags);
        [DllImport(Library)] static extern IntPtr FreeImage_Clone(IntPtr dib);
        [DllImport(Library)] static extern void FreeImage_Unload(IntPtr dib);
        [DllImport(Library)] static extern uint FreeImage_GetWidth(IntPtr dib);
        [DllImport(Library)] static extern uint FreeImage_GetHeight(IntPtr dib);
        [DllImport(Library)] static extern uint FreeImage_GetBPP(IntPtr dib);
        [DllImport(Library)] static extern IntPtr FreeImage_GetBits(IntPtr dib);
        [DllImport(Library)] static extern IntPtr FreeImage_GetInfoHeader(IntPtr dib);
        [DllImport(Library)] static extern IntPtr FreeImage_Rescale(IntPtr dib, int width, int height, FREE_IMAGE_FILTER filter);
        [DllImport(Library)] static extern IntPtr FreeImage_GetChannel(IntPtr dib, FREE_IMAGE_COLOR_CHANNEL channel);
        [DllImport(Library)] static extern bool FreeImage_SetChannel(IntPtr dst, IntPtr src, FREE_IMAGE_COLOR_CHANNEL channel);

        IntPtr dib;

        FreeImageBitmap(IntPtr dib, string error)
        {
            if (dib == IntPtr.Zero)
                throw new Exception(error);
            this.dib = dib;
        }

        public FreeImageBitmap(int width, int height, PixelFormat format)
            : this(Allocate(width, height, format), "Unable to create bitmap.")
        {
        }

        public FreeImageBitmap(string filename, FREE_IMAGE_FORMAT format, FREE_IMAGE_LOAD_FLAGS flags)
            : this(FreeImage_Load(format, NativePath(filename), flags), "Unable to load \"" + filename + "\".")
        {
        }

        public FreeImageBitmap(FreeImageBitmap original)
            : this(FreeImage_Clone(original.dib), "Unable to clone bitmap.")
        {
        }

        /// <summary>
        /// The product writes paths with '\', which separates folders on Windows; the native library gets this
        /// system's separator.
        /// </summary>
        static string NativePath(string filename)
        {
            return filename.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        static IntPtr Allocate(int width, int height, PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.Format8bppIndexed:
                    return FreeImage_AllocateT(FIT_BITMAP, width, height, 8, 0, 0, 0);
                case PixelFormat.Format16bppGrayScale:
                    return FreeImage_AllocateT(FIT_UINT16, width, height, 16, 0, 0, 0);
                case PixelFormat.Format24bppRgb:
                    return FreeImage_AllocateT(FIT_BITMAP, width, height, 24, 0xFF0000, 0x00FF00, 0x0000FF);
                case PixelFormat.Format48bppRgb:
                    return FreeImage_AllocateT(FIT_RGB16, width, height, 48, 0, 0, 0);
            }
            // Only the four formats above are allocated; any other PixelFormat gives zero and the
            // constructor throws, whereas FreeImage.NET also handles formats such as 32bpp ARGB.
            return IntPtr.Zero;
        }

        public int Width { get { return (int)FreeImage_GetWidth(dib); } }

        public int Height { get { return (int)FreeImage_GetHeight(dib); } }

        public int ColorDepth { get { return (int)FreeImage_GetBPP(dib); } }

        public IntPtr Bits { get { return FreeImage_GetBits(dib); } }

        public BITMAPINFOHEADER InfoHeader
        {
            get { return (BITMAPINFOHEADER)Marshal.PtrToStructure(FreeImage_GetInfoHeader(dib), typeof(BITMAPINFOHEADER)); }
        }

        public bool Rescale(Size newSize, FREE_IMAGE_FILTER filter)
        {
            IntPtr rescaled = FreeImage_Rescale(dib, newSize.Width, newSize.Height, filter);
            if (rescaled == IntPtr.Zero)
                return false;
            FreeImage_Unload(dib);
            dib = rescaled;
            return true;
        }

        public void Save(string filename, FREE_IMAGE_FORMAT format, FREE_IMAGE_SAVE_FLAGS flags)
        {
            if (!FreeImage_Save(format, dib, NativePath(filename), flags))
                throw new Exception("Unable to save \"" + filename + "\".");
        }

        public FreeImageBitmap GetChannel(FREE_IMAGE_COLOR_CHANNEL channel)
        {
            return new FreeImageBitmap(FreeImage_GetChannel(dib, channel), "Unable to extract channel.");
        }

        public bool SetChannel(FreeImageBitmap bitmap, FREE_IMAGE_COLOR_CHANNEL channel)
        {
            return FreeImage_SetChannel(dib, bitmap.dib, channel);
        }

        /// <summary>
        /// This stub has no finalizer, so a bitmap that is never disposed keeps its native image;
        /// FreeImage.NET's FreeImageBitmap frees it in a finalizer.
        /// </summary>
        public void Dispose()
        {
            if (dib != IntPtr.Zero)
                FreeImage_Unload(dib);
            // After Dispose, members here pass a zero handle to the native library instead of
            // throwing ObjectDisposedException as FreeImage.NET does.
            dib = IntPtr.Zero;
        }
    }
}
