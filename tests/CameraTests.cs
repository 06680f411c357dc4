/*
 * Exercises the camera wrapper and the image type against the simulated SBIG driver. Pixel levels
 * are checked against the model bias + dark × t + flux × t, rounded by Adu and located through
 * SensorPixel. CameraTests opens the driver, establishes the link and reads CCD info in its
 * constructor, so every test starts connected, and Dispose closes it again. Tests that dispose
 * early do so to check calls made on a closed driver. SBIGImageTests works on images built in
 * memory and uses a fresh temporary directory per test instance for file round trips.
 */
using System;
using System.IO;
using System.Threading;
using Prinetix.CameraLib;
using Xunit;

namespace Prinetix.Tests
{
    // Runs Camera against the SBIG driver stand-in (stubs/SBIGUDrv), which simulates one STF-8300-class camera
    // of 3552 x 2532 pixels whose last 200 columns are overscan: bias 1000, dark 20 ADU/s, light flux(x, y) ADU/s
    // per unbinned pixel.
    public class CameraTests : IDisposable
    {
        /// <summary>
        /// One camera per test instance; xUnit builds a new instance for each test, so each test
        /// opens and closes the driver once.
        /// </summary>
        readonly Camera _camera = new Camera();

        /// <summary>
        /// The order matters: the driver is opened before the link is established, and GetCCDInfo
        /// has to return NO_ERROR before any test reads the camera type or frame sizes.
        /// </summary>
        public CameraTests()
        {
            _camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
            _camera.EstablishLink();
            Assert.Equal(CameraError.NO_ERROR, _camera.GetCCDInfo());
        }

        public void Dispose()
        {
            _camera.Dispose();
        }

        // The A/D value of a level: rounded half up.
        static double Adu(double level)
        {
            // Example: 1000 + 20 × 0.05 + 212 × 0.05 = 1011.6, and Floor(1012.1) gives 1012; an
            // exact half such as 131.5 goes up to 132.
            return Math.Floor(level + 0.5);
        }

        /// <summary>
        /// Light rate per unbinned pixel: 200 plus x + y, plus 400 on every other 16 × 16 block in
        /// a checkerboard. Flux(5, 7) = 212 since both coordinates fall in block 0; Flux(20, 10) =
        /// 630 because 20 &gt;&gt; 4 = 1 makes the block sum odd.
        /// </summary>
        static double Flux(int x, int y)
        {
            return 200.0 + 400.0 * (((x >> 4) + (y >> 4)) & 1) + x + y;
        }

        // Camera rotates the read-out frame left: image (row r, col c) is sensor (row c, col width - 1 - r).
        static ushort SensorPixel(SBIGImage image, int sensorRow, int sensorCol)
        {
            // The image is as tall as the sensor is wide, so sensor column c maps to image row
            // Height − 1 − c and sensor row r maps to image column r. For the full frame, sensor
            // (row 7, col 5) lands at index 3546 × 2532 + 7.
            return image.PixelData[(image.Height - 1 - sensorCol) * image.Width + sensorRow];
        }

        SBIGImage Grab(SBIGDarkFrame frame, double seconds, ushort readoutMode)
        {
            // Exposure time and readout mode are set on the camera itself, so they carry over to
            // later grabs and to calls such as GetFullFrame in the same test.
            _camera.ExposureTime = seconds;
            _camera.ReadoutMode = readoutMode;
            var image = new SBIGImage();
            _camera.GrabImage(ref image, frame, false);
            return image;
        }

        [Fact]
        public void Connect_IdentifiesCameraAndFormatsInfo_DisposeClosesDriver()
        {
            Assert.Equal(CameraType.STF8300_CAMERA, _camera.CameraType);
            Assert.Equal(0.09, _camera.MinExposureTime);
            string info;
            Assert.Equal(CameraError.NO_ERROR, _camera.GetFormattedCameraInfo(out info));
            Assert.Contains("STF-8300 with ABG", info);
            Assert.Contains("Number of Pixels:\t\t3552 x 2532", info);
            Assert.Contains("SBIGCam Class:", info);
            int width, height;
            // With mode 0x020A the full frame keeps its 3552 width and halves the 2532 height to
            // 1266.
            _camera.ReadoutMode = 0x020A;
            _camera.GetFullFrame(out width, out height);
            Assert.Equal(new[] { 3552, 1266 }, new[] { width, height });

            // After Dispose, a second CloseDriver reports DRIVER_NOT_OPEN, which shows that
            // Dispose closed the driver.
            _camera.Dispose();
            Assert.Equal(CameraError.DRIVER_NOT_OPEN, _camera.CloseDriver());
            // Every Camera closes the one driver when disposed or finalized, so each is disposed while the driver is closed.
            using (var ethernet = new Camera())
            {
                // Ethernet is refused with BAD_PARAMETER, and the thrown exception carries the
                // driver's error code.
                var ex = Assert.Throws<CameraException>(() => ethernet.OpenDriver(SBIG_DEVICE_TYPE.DEV_ETH));
                Assert.Equal(CameraError.BAD_PARAMETER, ex.CameraError);
            }
        }

        [Fact]
        public void GrabImage_LightFrameLevelsFollowExposureAndBinning()
        {
            // 0.05 s is below the 0.09 s MinExposureTime, yet the light frame is accepted. The
            // read-out comes back rotated: 3552 rows by 2532 columns.
            SBIGImage shortImage = Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 0);
            Assert.Equal(3552, shortImage.Height);
            Assert.Equal(2532, shortImage.Width);
            // Sensor (row 7, col 5): 1000 + 1 + 212 × 0.05 = 1011.6, which rounds to 1012.
            Assert.Equal(Adu(1000 + 20 * 0.05 + Flux(5, 7) * 0.05), SensorPixel(shortImage, 7, 5));
            Assert.Equal("SBIG STF-8300M", shortImage.CameraModel.TrimEnd('\0'));
            Assert.Equal(0.0054, shortImage.PixelWidth, 6);

            int shutterOpened = 0;
            // Subscribed only now, so the count covers the Open grab alone; exactly one shutter
            // opening is expected for it.
            _camera.ShutterOpened += () => shutterOpened++;
            SBIGImage longImage = Grab(SBIGDarkFrame.Open, 0.2, 0);
            Assert.Equal(1, shutterOpened);
            // Four times the exposure raises the mean by more than 50 ADU.
            Assert.True(longImage.GetAveragePixelValue() > shortImage.GetAveragePixelValue() + 50);

            // Mode 0x030A bins 3 × 3: 3552 / 3 = 1184 rows and 2532 / 3 = 844 columns.
            SBIGImage binned = Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 0x030A);
            Assert.Equal(1184, binned.Height);
            Assert.Equal(844, binned.Width);
            // Index 0 is image row 0, column 0, which maps to the last sensor column. That lies
            // inside the 200 overscan columns, so only the bias of 1000 is read.
            Assert.Equal(1000, binned.PixelData[0]);
            Assert.Equal(0x030A, binned.ReadoutMode);
            // Binned sensor (row 1, col 2) starts at unbinned (6, 3). The expected level counts
            // nine times that pixel's flux but bias and dark only once: 1001 + 209 × 9 × 0.05 =
            // 1095.05, which rounds to 1095.
            Assert.Equal(Adu(1000 + 20 * 0.05 + Flux(6, 3) * 9 * 0.05), SensorPixel(binned, 1, 2));
        }

        [Fact]
        public void GrabImage_DarkFrameIsBiasAndDarkAlsoSubtractsIt()
        {
            // A dark frame taken without the shutter holds the bias plus 20 × 0.05 = 1 ADU of dark
            // current. That 1001 is expected as both the mean and the maximum.
            SBIGImage dark = Grab(SBIGDarkFrame.DarkWithoutShutter, 0.05, 0);
            Assert.Equal(1001, dark.GetAveragePixelValue());
            Assert.Equal(1001u, dark.MaximumIntensity());

            SBIGImage both = Grab(SBIGDarkFrame.DARK_ALSO, 0.05, 0);
            // Bias and dark cancel and 100 is added back: at sensor (10, 20), 100 + 630 × 0.05 =
            // 131.5, which rounds to 132.
            Assert.Equal(Adu(100 + Flux(20, 10) * 0.05), SensorPixel(both, 10, 20));
            Assert.Equal("R", both.History);
        }

        [Fact]
        public void GrabImage_SubFrameAndBinnedModes()
        {
            // Sub-frame at sensor left 10, top 20, 30 wide and 40 high; after rotation the image
            // is 30 rows by 40 columns.
            _camera.SetSubFrame(10, 20, 30, 40);
            SBIGImage sub = Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 0);
            Assert.Equal(30, sub.Height);
            Assert.Equal(40, sub.Width);
            // The sub-frame's first pixel is sensor (x 10, y 20): 1001 + 630 × 0.05 = 1032.5,
            // which rounds to 1033.
            Assert.Equal(Adu(1000 + 1 + Flux(10, 20) * 0.05), SensorPixel(sub, 0, 0));
            int left = -1, top = -1, width = -1, height = 0;
            // After a grab the sub-frame reads back with width 0; the other outputs are not
            // checked.
            _camera.GetSubFrame(ref left, ref top, ref width, ref height);
            Assert.Equal(0, width);

            // Mode 4 bins 2 horizontally and by the high byte vertically; mode 7 bins 2 x 2.
            UInt16 h, v;
            Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 0x0104).GetBinning(out h, out v);
            Assert.Equal(new[] { 2, 1 }, new[] { (int)h, (int)v });
            Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 7).GetBinning(out h, out v);
            Assert.Equal(new[] { 2, 2 }, new[] { (int)h, (int)v });
        }

        [Fact]
        public void BadReadoutModeAndCallsWithoutDriverFail()
        {
            // A 2000 × 100 sub-frame in mode 2 fails the grab with BAD_PARAMETER, thrown as a
            // CameraException.
            _camera.SetSubFrame(0, 0, 2000, 100);
            var ex = Assert.Throws<CameraException>(() => Grab(SBIGDarkFrame.LIGHT_ONLY, 0.05, 2));
            Assert.Equal(CameraError.BAD_PARAMETER, ex.CameraError);
            // Mode 11 is rejected as soon as the full frame is computed, before any grab.
            _camera.ReadoutMode = 11;
            int width, height;
            Assert.Throws<CameraException>(() => _camera.GetFullFrame(out width, out height));

            _camera.Dispose();
            using (var closed = new Camera())
            {
                // Calls made without a driver report DRIVER_NOT_OPEN: CloseDevice returns it and
                // EstablishLink throws it.
                Assert.Equal(CameraError.DRIVER_NOT_OPEN, closed.CloseDevice());
                ex = Assert.Throws<CameraException>(() => closed.EstablishLink());
                Assert.Equal(CameraError.DRIVER_NOT_OPEN, ex.CameraError);
                Assert.Equal("Driver Not Open", closed.GetErrorString(CameraError.DRIVER_NOT_OPEN));
            }
        }

        [Fact]
        public void TemperatureRegulationReachesSetpoint()
        {
            Assert.Equal(CameraError.NO_ERROR, _camera.SetTemperatureRegulation(true, -10.0));
            // 1.2 s lets the simulated regulation reach the −10 °C setpoint. The temperature
            // asserts compare to whole degrees (precision 0).
            Thread.Sleep(1200);
            bool enabled;
            double ccd, setpoint, power;
            Assert.Equal(CameraError.NO_ERROR, _camera.QueryTemperatureStatus(out enabled, out ccd, out setpoint, out power));
            Assert.True(enabled);
            Assert.Equal(-10.0, setpoint, 0);
            Assert.Equal(-10.0, ccd, 0);
            Assert.True(power > 0.5);

            // Switching regulation off brings the CCD back to 25 °C ambient within the same wait.
            _camera.SetTemperatureRegulation(false, 0);
            Thread.Sleep(1200);
            Assert.Equal(CameraError.NO_ERROR, _camera.GetCCDTemperature(out ccd));
            Assert.Equal(25.0, ccd, 0);
        }

        [Fact]
        public void FilterWheelMovesAndReportsErrors()
        {
            CFWPosition position;
            CFWStatus status;
            // Before a model is selected the wheel is not open, so a move fails with CFW_ERROR and
            // the last CFW error reads as device not open.
            Assert.Equal(CameraError.CFW_ERROR, _camera.SetCFWPosition(CFWPosition.P2));
            Assert.Equal("CFW Device Not Open", _camera.GetCFWErrorString());

            // CFW10 on COM1 offers positions up to P10.
            Assert.Equal(CameraError.NO_ERROR, _camera.SetCFWModel(CFWModelSelect.CFW10, CFWCOMPort.COM1));
            Assert.Equal(CameraError.NO_ERROR, _camera.GetCFWMaxPosition(out position));
            Assert.Equal(CFWPosition.P10, position);
            Assert.Equal(CameraError.NO_ERROR, _camera.SetCFWPosition(CFWPosition.P4));
            // Right after the move the wheel reports BUSY; 200 ms later it is IDLE at P4.
            _camera.GetCFWPositionAndStatus(out position, out status);
            Assert.Equal(CFWStatus.BUSY, status);
            Thread.Sleep(200);
            _camera.GetCFWPositionAndStatus(out position, out status);
            Assert.Equal(new object[] { CFWPosition.P4, CFWStatus.IDLE }, new object[] { position, status });
            // Selecting UNKNOWN succeeds, and an error code outside the known set reads "Unknown
            // CFW Error".
            Assert.Equal(CameraError.NO_ERROR, _camera.SetCFWModel(CFWModelSelect.UNKNOWN, CFWCOMPort.COM1));
            Assert.Equal("Unknown CFW Error", _camera.GetCFWErrorString((CFWError)9));
        }

        [Fact]
        public void ShutterRelaysAndAOReachTheDriver()
        {
            Assert.Equal(CameraError.NO_ERROR, _camera.InitializeShutter());
            // After initialization the shutter is reported closed.
            Assert.False(_camera.IsShutterOpen());

            bool active;
            // A 0.5 s relay pulse is still active when checked straight away, and it is the only
            // active relay.
            Assert.Equal(CameraError.NO_ERROR, _camera.ActivateRelay(CameraRelay.YMINUS, 0.5));
            _camera.IsRelayActive(CameraRelay.YMINUS, out active);
            Assert.True(active);
            _camera.IsRelayActive(CameraRelay.XPLUS, out active);
            Assert.False(active);

            Assert.Equal(CameraError.NO_ERROR, _camera.AOTipTilt(new AOTipTiltParams { xDeflection = 100, yDeflection = 4000 }));
            // An x deflection of 5000 is refused with AO_ERROR, while 100 and 4000 pass.
            Assert.Equal(CameraError.AO_ERROR, _camera.AOTipTilt(new AOTipTiltParams { xDeflection = 5000 }));
        }
    }

    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose removes together with its
    /// contents.
    /// </summary>
    public class SBIGImageTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "sbigimg-" + Guid.NewGuid().ToString("N"));

        public SBIGImageTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        static SBIGImage Ramp(int height, int width, int offset)
        {
            // Constructor arguments are height, then width, as the formatted-info check confirms.
            var image = new SBIGImage(height, width);
            for (int i = 0; i < image.PixelData.Length; i++)
                image.PixelData[i] = (ushort)(offset + i * 37 % 4000);
            return image;
        }

        static SBIGImage Of(int height, int width, params ushort[] pixels)
        {
            var image = new SBIGImage(height, width);
            // Pixels fill the array row by row from index 0; any not given stay 0.
            pixels.CopyTo(image.PixelData, 0);
            return image;
        }

        [Fact]
        public void SaveCompressedAndUncompressedLoadBackEqual()
        {
            SBIGImage image = Ramp(12, 20, 1000);
            // A value far above the ramp checks that high values survive both formats.
            image.PixelData[5] = 60000;
            image.CameraModel = "ST-402ME";
            image.ExposureTime = 1.5;
            image.ImageNote = "gel 1";
            image.ReadoutMode = 0x020A;

            foreach (SBIGImageFormat format in new[] { SBIGImageFormat.Compressed, SBIGImageFormat.Default })
            {
                string path = Path.Combine(_dir, format + ".sbig");
                image.SaveImage(path, format);
                var loaded = new SBIGImage();
                // The file stays open for reading while OpenImage runs, so loading must not need
                // exclusive access.
                using (File.OpenRead(path))
                    loaded.OpenImage(path);
                Assert.Equal(image.PixelData, loaded.PixelData);
                Assert.Equal(new object[] { 12, 20, "ST-402ME", 1.5, "gel 1", (ushort)0x020A },
                    new object[] { loaded.Height, loaded.Width, loaded.CameraModel, loaded.ExposureTime, loaded.ImageNote, loaded.ReadoutMode });
                Assert.Contains((byte)26, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void MissingOrShortFileFails()
        {
            var image = new SBIGImage();
            // Both a missing file and a 100-byte file of zeros throw exactly Exception, since
            // Assert.Throws checks the exact type.
            Assert.Throws<Exception>(() => image.OpenImage(Path.Combine(_dir, "none.sbig")));
            string shortFile = Path.Combine(_dir, "short.sbig");
            File.WriteAllBytes(shortFile, new byte[100]);
            Assert.Throws<Exception>(() => image.OpenImage(shortFile));
            // A 3 × 3 dark against this image gives WrongSize, a null flat gives MemoryError, and
            // an error code outside the known set reads "Unknown Error".
            Assert.Equal(SBIGFileError.WrongSize, image.DarkSubtract(Ramp(3, 3, 0)));
            Assert.Equal(SBIGFileError.MemoryError, image.FlatField(null));
            Assert.Equal("Unknown Error", image.GetFileErrorString((SBIGFileError)20));
        }

        [Fact]
        public void DarkSubtractAndFlatFieldCorrect()
        {
            SBIGImage light = Ramp(4, 5, 1000);
            var dark = new SBIGImage(4, 5);
            for (int i = 0; i < 20; i++) dark.PixelData[i] = 900;
            Assert.Equal(SBIGFileError.NoError, light.DarkSubtract(dark));
            // Dark subtraction adds 100 back: 1000 − 900 + 100 = 200. Pixel 1 gives 1037 − 900 +
            // 100 = 237, written below as 1000 + 37 − 800.
            Assert.Equal(1000 - 900 + 100, light.PixelData[0]);
            Assert.Equal(Math.Max(0, 1000 + 37 - 800), light.PixelData[1]);

            var image = Of(2, 2, 1100, 1100, 1100, 1100);
            var flat = Of(2, 2, 300, 500, 300, 500);
            
            Assert.Equal(SBIGFileError.NoError, image.FlatField(flat));
            // The expected values fit (pixel − 100) × mean(flat − 100) / (flat − 100) + 100. With
            // flat 300 that is 1000 × 300 / 200 + 100 = 1600; with flat 500 it is 1000 × 300 / 400
            // + 100 = 850.
            Assert.Equal(new ushort[] { 1600, 850, 1600, 850 }, image.PixelData);
            Assert.EndsWith("F", image.History);
        }

        [Fact]
        public void FlipsRotateStatisticsAndDisplayRange()
        {
            var image = Of(2, 3, 1, 2, 3, 4, 5, 6);
            // The 2 × 3 image [1 2 3 / 4 5 6] mirrors to [3 2 1 / 6 5 4] and then flips to [6 5 4
            // / 3 2 1]. Rotating left makes it 3 × 2 with rows 4 1, 5 2, 6 3.
            image.HorizontalFlip();
            Assert.Equal(new ushort[] { 3, 2, 1, 6, 5, 4 }, image.PixelData);
            image.VerticalFlip();
            Assert.Equal(new ushort[] { 6, 5, 4, 3, 2, 1 }, image.PixelData);
            image.RotateLeft();
            Assert.Equal(new[] { 3, 2 }, new[] { image.Height, image.Width });
            Assert.Equal(new ushort[] { 4, 1, 5, 2, 6, 3 }, image.PixelData);
            // The mean of 1..6 is 3.5, and the test expects 4.
            Assert.Equal(4, image.GetAveragePixelValue());
            Assert.Equal(5, image.GetAveragePixelValue(0, 0, 1, 2));

            var big = Of(3, 3, 9000, 9000, 9000, 9000, 500, 9000, 9000, 9000, 9000);
            Assert.Equal(500u, big.MaximumIntensity());

            var saturated = new SBIGImage(10, 10);
            for (int i = 0; i < 100; i++) saturated.PixelData[i] = 65535;
            saturated.AutoBackgroundAndRange();
            // With every pixel at 65535, background plus range is expected to sum to 65280.
            Assert.Equal(65280 - saturated.Range, saturated.Background);

            string info = Ramp(3, 4, 0).GetFormattedImageInfo(false);
            // Ramp(3, 4, 0) is 3 high and 4 wide, which the formatted text states.
            Assert.Contains("4 Pixels Wide x 3 Pixels High", info);
        }
    }
}
