// Replacement for the commercial Victor imaging library, which cannot be had: only its JPEG header reader, written
// here as a scan of the JPEG markers up to the frame header (SOF), which holds the size and component count.
using System;
using System.Runtime.InteropServices;

namespace Prinetix.VictorLibrary
{
    [StructLayout(LayoutKind.Sequential)]
    public struct JpegData
    {
        public int Width;
        public int Length;
        public int VictorBitCount;
    }

    public static class VictorInvoke
    {
        const int NoError = 0, BadFormat = -4, BadJpeg = -43, BadMemory = -52;

        public static int SELVEZAVictor_jpeginfofrombuffer(byte[] buffer, ref JpegData info)
        {
            if (buffer == null)
                return BadMemory;
            return ReadHeader(i => i < buffer.Length ? buffer[i] : -1, ref info);
        }

        public static unsafe int SELVEZAVictor_jpeginfofrombuffer(IntPtr buffer, ref JpegData info)
        {
            if (buffer == IntPtr.Zero)
                return BadMemory;
            byte* p = (byte*)buffer;
            return ReadHeader(i => p[i], ref info);
        }

        // byteAt gives the byte at an offset, or -1 past the end of the buffer.
        static int ReadHeader(Func<int, int> byteAt, ref JpegData info)
        {
            if (byteAt(0) != 0xFF || byteAt(1) != 0xD8)
                return BadFormat;
            int pos = 2;
            while (byteAt(pos) == 0xFF)
            {
                int marker = byteAt(pos + 1);
                if (marker < 0 || marker == 0xD9 || marker == 0xDA)
                    break;
                int length = (byteAt(pos + 2) << 8) | byteAt(pos + 3);
                // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC)
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    int components = byteAt(pos + 9);
                    if (components < 0)
                        break;
                    info.Length = (byteAt(pos + 5) << 8) | byteAt(pos + 6);
                    info.Width = (byteAt(pos + 7) << 8) | byteAt(pos + 8);
                    info.VictorBitCount = 8 * components;
                    return NoError;
                }
                if (length < 2)
                    break;
                pos += 2 + length;
            }
            return BadJpeg;
        }
    }
}
