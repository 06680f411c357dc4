namespace Prinetix.Imaging.Processing
{
    using Prinetix.CameraLib;

    /// <summary>
    /// Smooths a frame with the mean of each pixel's 3 x 3 neighbourhood.
    /// </summary>
    public class Mean3x3Filter
    {
        /// <summary>
        /// A new frame of the same size whose pixels are the rounded means of the neighbourhoods; at the border
        /// only the neighbours inside the frame count.
        /// </summary>
        public SBIGImage ApplyFilter(SBIGImage image)
        {
            int width = image.Width, height = image.Height;
            SBIGImage result = new SBIGImage(height, width);
            ushort[] src = image.PixelData, dst = result.PixelData;
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int sum = 0, count = 0;
                    for (int r = row - 1; r <= row + 1; r++)
                        for (int c = col - 1; c <= col + 1; c++)
                            if (r >= 0 && r < height && c >= 0 && c < width)
                            {
                                sum += src[r * width + c];
                                count++;
                            }
                    dst[row * width + col] = (ushort)((sum + count / 2) / count);
                }
            }
            return result;
        }
    }
}
