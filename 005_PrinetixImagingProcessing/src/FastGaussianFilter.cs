namespace Prinetix.Imaging.Processing
{
    using System;
    using System.Drawing;

    using Prinetix.Imaging;
    using SELVEZA.Image;


    /// <summary>
    /// Smoothes an image in place using the fast gaussian algorithm.
    /// <para>Assumes a 16 bits per pixel image.</para> 
    /// </summary>
    public class FastGaussianFilter
    {
        ///
        /// Local Data
        /// 

        private Size kernel;

        ///
        /// Properties
        /// 

        public Size Kernel
        {
            get
            {
                return kernel;
            }

            set
            {
                // The kernel size is raised to at least 3 in each dimension. Only Width is used by
                // Apply.
                if (value.Width < 3) // local minimum permitted
                    value.Width = 3;

                if (value.Height < 3) // local minimum permitted
                    value.Height = 3;

                this.kernel = value;
            }
        }

        ///
        /// Constructor.
        ///

        public FastGaussianFilter(Size kernel)
        {
            this.Kernel = kernel;
        }

        ///
        /// Apply for all images;
        ///

        public bool Apply(IImage theImage)
        {
            // Only 16-bit images are processed. Any other depth returns false and leaves the image
            // unchanged.
            if (theImage.BitsPerPixel != 16)
                return false;

            // Pre-compute gaussian kernel
            int n = this.Kernel.Width;
            // The size is forced to be odd so the window has a centre tap. For example, 4 becomes
            // 5, and 5 stays 5.
            n = ((n / 2) * 2) + 1;

            // Check that the kernel is not larger than the image
            if (n > theImage.Width - 3 || n > theImage.Height - 3)
                return false;

            int w = n / 2;  //window radius

            // The standard deviation is one fifth of the window width. For example, n = 5 gives
            // std = 1 and radius 2.
            double std = n / 5.0;
            double[] weights = new double[n];
            // This scale factor cancels out, because every output value is divided by the sum of
            // the weights actually used.
            double area = n / (Math.Sqrt(2 * Math.PI) * std);

            for (int k = 0; k < n; ++k)
                weights[k] = area * Math.Exp(-((k - w) * (k - w) / (std * std * 2)));

            // Off Site Row Sum calculation
            IImage newImage = (IImage)theImage.Clone();

            unsafe
            {
                UInt16* pDst = (UInt16*)theImage.Data.Scan0.ToPointer();
                UInt16* pSrc = (UInt16*)newImage.Data.Scan0.ToPointer();

                int width_t = (int)theImage.Data.BufferWidth / 2;
                int w_rad = n / 2;
                int imgSizeX = theImage.Width;
                int imgSizeY = theImage.Height;

                for (int j = 0; j < imgSizeY; j++)
                {
                    // Reads come from the clone and writes go to the original image.
                    UInt16* srcP = pSrc + j * width_t;
                    UInt16* dstP = pDst + j * width_t;

                    for (int i = 0; i < imgSizeX; i++)
                    {
                        // Calculate the starting coordinate of the window
                        int winStartY = 0;
                        // Near an edge the window is cut short and only the in-range weights are
                        // summed, so border pixels are not darkened. For example, with n = 5 and i
                        // = 0, taps 2 to 4 are used.
                        if ((i - w_rad) < 0)
                            winStartY = (w_rad - i);

                        // Calculate the ending coordinate of the window
                        int winEndY = n;
                        if ((imgSizeX - i - 1) < w_rad)
                            winEndY = n - (w_rad - (imgSizeX - i - 1));

                        // Calculate the starting coordinate of the window with respect to matrix
                        int kI = i - (w_rad - winStartY);

                        double sumTemp = 0;
                        double sumArea = 0;

                        // Loop through window
                        for (int k = winStartY; k < winEndY; k++)
                        {
                            sumTemp += (srcP[kI] * weights[k]);
                            sumArea += weights[k];
                            kI++;
                        }
                        // Set the resultant sum in destination matrix
                        dstP[i] = (UInt16)(sumTemp / sumArea);
                    }
                }
            }
            newImage.Dispose();

            // In Place Column Sum calculation
            newImage = (IImage)theImage.Clone();

            unsafe
            {
                UInt16* pDst = (UInt16*)theImage.Data.Scan0.ToPointer();
                UInt16* pSrc = (UInt16*)newImage.Data.Scan0.ToPointer();


                // The stride is in bytes, so it is halved to give the row step in 16-bit samples.
                int width_t = (int)theImage.Data.BufferWidth / 2;
                int w_rad = n / 2;

                for (int j = 0; j < theImage.Height; j++)
                {
                    UInt16* srcP = pSrc + j * width_t;
                    UInt16* dstP = pDst + j * width_t;

                    // Calculate the starting coordinate of the window
                    int winStartY = 0;
                    if ((j - w_rad) < 0)
                        winStartY = (w_rad - j);

                    // Calculate the ending coordinate of the window
                    int winEndY = n;
                    if ((theImage.Height - j - 1) < w_rad)
                        winEndY = n - (w_rad - (theImage.Height - j - 1));

                    for (int i = 0; i < theImage.Width; i++)
                    {
                        // Calculate the starting coordinate of the window with respect to matrix
                        int k_i = i - (width_t * (w_rad - winStartY));

                        double sumTemp = 0;
                        double sumArea = 0;

                        // Loop through window
                        for (int k = winStartY; k < winEndY; k++)
                        {
                            sumTemp += (srcP[k_i] * weights[k]);
                            sumArea += weights[k];
                            k_i += width_t;
                        }
                        // Set the resultant sum in destination matrix
                        dstP[i] = (UInt16)(sumTemp / sumArea);
                    }
                }
            }

            newImage.Dispose();
            return true;
        }


    }
}
