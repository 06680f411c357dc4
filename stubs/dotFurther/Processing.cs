// Replacement for the dotFurther imaging library (real name unknown, not served): the channel operations the product
// calls. Each works pixel by pixel on 16-bit channels of one size and returns a new channel, rounded and clamped to
// 0..65535.
using System;
using System.Linq;
using dotFurther.Imaging.Interfaces;

namespace dotFurther.Imaging.Processing
{
    internal static class ChannelMath
    {
        internal static ImageChannel16bpp Combine(IImageChannel[] channels, Func<double[], double> pixel)
        {
            if (channels == null || channels.Length == 0 || channels.Any(c => c == null))
                throw new ArgumentException("At least one image channel is needed.");
            ImageChannel16bpp[] sources = channels.Select(Source).ToArray();
            int width = sources[0].ImageWidth, height = sources[0].ImageHeight;
            if (sources.Any(c => c.ImageWidth != width || c.ImageHeight != height))
                throw new ArgumentException("Image channels differ in size.");

            ushort[][] data = sources.Select(c => c.ToArray()).ToArray();
            ushort[] result = new ushort[width * height];
            double[] values = new double[data.Length];
            for (int i = 0; i < result.Length; i++)
            {
                for (int c = 0; c < data.Length; c++)
                    values[c] = data[c][i];
                result[i] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(pixel(values), MidpointRounding.AwayFromZero)));
            }
            return ImageChannel16bpp.FromArray(result, width, height);
        }

        private static ImageChannel16bpp Source(IImageChannel channel)
        {
            ImageChannel16bpp source = channel as ImageChannel16bpp;
            if (source == null)
                throw new NotSupportedException("Only 16-bit image channels are supported.");
            return source;
        }
    }

    /// <summary>The first channel minus the others.</summary>
    public class Subtraction
    {
        public IImageChannel Execute(IImageChannel[] channels, params object[] args)
        {
            return ChannelMath.Combine(channels, v => v[0] - v.Skip(1).Sum());
        }
    }

    /// <summary>The sum of the channels.</summary>
    public class Addition
    {
        public IImageChannel Execute(IImageChannel[] channels, params object[] args)
        {
            return ChannelMath.Combine(channels, v => v.Sum());
        }
    }

    /// <summary>A channel multiplied by the factor args[0].</summary>
    public class Multiply
    {
        public IImageChannel Execute(IImageChannel channel, params object[] args)
        {
            if (args == null || args.Length == 0)
                throw new ArgumentException("A factor is needed.");
            double factor = Convert.ToDouble(args[0]);
            return ChannelMath.Combine(new[] { channel }, v => v[0] * factor);
        }
    }

    /// <summary>
    /// The quartile mean of each pixel over the channels: the mean of the values left when the lowest and the highest
    /// quarter are dropped.
    /// </summary>
    public class MultiChannelOutlierRemovalAverage
    {
        public IImageChannel Execute(IImageChannel[] channels, params object[] args)
        {
            return ChannelMath.Combine(channels, v =>
            {
                int quarter = v.Length / 4;
                return v.OrderBy(x => x).Skip(quarter).Take(v.Length - 2 * quarter).Average();
            });
        }
    }

    /// <summary>The median of each pixel over the channels; the product only constructs it.</summary>
    public class MultiChannelMedian
    {
    }
}
