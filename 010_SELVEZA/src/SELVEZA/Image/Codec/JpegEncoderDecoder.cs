using System;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using Prinetix.VictorLibrary;

namespace SELVEZA.Image.Codec
{
    /// <summary>
    /// Reads only JPEG header information through the native Victor call; pixel data is not decoded
    /// here.
    /// </summary>
    internal class JpegEncoderDecoder : IImageCodec
    {
        #region Private Data Members
        //Field for storing the encoding quality.
        private int quality;

        //Status codes returned when reading the JPEG header.
        private const int StatusSuccess = 0;
        /// <summary>
        /// Status values from SELVEZAVictor_jpeginfofrombuffer. Any other nonzero value gets the
        /// generic header message.
        /// </summary>
        private const int StatusUnidentifiedFileFormat = -4;
        private const int StatusInvalidJpeg = -43;
        private const int StatusReadError = -52;

        #endregion
        #region Public Constructors
        /// <summary>
        /// Constructor for Initializing Jpeg Encoder/Decoder
        /// </summary>
        public JpegEncoderDecoder()
        {
            //Set encoding quality to maximum.
            quality = 100;
        }
        #endregion

       #region Public Properties
        /// <summary>
        /// Property for setting the encoding quality of the Jpeg image.
        /// </summary>
        public int Quality
        {
            set
            {
                // Out-of-range values are clamped, not rejected: 0 becomes 1 and 150 becomes 100.
                if (value < 1)
                { value = 1; }
                else if (value > 100)
                { value = 100; }
                quality = value;
            }
            get
            {
                return quality;    
            }
        }
        #endregion

        #region IImageCodec Members
        public ImageInfo ReadImageInfo(System.IO.Stream imageStream)
        {
            //NOTE: From http://en.wikipedia.org/wiki/JPEG#Syntax_and_structure
            //JPEG/Exif is the most common format saved by digital cameras, 
            //although actually a variety of more complicated and sometimes 
            //proprietary, non-JPEG derived formats are interspersed in Exif, governed 
            //by TIFF metadata format of Part 2 of the standard.
            //
            //Consequently, do NOT check for any specific file type here (such as a JFIF header); 
            //it is sufficient to assume anything passed to this codec is supposed to be
            //a JPEG/Exif or related format such as 'TIFF'.
            //
            //Also, do NOT check if the stream 'is' readable as we support streams created 
            //from any source.

            // Reading the same length from start, until the stream has given all of it...
            imageStream.Position = 0;
            // Sized from Length and rewound through Position, so the stream must support seeking.
            // The whole image is held in memory at once.
            byte[] jpeg = new byte[imageStream.Length];
            int offset = 0, count;
            // Read may return fewer bytes than requested, so this loops until the buffer is full
            // or the stream ends. On an early end, the tail stays zero.
            while (offset < jpeg.Length && (count = imageStream.Read(jpeg, offset, jpeg.Length - offset)) > 0)
                offset += count;

            // Resetting the current position again to the start...
            imageStream.Position = 0;

            // The stream is already rewound, so the caller can read it again.
            return ReadImageInfo(jpeg);
        }
        #endregion
        #region HET MIJNS! ReadImageInfo()
        /// <summary>
        /// Always reports ColorOrderKind.Unknown; only the size and bit count come from the native
        /// header.
        /// </summary>
        public SELVEZA.Image.ImageInfo ReadImageInfo(byte[] imageBuffer)
        {
            JpegData victorJpeg = new JpegData();

            int Ret = VictorInvoke.SELVEZAVictor_jpeginfofrombuffer(imageBuffer, ref victorJpeg);
            // Known statuses are checked first so each gets its own message. The final check
            // catches any other nonzero code.
            if (Ret == StatusUnidentifiedFileFormat)
            {
                throw new Exceptions.ImageException("Sorry, unidentified file name.");
            }
            if (Ret == StatusInvalidJpeg)
            {
                throw new Exceptions.ImageException("Sorry, invalid JPEG format.");
            }
            if (Ret == StatusReadError)
            {
                throw new Exceptions.ImageException("Sorry, Buffer dose not point to readable memory.");
            }
            if (Ret != StatusSuccess)
            {
                throw new Exceptions.ImageException("Sorry, cannot load JPEG header.");
            }

            return new ImageInfo(
        (int)victorJpeg.Width,
        (int)victorJpeg.Length,
        (int)victorJpeg.VictorBitCount,
        ColorOrderKind.Unknown);

        }

        /// <summary>
        /// Same as the byte[] overload but reads unmanaged memory, which must stay valid for the
        /// duration of the call.
        /// </summary>
        public ImageInfo ReadImageInfo(IntPtr imageBuffer)
        {
            JpegData victorJpeg = new JpegData();

            int Ret = VictorInvoke.SELVEZAVictor_jpeginfofrombuffer(imageBuffer, ref victorJpeg);
            if (Ret == StatusUnidentifiedFileFormat)
            {
                throw new Exceptions.ImageException("Sorry, unidentified file name.");
            }
            if (Ret == StatusInvalidJpeg)
            {
                throw new Exceptions.ImageException("Sorry, invalid JPEG format.");
            }
            if (Ret == StatusReadError)
            {
                throw new Exceptions.ImageException("Sorry, Buffer dose not point to readable memory.");
            }
            if (Ret != StatusSuccess)
            {
                throw new Exceptions.ImageException("Sorry, cannot load JPEG header.");
            }

            return new ImageInfo(
        (int)victorJpeg.Width,
        (int)victorJpeg.Length,
        (int)victorJpeg.VictorBitCount,
        ColorOrderKind.Unknown);
        }

        #endregion


    }
}
