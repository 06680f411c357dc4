/*
 * Tests the image library by building images with known pixels, putting them through writer,
 * reader, compositing, buffer import, copy, clone, paste, resize, display copy and flat-field
 * calibration, and then comparing the pixels that come out. The second class checks the tonal
 * adjustment settings, image info and state XML, metadata cloning and serialisation, and the
 * general string validators. xUnit creates a new instance for every test, so each class's
 * constructor gives each test its own empty temp folder, and Dispose deletes that folder
 * recursively. Gradient and Pixels are the shared helpers: one writes a predictable pattern, the
 * other reads an image back into a row-major array that Assert.Equal can compare whole.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Prinetix.SharedLibrary.General;
using SELVEZA.Image;
using SELVEZA.Image.Exceptions;
using SELVEZA.Image.Operations;
using Xunit;
using Image = SELVEZA.Image.Image;

namespace Prinetix.Tests
{
    public class SelvezaImageTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in "N" format gives 32 hex digits with no hyphens, so test instances never
        /// share a folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "selveza-" + Guid.NewGuid().ToString("N"));

        public SelvezaImageTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Sets each pixel to its row-major index times step, so pixel (r, c) holds (r * width + c)
        /// * step. The caller must choose step so the last pixel, (width * height - 1) * step, fits
        /// the bit depth. A step of 0 gives an all-zero image that the caller then fills by hand.
        /// </summary>
        internal static IImage Gradient(int width, int height, int bitsPerPixel, int step)
        {
            IImage image = new ImageReader().CreateImage(width, height, bitsPerPixel, ImageKind.GrayScale);
            var data = (ImageData)image.Data;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    data.SetData((r * width + c) * step, r, c);
            return image;
        }

        /// <summary>
        /// Copies the image into a [row, column] array sized Height x Width, so one Assert.Equal on
        /// two results checks both the dimensions and every pixel.
        /// </summary>
        internal static int[,] Pixels(IImage image)
        {
            var data = (ImageData)image.Data;
            var pixels = new int[image.Height, image.Width];
            for (int r = 0; r < image.Height; r++)
                for (int c = 0; c < image.Width; c++)
                    pixels[r, c] = data.GetData(r, c);
            return pixels;
        }

        [Fact]
        public void SaveAndLoadTiffOf8And16BitsKeepsPixels()
        {
            var writer = new ImageWriter();
            foreach (int bits in new[] { 8, 16 })
            {
                // The steps keep the largest value in range. For 8 bits the last of 35 pixels is
                // 34 * 7 = 238, which is at most 255. For 16 bits it is 34 * 1800 = 61200, which
                // is at most 65535.
                IImage image = Gradient(7, 5, bits, bits == 8 ? 7 : 1800);
                foreach (bool compressed in new[] { true, false })
                {
                    // Each pass writes its own file, for example "16-False.tif", so the four saves
                    // never overwrite each other.
                    string path = Path.Combine(_dir, bits + "-" + compressed + ".tif");
                    Assert.True(writer.Save(image, path, compressed));
                    // A successful save also stores the target path as the image's FileName.
                    Assert.Equal(path, image.FileName);
                    IImage loaded = new ImageReader().Load(path);
                    // The four properties are packed into one array so that one failure reports
                    // all of them together.
                    Assert.Equal(new object[] { 7, 5, bits, path }, new object[] { loaded.Width, loaded.Height, loaded.BitsPerPixel, loaded.FileName });
                    Assert.Equal(Pixels(image), Pixels(loaded));
                    // MaxValue is expected to be the full range of the depth, 2^bits - 1, and not
                    // the largest pixel actually stored.
                    Assert.Equal(bits == 8 ? 255 : 65535, loaded.Data.MaxValue);
                }
            }
            // An unsupported extension makes Save return false instead of throwing.
            Assert.False(writer.Save(Gradient(2, 2, 16, 1), Path.Combine(_dir, "a.png"), false));
        }

        [Fact]
        public void SaveAndLoadUnderAFolderPathWrittenWithBackslashes()
        {
            // the imaging system builds its folders with '\' (Prinetix\<app>\Masters)
            string folder = _dir + "\\Masters";
            Directory.CreateDirectory(folder);
            string path = folder + "\\Flat_1x3x1x1.tif";
            Assert.True(new ImageWriter().Save(Gradient(3, 2, 16, 100), path, false));
            // Path.Combine checks for a real Masters subfolder. Where '\' is not a directory
            // separator, this passes only if the backslashes in the path end up as folder
            // separators and not as characters in one long file name.
            Assert.True(File.Exists(Path.Combine(_dir, "Masters", "Flat_1x3x1x1.tif")));
            // Gradient always produces the same pixels, so a second call stands in for the saved
            // image.
            Assert.Equal(Pixels(Gradient(3, 2, 16, 100)), Pixels(new ImageReader().Load(path)));
        }

        [Fact]
        public void CompositeOf16BitChannelsSavesAndLoadsAs48BitRgb()
        {
            // Pixel (1, 1) has index 1 * 4 + 1 = 5, so the three channels hold 500, 1000 and 1500
            // there.
            IImage blue = Gradient(4, 3, 16, 100), green = Gradient(4, 3, 16, 200), red = Gradient(4, 3, 16, 300);
            // The channels are passed to Create in blue, green, red order.
            IImage rgb = CompositeImage.Create(blue, green, red);
            // Three 16-bit channels give 48 bits per pixel.
            Assert.Equal(48, rgb.BitsPerPixel);
            var data = (ImageData)rgb.Data;
            // FreeImage's red is the first component, which ImageData reads as blue (B,G,R order)
            Assert.Equal(new[] { 500, 1000, 1500 }, new[] { data.GetBlueData(1, 1), data.GetGreenData(1, 1), data.GetRedData(1, 1) });
            Assert.True(data.Info.BlueChannelExists);

            string path = Path.Combine(_dir, "rgb.tif");
            new ImageWriter().Save(rgb, path, true);
            var loaded = (ImageData)new ImageReader().Load(path).Data;
            Assert.Equal(new[] { 500, 1000, 1500 }, new[] { loaded.GetBlueData(1, 1), loaded.GetGreenData(1, 1), loaded.GetRedData(1, 1) });
            // The largest sample in any channel is the last red pixel, 11 * 300 = 3300.
            Assert.Equal(3300u, loaded.GetMaximumIntensity());

            // A channel whose size differs (3 x 3 against 4 x 3) makes Create return null.
            Assert.Null(CompositeImage.Create(blue, Gradient(3, 3, 16, 1), null));
            // Giving red an offset of one column leaves an overlap of 4 - 1 = 3 columns by 3 rows.
            // The null third channel is accepted by this overload.
            IImage cropped = CompositeImage.Create(red, new Point(1, 0), green, Point.Empty, null, Point.Empty);
            Assert.Equal(new[] { 3, 3 }, new[] { cropped.Width, cropped.Height });
        }

        [Fact]
        public void JpegSavedFromBitmapLoadsAs24Bit_AndBitmapTiffSaves()
        {
            string jpeg = Path.Combine(_dir, "gel.jpg"), tiff = Path.Combine(_dir, "gel.tif");
            // A single flat colour keeps JPEG's lossy error small at every pixel.
            using (var bitmap = new Bitmap(16, 8, PixelFormat.Format24bppRgb))
            {
                for (int x = 0; x < 16; x++)
                    for (int y = 0; y < 8; y++)
                        bitmap.SetPixel(x, y, Color.FromArgb(200, 100, 50));
                var writer = new ImageWriter();
                Assert.True(writer.Save(bitmap, jpeg));
                Assert.True(writer.SaveBitmapAsTiff(bitmap, tiff, false));
                // SaveBitmapAsTiff returns false for a path that does not end in .tif.
                Assert.False(writer.SaveBitmapAsTiff(bitmap, Path.Combine(_dir, "gel.bmp"), false));
            }
            IImage image = new ImageReader().Load(jpeg);
            Assert.Equal(new[] { 16, 8, 24 }, new[] { image.Width, image.Height, image.BitsPerPixel });
            var data = (ImageData)image.Data;
            // The tolerance of 4 absorbs JPEG loss. The bitmap's red (200) and blue (50) are read
            // back through GetRedData and GetBlueData, without the channel swap that applies to
            // composites.
            Assert.InRange(data.GetRedData(3, 3), 196, 204);
            Assert.InRange(data.GetBlueData(3, 3), 46, 54);
            Assert.Equal(16, new ImageReader().Load(tiff).Width);
        }

        [Fact]
        public void LoadRejectsUnknownTypesAndDepths()
        {
            var reader = new ImageReader();
            // Assert.Throws requires the exact type. Loading a missing .bmp is expected to throw a
            // plain Exception that wraps a NotSupportedException.
            Assert.IsType<NotSupportedException>(Assert.Throws<Exception>(() => reader.Load(Path.Combine(_dir, "a.bmp"))).InnerException);
            string rgba = Path.Combine(_dir, "rgba.tif");
            // A 32-bit ARGB TIFF written by System.Drawing is a depth that Load rejects with the
            // message checked below.
            using (var bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
                bitmap.Save(rgba, ImageFormat.Tiff);
            Assert.Equal("Unsupported Bits per pixels", Assert.Throws<Exception>(() => reader.Load(rgba)).Message);
            // CreateImage does not accept 12 bits per pixel.
            Assert.Throws<ImageException>(() => reader.CreateImage(4, 4, 12, ImageKind.GrayScale));
        }

        [Fact]
        public void CreateImageFromBufferCropsAndFlips()
        {
            // a 4 x 3 source of 16-bit pixels valued 10 * row + column
            ushort[] source = new ushort[12];
            // For i = 6, the row is 6 / 4 = 1 and the column is 6 % 4 = 2, so the value is 12.
            for (int i = 0; i < 12; i++) source[i] = (ushort)(10 * (i / 4) + i % 4);
            // Pinning keeps the garbage collector from moving the array while the reader works
            // through the raw pointer. The finally block unpins it.
            var handle = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                var reader = new ImageReader();
                IntPtr ptr = handle.AddrOfPinnedObject();
                IImage plain = reader.CreateImageFromBuffer(new Size(4, 3), 16, ImageKind.Grayscale, new Rectangle(1, 1, 2, 2), false, false, ptr);
                // the first source row becomes the bottom row of the bottom-up image
                Assert.Equal(new[,] { { 21, 22 }, { 11, 12 } }, Pixels(plain));
                // Rectangle (1, 1, 2, 2) selects the source values 11, 12 and 21, 22. With both
                // flips set, the rows and columns of the plain result are both reversed.
                IImage flipped = reader.CreateImageFromUshortBuffer(new Size(4, 3), 16, ImageKind.Grayscale, new Rectangle(1, 1, 2, 2), true, true, ptr);
                Assert.Equal(new[,] { { 12, 11 }, { 22, 21 } }, Pixels(flipped));
                // All the selected values are below 256, so an 8-bit target is expected to keep
                // them unscaled.
                IImage eightBit = reader.CreateImageFromUshortBuffer(new Size(4, 3), 8, ImageKind.Grayscale, new Rectangle(1, 1, 2, 2), true, true, ptr);
                Assert.Equal(new[,] { { 12, 11 }, { 22, 21 } }, Pixels(eightBit));

                // Column 3 plus a width of 2 reaches past the 4-column source.
                Assert.Throws<ImageException>(() => reader.CreateImageFromBuffer(new Size(4, 3), 16, ImageKind.Grayscale, new Rectangle(3, 0, 2, 2), false, false, ptr));
                // The ushort variant rejects a 48-bit RGB target.
                Assert.Throws<ImageException>(() => reader.CreateImageFromUshortBuffer(new Size(4, 3), 48, ImageKind.RGB, new Rectangle(0, 0, 1, 1), false, false, ptr));
                Assert.Throws<ImageException>(() => reader.CreateImageFromBuffer(new Size(4, 3), 16, ImageKind.Grayscale, new Rectangle(0, 0, 1, 1), false, false, IntPtr.Zero));
            }
            finally
            {
                handle.Free();
            }
        }

        [Fact]
        public void CopyRectCloneResizePasteAndDisplayCopy()
        {
            // Pixel (r, c) holds (6r + c) * 1000.
            IImage image = Gradient(6, 4, 16, 1000);
            image.ImageMetadata = new SELVEZAImageMetadata { Application = "DNA" };
            // The rectangle's X is the column and its Y the row, so it takes columns 2 to 4 of
            // rows 1 and 2. That gives (8..10) * 1000 and (14..16) * 1000.
            IImage rect = image.CopyRect(new Rectangle(2, 1, 3, 2));
            Assert.Equal(new[,] { { 8000, 9000, 10000 }, { 14000, 15000, 16000 } }, Pixels(rect));

            // The clone must have its own pixel buffer and its own metadata object. Writing 1 into
            // the clone leaves the original's 0.
            var clone = (IImage)image.Clone();
            ((ImageData)clone.Data).SetData(1, 0, 0);
            Assert.Equal(0, ((ImageData)image.Data).GetData(0, 0));
            Assert.Equal("DNA", clone.ImageMetadata.Application);
            Assert.NotSame(image.ImageMetadata, clone.ImageMetadata);

            ((ImageData)clone.Data).Paste(rect, new Rectangle(0, 0, 3, 2));
            // The rectangle is pasted at (0, 0), so the clone's pixel (1, 1) gets the rectangle's
            // (1, 1), which is 15000.
            Assert.Equal(15000, ((ImageData)clone.Data).GetData(1, 1));
            ((ImageData)clone.Data).ResetZero();
            // ResetZero clears every pixel, so the maximum drops to 0.
            Assert.Equal(0u, ((ImageData)clone.Data).GetMaximumIntensity());

            // A width of 0 is rejected.
            clone.Resize(new Size(3, 2));
            Assert.Equal(new[] { 3, 2 }, new[] { clone.Width, clone.Height });
            Assert.Throws<ImageException>(() => clone.Resize(new Size(0, 2)));
            ((ImageData)clone.Data).FIBitmap = new FreeImageAPI.FreeImageBitmap(5, 4, PixelFormat.Format16bppGrayScale);
            // Assigning a new FreeImage bitmap changes the reported size. BufferSize counts padded
            // scan lines: 5 pixels * 2 bytes = 10 bytes, rounded up to 12, times 4 rows gives 48.
            Assert.Equal(new[] { 5, 4, 48 }, new[] { clone.Width, clone.Height, (int)((ImageData)clone.Data).BufferSize });

            // the LUT copy: identity table, 8-bit and 24-bit display buffers take the high byte
            ushort[] identity = new ushort[65536];
            for (int i = 0; i < identity.Length; i++) identity[i] = (ushort)i;
            // The strides are 4-byte multiples. Six 8-bit pixels need 6 bytes, padded to 8. Six
            // 24-bit pixels need 18 bytes, padded to 20. Each buffer holds 4 rows.
            byte[] gray = new byte[8 * 4], colour = new byte[20 * 4];
            var data = (ImageData)image.Data;
            var gh = GCHandle.Alloc(gray, GCHandleType.Pinned);
            var ch = GCHandle.Alloc(colour, GCHandleType.Pinned);
            try
            {
                var all = new Rectangle(0, 0, 6, 4);
                data.CopyRectToBuffer(all, gh.AddrOfPinnedObject(), all, all.Size, ImageKind.GrayScale, 8, 8, identity, identity, identity);
                // Null tables are passed for the colour copy, and it is expected to give the same
                // high byte as the identity table.
                data.CopyRectToBuffer(all, ch.AddrOfPinnedObject(), all, all.Size, ImageKind.RGB, 24, 20, null, null, null);
            }
            finally
            {
                gh.Free();
                ch.Free();
            }
            // image row 0 is the last scan line; pixel (0, 5) is 5000, whose high byte is 19
            Assert.Equal(19, gray[3 * 8 + 5]);
            // Byte 60 starts the last scan line (3 * 20). Column 5 covers bytes 15 to 17, and all
            // three components of a grey pixel are equal.
            Assert.Equal(new byte[] { 19, 19, 19 }, new[] { colour[60 + 15], colour[60 + 16], colour[60 + 17] });
        }

        [Fact]
        public void FlatFieldCalibrateCorrectsInPlace()
        {
            // A step of 0 gives all-zero images, whose pixels are then set explicitly.
            IImage src = Gradient(2, 1, 16, 0), flat = Gradient(2, 1, 16, 0);
            ((ImageData)src.Data).SetData(1000, 0, 0); ((ImageData)src.Data).SetData(1000, 0, 1);
            ((ImageData)flat.Data).SetData(100, 0, 0); ((ImageData)flat.Data).SetData(300, 0, 1);
            Assert.True(FlatFieldCalibrate.Apply(src, flat, false));
            // The flat's mean is 200. The expected values match scaling each pixel by that mean
            // over the flat pixel: 1000 * 200 / 100 = 2000 and 1000 * 200 / 300 ≈ 667.
            Assert.Equal(new[,] { { 2000, 667 } }, Pixels(src));
            Assert.True(FlatFieldCalibrate.Apply(src, flat, true));
            // With true the step is undone: 2000 * 100 / 200 = 1000, and 667 * 300 / 200 = 1000.5,
            // which comes back as 1000.
            Assert.Equal(new[,] { { 1000, 1000 } }, Pixels(src));
            // A flat of a different size makes Apply return false.
            Assert.False(FlatFieldCalibrate.Apply(src, Gradient(3, 1, 16, 1), false));
        }
    }

    public class SelvezaSettingsTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "selveza-" + Guid.NewGuid().ToString("N"));

        public SelvezaSettingsTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void TonalAdjustmentDistributesOverallAndRebuildsFromChannels()
        {
            var adjust = new ColorTonalAdjustment();
            // Called without a channel, SetBlackWhite reaches the colour channels as well, so red
            // reads the same values.
            adjust.SetBlackWhite(0.2, 0.8);
            Assert.Equal(new[] { 0.2, 0.8 }, new[] { adjust.Black(ColorTonalAdjustment.Channels.ImageChannelRed), adjust.White(ColorTonalAdjustment.Channels.ImageChannelRed) });

            adjust.SetBlackWhite(0.3, 0.6, ColorTonalAdjustment.Channels.ImageChannelBlue);
            // Changing blue alone leaves the overall levels as they were.
            Assert.Equal(new[] { 0.2, 0.8 }, new[] { adjust.Black(ColorTonalAdjustment.Channels.ImageChannelOverall), adjust.White(ColorTonalAdjustment.Channels.ImageChannelOverall) });

            adjust.SetGamma(2.0);
            adjust.SetGamma(1.4, ColorTonalAdjustment.Channels.ImageChannelGreen);
            Assert.Equal(2.0, adjust.Gamma(ColorTonalAdjustment.Channels.ImageChannelRed));
            // After a channel change, the overall gamma reads as the mean of the channels: (2.0 +
            // 1.4 + 2.0) / 3 = 1.8.
            Assert.Equal(1.8, adjust.Gamma(ColorTonalAdjustment.Channels.ImageChannelOverall), 10);

            adjust.SetNegative(ColorTonalAdjustment.Channels.ImageChannelOverall);
            Assert.True(adjust.Negative(ColorTonalAdjustment.Channels.ImageChannelGreen));
            // Inverting blue's 0.3 to 0.6 mirrors and swaps the ends: black becomes 1 - 0.6 = 0.4
            // and white becomes 1 - 0.3 = 0.7.
            Assert.Equal(0.4, adjust.Black(ColorTonalAdjustment.Channels.ImageChannelBlue), 10);
            Assert.Equal(0.7, adjust.White(ColorTonalAdjustment.Channels.ImageChannelBlue), 10);

            adjust.SetAutoLevelsAdjustment(new AutoLevelsAdjustment { Enabled = true, Black = 0.01, White = 0.98 });
            Assert.True(adjust.AutoLevelEnabled(ColorTonalAdjustment.Channels.ImageChannelBlue));
            // The auto-levels white of 0.98 is stored per channel as 1 - 0.98 = 0.02.
            Assert.Equal(0.02, adjust.AutoWhite(ColorTonalAdjustment.Channels.ImageChannelRed), 10);
            adjust.SetAutoLevelsEnable(false, ColorTonalAdjustment.Channels.ImageChannelRed);
            // Disabling one channel is enough for the overall setting to read as disabled.
            Assert.False(adjust.AutoLevelEnabled(ColorTonalAdjustment.Channels.ImageChannelOverall));

            var copy = new ColorTonalAdjustment(adjust);
            // The copy constructor and Equals compare by value, so one changed gamma makes them
            // unequal.
            Assert.True(copy.Equals(adjust));
            copy.SetGamma(1.0, ColorTonalAdjustment.Channels.ImageChannelRed);
            Assert.False(copy.Equals(adjust));

            double overallGamma = adjust.Gamma(ColorTonalAdjustment.Channels.ImageChannelOverall);
            adjust.CopyOverallToChannels();
            adjust.SetGamma(overallGamma + 0.5, ColorTonalAdjustment.Channels.ImageChannelGreen);
            // CopyOverallToChannels sets each channel to the overall value, so a later change to
            // green leaves red at that copy.
            Assert.Equal(overallGamma, adjust.Gamma(ColorTonalAdjustment.Channels.ImageChannelRed), 10);
        }

        [Fact]
        public void ImageInfoAndStateRoundTripThroughXml()
        {
            string image = Path.Combine(_dir, "gel.tif");
            // The info is saved next to the image in a file with the same name and an .xml
            // extension.
            var info = new ImageInfoManager { ImageInformationFile = image };
            info.SetProperty("Exposure", 1.5);
            info.SetProperty("Bins", new[] { 2, 4 });
            info.SetProperty("Kind", ImageKind.RGB);
            info.Save();
            Assert.True(File.Exists(Path.Combine(_dir, "gel.xml")));

            var loaded = new ImageInfoManager(image);
            // The second argument is the fallback value, and its type sets the type returned. An
            // enum fallback has to be cast to Enum.
            Assert.Equal(1.5, loaded.GetProperty("Exposure", 0.0));
            Assert.Equal(new[] { 2, 4 }, loaded.GetProperty("Bins", new int[0]));
            Assert.Equal(ImageKind.RGB, loaded.GetProperty("Kind", (Enum)ImageKind.Unknown));
            Assert.Equal(7, loaded.GetProperty("Missing", 7));
            // Clone carries over the properties already loaded.
            Assert.Equal(1.5, ((ImageInfoManager)loaded.Clone()).GetProperty("Exposure", 0.0));

            File.WriteAllText(Path.Combine(_dir, "gel.xml"), "<Info><Profile>");
            // A truncated file does not make the constructor throw. The stored value is lost and
            // the fallback comes back.
            Assert.Equal(0.0, new ImageInfoManager(image).GetProperty("Exposure", 0.0));
            // The earlier instance still holds its values, so saving it overwrites the broken
            // file.
            info.Save();
            Assert.Equal(1.5, new ImageInfoManager(image).GetProperty("Exposure", 0.0));

            var doc = new XmlDocument();
            XmlElement state = new ImageState(true, false, ImageKind.RGB).ToXmlElement(doc);
            // The enum is written as its number, and the two flags as 1 or 0 in the order
            // Modified, Negative.
            Assert.Equal("<ImageState><ImageKind>3</ImageKind><Modified>1</Modified><Negative>0</Negative></ImageState>", state.OuterXml);
            var readBack = (ImageState)new ImageState().FromXmlElement(state);
            Assert.Equal(state.OuterXml, readBack.ToXmlElement(doc).OuterXml);
        }

        [Fact]
        public void ImageMetadataClonesAndSerialises()
        {
            var meta = new SELVEZAImageMetadata { Application = "Protein", ExposureTime = 2.5, AutoContrast = true };
            var clone = (SELVEZAImageMetadata)meta.Clone();
            Assert.Equal(new object[] { "Protein", 2.5, true }, new object[] { clone.Application, clone.ExposureTime, clone.AutoContrast });
            var stream = new MemoryStream();
            // BinaryFormatter can only round-trip the metadata if the type is marked serialisable.
            new BinaryFormatter().Serialize(stream, meta);
            stream.Position = 0;
            var back = (SELVEZAImageMetadata)new BinaryFormatter().Deserialize(stream);
            Assert.Equal("Protein", back.Application);
        }

        [Fact]
        public void GeneralValidatorsAndFileNames()
        {
            Assert.True(General.IsAlpha("Gel") && !General.IsAlpha("Gel1"));
            // Zero and decimals are not natural numbers.
            Assert.True(General.IsNaturalNumber("12") && !General.IsNaturalNumber("0") && !General.IsNaturalNumber("1.5"));
            Assert.True(General.IsInteger("-3") && !General.IsInteger("3-"));
            Assert.True(General.IsNumber("-1.25") && !General.IsNumber("1.2.5"));
            // A number with no digit before the point counts as positive.
            Assert.True(General.IsPositiveNumber(".5") && !General.IsPositiveNumber("-5"));
            Assert.True(General.IsValidFileName("gel 1.tif"));
            // Reserved device names such as COM1 and NUL are rejected even with an extension or in
            // lower case, and '*' is not allowed.
            Assert.False(General.IsValidFileName("COM1.tif") || General.IsValidFileName("a*b") || General.IsValidFileName("nul"));
            // Reserved COM names only run from 1 to 9, so COM0 is a normal name.
            Assert.True(General.IsValidFileName("COM0.tif"));
            Assert.Equal(new[] { "A", "Y", "AB" }, new[] { General.Numeric2Character(1), General.Numeric2Character(25), General.Numeric2Character(28) });
            // The letters count in bijective base 26: 26 is Z, 27 is AA, 52 is AZ, 702 (26 * 26 +
            // 26) is ZZ and 703 is AAA.
            Assert.Equal(new[] { "Z", "AZ", "ZZ", "AAA" }, new[] { General.Numeric2Character(26), General.Numeric2Character(52), General.Numeric2Character(702), General.Numeric2Character(703) });
            Assert.Equal("123", General.RemoveChars("a1b2c3"));
        }
    }
}
