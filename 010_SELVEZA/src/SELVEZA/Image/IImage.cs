/*
 * Declares the image abstractions: an IImage with size, depth, kind, a pixel buffer behind
 * IImageData, and file, exposure, metadata and marker settings; readers, writers, a codec reading
 * ImageInfo from a stream, and kind, colour-order and palette enums. Image implements IImage over
 * an ImageData, and the pixel copy and flat-field code walk its Scan0 and BufferWidth with
 * pointers.
 */
using System;
using System.Drawing;
using System.IO;
using Prinetix.SharedLibrary.Storage;

namespace SELVEZA.Image
{
    /// <summary>
    /// An image: every IImage made here is an Image whose Data is an ImageData.
    /// </summary>
    public interface IImage : ICloneable, IDisposable
    {
        int Width { get; }
        int Height { get; }
        int BitsPerPixel { get; }
        ImageKind Kind { get; }
        /// <summary>
        /// Null for an Image built with its empty constructor; its Width, Height and BitsPerPixel
        /// then read 0 and Kind Unknown.
        /// </summary>
        IImageData Data { get; }
        string FileName { get; set; }
        SELVEZAImageMetadata ImageMetadata { get; set; }
        double ExpoTime { get; set; }
        bool IsMarkerImage { get; set; }
        bool HasMarkerImage { get; set; }
        IImage CopyRect(Rectangle rect);
        void Resize(Size newSize);
    }

    /// <summary>
    /// The pixel buffer of an image: bottom-up scan lines of BufferWidth bytes.
    /// </summary>
    public interface IImageData
    {
        IntPtr Scan0 { get; }
        uint BufferWidth { get; }
        /// <summary>
        /// Full-scale value that CopyRectToBuffer scales from when mapping tables are given;
        /// CopyRect carries it over to the copy.
        /// </summary>
        ushort MaxValue { get; set; }
    }

    public interface IImageReader
    {
        IImage Load(string strFileName);
    }

    public interface IImageWriter
    {
        bool Save(IImage theImage, string strFileName, bool bCompressed);
        bool Save(Bitmap bmpImage, string strFileName, bool compressed = false);
        bool SaveBitmapAsTiff(Bitmap bmpImage, string strFileName, bool bCompressed);
        bool SaveMetaData(string strFileName, byte[] metadata, string imgFormat, bool compressed);
    }

    public interface IImageInfoManager : IPrivateProfile
    {
    }

    public interface IImageCodec
    {
        ImageInfo ReadImageInfo(Stream imageStream);
    }

    public enum ImageKind
    {
        Unknown, GrayScale, Indexed, RGB, RedChannel, GreenChannel, BlueChannel,
        /// <summary>
        /// Aliases with the same value as GrayScale, so a switch can name only one of them.
        /// </summary>
        Grayscale = GrayScale, IK_GRAYSCALE = GrayScale, Monochrome = GrayScale
    }

    public enum ColorOrderKind { Unknown, GrayScale, BGR }

    public enum PaletteKind
    {
        Default, StandardGrey, Saturation, Red, Blue, Green, RedWhite, BlueWhite, GreenWhite, Yellow, Orange,
        RGB, BGR, BRG, GBR, CMY, YCM, MYC
    }
}
