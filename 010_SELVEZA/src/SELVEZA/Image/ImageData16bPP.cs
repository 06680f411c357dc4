using System;
using System.Drawing;
using FreeImageAPI;

using Prinetix.SharedLibrary.General.WindowsAPIs;
using SELVEZA.Image.Exceptions;

namespace SELVEZA.Image
{
    /// <summary>
    /// Summary description for ImageData16bPP.
    /// </summary>
    internal class ImageData16bPP : ImageData
    {
        #region ImageData16bPP
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="iWidth">new width</param>
        /// <param name="iHeight">new height</param>
        public ImageData16bPP(int iWidth,int iHeight) : base(iWidth, iHeight, 16)
        {
            //Info
            imageInfo.ColorOrder = ColorOrderKind.GrayScale;
			// This is set directly on imageInfo rather than through Kind, so the palette dropped
			// by the base constructor stays null.
			imageInfo.Kind = ImageKind.GrayScale;
            imageInfo.SetBitsPerPixel(16);
            // The base constructor does not fill Width and Height in imageInfo. They are set here,
            // and the iterator is rebuilt afterwards over the final info.
            imageInfo.Width = iWidth;
            imageInfo.Height = iHeight;
            dataIterator = new ImageDataIterator(this);

        }

        #endregion

        #region data
        /// <summary>
        /// Copy a part of image data from a source buffer to a destination buffer.
        /// Note: Don't change the sequence of row copy order which makes the direction of memory scanning
        /// from buttom up for the best performance.
        /// Copy the right most pixels first then go to left pixels, right most and left most for different 
        /// bitmap buffer width.
        /// </summary>
        public override void CopyRectToBuffer(
            Rectangle srcRect, IntPtr ptrBuffer,
            Rectangle destRect, Size sizeDest,
            ImageKind bufferKind, int iBufferBitsPerPixel, int iBufferStride,
            ushort[] rMapping, ushort[] gMapping, ushort[] bMapping)
        {
            // Destination depths below 8 are treated as 8-bit output.
            if (iBufferBitsPerPixel < 8)
                iBufferBitsPerPixel = 8;

            CopyParameter par = new CopyParameter();
            par.InitParameters(this.Kind, srcRect, this.Scan0, 
                new Size(Width, Height), (int)BufferWidth, 2,
                bufferKind,
                destRect, ptrBuffer, sizeDest, iBufferStride, iBufferBitsPerPixel / 8);
            // Only the red table is read, so a grey source feeds every output channel from it.
            if (rMapping != null)
                MapPixels(par, rMapping, gMapping, bMapping);
            else
                CopyPixels(par);
        }
        #endregion

        #region Data Setting/Getting
        /// <summary>
        /// Gets a reference to the ImageInfo class for this image.
        /// </summary>
        /// <returns>Returns the ImageInfo class.</returns>
        public ImageInfo GetImageInfo()
        {
            return imageInfo;
        }
        
        /// <summary>
        /// Get the red color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public override int GetRedData(int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Get the green color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public override int GetGreenData(int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Get the blue color value from buffer.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public override int GetBlueData(int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Get data value from buffer without color comsideration. If (row, col) is out of bound, returns 0.
        /// </summary>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        /// <returns>pixel value</returns>
        public override unsafe int GetData(int iRow, int iCol)
        {
            int iHeight = imageInfo.Height;
            if (iRow >= iHeight || iCol >= imageInfo.Width || iRow < 0 || iCol < 0)
                return 0;

            // Rows are stored bottom-up, so image row r lives at scan line Height-1-r; with height
            // 100, row 0 sits at offset 99*BufferWidth. Each column is 2 bytes and is read
            // unsigned, 0 to 65535. Out-of-range positions return 0, the same as a black pixel.
            return
                *
                    ((ushort*)
                        (
                            (short*)(
                                        (IntPtr)Scan0.ToPointer() +
                                        ((iHeight - iRow - 1) * (int)BufferWidth))
                            ) + iCol
                    );
        }

        /// <summary>
        /// Set data value from buffer without color comsideration. If (row, col) is out of bound, returns 0.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public override unsafe void SetData(int iVal, int iRow, int iCol)
        {
            // Out-of-range positions are ignored and DataChanged is left unchanged. Only the low
            // 16 bits of the value are kept, so 70000 is stored as 4464.
            int iHeight = imageInfo.Height;
            if (iRow >= iHeight || iCol >= imageInfo.Width || iRow < 0 || iCol < 0)
                return;

            *(ushort *)((short *)((IntPtr)Scan0.ToPointer() + 
                ((iHeight - iRow - 1) * (int)BufferWidth)) + iCol) = (ushort)iVal;

            DataChanged = true;
        }

        /// <summary>
        /// Set the red color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public override void SetRedData(int iVal, int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Set the green color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public override void SetGreenData(int iVal, int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Set the blue color value.
        /// </summary>
        /// <param name="iVal">new value</param>
        /// <param name="iRow">row</param>
        /// <param name="iCol">column</param>
        public override void SetBlueData(int iVal, int iRow, int iCol)
        {
            throw new Exception("This operation is not implemented");
        }

        /// <summary>
        /// Get maximum intensity in the buffer.
        /// </summary>
        /// <returns> maximum intensity.</returns>
        public override unsafe uint GetMaximumIntensity()
        {
            uint uiMaximumIntensity = 0;
            uint uiData = 0;

            if (Scan0 == IntPtr.Zero)
            {
                return uiMaximumIntensity;
            }

            // Order does not matter for a maximum. Only Width pixels per line are read, so padding
            // bytes never count. The result is 0 for a missing buffer or an all-black image.
            for (int i = 0; i < Height; ++i)
            {
                ushort* ptr = (ushort*)(((IntPtr)Scan0.ToPointer()) + (i * (int)BufferWidth));
                for (int j = 0; j < Width; j++, ptr++)
                {
                    uiData = *ptr;
                    uiMaximumIntensity = (uiData > uiMaximumIntensity ? uiData : uiMaximumIntensity);
                }
            }
            return uiMaximumIntensity;
        }
        #endregion

        #region Clone
        //
        // Summary:
        //     Clone this image and return a clone. If no image data stored, return null.
        //
        // Returns:
        //     a duplicated image data.
        public override object Clone()
        {
            // Need to create a copy of the image data buffer
            if (Scan0 == IntPtr.Zero)
            {
                return null;
            }
            // Equal dimensions give an equal BufferSize, so the memcpy below fits exactly.
            ImageData imageDataClone = new ImageData16bPP(Width, Height);

            // Copy some image data parameters
            // Copy infomation
            imageDataClone.MaxValue = MaxValue;

            WindowsInvoke.memcpy(imageDataClone.Scan0, Scan0, BufferSize);

            // This builds the clone's palette and sets its Kind through imageInfo. The imageInfo
            // copy that follows then replaces Kind, size and MaxValue with this image's values.
            imageDataClone.PaletteType = PaletteType;
            (imageDataClone as ImageData16bPP).imageInfo =
                new ImageInfo(imageInfo);
            (imageDataClone as ImageData16bPP).bufferExists = bufferExists;
            (imageDataClone as ImageData16bPP).bitmapInfoHeader = bitmapInfoHeader;
            imageDataClone.DataChanged = dataChanged;
            // This is set last so that, when true, the clone's iterator is rebuilt over the copied
            // info.
            imageDataClone.Modified = isModified;
            return imageDataClone;
        }
        #endregion

        #region private calls
            private unsafe void CopyPixels(CopyParameter parameters)
            {
                int width = parameters.srcRect.Width;
                int height = parameters.srcRect.Height;
                int rowIncrement = parameters.rowIncrement;
                int srcScanLineWidth = parameters.srcScanLineWidth;
                int numBits = parameters.destBytesPerPixel * 8;
                //get the memory address of the ImageData srcBuffer
                //and destBuffer
                byte* srcPtr = (byte *)(parameters.srcStart.ToPointer());
                byte* destPtr = (byte *)(parameters.destStart.ToPointer()); 
                // The source moves back one scan line per row and the destination moves by
                // rowIncrement. Both walk the image from top to bottom, which is memory from the
                // end backwards.
                for (int row = 0; row < height; destPtr += rowIncrement, srcPtr -= srcScanLineWidth , row++)
                {
                    ushort* ptrSrcComponent = (ushort*) srcPtr;
                    byte* ptrDestByte = destPtr;
                    ushort* ptrDestComponent = (ushort*) destPtr;
                    switch (numBits)
                    {
                        case 8:
                            for (int col = 0; col < width; col++ )
                                *ptrDestByte++ = (byte)((*ptrSrcComponent++) >> 8);
                            break;
                        case 16:
                            for (int col = 0; col < width; col++)
                                *ptrDestComponent++ = *ptrSrcComponent++;
                            break;
                        case 24:
                            for (int col = 0; col < width; col++)
                            {
                                *ptrDestByte++ = (byte)((*ptrSrcComponent) >> 8);
                                *ptrDestByte++ = (byte)((*ptrSrcComponent) >> 8);
                                *ptrDestByte++ = (byte)((*ptrSrcComponent++) >> 8);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            private unsafe void MapPixels(CopyParameter parameters,
               ushort[] rMapping, ushort[] gMapping, ushort[] bMapping)
            {
                int width = parameters.srcRect.Width;
                int height = parameters.srcRect.Height;
                int rowIncrement = parameters.rowIncrement;
                int srcScanLineWidth = parameters.srcScanLineWidth;
                ushort maxValue = MaxValue;
                //get the memory address of the ImageData srcBuffer
                //and destBuffer
                byte* srcPtr = (byte *)parameters.srcStart.ToPointer();
                byte* destPtr = (byte *)parameters.destStart.ToPointer(); 
                int numBitsTarget = parameters.destBytesPerPixel * 8; 
                ushort[] map = new ushort[0x10000];
                for (int i = 0; i < 0x10000; i++ )
                {
                    // Inputs above maxValue are clamped to the entry for maxValue, so rMapping
                    // must hold at least maxValue + 1 entries. Example: with maxValue 4095, inputs
                    // 4096 to 65535 all map like 4095. The table covers every 16-bit input, so the
                    // pixel loop never checks bounds.
                    if (i <= maxValue)
                        map[i] = rMapping[i];
                    else
                        map[i] = rMapping[maxValue];
                }
                // Pins the table so the raw pointer stays valid for the whole loop.
                fixed (ushort* pMap = map)
                {
                    for (int row = 0; row < height; destPtr += rowIncrement, srcPtr -= srcScanLineWidth , row++)
                    {
                        ushort* ptrSrcComponent = (ushort*) (srcPtr);
                        byte* ptrDestByte = destPtr;
                        ushort* ptrDestComponent = (ushort*) destPtr;
                        switch (numBitsTarget)
                        {
                            // The division is integer. Example: maxValue 4095 gives 4096 / 256 =
                            // 16 and a shift of 4, so a mapped 4095 becomes 255; maxValue 65535
                            // gives a shift of 8.
                            case 8:
                                // The shift factor is the log base 2 of the number of
                                // pixel components divided by the 8-bit range.
                                ushort shift = (ushort) (Math.Log((maxValue + 1) / 256,
                                    2));
                                for (int col = 0; col < width; col++)
                                    //take the higher byte
                                    *ptrDestByte++ = (byte)((pMap[*ptrSrcComponent++]) >> shift);
                                break;
                            case 16:
                                 shift = (ushort) (Math.Log((maxValue + 1) / 0x10000, 2));
                                for (int col = 0; col < width; col++)
                                    *ptrDestComponent++ = (ushort)((pMap[*ptrSrcComponent++]) >> shift);
                                break;
                            case 24:
                                shift = (ushort) (Math.Log((maxValue + 1) / 256, 2));
                                for (int col = 0; col < width; col++)
                                {
                                    byte component = (byte)((pMap[*ptrSrcComponent++]) >> shift);
                                    *ptrDestByte++ = component;
                                    *ptrDestByte++ = component;
                                    *ptrDestByte++ = component;
                                }
                                break;
                        }
                    }
                }
            }
        #endregion
    }
}
