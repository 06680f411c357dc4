// Replacement for the dotFurther imaging library (real name unknown, not served): a multi-frame 16-bit TIFF whose
// frames carry their metadata in the TIFF tags Make, Model, DateTime and ImageDescription (the comment). The TIFF
// work is handed on to BitMiracle.LibTiff.NET.
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using dotFurther.Imaging.Interfaces;

namespace dotFurther.Imaging
{
    public class ImageFrameMetadata
    {
        public string CameraManufacturer { get; set; }
        public string CameraModel { get; set; }
        public string DateTaken { get; set; }
        public string Comment { get; set; }
        /// <summary>An object of the caller's; it is not saved.</summary>
        public object Tag { get; set; }
    }

    public class ImageFrame
    {
        public ImageFrame(IImageChannel channel)
        {
            ImageChannels = new List<IImageChannel> { channel };
        }

        public List<IImageChannel> ImageChannels { get; private set; }

        public ImageFrameMetadata Metadata { get; private set; }

        public void SetMetadata(ImageFrameMetadata metadata)
        {
            Metadata = metadata;
        }
    }

    public class ImageFile
    {
        public ImageFile()
        {
            ImageFrames = new List<ImageFrame>();
        }

        /// <summary>
        /// A file known by a name of the caller's; the name is not a path.
        /// </summary>
        public ImageFile(string name) : this()
        {
        }

        public List<ImageFrame> ImageFrames { get; private set; }

        public void AddImageFrame(ImageFrame frame)
        {
            ImageFrames.Add(frame);
        }

        /// <summary>
        /// Reads every page of a 16-bit greyscale TIFF as a frame, in order. The file's bottom row becomes channel
        /// row 0, as SaveFile writes it and as SELVEZA's ImageReader reads it as the first scan line.
        /// </summary>
        public void OpenFile(string fileName)
        {
            using (Tiff tiff = Tiff.Open(fileName, "r"))
            {
                if (tiff == null)
                    throw new ArgumentException("Cannot open TIFF file " + fileName);
                ImageFrames.Clear();
                do
                {
                    int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    FieldValue[] bits = tiff.GetField(TiffTag.BITSPERSAMPLE);
                    FieldValue[] samples = tiff.GetField(TiffTag.SAMPLESPERPIXEL);
                    if (bits == null || bits[0].ToInt() != 16 || (samples != null && samples[0].ToInt() != 1))
                        throw new NotSupportedException("Only 16-bit greyscale TIFF frames are supported.");

                    ushort[] pixels = new ushort[width * height];
                    byte[] line = new byte[tiff.ScanlineSize()];
                    for (int row = 0; row < height; row++)
                    {
                        if (!tiff.ReadScanline(line, row))
                            throw new InvalidOperationException("Cannot read line " + row + " of " + fileName);
                        Buffer.BlockCopy(line, 0, pixels, (height - 1 - row) * width * 2, width * 2);
                    }

                    ImageFrame frame = new ImageFrame(ImageChannel16bpp.FromArray(pixels, width, height));
                    frame.SetMetadata(new ImageFrameMetadata
                    {
                        CameraManufacturer = Text(tiff, TiffTag.MAKE),
                        CameraModel = Text(tiff, TiffTag.MODEL),
                        DateTaken = Text(tiff, TiffTag.DATETIME),
                        Comment = Text(tiff, TiffTag.IMAGEDESCRIPTION)
                    });
                    ImageFrames.Add(frame);
                }
                while (tiff.ReadDirectory());
            }
        }

        private static string Text(Tiff tiff, TiffTag tag)
        {
            FieldValue[] value = tiff.GetField(tag);
            return value == null ? null : value[0].ToString();
        }

        public void SaveFile(string fileName, TiffCompressOption compression)
        {
            WriteFile(fileName, compression == TiffCompressOption.None ? Compression.NONE
                : compression == TiffCompressOption.Rle ? Compression.PACKBITS
                : compression == TiffCompressOption.Zip ? Compression.ADOBE_DEFLATE : Compression.LZW);
        }

        /// <summary>
        /// Writes every frame's first channel as a page of a 16-bit greyscale TIFF, with its metadata. Channel row 0
        /// is written as the file's bottom row, so SELVEZA's ImageReader reads it back as the first scan line.
        /// </summary>
        public void WriteFile(string fileName, Compression scheme)
        {
            using (Tiff tiff = Tiff.Open(fileName, "w"))
            {
                if (tiff == null)
                    throw new ArgumentException("Cannot create TIFF file " + fileName);
                for (int page = 0; page < ImageFrames.Count; page++)
                {
                    ImageFrame frame = ImageFrames[page];
                    ImageChannel16bpp channel = frame.ImageChannels[0] as ImageChannel16bpp;
                    if (channel == null)
                        throw new NotSupportedException("Only 16-bit channels can be saved.");

                    tiff.SetField(TiffTag.IMAGEWIDTH, channel.ImageWidth);
                    tiff.SetField(TiffTag.IMAGELENGTH, channel.ImageHeight);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, channel.ImageHeight);
                    tiff.SetField(TiffTag.COMPRESSION, scheme);
                    tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tiff.SetField(TiffTag.PAGENUMBER, page, ImageFrames.Count);
                    ImageFrameMetadata metadata = frame.Metadata;
                    if (metadata != null)
                    {
                        SetText(tiff, TiffTag.MAKE, metadata.CameraManufacturer);
                        SetText(tiff, TiffTag.MODEL, metadata.CameraModel);
                        SetText(tiff, TiffTag.DATETIME, metadata.DateTaken);
                        SetText(tiff, TiffTag.IMAGEDESCRIPTION, metadata.Comment);
                    }

                    ushort[] pixels = channel.ToArray();
                    byte[] line = new byte[channel.ImageWidth * 2];
                    for (int row = 0; row < channel.ImageHeight; row++)
                    {
                        Buffer.BlockCopy(pixels, (channel.ImageHeight - 1 - row) * line.Length, line, 0, line.Length);
                        tiff.WriteScanline(line, row);
                    }
                    tiff.WriteDirectory();
                }
            }
        }

        private static void SetText(Tiff tiff, TiffTag tag, string value)
        {
            if (!string.IsNullOrEmpty(value))
                tiff.SetField(tag, value);
        }
    }
}
