/*
 * Builds IImage objects from files on disk or from raw pixel buffers in memory. Load reads .tif
 * and .jpg files through FreeImage and wraps the bitmap in an ImageData type chosen by bit depth.
 * It returns a clone, and for 48-bit images it swaps red and blue first. The two CreateImageFrom
 * methods copy a rectangle out of an unmanaged buffer into a new image. They can mirror it
 * horizontally or vertically, and they pad each destination row to a multiple of four bytes. The
 * other helpers pick an image format from header bytes or an extension, or reorder colour
 * channels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using FreeImageAPI;
using SELVEZA.Image.Exceptions;
using SELVEZA.Image.Operations;
using System.IO;

namespace SELVEZA.Image
{
	public class ImageReader : IImageReader
	{
		private bool loadPreview;

		#region Creation

		public ImageReader()
		{
		}

		#endregion

		#region Load

		public IImage LoadPreview(string strFileName)
		{
			loadPreview = true;
			IImage image = this.Load(strFileName);
			loadPreview = false;
			return image;
		}

		public IImage Load(string strFileName)
        {
            IImage image = null;

            // Determine the Image Type and set Free Image Format
            FreeImageAPI.FREE_IMAGE_FORMAT imageFormat;
            FreeImageAPI.FREE_IMAGE_LOAD_FLAGS imageFormatFlags;

            // The extension is lowercased, so .TIF and .Jpg are accepted, but .tiff, .jpeg and
            // every other extension throw.
            switch (Path.GetExtension(strFileName).ToLower())
            {
                case ".tif":
                    imageFormat = FREE_IMAGE_FORMAT.FIF_TIFF;
                    imageFormatFlags = FREE_IMAGE_LOAD_FLAGS.DEFAULT;
                    break;

                case ".jpg":
                    imageFormat = FREE_IMAGE_FORMAT.FIF_JPEG;
                    imageFormatFlags = FREE_IMAGE_LOAD_FLAGS.JPEG_ACCURATE;
                    break;

                default:
                    throw new Exception("Unsupported file format", new NotSupportedException());
            }

            // Load Image
            FreeImageAPI.FreeImageBitmap freeImagebitmap = new FreeImageAPI.FreeImageBitmap(strFileName, imageFormat, imageFormatFlags);

            // Store the bitmap properties
            int Width = freeImagebitmap.Width;
            int Height = freeImagebitmap.Height;
            // The colour depth picks the ImageData type below; for example, a 24-bit JPEG gets
            // ImageData24bPP.
            int BitsPerPixel = (int)freeImagebitmap.ColorDepth;

            if (freeImagebitmap != null)
            {
                // FreeImage's bitmap object is not compatible to .Net Bitmap, so following method is thread safe.
                ImageData bitmapData = null;

                // Only 8, 16, 24 and 48 bits per pixel are handled; any other depth disposes the
                // FreeImage bitmap before throwing.
                switch (BitsPerPixel)
                {
                    case 8:
                        bitmapData = new ImageData8bPP(Width, Height, ImageKind.GrayScale);
                        break;

                    case 16:
                        bitmapData = new ImageData16bPP(Width, Height);
                        break;

                    case 24:
                        bitmapData = new ImageData24bPP(Width, Height);
                        break;

                    case 48:
                        bitmapData = new ImageData48bPP(Width, Height);
                        break;

                    default:
                        freeImagebitmap.Dispose();
                        throw new Exception("Unsupported Bits per pixels", new NotSupportedException());
                }

                // write on to image buffer directly
                bitmapData.FIBitmap = new FreeImageBitmap(freeImagebitmap);

                // make image object and clone it for locking
                Image returnImage = new Image(bitmapData);
                // The caller receives the clone; the temporary FreeImage bitmap and the first
                // Image are disposed once the clone exists.
                image = (IImage)returnImage.Clone();
                freeImagebitmap.Dispose();
                freeImagebitmap = null;
                returnImage.Dispose();
                returnImage = null;

                // default db has only code for 48 bit bitmaps, 
                // change place of colors from R-G-B to B-G-R.
                if (image.BitsPerPixel == 48)
                {
                    // ConvertData returns a new image, so the unswapped one is disposed after the
                    // swapped copy is made.
                    IImage loaded = image;
                    image = ConvertData(loaded);
                    loaded.Dispose();
                }

                // FileName is set on the final image, after any channel swap, so the returned
                // object carries the source path.
                image.FileName = strFileName;
            }
			return image;
		}

		#endregion

		/// <summary>
		/// Does the same ROI copy as CreateImageFromBuffer, but the source holds 16-bit samples.
		/// For an 8-bit result, each source pixel is two bytes and only the first is kept. For 16-
		/// and 24-bit results, pixels are read at their own size. Example: 8 bits per pixel gives
		/// bytesPerPixel 1 and srcBytesPerPixel 2, so each step copies one byte and skips one.
		/// </summary>
		public IImage CreateImageFromUshortBuffer(Size srcImageSize,
			int bitsPP,
			ImageKind imageKind,
			Rectangle destROI,
			bool flipX, 
			bool flipY,
			IntPtr sourcePtr)
		{
			unsafe
			{
				if (sourcePtr == IntPtr.Zero	||	((byte *)sourcePtr) == null)
				{
					throw new ImageException("Buffer pointer is invalid");
				}

				// Only 8, 16 and 24 bits per pixel are copied; other depths leave the switch and
				// reach the unsupported-format exception at the end.
				switch (bitsPP)
				{
					case 8:
					case 16:
					case 24:
						// check image size and image offsets: must be strictly within source width and height ranges
						if (destROI.Width < 1 || destROI.Height < 1 || destROI.Left < 0 || destROI.Top < 0
							|| destROI.Right > srcImageSize.Width || destROI.Bottom > srcImageSize.Height)
						{
							throw new ImageException("Image size or image ROI is invalid");
						}

						// create destination ROI
						IImage  Image = new Image(destROI.Width, destROI.Height, bitsPP, imageKind);

						// source and destination pointers
						byte* dest = (byte*)Image.Data.Scan0;
						byte* src = (byte*)sourcePtr;

						// bytes per pixel
						int bytesPerPixel = (bitsPP + 7) / 8;
						// an 8-bit image is made from 16-bit source values
						int srcBytesPerPixel = (bitsPP == 8) ? sizeof(ushort) : bytesPerPixel;

						// if flipX, then source ptr is increased/decreased by this value
						int twoBytesPerPixel = srcBytesPerPixel * 2;

						// current src line length
						int line = srcImageSize.Width * srcBytesPerPixel;
						int height = srcImageSize.Height;

						// image row source byte count
						int srcRowByteCount = destROI.Width * bytesPerPixel;

						// image row destination byte count
						int destRowByteCount = (srcRowByteCount + 3) / 4;
						destRowByteCount = destRowByteCount * 4;

						// buffer padding bytes count
						int padding = destRowByteCount - destROI.Width * bytesPerPixel;

						int addSrcX, addSrcY, addSrc;

						if (flipX)
						{
							addSrcX = destROI.Width + 1;
						}
						else
						{
							addSrcX = 0;
						}

						if (flipY == false)
						{
							addSrcY = destROI.Top;

							if (flipX)
							{
								addSrc = line + destROI.Width * srcBytesPerPixel;
							}
							else
							{
								addSrc = line - destROI.Width * srcBytesPerPixel;
							}
						}
						else
						{
							addSrcY = destROI.Top + destROI.Height - 1;

							if (flipX)
							{
								addSrc = -(line - destROI.Width * srcBytesPerPixel);
							}
							else
							{
								addSrc = -(line + destROI.Width * srcBytesPerPixel);
							}
						}

						// Starts on the ROI's top row, or its bottom row when flipY. The start
						// column is Left, or Left + Width + 1 when flipX, because each flipped
						// pixel steps back two source pixels before one is copied.
						src += (addSrcY * line + (destROI.Left + addSrcX) * srcBytesPerPixel);

						for (int row = destROI.Height; row-- != 0; src += addSrc, dest += padding)
						{
							for (int column = destROI.Width; column-- != 0; )
							{
								if (flipX)
								{
									src -= twoBytesPerPixel;
								}

								for (int byteCount = bytesPerPixel; byteCount-- != 0; )
								{
									*dest++ = (byte)((*src++) & 255); // Just taking the lower 8bits from source 16-bit gray images
								}
								// Skips the unused second byte of each 16-bit source sample when
								// producing 8-bit output; for 16 and 24 bits both sizes match, so
								// this adds zero.
								src += srcBytesPerPixel - bytesPerPixel;
							}
						}


						return Image;
				}
			}

			throw new ImageException("Unsupported image format", new BadImageFormatException());
		}

		/// <summary>
		/// Copies the destROI rectangle into a new image of ROI size. The source buffer's rows are
		/// srcImageSize.Width pixels long with no padding. The ROI must lie fully inside the
		/// source, with positive width and height, or an ImageException is thrown.
		/// </summary>
		public unsafe IImage CreateImageFromBuffer(Size srcImageSize,
													int bitsPP,
													ImageKind imageKind,
													Rectangle destROI,
													bool flipX, 
													bool flipY,
													IntPtr sourcePtr)
		{
			{
					if (sourcePtr == IntPtr.Zero	||	((byte *)sourcePtr) == null)
					{
						throw new ImageException("Buffer pointer is invalid");
					}

					switch (bitsPP)
					{
						case 8:
						case 16:
						case 24:
							// check image size and image offsets: must be strictly within source width and height ranges
							if (destROI.Width < 1 || destROI.Height < 1 || destROI.Left < 0 || destROI.Top < 0
								|| destROI.Right > srcImageSize.Width || destROI.Bottom > srcImageSize.Height)
							{
								throw new ImageException("Image size or image ROI is invalid");
							}

							// create destination ROI
							IImage  Image = new Image(destROI.Width, destROI.Height, bitsPP, imageKind);

							// source and destination pointers
							byte * dest = (byte*)Image.Data.Scan0;
							byte * src  = (byte*)sourcePtr;

							// bytes per pixel
							int bytesPerPixel = (bitsPP+7) / 8 ;

							// if flipX, then source ptr is increased/decreased by this value
							int twoBytesPerPixel = bytesPerPixel * 2;

							// current src line length
							int line = srcImageSize.Width * bytesPerPixel;
							int height = srcImageSize.Height;

							// image row source byte count
							int srcRowByteCount = destROI.Width * bytesPerPixel;

							// image row destination byte count
							int destRowByteCount = (srcRowByteCount + 3) / 4;
							destRowByteCount = destRowByteCount * 4;

							// buffer padding bytes count
							int padding = destRowByteCount - destROI.Width * bytesPerPixel;

							int addSrcX, addSrcY, addSrc;

							if (flipX)
							{
								addSrcX = destROI.Width + 1;
							}
							else
							{
								addSrcX = 0;
							}

							if (flipY==false)
							{
								addSrcY = destROI.Top;

								if (flipX)
								{
									addSrc = line + destROI.Width * bytesPerPixel;
								}
								else
								{
									addSrc = line - destROI.Width * bytesPerPixel;
								}
							}
							else
							{
								addSrcY = destROI.Top + destROI.Height - 1;

								if (flipX)
								{
									addSrc = -(line - destROI.Width * bytesPerPixel);
								}
								else
								{
									addSrc = -(line + destROI.Width * bytesPerPixel);
								}
							}

							// Without flips, src starts at (Left, Top) and ends each row at Left +
							// Width, so addSrc = line - Width*bpp brings it back to Left on the
							// next row. With flipX, src starts one pixel past Left + Width, and
							// each pixel steps back two and copies one. The first pixel copied is
							// Left + Width - 1, and the row ends at Left + 1. With flipY, the
							// start row is the ROI's bottom row and addSrc is negative, so src
							// climbs one line per row.
							src +=  (addSrcY * line + (destROI.Left + addSrcX) * bytesPerPixel);

							// row and column count down to zero; the loop increment moves src to
							// the next source row and dest past the row padding.
							for (int row = destROI.Height; row-- != 0; src += addSrc, dest += padding)
							{
								for (int column = destROI.Width; column-- != 0; )
								{
									if (flipX)
									{
										src -= twoBytesPerPixel;
									}

									for (int byteCount = bytesPerPixel; byteCount-- != 0; )
									{
										*dest++ = *src++;
									}
								}
							}


							return Image;
					}
			}

			throw new ImageException("Unsupported image format", new BadImageFormatException());
		}

		/// <summary>
		/// Creates a new image of the given size only for 8, 16, 24 or 48 bits per pixel; any other
		/// depth throws ImageException.
		/// </summary>
		public IImage CreateImage(int Width, int Height, int BitsPerPixel, ImageKind imageKind)
		{
			switch (BitsPerPixel)
			{
				case 8:
				case 16:
				case 24:
				case 48:
					IImage image = new Image(Width, Height, BitsPerPixel, imageKind);

					return image;
			}

			throw new ImageException("Unknown Image Format", new BadImageFormatException());
		}

		#region Private Functions

		// Get the image format by looking the first 4 bytes of header
		private System.Drawing.Imaging.ImageFormat GetImageFormat(byte[] buf)
		{
			// Needs at least four bytes; a shorter array throws IndexOutOfRangeException.
			int b0 = buf[0] & 255;
			int b1 = buf[1] & 255;
			int b2 = buf[2] & 255;
			int b3 = buf[3] & 255;

			return DetermineImageFormat(b0, b1, b2, b3);
		}

		public unsafe System.Drawing.Imaging.ImageFormat GetImageFormat(IntPtr buf)
		{
			// Reads four bytes through the pointer with no length check, so the buffer must hold
			// at least that many.
			byte *bufPtr = (byte*)buf.ToPointer();

			int b0 = (*bufPtr) & 255;
			int b1 = ((*(bufPtr + 1))) & 255;
			int b2 = ((*(bufPtr + 2))) & 255;
			int b3 = ((*(bufPtr + 3))) & 255;

			return DetermineImageFormat(b0, b1, b2, b3);
		}

		// File format check constants
		private System.Drawing.Imaging.ImageFormat DetermineImageFormat(Int32 b0, Int32 b1, Int32 b2, Int32 b3)
		{
			// Checks both TIFF byte orders, then the JPEG, GIF and BMP signatures. The JPEG and
			// BMP tests ignore the trailing bytes, and null is returned when nothing matches.
			if (b0 == 0x49 && b1 == 0x49 && b2 == 0x2a && b3 == 0x0)
				return ImageFormat.Tiff;

			if (b0 == 0x4d && b1 == 0x4d && b2 == 0x0 && b3 == 0x2a)
				return ImageFormat.Tiff;

			if (b0 == 0xff && b1 == 0xd8 && b2 == 0xff)
				return ImageFormat.Jpeg;

			if (b0 == 0x47 && b1 == 0x49 && b2 == 0x46 && b3 == 0x38)
				return ImageFormat.Gif;

			if (b0 == 0x42 && b1 == 0x4d)
				return ImageFormat.Bmp;

			return null; // image format not recognized!
		}

		private System.Drawing.Imaging.ImageFormat DetermineImageFormat(string strFileName)
		{
			System.IO.FileInfo fi = new System.IO.FileInfo(strFileName);
			string e = fi.Extension;
			// Compared in upper case, so only .BMP, .GIF, .JPG and .TIF map to a format; .JPEG or
			// .TIFF give null.
			e = e.ToUpper();
			switch (e)
			{
				case ".BMP":
					return ImageFormat.Bmp;
				case ".GIF":
					return ImageFormat.Gif;
				case ".JPG":
					return ImageFormat.Jpeg;
				case ".TIF":
					return ImageFormat.Tiff;
			}
			return null;
		}

		// change the bit order from RGB to BGR for 48bit images
		[System.Security.SecuritySafeCritical]
		unsafe private IImage ConvertData(IImage source)
		{
			// make a clone of source
			IImage Image = (IImage)source.Clone();

			// starting address of source image
			unsafe
			{
				ushort* pSource = (ushort*)source.Data.Scan0.ToPointer();
				ushort* pDestination = (ushort*)Image.Data.Scan0.ToPointer();

				// srce & dst scan widths ...
				int iDstStride = (int)Image.Data.BufferWidth / 2;
				int iSrcStride = (int)source.Data.BufferWidth / 2;
				int nWidth = source.Width; ;
				int nHeight = source.Height;
				ushort* pSrc;
				ushort* pDst;


				for (int iRow = 0; iRow < nHeight; iRow++)
				{
					pSrc = pSource + iRow * iSrcStride;
					pDst = pDestination + iRow * iDstStride;
					for (int iCol = 0; iCol < nWidth; iCol++)
					{
						// Reverses the three 16-bit samples of one pixel: cc 0 goes to offset 2
						// and cc 2 to offset 0, so (100, 200, 300) becomes (300, 200, 100).
						for (int cc = 0; cc < 3; cc++)
						{
							*(pDst + 2 - cc) =
								*(pSrc + cc);
						}
						pSrc += 3;
						pDst += 3;
					}
				}
			}

			return Image;
		}
		
		// change the bit order from RGB to BGR for 48bit images
		private IImage SwapRedBlueChannels(IImage rgbSource)
		{
			try
			{
				// Each channel image has a third of the source depth, for example 16 bits for a
				// 48-bit source.
				IImage RedChannel = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);
				IImage GreenChannel = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);
				IImage BlueChannel = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);

				((ImageData)RedChannel.Data).FIBitmap = new FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FREE_IMAGE_COLOR_CHANNEL.FICC_RED));
				((ImageData)RedChannel.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateRed;

				((ImageData)GreenChannel.Data).FIBitmap = new FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FREE_IMAGE_COLOR_CHANNEL.FICC_GREEN));
				((ImageData)GreenChannel.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateGreen;

				((ImageData)BlueChannel.Data).FIBitmap = new FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FREE_IMAGE_COLOR_CHANNEL.FICC_BLUE));
				((ImageData)BlueChannel.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateBlue;

				// Passing blue first and red last builds a composite with red and blue exchanged
				// relative to the source, and each channel keeps its own acquire state.
				rgbSource= (IImage)CompositeImage.Create(BlueChannel, GreenChannel, RedChannel);
				return rgbSource;
			}
			catch (System.Exception ex)
			{
				// Any failure is rethrown as a plain Exception that carries only the original
				// message.
				throw new Exception(ex.Message);
			}
		}
		#endregion
	}
}
