/*
 * Pixel-wise arithmetic on images: saturating addition and subtraction of two images or a whole
 * list, subtraction of a constant, multiplication by a factor, and averaging of two images. There
 * are two families, one working on IImage objects through their ImageData scan buffers and one
 * working on SBIGImage objects through their PixelData arrays. The image-pair methods check their
 * inputs and write into a freshly allocated image, so the inputs are left untouched. The constant
 * and factor methods instead change the given image in place and return that same object. The list
 * methods fold the pairwise methods over the array from the first element onward.
 */
namespace Prinetix.Imaging.Processing
{
    using System;

    using Prinetix.Imaging;
    using Prinetix.CameraLib;

    using SELVEZA.Image;
    using dotFurther.Imaging.Interfaces;


    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls and each call depends only on
    /// its arguments.
    /// </summary>
    public class ImageArithmetic
    {
        ///
        /// Constructor.
        ///

        public ImageArithmetic()
        {
            // Nothing to do here
        }

        #region SBIG IIMAGE implementation

        /// <summary>
        /// Subtracts a constant from every pixel of a 16-bit channel in place and returns the same
        /// channel object that was passed in.
        /// </summary>
        public IImageChannel Subtract(IImageChannel sourceChannel, int oprValue)
        {
            // A channel whose buffer length is zero is rejected the same way as a null one, before
            // the format is read.
            if (sourceChannel == null || sourceChannel.ImageBufferLength == 0)
                throw new ArgumentNullException("Source image for filter cannot be null or empty.");

            int operation = 0;

            int width = sourceChannel.ImageWidth;
            int height = sourceChannel.ImageHeight;

            // Only Grayscale16 does any work; 8-bit and 32-bit throw NotImplementedException and
            // every other format throws ArgumentException.
            switch (sourceChannel.Format)
            {
                case ImageChannelFormat.Grayscale8:
                    throw new NotImplementedException("8-bit image channel format is not yet implemented.");

                case ImageChannelFormat.Grayscale16:
                    unsafe
                    {
                        // The buffer is indexed as r * width + c, so it is read as tightly packed
                        // rows with no padding between them.
                        ushort* uptr = (ushort*)sourceChannel.ImageBuffer;

                        for (int r = 0; r < height; ++r)
                        {
                            for (int c = 0; c < width; ++c)
                            {
                                // The difference is taken as an int so it can go negative before
                                // clamping: with a pixel of 100 and oprValue 150 it is -50, which
                                // is stored as 0.
                                operation = uptr[(r * width) + c] - oprValue;
                                if (operation < 0)
                                    operation = 0;

                                uptr[(r * width) + c] = (ushort)operation;
                            }
                        }
                    }
                    break;

                case ImageChannelFormat.Grayscale32:
                    throw new NotImplementedException("32-bit image channel format is not yet implemented.");

                default:
                    throw new ArgumentException("Unsupported image channel format.");
            }

            return sourceChannel;
        }


        /// <summary>
        /// Add one image to other.
        /// </summary>
        /// <param name="srcimg"></param>
        /// <param name="oprimg"></param>
        /// <returns></returns>
        public unsafe IImage AddImage(ref IImage srcimg, ref IImage oprimg)
        {
            // Both images must match in colour order, size and depth, or ValidateImages throws
            // before anything is allocated; the sum goes into a new image of the source's size,
            // depth and kind.
            IImage[] arrImages = { srcimg, oprimg };
            ValidateImages(arrImages);
            IImage dstimg = new Image(srcimg.Width, srcimg.Height, srcimg.BitsPerPixel, srcimg.Kind);

            ImageData sourceData1 = (ImageData)srcimg.Data;
            ImageData sourceData2 = (ImageData)oprimg.Data;
            ImageData destinationData = (ImageData)dstimg.Data;

            // Adjust buffers to start from last scanline due to inverted DIB.
            byte* pSourceBuffer1 = (byte*)sourceData1.Scan0.ToPointer();
            byte* pSourceBuffer2 = (byte*)sourceData2.Scan0.ToPointer();
            byte* pDestinationBuffer = (byte*)destinationData.Scan0.ToPointer();

            // All three pointers start on the last scanline and step back by one stride per row
            // together, so row r of each buffer always lines up with row r of the others.
            pSourceBuffer1 += (srcimg.Height - 1) * srcimg.Data.BufferWidth;
            pSourceBuffer2 += (oprimg.Height - 1) * oprimg.Data.BufferWidth;
            pDestinationBuffer += (dstimg.Height - 1) * dstimg.Data.BufferWidth;

            int width = srcimg.Width, height = srcimg.Height;
            // The stride of the first source is used to step all three buffers, so the loops rely
            // on the second source and the destination having the same BufferWidth.
            int nOffset = (int)srcimg.Data.BufferWidth;
            int bpp = srcimg.BitsPerPixel;

            int iTemp = 0;
            byte* pSrcPtrByte1 = null, pSrcPtrByte2 = null, pDstPtrByte = null;
            ushort* pSrcPtrWord1, pSrcPtrWord2, pDstPtrWord;

            // Only depths of 8, 16, 24 and 48 are summed; for any other depth the new destination
            // is returned without its pixels being written.
            switch (bpp)
            {
                case 8:
                    // Loop and sum.
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // The sum is formed in an int and capped at 255: 200 + 100 = 300 is
                            // stored as 255.
                            iTemp = *(pSrcPtrByte1++) + *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp > 255 ? 255 : iTemp);
                        }

                        // Each row pointer is reset from these bases, so moving back by a whole
                        // stride skips any padding at the end of the row.
                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 16:
                    // Loop and sum.
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrWord1 = (ushort*)pSourceBuffer1;
                        pSrcPtrWord2 = (ushort*)pSourceBuffer2;
                        pDstPtrWord = (ushort*)pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // The int sum of two 16-bit words can reach 131070, so it is capped at
                            // 0xffff: 40000 + 30000 = 70000 is stored as 65535.
                            iTemp = *(pSrcPtrWord1++) + *(pSrcPtrWord2++);
                            *(pDstPtrWord++) = (ushort)(iTemp > 0xffff ? 0xffff : iTemp);
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 24:
                    // Loop and sum.
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        // Unrolled 24-bit loop
                        for (int c = 0; c < width; c++)
                        {
                            // Each 24-bit pixel is three separate bytes, each summed and capped on
                            // its own, so one channel saturating does not affect the other two.
                            iTemp = *(pSrcPtrByte1++) + *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp > 255 ? 255 : iTemp);
                            iTemp = *(pSrcPtrByte1++) + *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp > 255 ? 255 : iTemp);
                            iTemp = *(pSrcPtrByte1++) + *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp > 255 ? 255 : iTemp);
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 48:
                    // Three 16-bit words a pixel, each summed and clamped as in the 16-bit case.
                    width *= 3;
                    // Tripling width turns the pixel count into a word count, so a row 10 pixels
                    // wide is processed as 30 words by the 16-bit loop.
                    goto case 16;
            }

            return dstimg;
        }

        /// <summary>
        /// Add images and return the sum image for all the images passed Different bit depths is not supported as of now.
        /// </summary>
        /// <param name="arrImages"></param>
        /// <returns></returns>
        public IImage Add(IImage[] arrImages)
        {
            // An empty array gives null. A one-element array gives back that same element and not
            // a copy, because the loop below never runs.
            if (arrImages.Length >= 1)
            {
                // Sanity Checking
                ValidateImages(arrImages);

                IImage oldimage = arrImages[0];
                IImage newimage;

                // Folds left, so the result for A, B, C is (A + B) + C. Each step caps at the
                // depth's maximum, which gives the same result as capping once, because every
                // addend is non-negative.
                for (int i = 1; i < arrImages.Length; i++)
                {
                    // AddImage never assigns through its ref parameters, so the array elements are
                    // not replaced; each step returns a new image that becomes the left operand of
                    // the next step.
                    newimage = this.AddImage(ref oldimage, ref arrImages[i]);
                    oldimage = newimage;
                }

                return oldimage;
            }
            return null;
        }

        /// <summary>
        /// Subtract pixels of two images.
        /// </summary>
        /// <param name="srcimg"></param>
        /// <param name="oprimg"></param>
        /// <returns></returns>
        public unsafe IImage SubtractImage(ref IImage srcimg, ref IImage oprimg)
        {
            // Same checks, allocation and backwards row walk as AddImage, but each destination
            // value is the first source minus the second, floored at zero.
            IImage[] arrImages = { srcimg, oprimg };
            ValidateImages(arrImages);
            IImage dstimg = new Image(srcimg.Width, srcimg.Height, srcimg.BitsPerPixel, srcimg.Kind);

            ImageData sourceData1 = (ImageData)srcimg.Data;
            ImageData sourceData2 = (ImageData)oprimg.Data;
            ImageData destinationData = (ImageData)dstimg.Data;

            // Adjust buffers to start from last scanline due to inverted DIB.
            byte* pSourceBuffer1 = (byte*)sourceData1.Scan0.ToPointer();
            byte* pSourceBuffer2 = (byte*)sourceData2.Scan0.ToPointer();
            byte* pDestinationBuffer = (byte*)destinationData.Scan0.ToPointer();

            pSourceBuffer1 += (srcimg.Height - 1) * srcimg.Data.BufferWidth;
            pSourceBuffer2 += (oprimg.Height - 1) * oprimg.Data.BufferWidth;
            pDestinationBuffer += (dstimg.Height - 1) * dstimg.Data.BufferWidth;

            int width = srcimg.Width, height = srcimg.Height;
            int nOffset = (int)srcimg.Data.BufferWidth;
            int bpp = srcimg.BitsPerPixel;

            int iTemp = 0;
            byte* pSrcPtrByte1 = null, pSrcPtrByte2 = null, pDstPtrByte = null;
            ushort* pSrcPtrWord1, pSrcPtrWord2, pDstPtrWord;

            // Only 8, 16 and 24 bits per pixel are handled here; for any other depth, 48 included,
            // the destination is returned with its pixels unwritten.
            switch (bpp)
            {
                case 8:
                    // Loop and subtract.
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // An int difference below zero is stored as 0: 50 - 80 gives -30 and
                            // is written as 0, while 80 - 50 is written as 30.
                            iTemp = *(pSrcPtrByte1++) - *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp < 0 ? 0 : iTemp);
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 16:
                    // Loop and subtract.
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrWord1 = (ushort*)pSourceBuffer1;
                        pSrcPtrWord2 = (ushort*)pSourceBuffer2;
                        pDstPtrWord = (ushort*)pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // Same floor for 16-bit words: 1000 - 4000 is stored as 0 and never
                            // wraps around to a large unsigned value.
                            iTemp = *(pSrcPtrWord1++) - *(pSrcPtrWord2++);
                            *(pDstPtrWord++) = (ushort)(iTemp < 0 ? 0 : iTemp);
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 24:
                    // Loop and subtract
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        // Unrolled 24-bit loop
                        for (int c = 0; c < width; c++)
                        {
                            // Each of the three bytes of a pixel is subtracted and floored on its
                            // own.
                            iTemp = *(pSrcPtrByte1++) - *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp < 0 ? 0 : iTemp);
                            iTemp = *(pSrcPtrByte1++) - *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp < 0 ? 0 : iTemp);
                            iTemp = *(pSrcPtrByte1++) - *(pSrcPtrByte2++);
                            *(pDstPtrByte++) = (byte)(iTemp < 0 ? 0 : iTemp);
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;
            }

            return dstimg;
        }

        /// <summary>
        /// Subtracts a constant from every 16-bit pixel of the image's own buffer in place, and
        /// returns the same object.
        /// </summary>
        public unsafe IImage Subtract(IImage sourceImage, int oprValue)
        {
            // An image whose BufferWidth is zero is treated as empty and rejected the same way as
            // a null one.
            if (sourceImage == null || sourceImage.Data.BufferWidth == 0)
                throw new ArgumentNullException("Source image for filter cannot be null or empty.");

            int operation = 0;

            int width = sourceImage.Width;
            int height = sourceImage.Height;
            // The destination is the source's own ImageData, so the caller's image changes
            // directly.
            ImageData dest = (ImageData)sourceImage.Data;


            // Only 16 bits per pixel does any work; 8 and 32 throw NotImplementedException and any
            // other depth throws ArgumentException.
            switch (sourceImage.BitsPerPixel)
            {
                case 8:
                    throw new NotImplementedException("8-bit image format is not yet implemented.");
                
                case 16:
                    {
                        ushort* d;
                        for (int y = 0; y < height; ++y)
                        {
                            // Each row's address comes from Scan0 plus y times the stride, so
                            // padding bytes at the end of a row are never touched.
                            d = (ushort*)((byte*)dest.Scan0.ToPointer() + (y * dest.BufferWidth));
                            for (int x = 0; x < width; ++x)
                            {
                                // With oprValue 500, a pixel of 1200 becomes 700 and a pixel of
                                // 300 becomes 0.
                                operation = *d - oprValue;

                                if (operation < 0)
                                    operation = 0;

                                *(d++) = (ushort)operation;
                            }
                        }
                    }
                    break;
                case 32:
                    throw new NotImplementedException("32-bit image format is not yet implemented.");
               
                default:
                    throw new ArgumentException("Unsupported image format.");
            }

            return sourceImage;
        }

        /// <summary>
        /// Subtract images and return the resultant image for all the images passed.
        /// </summary>
        /// <param name="arrImages"></param>
        /// <returns></returns>
        public IImage Subtract(IImage[] arrImages)
        {
            // Same shape as Add: empty gives null, a single image gives back that same image, and
            // longer arrays are checked once up front.
            if (arrImages.Length >= 1)
            {
                // Sanity Checking
                ValidateImages(arrImages);

                IImage oldimage = arrImages[0];
                IImage newimage;

                // Folds left as (A - B) - C. Flooring at zero after each step gives the same
                // result as max(0, A - B - C), because every subtrahend is non-negative: for 100,
                // 150, 20 the result is 0 either way.
                for (int i = 1; i < arrImages.Length; i++)
                {
                    newimage = this.SubtractImage(ref oldimage, ref arrImages[i]);
                    oldimage = newimage;
                }

                return oldimage;
            }
            return null;
        }

        /// <summary>
        /// Multiply the image with a given factor.
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public unsafe IImage Multiply(IImage sourceImage, double factor)
        {
            // A factor of exactly 1, or a null image, returns the argument at once without
            // touching any pixel.
            if (factor == 1 || sourceImage == null)
                return sourceImage;

            int y, x;
            int width = sourceImage.Width;
            int height = sourceImage.Height;
            ImageData dest = (ImageData)sourceImage.Data;
            
            // The image is changed in place through its own scan buffer; a depth not listed here
            // is returned unchanged.
            switch (sourceImage.BitsPerPixel)
            {
                case 8:
                    byte* d8;
                    for (y = 0; y < height; ++y)
                    {
                        d8 = (byte*)dest.Scan0.ToPointer() + (y * dest.BufferWidth);
                        for (x = 0; x < width; ++x)
                        {
                            // Adding 0.5 before the cast rounds half up: with factor 1.5, a pixel
                            // of 3 gives 5.0 and is stored as 5, while 200 gives 300.5 and is
                            // capped at 255.
                            double temp = (factor * (*d8)) + 0.5;
                            if (temp > 255)
                                temp = 255;

                            *(d8++) = (byte)temp;
                        }
                    }
                    break;

                // A 12-bit image is stored in 16-bit words, so it is scaled and capped at 65535
                // exactly like a 16-bit one.
                case 12:
                case 16:
                    ushort* d16;
                    for (y = 0; y < height; ++y)
                    {
                        d16 = (ushort*)((byte*)dest.Scan0.ToPointer() + (y * dest.BufferWidth));
                        for (x = 0; x < width; ++x)
                        {
                            double temp = (factor * (*d16)) + 0.5;
                            if (temp > 65535)
                                temp = 65535;

                            *(d16++) = (ushort)temp;
                        }
                    }
                    break;

                // Each of the three bytes of a pixel is scaled, rounded and capped separately,
                // with the pointer advancing once per byte.
                case 24:
                    byte* p;
                    for (y = 0; y < height; ++y)
                    {
                        p = (byte*)dest.Scan0.ToPointer() + (y * dest.BufferWidth);
                        for (x = 0; x < width; ++x)
                        {
                            double temp = (factor * (*p)) + 0.5;
                            if (temp > 255)
                                temp = 255;

                            *(p++) = (byte)temp;

                            temp = (factor * (*p)) + 0.5;
                            if (temp > 255)
                                temp = 255;

                            *(p++) = (byte)temp;

                            temp = (factor * (*p)) + 0.5;
                            if (temp > 255)
                                temp = 255;

                            *(p++) = (byte)temp;

                        }
                    }
                    break;
            }

            return sourceImage;
        }


        /// <summary>
        /// Average pixels of two images.
        /// </summary>
        /// <param name="oprimg1"></param>
        /// <param name="oprimg2"></param>
        /// <returns></returns>
        public unsafe IImage Average(ref IImage oprimg1, ref IImage oprimg2)
        {
            // Averages two matching images into a new image of the first one's size, depth and
            // kind; both inputs are left unchanged.
            IImage[] arrImages = { oprimg1, oprimg2 };
            ValidateImages(arrImages);
            IImage dstimg = new Image(oprimg1.Width, oprimg1.Height, oprimg1.BitsPerPixel, oprimg1.Kind);

            ImageData sourceData1 = (ImageData)oprimg1.Data;
            ImageData sourceData2 = (ImageData)oprimg2.Data;
            ImageData destinationData = (ImageData)dstimg.Data;

            byte* pSourceBuffer1 = (byte*)sourceData1.Scan0.ToPointer();
            byte* pSourceBuffer2 = (byte*)sourceData2.Scan0.ToPointer();
            byte* pDestinationBuffer = (byte*)destinationData.Scan0.ToPointer();

            // As in AddImage, the first image's stride steps all three buffers.
            int width = oprimg1.Width, height = oprimg1.Height;
            int nOffset = (int)oprimg1.Data.BufferWidth;
            int bpp = oprimg1.BitsPerPixel;

            int iTemp = 0;

            // Adjust buffers to start from last scanline due to inverted DIB.
            pSourceBuffer1 += (oprimg1.Height - 1) * oprimg1.Data.BufferWidth;
            pSourceBuffer2 += (oprimg2.Height - 1) * oprimg2.Data.BufferWidth;
            pDestinationBuffer += (dstimg.Height - 1) * dstimg.Data.BufferWidth;

            byte* pSrcPtrByte1 = null, pSrcPtrByte2 = null, pDstPtrByte = null;
            ushort* pSrcPtrWord1, pSrcPtrWord2, pDstPtrWord;

            // Depths other than 8, 16 and 24 leave the new destination unwritten.
            switch (bpp)
            {
                case 8:
                    // Loop and average
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // The sum is formed in an int and halved with integer division, so it
                            // cannot overflow and rounds down: 3 and 4 average to 3.
                            iTemp = (*(pSrcPtrByte1++) + *(pSrcPtrByte2++)) / 2;
                            *(pDstPtrByte++) = (byte)iTemp;
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 16:
                    // Loop and average
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrWord1 = (ushort*)pSourceBuffer1;
                        pSrcPtrWord2 = (ushort*)pSourceBuffer2;
                        pDstPtrWord = (ushort*)pDestinationBuffer;

                        for (int c = 0; c < width; c++)
                        {
                            // Two 16-bit words sum to at most 131070, which fits in an int, so
                            // halving gives at most 65535 and the cast loses nothing.
                            iTemp = (*(pSrcPtrWord1++) + *(pSrcPtrWord2++)) / 2;
                            *(pDstPtrWord++) = (ushort)iTemp;
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;

                case 24:
                    // Loop and average
                    for (int r = 0; r < height; r++)
                    {
                        pSrcPtrByte1 = pSourceBuffer1;
                        pSrcPtrByte2 = pSourceBuffer2;
                        pDstPtrByte = pDestinationBuffer;

                        // Unrolled 24-bit loop
                        for (int c = 0; c < width; c++)
                        {
                            // Each byte of a 24-bit pixel is averaged on its own.
                            iTemp = (*(pSrcPtrByte1++) + *(pSrcPtrByte2++)) / 2;
                            *(pDstPtrByte++) = (byte)iTemp;
                            iTemp = (*(pSrcPtrByte1++) + *(pSrcPtrByte2++)) / 2;
                            *(pDstPtrByte++) = (byte)iTemp;
                            iTemp = (*(pSrcPtrByte1++) + *(pSrcPtrByte2++)) / 2;
                            *(pDstPtrByte++) = (byte)iTemp;
                        }

                        pSourceBuffer1 -= nOffset;
                        pSourceBuffer2 -= nOffset;
                        pDestinationBuffer -= nOffset;
                    }
                    break;
            }

            return dstimg;
        }

        /// <summary>
        /// Check if images have same width, height and bit depth before processing on them.
        /// </summary>
        private void ValidateImages(IImage[] arrImages)
        {
            // Compares every later image against the first. Arrays of zero or one element pass
            // without any check.
            if (arrImages.Length >= 1)
            {
                IImage image = arrImages[0];
                ImageData data = (ImageData)image.Data;

                for (int i = 1; i < arrImages.Length; i++)
                {
                    ImageData d = (ImageData)arrImages[i].Data;
                    // Colour order, width, height and depth must all match; the first difference
                    // throws a plain Exception, and a Data object that is not an ImageData fails
                    // the cast first.
                    if (data.ColorOrder != d.ColorOrder || data.Width != d.Width || data.Height != d.Height || data.BitsPerPixel != d.BitsPerPixel)
                        throw new Exception("Images size, bit depth and color representation should be same.");

                }
            }
        }
        #endregion


        #region SBIG Image Processing

        /// <summary>
        /// Multiplies the image with a given factor.
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public unsafe SBIGImage Multiply(SBIGImage sourceImage, double factor)
        {
            // Scales the SBIGImage pixel array in place and returns the same object; a factor of
            // exactly 1 or a null image returns at once.
            if (factor == 1 || sourceImage == null)
                return sourceImage;

            int width = sourceImage.Width;
            int height = sourceImage.Height;

            ushort* sourceBuffer;

            // The fixed statement pins PixelData so the garbage collector cannot move the array
            // while raw pointers index into it.
            fixed (ushort* pBuffer = sourceImage.PixelData)
            {
                sourceBuffer = pBuffer;

                // Here x counts rows up to height and y counts columns up to width, so x * width +
                // y walks the array in row-major order.
                for (int x = 0; x < height; ++x)
                {
                    for (int y = 0; y < width; ++y)
                    {
                        // There is no +0.5 here, so the cast truncates: a pixel of 3 with factor
                        // 1.5 gives 4.5 and is stored as 4; results above 65535 are capped.
                        double temp = (sourceBuffer[x * width + y] * factor);
                        if (temp > 65535)
                            temp = 65535;

                        sourceBuffer[x * width + y] = (ushort)temp;
                    }
                }
            }
            return sourceImage;
        }

        /// <summary>
        /// Add one image to other.
        /// </summary>
        /// <param name="srcimg"></param>
        /// <param name="oprimg"></param>
        /// <returns></returns>
        public unsafe SBIGImage AddImage(ref SBIGImage srcimg, ref SBIGImage oprimg)
        {
            // A size mismatch shows a message box and returns null, so callers must check for null
            // before using the result.
            if (srcimg.Width != oprimg.Width || srcimg.Height != oprimg.Height)
            {
                System.Windows.MessageBox.Show("AddImage: Image size mismatch");
                return null;
            }

            int width = srcimg.Width;
            int height = srcimg.Height;

            long iTemp = 0;

            // The sum goes into a new SBIGImage, so neither input's PixelData is changed.
            SBIGImage newimage = new SBIGImage(srcimg.Height, srcimg.Width);

            ushort* srcImgBuff;
            ushort* operImgBuff;
            ushort* newImgBuff;

            // All three arrays are pinned together for the whole loop, since three raw pointers
            // are advanced through them at once.
            fixed (ushort* pSrcBuff = srcimg.PixelData)
            {
                srcImgBuff = pSrcBuff;

                fixed (ushort* pOperBuff = oprimg.PixelData)
                {
                    operImgBuff = pOperBuff;

                    fixed (ushort* pNewBuff = newimage.PixelData)
                    {
                        newImgBuff = pNewBuff;

                        // The pointers simply advance height * width elements, so PixelData is
                        // read as tightly packed rows with no padding.
                        for (int r = 0; r < height; r++)
                        {
                            for (int c = 0; c < width; c++)
                            {
                                // The sum is held in a long and capped at 0xffff: 60000 + 10000 =
                                // 70000 is stored as 65535.
                                iTemp = *(srcImgBuff++) + *(operImgBuff++);
                                *(newImgBuff++) = (ushort)(iTemp > 0xffff ? 0xffff : iTemp);
                            }
                        }
                    }
                }
            }

            return newimage;
        }

        /// <summary>
        /// Subtract pixels of two images.
        /// </summary>
        /// <param name="srcimg"></param>
        /// <param name="oprimg"></param>
        /// <returns></returns>
        public unsafe SBIGImage SubtractImage(ref SBIGImage srcimg, ref SBIGImage oprimg)
        {
            // Mirrors the SBIG AddImage: on a size mismatch it shows a message box and returns
            // null, and otherwise it writes a new image.
            if (srcimg.Width != oprimg.Width || srcimg.Height != oprimg.Height)
            {
                System.Windows.MessageBox.Show("AddImage: Image size mismatch");
                return null;
            }

            

            int width = srcimg.Width;
            int height = srcimg.Height;

            long iTemp = 0;

            SBIGImage newimage = new SBIGImage(srcimg.Height, srcimg.Width);

            ushort* srcImgBuff;
            ushort* operImgBuff;
            ushort* newImgBuff;

            fixed (ushort* pSrcBuff = srcimg.PixelData)
            {
                srcImgBuff = pSrcBuff;

                fixed(ushort* pOperBuff = oprimg.PixelData)
                {
                    operImgBuff = pOperBuff;

                    fixed (ushort* pNewBuff = newimage.PixelData)
                    {
                        newImgBuff = pNewBuff;

                        for (int r = 0; r < height; r++)
                        {
                            for (int c = 0; c < width; c++)
                            {
                                // The long difference is floored at zero: 500 - 800 is stored as
                                // 0, and 800 - 500 as 300.
                                iTemp = *(srcImgBuff++) - *(operImgBuff++);
                                *(newImgBuff++) = (ushort)(iTemp < 0 ? 0 : iTemp);
                            }
                        }
                    }
                }
            }
            // The result is a new SBIGImage; both inputs keep their pixel data.
            return newimage;
            
        }
        #endregion
    }
}
