/*
 * Holds 8-, 24- and 48-bit pixels as one or three components of one or two bytes each, and reads,
 * writes, scans, copies and clones them through pointers into the bottom-up buffer at Scan0. The
 * subclasses only choose component count, component size, kind and colour order. Pixel access goes
 * through PixelAddress, which turns a top-down row and column into a byte address, and Component,
 * which reads a byte or a ushort there. CopyRectToBuffer converts between grey and colour and
 * between 8 and 16 bits while copying.
 */
using System;
using System.Drawing;
using Prinetix.SharedLibrary.General.WindowsAPIs;

namespace SELVEZA.Image
{
    /// <summary>
    /// Pixel data of one component (8 bits, grey or indexed) or three components in B,G,R order (24 or 48 bits).
    /// Rows are stored bottom-up, like ImageData16bPP.
    /// </summary>
    internal abstract class ImageDataComponents : ImageData
    {
        /// <summary>
        /// Components per pixel, 1 or 3 in the subclasses here; every per-pixel loop runs over it.
        /// </summary>
        private readonly int components;
        /// <summary>
        /// Bytes per component: 1 means byte access, 2 means ushort access.
        /// </summary>
        private readonly int componentBytes;

        protected ImageDataComponents(int iWidth, int iHeight, int iComponents, int iComponentBytes, ImageKind kind, ColorOrderKind colorOrder)
            : base(iWidth, iHeight, iComponents * iComponentBytes * 8)
        {
            components = iComponents;
            componentBytes = iComponentBytes;
            imageInfo.ColorOrder = colorOrder;
            Kind = kind;
            // Derives MaxValue from the depth: a 48-bit pixel (3 components of 2 bytes) gets
            // 65535, an 8- or 24-bit one 255.
            imageInfo.SetBitsPerPixel(iComponents * iComponentBytes * 8);
            imageInfo.Width = iWidth;
            imageInfo.Height = iHeight;
            dataIterator = new ImageDataIterator(this);
        }

        private unsafe byte* PixelAddress(int iRow, int iCol)
        {
            // Flips the row because storage is bottom-up: with Height 100, row 0 lands at 99 *
            // BufferWidth and row 99 at offset 0. There is no bounds check, so callers test
            // IsInside first.
            return (byte*)Scan0.ToPointer() + (Height - 1 - iRow) * (int)BufferWidth + iCol * components * componentBytes;
        }

        private static unsafe int Component(byte* pixel, int component, int bytes)
        {
            // The index counts in components, so component 2 of a 48-bit pixel starts 4 bytes in.
            return bytes == 1 ? pixel[component] : ((ushort*)pixel)[component];
        }

        private unsafe void SetComponent(byte* pixel, int component, int value)
        {
            // The value is truncated to the component size, so 300 written to an 8-bit component
            // becomes 44.
            if (componentBytes == 1)
                pixel[component] = (byte)value;
            else
                ((ushort*)pixel)[component] = (ushort)value;
        }

        private bool IsInside(int iRow, int iCol)
        {
            return iRow >= 0 && iCol >= 0 && iRow < Height && iCol < Width;
        }

        /// <summary>
        /// The grey value, or the mean of the three colour components; 0 out of bounds.
        /// </summary>
        public override unsafe int GetData(int iRow, int iCol)
        {
            if (!IsInside(iRow, iCol))
                return 0;
            int sum = 0;
            for (int c = 0; c < components; c++)
                sum += Component(PixelAddress(iRow, iCol), c, componentBytes);
            // Integer mean: components 10, 20 and 31 give 61 / 3 = 20.
            return sum / components;
        }

        /// <summary>
        /// Sets every component; out-of-range positions are ignored.
        /// </summary>
        public override unsafe void SetData(int iVal, int iRow, int iCol)
        {
            if (!IsInside(iRow, iCol))
                return;
            for (int c = 0; c < components; c++)
                SetComponent(PixelAddress(iRow, iCol), c, iVal);
            DataChanged = true;
        }

        private unsafe int GetChannel(int channel, int iRow, int iCol)
        {
            // Single-component data has no separate channels, so channel access throws.
            if (components == 1)
                throw new Exception("This operation is not implemented");
            return IsInside(iRow, iCol) ? Component(PixelAddress(iRow, iCol), channel, componentBytes) : 0;
        }

        private unsafe void SetChannel(int channel, int iVal, int iRow, int iCol)
        {
            if (components == 1)
                throw new Exception("This operation is not implemented");
            if (!IsInside(iRow, iCol))
                return;
            SetComponent(PixelAddress(iRow, iCol), channel, iVal);
            DataChanged = true;
        }

        /// <summary>
        /// Channel indexes follow the B,G,R memory order: blue is component 0, red component 2.
        /// </summary>
        public override int GetBlueData(int iRow, int iCol) { return GetChannel(0, iRow, iCol); }
        public override int GetGreenData(int iRow, int iCol) { return GetChannel(1, iRow, iCol); }
        public override int GetRedData(int iRow, int iCol) { return GetChannel(2, iRow, iCol); }
        public override void SetBlueData(int iVal, int iRow, int iCol) { SetChannel(0, iVal, iRow, iCol); }
        public override void SetGreenData(int iVal, int iRow, int iCol) { SetChannel(1, iVal, iRow, iCol); }
        public override void SetRedData(int iVal, int iRow, int iCol) { SetChannel(2, iVal, iRow, iCol); }

        public override unsafe uint GetMaximumIntensity()
        {
            // Starts at 0, so an empty or all-zero image reports 0; each component of a colour
            // pixel counts.
            int max = 0;
            for (int row = 0; row < Height; row++)
                for (int col = 0; col < Width; col++)
                    for (int c = 0; c < components; c++)
                        max = Math.Max(max, Component(PixelAddress(row, col), c, componentBytes));
            return (uint)max;
        }

        /// <summary>
        /// Copies a rectangle into a bottom-up buffer of one grey component (8 or 16 bits) or three B,G,R
        /// components (24 or 48 bits). A grey source fills every destination component, and a colour source
        /// gives its mean to a grey destination. With mapping tables each component goes through its channel's
        /// table (a grey source through rMapping) and is scaled from MaxValue to the destination range;
        /// without them components are copied, taking the high byte from 16 to 8 bits.
        /// </summary>
        public override unsafe void CopyRectToBuffer(
            Rectangle srcRect, IntPtr ptrBuffer,
            Rectangle destRect, Size sizeDest,
            ImageKind bufferKind, int iBufferBitsPerPixel, int iBufferStride,
            ushort[] rMapping, ushort[] gMapping, ushort[] bMapping)
        {
            // Depths under 8 count as 8, so the bytes per destination pixel are never 0.
            if (iBufferBitsPerPixel < 8)
                iBufferBitsPerPixel = 8;

            CopyParameter par = new CopyParameter();
            par.InitParameters(Kind, srcRect, Scan0, new Size(Width, Height), (int)BufferWidth, components * componentBytes,
                bufferKind, destRect, ptrBuffer, sizeDest, iBufferStride, iBufferBitsPerPixel / 8);

            // 3 or 6 destination bytes per pixel mean three components, 1 or 2 mean one; 6 / 3
            // gives 2 bytes each and a destMax of 65535.
            int destComponents = par.destBytesPerPixel >= 3 ? 3 : 1;
            int destComponentBytes = par.destBytesPerPixel / destComponents;
            int destMax = destComponentBytes == 1 ? 255 : 65535;
            // Indexed by destination component, so for colour data c = 0 picks the blue table,
            // matching the B,G,R order.
            ushort[][] maps = components == 1 ? new[] { rMapping, rMapping, rMapping } : new[] { bMapping, gMapping, rMapping };

            byte* srcRow = (byte*)par.srcStart.ToPointer();
            byte* destRow = (byte*)par.destStart.ToPointer();
            // The source steps back one scan line per image row because it is stored bottom-up;
            // the destination steps by par.rowIncrement.
            for (int row = 0; row < srcRect.Height; row++, srcRow -= par.srcScanLineWidth, destRow += par.rowIncrement)
            {
                byte* src = srcRow;
                byte* dest = destRow;
                for (int col = 0; col < srcRect.Width; col++, src += par.srcBytesPerPixel, dest += par.destBytesPerPixel)
                {
                    for (int c = 0; c < destComponents; c++)
                    {
                        int value = 0;
                        // Each component is divided before summing, so 10, 20 and 31 give 3 + 6 +
                        // 10 = 19 here, one below GetData's 20.
                        if (destComponents == 1)
                            for (int s = 0; s < components; s++)
                                value += Component(src, s, componentBytes) / components;
                        else
                            value = Component(src, components == 1 ? 0 : c, componentBytes);

                        // Only rMapping decides whether tables are used. The index is capped at
                        // MaxValue and the entry scaled in long, since 65535 * 65535 overflows an
                        // int; with MaxValue 4095 and an entry of 4095, an 8-bit destination gets
                        // 255. Without tables, 16 to 8 bits keeps the high byte (0xABCD becomes
                        // 0xAB) and 8 to 16 multiplies by 257, so 255 becomes 65535.
                        if (rMapping != null)
                            value = (int)((long)maps[c][Math.Min(value, (int)MaxValue)] * destMax / MaxValue);
                        else if (componentBytes > destComponentBytes)
                            value >>= 8;
                        else if (componentBytes < destComponentBytes)
                            value *= 257;

                        if (destComponentBytes == 1)
                            dest[c] = (byte)value;
                        else
                            ((ushort*)dest)[c] = (ushort)value;
                    }
                }
            }
        }

        public override object Clone()
        {
            // Data without a buffer clones to null, which Image.Clone wraps as an image without
            // data.
            if (Scan0 == IntPtr.Zero)
                return null;

            // A new buffer of the same size, depth and kind receives a raw copy of BufferSize
            // bytes.
            ImageData clone = (ImageData)Create(Width, Height, BitsPerPixel, Kind);
            WindowsInvoke.memcpy(clone.Scan0, Scan0, BufferSize);
            if (colorPalette != null)
                clone.Palette = (Color[])colorPalette.Clone();
            // The info is copied field by field, but its AcquireState objects are shared with the
            // original.
            clone.Info = new ImageInfo(imageInfo);
            clone.DataChanged = dataChanged;
            clone.Modified = isModified;
            return clone;
        }
    }

    internal class ImageData8bPP : ImageDataComponents
    {
        public ImageData8bPP(int iWidth, int iHeight, ImageKind kind)
            : base(iWidth, iHeight, 1, 1, kind, ColorOrderKind.GrayScale)
        {
        }
    }

    internal class ImageData24bPP : ImageDataComponents
    {
        public ImageData24bPP(int iWidth, int iHeight)
            : base(iWidth, iHeight, 3, 1, ImageKind.RGB, ColorOrderKind.BGR)
        {
        }
    }

    internal class ImageData48bPP : ImageDataComponents
    {
        public ImageData48bPP(int iWidth, int iHeight)
            : base(iWidth, iHeight, 3, 2, ImageKind.RGB, ColorOrderKind.BGR)
        {
        }
    }
}
