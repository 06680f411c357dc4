using System;

namespace SELVEZA.Image
{
    /// <summary>
    /// Size, depth, kind and acquisition state of an image.
    /// </summary>
    public class ImageInfo
    {
        public ImageInfo()
        {
            AcquisitionDateTime = DateTime.Now;
            AcquireState = new AcquireState();
        }

        public ImageInfo(ImageInfo info)
        {
            Width = info.Width;
            Height = info.Height;
            BitsPerPixel = info.BitsPerPixel;
            MaxValue = info.MaxValue;
            Kind = info.Kind;
            ColorOrder = info.ColorOrder;
            AcquisitionDateTime = info.AcquisitionDateTime;
            MachineID = info.MachineID;
            ImageIdentity = info.ImageIdentity;
            AcquireState = info.AcquireState;
            AcquireStateRed = info.AcquireStateRed;
            AcquireStateGreen = info.AcquireStateGreen;
            AcquireStateBlue = info.AcquireStateBlue;
            RedChannelExists = info.RedChannelExists;
            GreenChannelExists = info.GreenChannelExists;
            BlueChannelExists = info.BlueChannelExists;
        }

        public ImageInfo(int width, int height, int bitsPerPixel, ColorOrderKind colorOrder) : this()
        {
            Width = width;
            Height = height;
            SetBitsPerPixel(bitsPerPixel);
            ColorOrder = colorOrder;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public int BitsPerPixel { get; private set; }
        public ImageKind Kind { get; set; }
        public ColorOrderKind ColorOrder { get; set; }
        public ushort MaxValue { get; private set; }
        public DateTime AcquisitionDateTime { get; private set; }
        public long MachineID { get; set; }
        public long ImageIdentity { get; set; }
        public AcquireState AcquireState { get; set; }
        public AcquireState AcquireStateRed { get; set; }
        public AcquireState AcquireStateGreen { get; set; }
        public AcquireState AcquireStateBlue { get; set; }
        public bool RedChannelExists { get; set; }
        public bool GreenChannelExists { get; set; }
        public bool BlueChannelExists { get; set; }

        /// <summary>
        /// A colour image has three channels (24 or 48 bits per pixel).
        /// </summary>
        public bool IsColor
        {
            get { return BitsPerPixel == 24 || BitsPerPixel == 48; }
        }

        /// <summary>
        /// Sets the depth, and the maximum value to the largest value one channel holds: 255 for 8 and 24 bits,
        /// 65535 for 16 and 48 bits.
        /// </summary>
        public void SetBitsPerPixel(int bitsPerPixel)
        {
            BitsPerPixel = bitsPerPixel;
            int channelBits = IsColor ? bitsPerPixel / 3 : bitsPerPixel;
            MaxValue = (ushort)((1 << Math.Min(channelBits, 16)) - 1);
        }

        public void SetMaxValue(ushort maxValue)
        {
            MaxValue = maxValue;
        }
    }

    /// <summary>
    /// How an image was acquired and is to be displayed.
    /// </summary>
    public class AcquireState
    {
        public bool AutoContrast { get; set; }
        public bool NegativeDisplay { get; set; }
        public bool SaturationEnabled { get; set; }
        public string GammaValue { get; set; }
        public string User { get; set; }
        public string ExposureMode { get; set; }
        public string ExposureTimeText { get; set; }
        public string ImageName { get; set; }
        /// <summary>
        /// The acquisition time as EXIF writes it: "yyyy:MM:dd HH:mm:ss".
        /// </summary>
        public string AcquisitionTime { get; set; }
        public Sensitivity Sensitivity { get; set; }
    }

    public class Sensitivity
    {
        public int Bin { get; set; }
    }

    /// <summary>
    /// Walks an ImageData; it is rebuilt whenever the data is reallocated.
    /// </summary>
    public class ImageDataIterator
    {
        private readonly ImageData imageData;

        public ImageDataIterator(ImageData imageData)
        {
            this.imageData = imageData;
        }
    }
}
