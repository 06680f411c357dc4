namespace Prinetix.Imaging.Processing
{
    using System;
    using System.Linq;

    using SELVEZA.Image;

    /// <summary>
    /// Removes single-pixel speckles from a 16-bit image.
    /// </summary>
    public class Despeckle3x3Filter
    {
        /// <summary>
        /// Replaces, in place, each inner pixel that lies more than two standard deviations from the mean of its
        /// 8 neighbours by their median, judging every pixel on the original values. Returns the image.
        /// </summary>
        public unsafe IImage Execute(IImage image, object args)
        {
            if (image.BitsPerPixel != 16)
                throw new ArgumentException("Only 16-bit images are supported.");

            int width = image.Width, height = image.Height, stride = (int)image.Data.BufferWidth / 2;
            ushort* pixels = (ushort*)image.Data.Scan0.ToPointer();
            ushort[] original = new ushort[stride * height];
            for (int i = 0; i < original.Length; i++)
                original[i] = pixels[i];

            int[] neighbours = new int[8];
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int n = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (dx != 0 || dy != 0)
                                neighbours[n++] = original[(y + dy) * stride + x + dx];

                    double mean = neighbours.Average();
                    double sigma = Math.Sqrt(neighbours.Average(v => (v - mean) * (v - mean)));
                    if (Math.Abs(original[y * stride + x] - mean) > 2 * sigma)
                    {
                        Array.Sort(neighbours);
                        pixels[y * stride + x] = (ushort)((neighbours[3] + neighbours[4] + 1) / 2);
                    }
                }
            }
            return image;
        }
    }
}
