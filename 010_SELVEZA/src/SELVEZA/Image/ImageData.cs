using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using FreeImageAPI;
using SELVEZA.Image.Exceptions;

namespace SELVEZA.Image
{
	/// <summary>
    /// Summary description for ImageData
    /// </summary>
    public abstract class ImageData : IImageData, ICloneable, IDisposable
    {
		protected FreeImageBitmap fib;
        protected BITMAPINFOHEADER bitmapInfoHeader;

        protected ImageInfo imageInfo = new ImageInfo();
        protected Color[] colorPalette;
        protected PaletteKind paletteKind = PaletteKind.StandardGrey;

        protected ImageDataIterator dataIterator;
        protected bool bufferExists = false;

        protected bool dataChanged = false;
        protected bool isModified = false;

        protected string buffSizeNotSupported = "Image buffer size not supported.";
        protected string errorMemAlloc = "Sorry, cannot allocate memory for image.";

        #region ImageData
        /// <summary>
        /// Constructor
        /// </summary>
        private ImageData()
        {}
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iWidth">new image width</param>
        /// <param name="iHeight">new image height</param>
        /// <param name="iBitsPerPixel">new image bits</param>
        protected ImageData(int iWidth, int iHeight, int iBitsPerPixel)
        {
            // The bitmap must exist before the iterator is built over this image.
            AllocateImageBuffer(iWidth, iHeight, iBitsPerPixel);
            dataIterator = new ImageDataIterator(this);
            // Unknown is not Indexed, so no palette is kept.
            Kind = ImageKind.Unknown;
            // Allocation marked the data as changed, so it is cleared here and a new image starts
            // out unchanged.
            DataChanged = false;
        }

        /// <summary>
        /// Destructor to make sure the memory is freed.
        /// </summary>
        ~ImageData()
        {
            // Runs the same release path as Dispose.
            Dispose();
        }
        #endregion

        #region Create
        /// <summary>
        /// Create ImageData based on a given bit depth (BitsPerPixel)
        /// </summary>
        /// <param name="iWidth">width</param>
        /// <param name="iHeight">height</param>
        /// <param name="iBitsPerPixel">bits</param>
        /// <param name="imageKind">image kind</param>
        /// <returns></returns>
        public static IImageData Create(int iWidth, int iHeight, int iBitsPerPixel, ImageKind imageKind)
        {
            // Only the 8-bit type receives imageKind. Unsupported depths return null rather than
            // throwing.
            switch (iBitsPerPixel)
            {
                case 8:
                    return new ImageData8bPP(iWidth, iHeight, imageKind);
                case 16:
                    return new ImageData16bPP(iWidth, iHeight);
                case 24:
                    return new ImageData24bPP(iWidth, iHeight);
                case 48:
                    return new ImageData48bPP(iWidth, iHeight);
            }
            return null;
        }
        #endregion

        #region Data
        /// <summary>
        /// Copies a section of this image into a destination buffer.
        /// </summary>
        /// <param name="srcRect">source rectangle</param>
        /// <param name="ptrDestBuffer">destination buffer</param>
        /// <param name="destRect">destination rectangle</param>
        /// <param name="sizeDest">destination size</param>
        /// <param name="destBufferKind">destination kind</param>
        /// <param name="iDestBufferBitsPerPixel">destination bits per pixel</param>
        /// <param name="iDestBufferStride">destination stride</param>
        /// <param name="rMapping">red mapping</param>
        /// <param name="gMapping">green mapping</param>
        /// <param name="bMapping">blue mapping</param>
        public abstract void CopyRectToBuffer(
            Rectangle srcRect,
            IntPtr ptrDestBuffer,
            Rectangle destRect, Size sizeDest, 
            ImageKind destBufferKind, int iDestBufferBitsPerPixel, int iDestBufferStride,
            ushort[] rMapping, ushort[] gMapping, ushort[] bMapping);


        /// <summary>
        /// Get data value from buffer without color comsideration. If (row, col) is out of bound, returns 0.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public abstract int GetData(int iRow, int iCol);

        /// <summary>
        /// Get the red color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public abstract int GetRedData(int iRow, int iCol);

        /// <summary>
        /// Get the green color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public abstract int GetGreenData(int iRow, int iCol);

        /// <summary>
        /// Get the blue color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public abstract int GetBlueData(int iRow, int iCol);

        /// <summary>
        /// Set data value from buffer without color comsideration. If (row, col) is out of bound, returns 0.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public abstract void SetData(int iVal, int iRow, int iCol);

        /// <summary>
        /// Set the red color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public abstract void SetRedData(int iVal, int iRow, int iCol);

        /// <summary>
        /// Set the green color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public abstract void SetGreenData(int iVal, int iRow, int iCol);

        /// <summary>
        /// Set the blue color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public abstract void SetBlueData(int iVal, int iRow, int iCol);

        /// <summary>
        /// Get maximum intensity in the buffer.
        /// </summary>
        /// <returns> maximum intensity.</returns>
        public abstract uint GetMaximumIntensity();
        #endregion

        #region Resize
        /// <summary>
        /// Resizes image.
        /// </summary>
        /// <param name="newSize">new size</param>
        public virtual void Resize(Size newSize)
        {
            // An unchanged size returns without marking the data changed.
            if (Width == newSize.Width && Height == newSize.Height)
                return;

            // Zero or negative sizes are rejected before the bitmap is touched.
            if (newSize.Width <= 0 || newSize.Height <= 0)
                throw new ImageException(buffSizeNotSupported);

            // Bilinear resampling replaces the pixels. On failure an exception is thrown, and
            // Width, Height and the header keep their old values.
            bool bOk = fib.Rescale(newSize, FREE_IMAGE_FILTER.FILTER_BILINEAR);
            if (!bOk)
                throw new ImageException("Error rescaling the image");

            Width = newSize.Width;
            Height = newSize.Height;

            // The header is re-read after rescaling because the old one still describes the
            // previous size, and clones copy it.
            bitmapInfoHeader = fib.InfoHeader;
            bufferExists = true;

            DataChanged = true;
        }
        #endregion

        #region Paste
        /// <summary>
        /// Paste the given image at a given location in the current image
        /// </summary>
        /// <param name="imageToPaste">image to be copied</param>
        /// <param name="location">location where in the current image, the imageToCopy will be pasted</param>
        public void Paste(IImage imageToPaste, Rectangle location)
        {
            // The whole source image is copied, and location places it in this image. Passing no
            // mapping tables selects the direct copy path. The destination is described by this
            // image's own stride, kind and depth, and imageToPaste.Data must be an ImageData.
            Rectangle srcRect = new Rectangle(0, 0, imageToPaste.Width, imageToPaste.Height);
            ((imageToPaste.Data) as ImageData).CopyRectToBuffer(
                srcRect, 
                Scan0, 
                location, 
                new Size(Width, Height), 
                Kind, 
                BitsPerPixel, 
                (int)BufferWidth, 
                null, 
                null, 
                null);
        }
        #endregion

        #region Modified
        /// <summary>
        /// Get/Set whether image data was modified
        /// </summary>
        public virtual bool Modified
        {
            get 
		    { 
                return isModified; 
            }
            set 
            { 
                isModified = value;
                // Setting true replaces the iterator with a new one built over this image; setting
                // false keeps the current one.
                if (value == true)
                {
                    dataIterator = null;
                    dataIterator = new ImageDataIterator(this);
                }
            }
        }
        #endregion

        #region Data Setting/Getting
        /// <summary>
        /// Reset the buffer to all zero.
        /// </summary>
        public virtual unsafe void ResetZero()
        {
            // The whole buffer, padding included, is cleared.
            uint uiSize = BufferSize;
            byte *pBuffer = (byte *)Scan0.ToPointer();
            for (int i = 0; i < uiSize; i++)
                pBuffer[i] = 0;
            DataChanged = true;
        }
        #endregion

        #region Persistence
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the FreeImage bitmap is stored; imageInfo, the palette and the flags are not
            // written.
            info.AddValue("FIBitmap", this.FIBitmap);
        }

		#endregion
		
        #region Accessors & Mutators
        /// <summary>
        /// Gets/Sets the bitmap kind.
        /// </summary>
        public virtual ImageKind Kind
        {
            get 
            {
                return imageInfo.Kind;
            }
            set 
            {
                imageInfo.Kind = value;
                // Indexed keeps an existing palette or creates a 256-entry one. Any other kind
                // drops the palette, so its colours are lost when switching away from Indexed.
                if (value == ImageKind.Indexed)
                {
                    if (colorPalette == null)
                    {
                        colorPalette = new Color[256];
                    }
                }
                else
                {
                    colorPalette = null;
                }
            }
        }
        /// <summary>
        /// Gets/Sets the bitmap kind.
        /// </summary>
        public virtual ImageInfo Info
        {
            get 
            {
                return imageInfo;
            }
            set 
            {
                imageInfo = value;
            }
        }

        /// <summary>
        /// Gets/Sets the height of the bitmap.
        /// </summary>
        public virtual int Height
        {
            get 
            { 
                return imageInfo.Height;
            }
            set 
            {
                imageInfo.Height = value;
            }
        }

        /// <summary>
        /// Gets/Sets the width of the bitmap.
        /// </summary>
        public virtual int Width
        {
            get 
            { 
                return imageInfo.Width;
            }
            set 
            {
                imageInfo.Width = value;
            }
        }

        /// <summary>
        /// Get the BitsPerPixel of the bitmap.
        /// </summary>
        public virtual int BitsPerPixel
        {
            get
            {
                return imageInfo.BitsPerPixel;
            }
        }

        /// <summary>
        /// FreeImageBitmap image info
        /// </summary>
        public virtual FreeImageBitmap FIBitmap
        {
            get { return fib; }
            set
            {
                if (fib != value)
                {
                    fib = value;
                    // The size and header follow the new bitmap, as after a rescale.
                    Width = fib.Width;
                    Height = fib.Height;
                    bitmapInfoHeader = fib.InfoHeader;
                }
            }
        }
		
        /// <summary>
        /// Gets/Sets the pointer pointing to the memory address of the bitmap
        /// data, which is the leftop corner of the bitmap.
        /// </summary>
        public virtual IntPtr Scan0
        {
            get 
            {
                // The pointer belongs to fib and may change when the bitmap is reallocated or
                // rescaled, so it should not be kept across those calls.
                return fib.Bits;
            }
        }

        /// <summary>
        /// Gets the raw size of the buffer.
        /// </summary>
        public virtual uint BufferSize
        {
            get 
            {
                // Padding is included. Example: stride 204 and height 100 give 20400 bytes.
                return BufferWidth * (uint) Height;
            }
        }

        /// <summary>
        /// Gets the buffer width according to 4-byte boundary.
        /// </summary>
        public virtual uint BufferWidth
        {
            get
            {
                // Bytes per pixel are rounded up, then the row is padded to a multiple of 4.
                // Example: width 101 at 16 bits needs 202 bytes and is padded to 204; width 5 at
                // 24 bits needs 15 and is padded to 16. All scan-line arithmetic here assumes this
                // equals the FreeImage pitch.
                int ratio = (BitsPerPixel + 7) / 8;
                int width = 4 * ((Width * ratio + 3) / 4);
                return (uint) width;
            }
        }

        /// <summary>
        /// Get how the color sequence, such as RGB, or BGR.
        /// </summary>
        public virtual ColorOrderKind ColorOrder
        {
            get
            {
                return imageInfo.ColorOrder;
            }
        }

        /// <summary>
        /// Get/Set the maximum value of this image, such as 255. 
        /// The real value of the pixel =  pixel value /255 * MaximumValue.
        /// </summary>
        public virtual ushort MaxValue
        {
            get
            {
                return imageInfo.MaxValue;
            }
            set
            {
                imageInfo.SetMaxValue(value);
            }
        }

        /// <summary>
        /// Gets if image is color.
        /// </summary>
        public virtual bool IsColor
        {
            get
            {
                return imageInfo.IsColor;
            }
        }

        /// <summary>
        /// Gets image acquisition time.
        /// </summary>
        public virtual DateTime AcquireDate
        {
            get
            {
                return imageInfo.AcquisitionDateTime;
            }
        }

        /// <summary>
        /// Gets machine ID that acquired the image.
        /// </summary>
        public virtual long MachineID
        {
            get
            {
                return imageInfo.MachineID;
            }
        }

        /// <summary>
        /// Gets image identity.
        /// </summary>
        public virtual long ImageID
        {
            get
            {
                return imageInfo.ImageIdentity;
            }
        }

        /// <summary>
        /// Notify image has been changed.
        /// </summary>
        public virtual bool DataChanged
        {
            get
            {
                return dataChanged;
            }
            set
            {
                dataChanged = value;
            }
        }

        /// <summary>
        /// Get/Set color value.
        /// </summary>
        public virtual Color[] Palette
        {
            get
            {
                return colorPalette;
            }
            set
            {
                // The array is stored before Kind is set, so a non-null array survives. Assigning
                // null leaves a fresh 256-entry palette instead, and any assignment makes the
                // image Indexed.
                colorPalette = value;
                Kind = SELVEZA.Image.ImageKind.Indexed;
            }
        }

        /// <summary>
        /// Get the standard grey level color palette.
        /// </summary>
        public PaletteKind PaletteType
        {
            get
            {
                return paletteKind;
            }
            set
            {
                // Regenerating the palette goes through the Palette setter, which also switches
                // Kind to Indexed.
                paletteKind = value;
                SetPalette();
            }
        }

        /// <summary>
        /// Get/Set image identity.
        /// </summary>
        public virtual object ID
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region Create/Delete image in memory.
        /// <summary>
        /// This function will create a new image raw data buffer.
        /// </summary>
        /// <param name="iWidth">Image width.</param>
        /// <param name="iHeight">Image height.</param>
        /// <param name="iBitsPerPixel">Image bits.</param>
        private void AllocateImageBuffer(int iWidth, int iHeight, int iBitsPerPixel)
        {
            // Any previous bitmap is released first, so repeated allocation never holds two
            // buffers.
            DeAllocateImageBuffer();

            if ((iWidth == 0) || (iHeight == 0) || (iBitsPerPixel == 0))
                throw new ImageException(buffSizeNotSupported);

            // Determine the bitmap format to allocate
            PixelFormat fmt = PixelFormat.Undefined;
            switch (iBitsPerPixel)
            {
                case 8:
                    fmt = PixelFormat.Format8bppIndexed;
                    break;
                case 16:
                    fmt = PixelFormat.Format16bppGrayScale;
                    break;
                case 24:
                    fmt = PixelFormat.Format24bppRgb;
                    break;
                case 48:
                    fmt = PixelFormat.Format48bppRgb;
                    break;
            }

            fib = new FreeImageBitmap(iWidth, iHeight, fmt);

            if (fib != null)
            {
                bitmapInfoHeader = fib.InfoHeader;
                bufferExists = true;
                DataChanged = true;
            }
        }

        /// <summary>
        /// This function will destroy the image raw data buffer.
        /// </summary>
        private void DeAllocateImageBuffer()
        {
			
            // Nulling fib lets Dispose and the finalizer both run this without disposing the
            // bitmap twice.
            if (fib != null)
            {
                fib.Dispose();
                fib = null;
            }

            bufferExists = false;
        }
        #endregion

        #region Dispose
		/// <summary>
		/// Disposes the object.
		/// </summary>
		public void Dispose()
		{
			DeAllocateImageBuffer();
			GC.SuppressFinalize(this); //since this has destructor defined, we need to suppress it and can be called explicitly. 
		}
		#endregion
		
        #region Clone
        /// <summary>
        /// Clone a image, get an identical copy of bitmap data and its information.
        /// </summary>
        /// <returns></returns>
        public abstract object Clone();
        #endregion

        #region Palette
        /// <summary>
        /// Fills the color palette according to the selected palette kind.
        /// </summary>
        private void SetPalette()
        {
            // Through the Palette setter this makes the image Indexed. Every formula below assumes
            // 256 entries, indexes 0 to 255.
            Palette = new Color[256];
            if (Palette == null)
                return;

            int i;
            int half;
            int last = Palette.Length - 1;
            switch (paletteKind)
            {
                case PaletteKind.Default:
                case PaletteKind.StandardGrey:
                    for (i = 0; i < Palette.Length; i++)
                        Palette[i] = Color.FromArgb(i, i, i);
                    break;
                case PaletteKind.Saturation:
                    // Saturation marks the two ends with pure green at 0 and pure red at 255;
                    // everything between is grey.
                    Palette[0] = Color.FromArgb(0, 255, 0);
                    for (i = 1; i < Palette.Length - 1; i++)
                        Palette[i] = Color.FromArgb(i, i, i);
                    Palette[Palette.Length - 1] = Color.FromArgb(255, 0, 0);
                    break;
                case PaletteKind.Red:
                    for (i = 0; i < last + 1; i++)
                        Palette[i] = Color.FromArgb(i, 0, 0);
                    break;
                case PaletteKind.Blue:
                    for (i = 0; i < last + 1; i++)
                        Palette[i] = Color.FromArgb(0, 0, i);
                    break;
                case PaletteKind.Green:
                    for (i = 0; i < last + 1; i++)
                        Palette[i] = Color.FromArgb(0, i, 0);
                    break;
                case PaletteKind.RedWhite:
                    // The first half ramps red from 0 to 254 in steps of 2. The second half holds
                    // red at 255 and raises green and blue together. Example: index 128 gives
                    // (255, 0, 0) and index 255 gives (255, 254, 254).
                    for (i = 0; i <= last / 2; i++)
                        Palette[i] = Color.FromArgb(i * 2, 0, 0);
                    for (i = last / 2 + 1; i <= last; i++)
                        Palette[i] = Color.FromArgb(255, (i - 1 - last / 2) * 2, (i - 1 - last / 2) * 2);
                    break;
                case PaletteKind.BlueWhite:
                    for (i = 0; i <= last / 2; i++)
                        Palette[i] = Color.FromArgb(0, 0, i * 2);
                    for (i = last / 2 + 1; i <= last; i++)
                        Palette[i] = Color.FromArgb((i - 1 - last / 2) * 2, (i - 1 - last / 2) * 2, 255);
                    break;
                case PaletteKind.GreenWhite:
                    for (i = 0; i <= last / 2; i++)
                        Palette[i] = Color.FromArgb(0, i * 2, 0);
                    for (i = last / 2 + 1; i <= last; i++)
                        Palette[i] = Color.FromArgb((i - 1 - last / 2) * 2, 255, (i - 1 - last / 2) * 2);
                    break;
                case PaletteKind.Yellow:
                    for (i = 0; i < last + 1; i++)
                        Palette[i] = Color.FromArgb(i, i, 0);
                    break;
                case PaletteKind.Orange:
                    // Half is 128. The lower half gives (2i, i, 0), and the upper half keeps red
                    // at 255 with green equal to the index. Example: index 200 gives (255, 200,
                    // 144).
                    half = Palette.Length / 2;
                    for (i = 0; i < half; i++)
                        Palette[i] = Color.FromArgb(i * 2, i, 0);
                    for (i = half; i < Palette.Length; i++)
                        Palette[i] = Color.FromArgb(255, i, (i - half) * 2);
                    break;
                case PaletteKind.RGB:
                    // Each of the two segments spans 128 entries with components stepping by 2,
                    // and the +1 lets the last entry reach 255. Example: index 0 is (255, 0, 0),
                    // 128 is (0, 255, 1) and 255 is (0, 1, 255).
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(255 - i * 2, i * 2, 0);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb(0, 255 - (i - 128) * 2, (i - 128) * 2 + 1);
                    break;
                case PaletteKind.BGR:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(0, i * 2, 255 - i * 2);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb((i - 128) * 2 + 1, 255 - (i - 128) * 2, 0);
                    break;
                case PaletteKind.BRG:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(i * 2, 0, 255 - i * 2);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb(255 - (i - 128) * 2, (i - 128) * 2 + 1, 0);
                    break;
                case PaletteKind.GBR:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(0, 255 - i * 2, i * 2);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb((i - 128) * 2 + 1, 0, 255 - (i - 128) * 2);
                    break;
                case PaletteKind.CMY:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(i * 2, 255 - i * 2, 255);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb(255, (i - 128) * 2 + 1, 254 - (i - 128) * 2);
                    break;
                case PaletteKind.YCM:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(255 - i * 2, 255, i * 2);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb((i - 128) * 2 + 1, 254 - (i - 128) * 2, 255);
                    break;
                case PaletteKind.MYC:
                    for (i = 0; i < 128; i++)
                        Palette[i] = Color.FromArgb(255, i * 2, 255 - i * 2);
                    for (i = 128; i < 256; i++)
                        Palette[i] = Color.FromArgb(254 - (i - 128) * 2, 255, (i - 128) * 2 + 1);
                    break;
                default:
                    for (i = 0; i < Palette.Length; i++)
                        Palette[i] = Color.FromArgb(i, i, i);
                    break;
            }
        }
        #endregion

        #region private calls

        /// <summary>
        /// Describes one rectangular copy between two buffers that both store the bottom image row
        /// first. InitParameters turns top-left rectangle coordinates into start pointers measured
        /// back from the end of each buffer.
        /// </summary>
        internal struct CopyParameter
        {
            public ImageKind srcKind;
            public Rectangle srcRect;
            public IntPtr srcStart;
            public Size srcSize;
            public int srcScanLineWidth;
            public int srcBytesPerPixel;
            public ImageKind destKind;
            public Rectangle destRect;
            public IntPtr destStart;
            public Size destSize;
            public int destScanLineWidth;
            public int destBytesPerPixel;
            public int colIncrement;
            public int rowIncrement;

            public unsafe void InitParameters(
                ImageKind srcKind, Rectangle srcRect, IntPtr srcBuffer, 
                Size srcSize, int srcScanLineWidth, int srcBytesPerPixel, 
                ImageKind destKind, Rectangle destRect, IntPtr destBuffer, 
                Size destSize, int destScanLineWidth, int destBytesPerPixel)
            {
                this.srcKind = srcKind;
                this.srcRect = srcRect;
                this.srcSize = srcSize; 
                this.srcBytesPerPixel = srcBytesPerPixel;
                this.srcScanLineWidth = srcScanLineWidth;
                this.destKind = destKind;
                this.destRect = destRect;
                this.destSize = destSize; 
                this.destScanLineWidth = destScanLineWidth;
                this.destBytesPerPixel = destBytesPerPixel;

                byte *pSource = (byte *)srcBuffer.ToPointer();
                byte *pDest = (byte *)destBuffer.ToPointer();
                
                // Image row 0 is the last scan line in memory. From there, move up Top lines and
                // right Left pixels. Example: height 100, stride 400 and Top 10 give base + 99*400
                // - 10*400 = base + 35600, which is the scan line holding row 10.
                byte *traceSource = pSource + (srcSize.Height - 1) * srcScanLineWidth;
                traceSource -= srcRect.Top * srcScanLineWidth;
                traceSource += srcRect.Left * srcBytesPerPixel;
                this.srcStart = new IntPtr(traceSource);

                byte *traceDest = pDest + (destSize.Height - 1) * destScanLineWidth;
                traceDest -= destRect.Top * destScanLineWidth;
                traceDest += destRect.Left * destBytesPerPixel;
                this.destStart = new IntPtr(traceDest);

                this.colIncrement = destBytesPerPixel;
                // The row step is negative because moving one image row down means moving one scan
                // line back in memory.
                this.rowIncrement = -destScanLineWidth;
            }
        }
        #endregion
    }
}
