/*
 * Checks the image-processing code against 16-bit images, camera frames and raw channels by
 * building small inputs with known pixel values and asserting exact outputs. Local helpers make a
 * uniform image, read one pixel, and build or dump two-pixel channels. Together with the Gradient
 * and Pixels helpers from the other image tests, they supply the inputs and outputs for the
 * arithmetic and filter checks. Many expected numbers come from saturation: sums past 65535 clamp
 * to 65535 and differences below zero give 0. The camera test needs a USB camera driver, and the
 * TIFF tests write to the temp folder and delete their file in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using BitMiracle.LibTiff.Classic;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using dotFurther.Imaging.Processing;
using Prinetix.CameraLib;
using Prinetix.Imaging.Processing;
using SELVEZA.Image;
using SELVEZA.Image.Operations;
using Xunit;
using Image = SELVEZA.Image.Image;

namespace Prinetix.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// Builds a uniform image from a 16-bit gradient of the requested size by overwriting each
        /// pixel, so only the pixels differ from what the gradient helper returns.
        /// </summary>
        static IImage Filled(int width, int height, int value)
        {
            IImage image = SelvezaImageTests.Gradient(width, height, 16, 0);
            var data = (ImageData)image.Data;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    data.SetData(value, r, c);
            return image;
        }

        /// <summary>
        /// Reads one pixel through the ImageData behind the image, so it only works when Data is
        /// that type.
        /// </summary>
        static int At(IImage image, int row, int col)
        {
            return ((ImageData)image.Data).GetData(row, col);
        }

        [Fact]
        public void FastGaussianFilterSpreadsAPointOverTheKernel()
        {
            // A single 10000 spike in a zero image shows the kernel's footprint: the 5x5 kernel
            // reaches two pixels from the centre, so column 12 is nonzero and column 13 stays 0.
            IImage image = Filled(21, 21, 0);
            ((ImageData)image.Data).SetData(10000, 10, 10);
            Assert.True(new FastGaussianFilter(new Size(5, 5)).Apply(image));
            Assert.InRange(At(image, 10, 10), 1000, 2000);
            Assert.True(At(image, 10, 12) > 0 && At(image, 12, 12) > 0);
            Assert.Equal(0, At(image, 10, 13));
            // Values must fall off with distance, so row 9 must be higher than row 8.
            Assert.True(At(image, 9, 10) > At(image, 8, 10));

            // Apply returns false rather than throwing, here for a kernel as large as the 21x21
            // image and on the next line for an 8-bit image.
            Assert.False(new FastGaussianFilter(new Size(21, 21)).Apply(image));
            Assert.False(new FastGaussianFilter(new Size(3, 3)).Apply(SelvezaImageTests.Gradient(8, 8, 8, 1)));
        }

        [Fact]
        public void ImageArithmeticSaturatesAndChecksSizes()
        {
            var math = new ImageArithmetic();
            // Judging by the expected results, a is the ramp 0, 10000, ..., 50000 in row order and
            // b is 30000 everywhere.
            IImage a = SelvezaImageTests.Gradient(3, 2, 16, 10000), b = Filled(3, 2, 30000);
            // Sums saturate: 40000 + 30000 and 50000 + 30000 both give 65535 rather than wrapping.
            Assert.Equal(new[,] { { 30000, 40000, 50000 }, { 60000, 65535, 65535 } }, SelvezaImageTests.Pixels(math.AddImage(ref a, ref b)));
            Assert.Equal(new[,] { { 0, 0, 0 }, { 0, 10000, 20000 } }, SelvezaImageTests.Pixels(math.SubtractImage(ref a, ref b)));
            // Average halves the true sum without clipping, e.g. (50000 + 30000) / 2 = 40000.
            Assert.Equal(new[,] { { 15000, 20000, 25000 }, { 30000, 35000, 40000 } }, SelvezaImageTests.Pixels(math.Average(ref a, ref b)));
            // The array overload subtracts the later images from the first: b - a gives 30000,
            // 20000, 10000, then 0 once a reaches 30000.
            Assert.Equal(new[,] { { 30000, 20000, 10000 }, { 0, 0, 0 } }, SelvezaImageTests.Pixels(math.Subtract(new[] { b, a })));
            // 10000 + 30000 + 30000 = 70000 clamps to 65535.
            Assert.Equal(65535, At(math.Add(new[] { a, b, b }), 0, 1));

            IImage c = SelvezaImageTests.Gradient(3, 1, 16, 101);
            // The scalar overloads change c in place: 101 * 1.5 = 151.5 comes back as 152.
            math.Multiply(c, 1.5);
            Assert.Equal(new[,] { { 0, 152, 303 } }, SelvezaImageTests.Pixels(c));
            // 152 - 200 clamps to 0, while 303 - 200 = 103.
            math.Subtract(c, 200);
            Assert.Equal(new[,] { { 0, 0, 103 } }, SelvezaImageTests.Pixels(c));
            // A 3x2 image added to a 3x1 image makes AddImage throw a plain Exception.
            Assert.Throws<Exception>(() => math.AddImage(ref a, ref c));

            var frame = new SBIGImage(1, 2);
            frame.PixelData[0] = 101; frame.PixelData[1] = 60000;
            // On a camera frame, 101 * 1.5 gives 151, so this overload drops the fraction where
            // the IImage one rounds; 60000 * 1.5 = 90000 clamps to 65535.
            math.Multiply(frame, 1.5);
            Assert.Equal(new ushort[] { 151, 65535 }, frame.PixelData);

            var channel = new ImageChannel16bpp();
            channel.LoadRowOrderedData(new ushort[] { 50, 150, 250, 350 }, 2, 2);
            // On a 16-bit channel, 50 - 100 clamps to 0; a channel with no data loaded throws
            // ArgumentNullException instead.
            math.Subtract(channel, 100);
            Assert.Equal(new[] { 0, 50, 150, 250 }, ChannelPixels(channel));
            Assert.Throws<ArgumentNullException>(() => math.Subtract(new ImageChannel16bpp(), 1));
        }

        [Fact]
        public void OverscanBiasImageConversionCropAndFocusMetricOnACameraFrame()
        {
            SBIGImage frame = new SBIGImage();
            // The driver, link, CCD info, exposure and readout mode are set before GrabImage,
            // which fills frame by reference.
            using (var camera = new Camera())
            {
                camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                camera.EstablishLink();
                camera.GetCCDInfo();
                camera.ExposureTime = 0.1;
                camera.ReadoutMode = 0x0A0A;
                camera.GrabImage(ref frame, SBIGDarkFrame.LightFrame, false);
                Assert.Equal(1000, ImageProcessingHelper.GetOverscanBiasValue(camera, frame, 10));
                Assert.True(ImageProcessingHelper.GetOverscanBiasValue(camera, frame, 5) > 1000);
            }

            IImage image = ImageProcessingHelper.SBIGImageToIImage(frame);
            Assert.Equal(new[] { 253, 355, 16, 65535 }, new[] { image.Width, image.Height, image.BitsPerPixel, (int)image.Data.MaxValue });
            // Conversion flips rows: frame row 5, column 7 (index 5 * 253 + 7) lands on image row
            // 354 - 5 = 349.
            Assert.Equal(frame.PixelData[5 * 253 + 7], At(image, 354 - 5, 7));

            image.FileName = "Chemi Blot_Cumulative";
            image.ImageMetadata = new SELVEZAImageMetadata();
            image.IsMarkerImage = image.HasMarkerImage = true;
            AcquireState state = ((ImageData)image.Data).Info.AcquireState;
            // The crop rectangle counts rows in frame order: Y = 20 skips frame rows 0 to 19, and
            // 20 + 335 = 355 reaches the full height.
            IImage cropped = ImageProcessingHelper.CropOverscanPixels(image, new Rectangle(0, 20, 253, 335));
            Assert.Equal(new[] { 253, 335 }, new[] { cropped.Width, cropped.Height });
            // the capture's completion goes on with the cropped image as the captured one
            Assert.Equal(new object[] { "Chemi Blot_Cumulative", image.ImageMetadata, 0.1, true, true, state },
                new object[] { cropped.FileName, cropped.ImageMetadata, cropped.ExpoTime, cropped.IsMarkerImage, cropped.HasMarkerImage, ((ImageData)cropped.Data).Info.AcquireState });
            // Frame row 20, column 0 (index 20 * 253) ends up as the last cropped row, 334, so the
            // flip carries through the crop.
            Assert.Equal(frame.PixelData[20 * 253], At(cropped, 334, 0));
            Assert.True(At(cropped, 334, 0) > 1000);

            // A 7x7 blur must at least halve the whole-image metric and lower the metric of the
            // 40x40 corner.
            double sharp = ImageProcessingHelper.GetFocusMetric(cropped);
            double corner = ImageProcessingHelper.GetFocusMetric(cropped, new Rectangle(0, 0, 40, 40));
            new FastGaussianFilter(new Size(7, 7)).Apply(cropped);
            Assert.True(ImageProcessingHelper.GetFocusMetric(cropped) < sharp / 2);
            Assert.True(ImageProcessingHelper.GetFocusMetric(cropped, new Rectangle(0, 0, 40, 40)) < corner);
            // A rectangle starting at x = 300, beyond the 253-pixel width, throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ImageProcessingHelper.GetFocusMetric(cropped, new Rectangle(300, 0, 40, 40)));

            // UVT leveling's rectangles count rows from the first scan line, where the flat overscan rows are
            Assert.Equal(0.0, ImageProcessingHelper.GetFocusMetric(image, new Rectangle(0, 0, 40, 20)));
            // Forty rows at the bottom of the uncropped image give a metric above zero, unlike the
            // flat rows.
            Assert.True(ImageProcessingHelper.GetFocusMetric(image, new Rectangle(0, image.Height - 40, 40, 40)) > 0);
        }

        [Fact]
        public void AddImageSums48BitComposites()
        {
            // The assertions show the first plane's values read back as blue, the second's as
            // green and the third's as red.
            IImage a = CompositeImage.Create(Filled(3, 2, 1), Filled(3, 2, 600), Filled(3, 2, 1002));
            IImage b = CompositeImage.Create(Filled(3, 2, 3), Filled(3, 2, 65000), Filled(3, 2, 2002));
            var sum = (ImageData)new ImageArithmetic().AddImage(ref a, ref b).Data;
            // Each plane is summed on its own: 1 + 3 = 4, 600 + 65000 clamps to 65535, and 1002 +
            // 2002 = 3004.
            Assert.Equal(new[] { 4, 65535, 3004 }, new[] { sum.GetBlueData(1, 2), sum.GetGreenData(1, 2), sum.GetRedData(1, 2) });
        }

        [Fact]
        public void MeanAndDespeckleFiltersTameAnOutlier()
        {
            var frame = new SBIGImage(5, 5);
            for (int i = 0; i < 25; i++) frame.PixelData[i] = 100;
            frame.PixelData[12] = 1000;
            // The centre's 3x3 mean is (8 * 100 + 1000) / 9 = 200, which also becomes the maximum,
            // while corner pixel 0 stays 100.
            SBIGImage mean = new Mean3x3Filter().ApplyFilter(frame);
            Assert.Equal(200, mean.PixelData[12]);
            Assert.Equal(200u, mean.MaximumIntensity());
            Assert.Equal(100, mean.PixelData[0]);

            IImage speckled = Filled(5, 5, 100);
            ((ImageData)speckled.Data).SetData(5000, 2, 2);
            ((ImageData)speckled.Data).SetData(160, 1, 2);
            // Execute works in place and returns the same instance; it replaces the 5000 spike
            // with 100 but keeps the milder 160 beside it.
            Assert.Same(speckled, new Despeckle3x3Filter().Execute(speckled, null));
            Assert.Equal(100, At(speckled, 2, 2));
            Assert.Equal(160, At(speckled, 1, 2));
            // A smooth ramp must pass through despeckling unchanged, compared against a freshly
            // built copy.
            IImage ramp = SelvezaImageTests.Gradient(5, 5, 16, 10);
            new Despeckle3x3Filter().Execute(ramp, null);
            Assert.Equal(SelvezaImageTests.Pixels(SelvezaImageTests.Gradient(5, 5, 16, 10)), SelvezaImageTests.Pixels(ramp));
        }

        /// <summary>
        /// Reads ImageBuffer as width * height ushort values in row order; the project must allow
        /// unsafe code.
        /// </summary>
        static int[] ChannelPixels(IImageChannel channel)
        {
            var values = new int[channel.ImageWidth * channel.ImageHeight];
            unsafe
            {
                ushort* p = (ushort*)channel.ImageBuffer;
                for (int i = 0; i < values.Length; i++) values[i] = p[i];
            }
            return values;
        }

        /// <summary>
        /// Makes a channel two pixels wide and one row high.
        /// </summary>
        static ImageChannel16bpp Channel(params ushort[] pixels)
        {
            var channel = new ImageChannel16bpp();
            channel.LoadRowOrderedData(pixels, 2, 1);
            return channel;
        }

        [Fact]
        public void ImagingLibraryChannelOperations()
        {
            ImageChannel16bpp a = Channel(1000, 60000), b = Channel(300, 10000);
            // Per-pixel subtraction clamps: 1000 - 1500 gives 0 and 60000 - 100 gives 59900.
            a.SubtractLocalData(new ushort[] { 1500, 100 });
            Assert.Equal(new[] { 0, 59900 }, ChannelPixels(a));
            // Subtraction takes later channels from the first: 0 - 300 clamps to 0, and 59900 -
            // 10000 = 49900.
            Assert.Equal(new[] { 0, 49900 }, ChannelPixels(new Subtraction().Execute(new IImageChannel[] { a, b })));
            Assert.Equal(new[] { 300, 65535 }, ChannelPixels(new Addition().Execute(new IImageChannel[] { a, b })));
            Assert.Equal(new[] { 750, 25000 }, ChannelPixels(new Multiply().Execute(b, 2.5)));
            var frames = new IImageChannel[] { Channel(10, 1), Channel(12, 2), Channel(11, 3), Channel(900, 4), Channel(0, 5), Channel(13, 6), Channel(14, 7), Channel(9, 8) };
            // For the first pixel, the expected 12 matches the mean without 900 and 0:
            // (10+12+11+13+14+9)/6 = 11.5, rounded up. The second pixel's values 1 to 8 give 5.
            Assert.Equal(new[] { 12, 5 }, ChannelPixels(new MultiChannelOutlierRemovalAverage().Execute(frames, null)));
            Assert.Equal(59900, new ImageChannelStatistics(a).MaximumIntensity());
            // An empty channel in the list makes Addition throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new Addition().Execute(new IImageChannel[] { a, new ImageChannel16bpp() }));
        }

        [Fact]
        public void ImageFileOpensMultiFrameTiffWithMetadata()
        {
            // A unique temp name keeps runs apart, and the finally block deletes the file even
            // when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "frames-" + Guid.NewGuid().ToString("N") + ".tif");
            try
            {
                using (Tiff tiff = Tiff.Open(path, "w"))
                {
                    // Each page is 3x2, 16-bit and LZW-compressed, with a model and a description
                    // naming the page; WriteDirectory closes the page so the next SetField calls
                    // start a new one.
                    for (int page = 0; page < 2; page++)
                    {
                        tiff.SetField(TiffTag.IMAGEWIDTH, 3);
                        tiff.SetField(TiffTag.IMAGELENGTH, 2);
                        tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                        tiff.SetField(TiffTag.ROWSPERSTRIP, 2);
                        tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                        tiff.SetField(TiffTag.MODEL, "STF8300_CAMERA");
                        tiff.SetField(TiffTag.IMAGEDESCRIPTION, "<Image Frame=\"" + page + "\"/>");
                        for (int row = 0; row < 2; row++)
                        {
                            var line = new byte[6];
                            // Packs three ushorts into 6 bytes in machine byte order: 1000 * page
                            // + row, then 40000 and 7.
                            Buffer.BlockCopy(new ushort[] { (ushort)(1000 * page + row), 40000, 7 }, 0, line, 0, 6);
                            tiff.WriteScanline(line, row);
                        }
                        tiff.WriteDirectory();
                    }
                }

                var file = new ImageFile();
                file.OpenFile(path);
                Assert.Equal(2, file.ImageFrames.Count);
                Assert.Equal("<Image Frame=\"1\"/>", file.ImageFrames[1].Metadata.Comment);
                Assert.Equal("STF8300_CAMERA", file.ImageFrames[0].Metadata.CameraModel);
                // Page 1's scanlines were 1000 then 1001, yet the channel starts with 1001, so
                // ImageFile puts the file's last scanline in row 0.
                Assert.Equal(new[] { 1001, 40000, 7, 1000, 40000, 7 }, ChannelPixels(file.ImageFrames[1].ImageChannels[0]));
            }
            finally
            {
                File.Delete(path);
            }
            // Once the file is deleted, OpenFile reports the missing path as ArgumentException.
            Assert.Throws<ArgumentException>(() => new ImageFile().OpenFile(path));
        }

        [Fact]
        public void ImageFileSavesChannelRowZeroAsSelvezaFirstScanLine()
        {
            string path = Path.Combine(Path.GetTempPath(), "master-" + Guid.NewGuid().ToString("N") + ".tif");
            try
            {
                var channel = new ImageChannel16bpp();
                // The channel rows are {100,200}, {300,400}, {500,600}: width 2, height 3.
                channel.LoadRowOrderedData(new ushort[] { 100, 200, 300, 400, 500, 600 }, 2, 3);
                var file = new ImageFile();
                file.AddImageFrame(new ImageFrame(channel));
                file.WriteFile(path, Compression.NONE);

                IImage image = new ImageReader().Load(path);
                // The reader lists the channel's rows in reverse, while ImageFile below returns
                // them unchanged, so code that mixes the two must expect flipped rows.
                Assert.Equal(new[,] { { 500, 600 }, { 300, 400 }, { 100, 200 } }, SelvezaImageTests.Pixels(image));
                var reopened = new ImageFile();
                reopened.OpenFile(path);
                Assert.Equal(new[] { 100, 200, 300, 400, 500, 600 }, ChannelPixels(reopened.ImageFrames[0].ImageChannels[0]));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
