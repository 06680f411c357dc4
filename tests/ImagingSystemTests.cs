/*
 * Runs the imaging system view model end to end. ImagingSystemFixture starts the boardsim process
 * on a pseudo-terminal link and writes a config that points the serial port at it. It then
 * initializes the system and loads that config once for the whole test class. The board process
 * prints each command it receives as a "> " line, which the fixture collects, so a test can take a
 * Mark before an action and read back exactly the commands that action sent. System state persists
 * between tests in the class, so each test connects again and undoes what it changes.
 * SimulatedImagingSystemTests loads the same config in simulation mode with no board.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.ImagingSystem;
using Xunit;

namespace Prinetix.Tests
{
    /// <summary>
    /// An imaging system as the editions set it up: Initialize under a test application name, the shipped
    /// configuration pointed at the controller board stand-in (stubs/ControllerBoard) on a pseudo-terminal.
    /// </summary>
    public class ImagingSystemFixture : IDisposable
    {
        /// <summary>
        /// A unique application name keeps this run's application data folder apart from others;
        /// Dispose deletes it.
        /// </summary>
        public readonly string Application = "PrinetixTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "imaging-" + Guid.NewGuid().ToString("N"));
        public readonly Process Board;
        public readonly BaseImagingSystemViewModel System = new BaseImagingSystemViewModel();
        /// <summary>
        /// Board output lines are appended on the process's output thread and read by the tests,
        /// hence the lock around every access.
        /// </summary>
        readonly List<string> _Transcript = new List<string>();

        public ImagingSystemFixture()
        {
            string bin = Path.GetDirectoryName(typeof(ImagingSystemFixture).Assembly.Location);
            Directory.CreateDirectory(ConfigDir);
            string link = Path.Combine(ConfigDir, "board");
            // boardsim takes the link path as its argument, and its output is redirected so it can
            // be collected line by line.
            Board = new Process { StartInfo = new ProcessStartInfo(Path.Combine(bin, "boardsim"), link) { UseShellExecute = false, RedirectStandardOutput = true } };
            Board.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_Transcript) _Transcript.Add(e.Data); };
            Board.Start();
            Board.BeginOutputReadLine();
            // Waits up to 50 × 50 ms = 2.5 s for the link to appear before the config points the
            // port at it.
            for (int i = 0; i < 50 && !File.Exists(link); i++)
                Thread.Sleep(50);

            // filter.xml and lens.xml are copied unchanged next to the edited config.xml.
            foreach (string name in new[] { "filter.xml", "lens.xml" })
                File.Copy(Path.Combine(bin, "config", name), Path.Combine(ConfigDir, name));
            XDocument config = XDocument.Load(Path.Combine(bin, "config", "config.xml"));
            // Only two attributes change: the serial port becomes the link, and the UV light delay
            // drops to 10 ms, which the initialization test reads back as UVLightDelayMs.
            config.Root.Element("SerialPort").SetAttributeValue("Port", link);
            config.Root.Element("UVLight").SetAttributeValue("DelayMs", "10");
            config.Save(ConfigPath);

            // Initialize runs under the test application name before the edited config is loaded.
            System.Initialize(Application);
            System.LoadConfigurationFile(ConfigPath);
        }

        public string ConfigPath { get { return Path.Combine(ConfigDir, "config.xml"); } }

        /// <summary>
        /// The commands the board received after the given number of transcript lines, without their '#'.
        /// </summary>
        public List<string> CommandsSince(int mark)
        {
            // The 100 ms pause lets the board's output for commands just sent reach the transcript
            // before it is read.
            Thread.Sleep(100);
            lock (_Transcript)
                return _Transcript.Skip(mark).Where(l => l.StartsWith("> ")).Select(l => l.Substring(2)).ToList();
        }

        public int Mark { get { lock (_Transcript) return _Transcript.Count; } }

        public void Connect()
        {
            // Connects only when not already connected, since an earlier test in the class may
            // have left the system in either state.
            if (!System.IsConnected)
                Assert.Null(Run(new ConnectCommand(null, System.Camera, System.ControlBoardSerialPort, System.HasControllerBoard)).Error);
        }

        /// <summary>
        /// A channel of the loaded configuration: the given light, filter and bin factor (1-based positions).
        /// </summary>
        public ImageChannelSettings Channel(int light, int filter, int bin)
        {
            // Positions index the loaded option lists from 1. Aperture and tray always take the
            // first option, and 0.09 s equals the camera's minimum exposure.
            return new ImageChannelSettings
            {
                Owner = System,
                SelectedLightType = System.LightingTypeOptions[light - 1],
                SelectedEmissionFilter = System.FilterWheelOptions[filter - 1],
                SelectedBinFactorType = System.BinFactorOptions[bin - 1],
                SelectedApertureType = System.ApertureTypeOptions[0],
                SelectedTrayType = System.TrayTypeOptions[0],
                ExposureTime = 0.09
            };
        }

        public string AppDataPath
        {
            // Lies under CommonApplicationData and is keyed by application name; the Masters
            // folder and FatalError.log sit here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prinetix", Application); }
        }

        /// <summary>
        /// Runs a command through the imaging system and waits for it to complete.
        /// </summary>
        public ExecutionState Run(BaseCommand command, int timeoutMs = 60000)
        {
            var done = new ManualResetEvent(false);
            ExecutionState result = null;
            // Subscribing before ExecuteCommand keeps a quick completion from being missed.
            command.Completed += (sender, state) => { result = state; done.Set(); };
            System.ExecuteCommand(command);
            Assert.True(done.WaitOne(timeoutMs), command.GetType().Name + " did not complete");
            return result;
        }

        public void Dispose()
        {
            // Teardown closes the port, disposes the camera and the system, and only then kills
            // the board and waits for it to exit.
            if (System.ControlBoardSerialPort.IsOpen)
                System.ControlBoardSerialPort.Close();
            System.Camera.Dispose();
            System.Dispose();
            Board.Kill();
            Board.WaitForExit();
            // Both the config folder and the application data folder are removed.
            Directory.Delete(ConfigDir, true);
            Directory.Delete(AppDataPath, true);
        }
    }

    public class ImagingSystemTests : IClassFixture<ImagingSystemFixture>
    {
        readonly ImagingSystemFixture _f;

        public ImagingSystemTests(ImagingSystemFixture fixture) { _f = fixture; }

        [Fact]
        public void InitializeAndLoadConfigurationFillTheSystem()
        {
            BaseImagingSystemViewModel system = _f.System;
            Assert.True(Directory.Exists(Path.Combine(_f.AppDataPath, "Masters")));
            Assert.Contains("Creating camera driver class", File.ReadAllText(system.LogFilePath));
            // Counts of filters, lights, trays, bins, apertures, lens settings and lenses from the
            // shipped configuration, in that order.
            Assert.Equal(new[] { 6, 7, 2, 4, 2, 1, 1 }, new[] { system.FilterWheelOptions.Count, system.LightingTypeOptions.Count,
                system.TrayTypeOptions.Count, system.BinFactorOptions.Count, system.ApertureTypeOptions.Count, system.LensSettingTypeOptions.Count, system.LensTypeOptions.Count });
            Assert.Equal("Orange - 590/50", system.FilterWheelOptions[1].DisplayName);
            Assert.Equal(200, system.ApertureTypeOptions[1].MotorPosition);
            Assert.Equal(new object[] { 0.09, 3 }, new object[] { system.LiveModeSettings.ExposureTime, system.LiveModeSettings.VertAndHorzBins });
            Assert.Equal(new[] { "White LED", "White Tray", "1x1" }, new[] { system.MarkerSettings.LightingType.DisplayName, system.MarkerSettings.TrayType.DisplayName, system.MarkerSettings.BinFactorType.DisplayName });
            // UVLightDelayMs reads back the 10 ms written into the fixture's config.
            Assert.Equal(new object[] { 10, "C7", true }, new object[] { system.SysConfigSettings.UVLightDelayMs, system.SysConfigSettings.LEDLuminance, system.HasControllerBoard });

            // the port name is set on load, which the port refuses while open
            if (system.ControlBoardSerialPort.IsOpen)
                system.ControlBoardSerialPort.Close();
            // A missing file throws ArgumentException, and the real config is then reloaded so
            // that later tests see it intact.
            Assert.Throws<ArgumentException>(() => system.LoadConfigurationFile(Path.Combine(_f.ConfigDir, "missing.xml")));
            system.LoadConfigurationFile(_f.ConfigPath);
            Assert.Equal(new[] { "1x1", "2x2", "3x3", "4x4" }, system.SysConfigSettings.MasterGenerationBinningModes);

            system.LogException("Test failure", new InvalidOperationException("boom"));
            // LogException writes to FatalError.log in the application data folder.
            Assert.Contains("boom", File.ReadAllText(Path.Combine(_f.AppDataPath, "FatalError.log")));
        }

        [Fact]
        public void ConnectAndDisconnectOpenAndCloseCameraAndBoard()
        {
            _f.Connect();
            Assert.True(_f.System.IsConnected);
            Assert.False(_f.System.IsBusy);
            Assert.Equal(CameraType.STF8300_CAMERA, _f.System.Camera.CameraType);
            Assert.Contains("Successfully opened controller board", File.ReadAllText(_f.System.LogFilePath));

            // Disconnecting closes the serial port and resets the camera type to NO_CAMERA; later
            // tests reconnect through Connect.
            ExecutionState state = _f.Run(new DisconnectCommand(null, _f.System.Camera, _f.System.ControlBoardSerialPort, _f.System.HasControllerBoard));
            Assert.Equal(ExecutionState.ExecutionStatus.Completed, state.Status);
            Assert.False(_f.System.IsConnected);
            Assert.False(_f.System.ControlBoardSerialPort.IsOpen);
            Assert.Equal(CameraType.NO_CAMERA, _f.System.Camera.CameraType);
        }

        [Fact]
        public void TemperatureAndSystemStateCommandsReadTheCameraAndWheel()
        {
            _f.Connect();
            // Asks for regulation to −10 °C; after it runs, the command exposes the state the
            // camera reports.
            var set = new SetTemperatureCommand(_f.System.Camera, true, -10.0);
            Assert.Null(_f.Run(set).Error);
            Assert.True(set.IsTempRegulationEnabled);
            Assert.Equal(-10.0, set.SetpointTempDegC, 0);

            // 1.5 s gives the simulated cooler time to reach the setpoint.
            Thread.Sleep(1500);
            var query = new QueryTemperatureStatusCommand(_f.System.Camera);
            Assert.Null(_f.Run(query).Error);
            Assert.Equal(-10.0, query.MeasuredTempDegC, 0);
            Assert.True(query.PercentPowerApplied > 0.5);

            int mark = _f.Mark;
            var state = new GetSystemStateCommand(_f.System.Camera, _f.System);
            Assert.Null(_f.Run(state).Error);
            Assert.True(state.IsTempRegulationEnabled);
            Assert.Equal(ImagingSystemHelper.GetFilterWheelPosition(_f.System), state.FilterWheelPosition);
            // Two wheel-position reads reach the board: the command's own and the helper call in
            // the assertion above.
            Assert.Equal(new[] { "a0000c", "a0000c" }, _f.CommandsSince(mark));

            // Regulation is switched off again so later tests start from an unregulated camera.
            Assert.Null(_f.Run(new SetTemperatureCommand(_f.System.Camera, false, 0)).Error);
        }

        [Fact]
        public void LiveImageDeliversFramesUntilStopped()
        {
            _f.Connect();
            // Bin option 4 on the full sensor gives 3552 / 4 = 888 rows and 2532 / 4 = 633 columns
            // per frame.
            ImageChannelSettings channel = _f.Channel(3, 1, 4);
            channel.ExposureTime = 0.05;
            var live = new LiveImageCommand(null, _f.System.Camera, channel);
            var frames = new List<int[]>();
            var two = new ManualResetEvent(false);
            // Keeps each frame's size and centre pixel and signals once two frames have arrived.
            // It runs off the test thread, hence the lock.
            live.ImageUpdated += (data, height, width) => { lock (frames) { frames.Add(new[] { height, width, data[height * width / 2] }); if (frames.Count == 2) two.Set(); } };
            var done = new ManualResetEvent(false);
            ExecutionState result = null;
            live.Completed += (sender, state) => { result = state; done.Set(); };

            // IsLiveMode is set before starting. Stop clears it, and the command then ends
            // Cancelled with fast readout off.
            _f.System.IsLiveMode = true;
            _f.System.ExecuteCommand(live);
            Assert.True(two.WaitOne(20000));
            live.Stop();
            Assert.False(_f.System.IsLiveMode);
            Assert.True(done.WaitOne(20000));
            Assert.Equal(ExecutionState.ExecutionStatus.Cancelled, result.Status);
            Assert.False(_f.System.Camera.FastReadout);
            Assert.Equal(new[] { 888, 633 }, frames[0].Take(2));
            // A centre pixel above 1000 shows light recorded on top of the bias.
            Assert.True(frames[0][2] > 1000);
        }

        [Fact]
        public void BiasImageCaptureCombinesDarkPairsToTheBiasLevel()
        {
            _f.Connect();
            // Four bias frames at 4 × 4 binning, with a longer timeout for the whole capture
            // sequence.
            var bias = new BiasImageCaptureCommand(null, _f.System.Camera, _f.Channel(1, 1, 4)) { NumBiasCaptureFrames = 4 };
            Assert.Null(_f.Run(bias, 120000).Error);
            Assert.Equal(4, bias.BiasImageSequenceFile.ImageFrames.Count);
            IImageChannel single = bias.SingleBiasImageFile.ImageFrames[0].ImageChannels[0];
            // Channel images report width 633 and height 888, the same frame size as live view.
            Assert.Equal(new[] { 633, 888 }, new[] { single.ImageWidth, single.ImageHeight });
            // The combined bias sits at the bias level of 1000 within a small tolerance.
            Assert.InRange(new ImageChannelStatistics(single).MaximumIntensity(), 999, 1002);
            Assert.StartsWith("Binning = 4x4", bias.SingleBiasImageFile.ImageFrames[0].Metadata.Comment);
        }

        [Fact]
        public void FilterWheelDiagnosticsHomesAndStepsBothWays()
        {
            _f.Connect();
            // The mark is taken after connecting, so only the diagnostics' commands are counted.
            int mark = _f.Mark;
            var diagnostics = new FilterWheelDiagnosticsCommand(_f.System, null);
            Assert.Null(_f.Run(diagnostics, 120000).Error);
            Assert.True(diagnostics.IsCWDiagSuccessful && diagnostics.IsCCWDiagSuccessful);
            List<string> sent = _f.CommandsSince(mark);
            Assert.Equal("a0000z", sent[0]);
            // Six steps each way, matching the six filter options in the configuration.
            Assert.Equal(6, sent.Count(c => c == "a0000a"));
            Assert.Equal(6, sent.Count(c => c == "a0000b"));
        }

        [Fact]
        public void HelperDrivesLightsWheelMotorsDoorAndLeds()
        {
            _f.Connect();
            BaseImagingSystemViewModel system = _f.System;
            ImageChannelSettings uv = _f.Channel(2, 3, 1);

            int mark = _f.Mark;
            ImagingSystemHelper.TurnOnSystemLighting(uv);
            // Turning on the UV channel sends these seven board commands, in this order.
            Assert.Equal(new[] { "d0021e", "d0031e", "d0041e", "d0091e", "d0071e", "d0081e", "d0020e" }, _f.CommandsSince(mark));
            mark = _f.Mark;
            ImagingSystemHelper.TurnOffSystemLighting(uv);
            ImagingSystemHelper.TurnOnSystemLighting(_f.Channel(6, 1, 1));
            ImagingSystemHelper.TurnOnSystemFan(system);
            ImagingSystemHelper.TurnOffSystemFan(system);
            ImagingSystemHelper.SetLEDLuminance("A0", system);
            ImagingSystemHelper.TurnWhiteLEDOnOff(20, system);
            List<string> sent = _f.CommandsSince(mark);
            Assert.Equal("d0021e", sent[0]);
            // Skip(7) drops the first seven commands of this batch; the remaining six are checked
            // in order.
            Assert.Equal(new[] { "d0070e", "d0050e", "d0051e", "g01A0h", "d0030e", "d0031e" }, sent.Skip(7));

            ImagingSystemHelper.MoveFilterWheelToHomePosition(uv);
            ImagingSystemHelper.MoveFilterWheel(uv);
            // The third filter option reads back as position 2, and one clockwise step then reads
            // position 1.
            Assert.Equal(2, ImagingSystemHelper.GetFilterWheelPosition(uv));
            ImagingSystemHelper.MoveFilterWheelClockwise(system);
            Assert.Equal(1, ImagingSystemHelper.GetFilterWheelPosition(system));

            // reading the focus position names a WPF MessageBox, so the moves are checked in the transcript
            mark = _f.Mark;
            ImagingSystemHelper.MoveFocusMotorToHomePosition(uv);
            Assert.Equal(0x0FA0, ImagingSystemHelper.GetFocusMotorMaxPosition(system));
            // The step count is written as four hex digits: 20 clockwise becomes b0014a, and 3
            // counterclockwise becomes b0003b.
            ImagingSystemHelper.MoveFocusMotorClockwise(20, uv);
            ImagingSystemHelper.MoveFocusMotorCounterclockwise(3, system);
            ImagingSystemHelper.SetFocusMotorHomePosition(uv);
            Assert.Equal(new[] { "b0000z", "b0000d", "b0000d", "b0014a", "b0000d", "b0003b", "b0000e" }, _f.CommandsSince(mark));

            ImagingSystemHelper.MoveApertureToHomePosition(uv);
            ImagingSystemHelper.MoveApertureMotorToPosition(10, uv);
            Assert.Equal(10, ImagingSystemHelper.GetAperturePosition(uv));
            ImagingSystemHelper.MoveApertureToChemiPosition(uv);
            // The chemi position equals the aperture maximum, 0x0200.
            Assert.Equal(0x0200, ImagingSystemHelper.GetAperturePosition(uv));
            Assert.Equal(0x0200, ImagingSystemHelper.GetApertureMaxPosition(uv));
            ImagingSystemHelper.SetApertureMotorHomePosition(uv);

            Assert.False(ImagingSystemHelper.IsDoorOpen(system));
            // SIGUSR1 to the board process flips the door state, and the pause lets it take
            // effect. The second signal at the end flips it back for later tests.
            Process.Start("kill", "-USR1 " + _f.Board.Id).WaitForExit();
            Thread.Sleep(100);
            Assert.True(ImagingSystemHelper.IsDoorOpen(uv));
            Process.Start("kill", "-USR1 " + _f.Board.Id).WaitForExit();
        }

        [Fact]
        public void SerialExchangeWritesOnceAndEndsOnASilentOrClosedPort()
        {
            _f.Connect();
            // This port points at a path that does not exist and is never opened, yet the exchange
            // has to return an empty string within 5 s.
            var closed = new System.IO.Ports.SerialPort(Path.Combine(_f.ConfigDir, "none"));
            var exchange = System.Threading.Tasks.Task.Run(() => ImagingSystemHelper.WriteSerialPort("a0000c#", closed));
            Assert.True(exchange.Wait(5000));
            Assert.Equal("", exchange.Result);

            System.IO.Ports.SerialPort port = _f.System.ControlBoardSerialPort;
            int timeout = port.ReadTimeout, mark = _f.Mark;
            // SIGSTOP freezes the board so the write gets no reply, and the short ReadTimeout
            // makes the exchange give up with an empty string. The finally block resumes the board
            // and restores the timeout so later tests are not affected.
            port.ReadTimeout = 300;
            Process.Start("kill", "-STOP " + _f.Board.Id).WaitForExit();
            try
            {
                exchange = System.Threading.Tasks.Task.Run(() => ImagingSystemHelper.WriteSerialPort("b0005a#", port));
                Assert.True(exchange.Wait(5000));
                Assert.Equal("", exchange.Result);
            }
            finally
            {
                Process.Start("kill", "-CONT " + _f.Board.Id).WaitForExit();
                port.ReadTimeout = timeout;
            }
            // Once resumed, the board reads the command from its input, and exactly one copy
            // appears, so the exchange wrote it once.
            Assert.Equal(new[] { "b0005a" }, _f.CommandsSince(mark));
        }

        [Fact]
        public void AutoFocusEndsOnTheBestStep()
        {
            _f.Connect();
            ImageChannelSettings channel = _f.Channel(3, 1, 4);
            channel.ExposureTime = 0.2;
            int mark = _f.Mark;
            // the stand-in's frames do not depend on focus, so the first step is no better; under Mono the
            // closing position read names a WPF MessageBox, so the moves are read from the transcript
            _f.Run(new AutoFocusCommand(null, _f.System.Camera, new List<ImageChannelSettings> { channel }, 0));
            // Only motor moves are compared: board commands starting with 'b' whose sixth
            // character is not 'd'.
            Assert.Equal(new[] { "b0003a", "b0001b", "b0001a" }, _f.CommandsSince(mark).Where(c => c[0] == 'b' && c[5] != 'd').ToArray());

        }

        [Fact]
        public void PresetCloneOwnsItsChannelsAndFrames_AndModeSwitchAnnouncesTheChannels()
        {
            // The preset is built directly on the shared system, and its default exposure type
            // Auto is expected to survive cloning.
            var preset = new Prinetix.GelGirl.ViewModels.GelManApplication(_f.System) { DefaultExposureType = Prinetix.WPF.Framework.GelManExposureType.Auto };
            ImageChannelSettings channel = preset.SelectedImageChannel;
            channel.NumCaptureFrames = 2;
            channel.SelectedFrameNumber = 2;
            channel.ExposureTime = 3.0;

            // The clone copies its channels and their capture frames: setting the clone's exposure
            // to 5.0 leaves the original's second frame at 3.0.
            var clone = (Prinetix.GelGirl.ViewModels.GelManApplication)preset.Clone();
            Assert.Equal(Prinetix.WPF.Framework.GelManExposureType.Auto, clone.DefaultExposureType);
            clone.SelectedImageChannel.ExposureTime = 5.0;
            Assert.Equal(new[] { 3.0, 5.0 }, new[] { channel.CaptureFrames[1].ExposureTime, clone.SelectedImageChannel.CaptureFrames[1].ExposureTime });
            Assert.Equal(3.0, channel.ExposureTime);

            var changed = new List<string>();
            preset.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Switching to RGB capture announces both the channel list and the selected channel as
            // changed.
            preset.IsCaptureModeRGB = true;
            Assert.Contains("ImageChannels", changed);
            Assert.Contains("SelectedImageChannel", changed);
        }

        static void WriteMaster(string path, ushort value, int width = 4, int height = 3)
        {
            // Writes a one-strip, 16-bit, single-sample grayscale TIFF in which every pixel has
            // the given value.
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                var line = new byte[width * 2];
                // BlockCopy copies the ushort values into bytes in the machine's byte order, width
                // × 2 bytes per row.
                Buffer.BlockCopy(Enumerable.Repeat(value, width).ToArray(), 0, line, 0, line.Length);
                for (int row = 0; row < height; row++)
                    tiff.WriteScanline(line, row);
            }
        }

        [Fact]
        public void MasterLibraryIndexesMastersAndCorrectsDarkAndFlat()
        {
            string masters = Path.Combine(_f.AppDataPath, "Masters");
            // Three darks at 1, 3 and 5 s rise by 100 ADU per second; the corrections below check
            // how they are scaled to other exposures.
            WriteMaster(Path.Combine(masters, "Darkmaster_1x1_Exp_1.tif"), 100);
            WriteMaster(Path.Combine(masters, "Darkmaster_1x1_Exp_3.tif"), 300);
            WriteMaster(Path.Combine(masters, "Darkmaster_1x1_Exp_5.tif"), 500);
            // no exposure, an exposure token missing, a binning without 'x': none is a dark to scale
            WriteMaster(Path.Combine(masters, "Darkmaster_1x1.tif"), 50);
            WriteMaster(Path.Combine(masters, "Darkmaster_1x1_Exp.tif"), 60);
            WriteMaster(Path.Combine(masters, "Bias_2.tif"), 70);
            // A 1x1 bias at 1000, and a flat that the channel with light 2 and filter 3 at 1x1
            // binning matches further down.
            WriteMaster(Path.Combine(masters, "Bias_1x1.tif"), 1000);
            WriteMaster(Path.Combine(masters, "Flat_3x2x1x1.tif"), 2000);
            try
            {
                MasterLibraryViewModel library = _f.System.MasterLibrary;
                // LoadLibraryInfo rescans the Masters folder and rebuilds the lookups.
                library.LoadLibraryInfo();
                BinFactorType oneByOne = _f.System.BinFactorOptions[0];
                Assert.True(library.DoesLibraryContainBinMode(oneByOne));
                Assert.False(library.DoesLibraryContainBinMode(_f.System.BinFactorOptions[1]));
                // Only the three valid darks are indexed under 1x1.
                Assert.Equal(3, library.DarkMasterByBinningLookup["1x1"].Count);

                var source = new ImageChannel16bpp();
                source.LoadRowOrderedData(Enumerable.Repeat((ushort)5000, 12).ToArray(), 4, 3);
                string correction;
                // At 2 s the dark used is 200, between the 1 s and 3 s masters, so 5000 − 200 =
                // 4800. At 3 s it is 300 (4700), and at 0.5 s it is 50 (4950).
                IImageChannel corrected = library.CalculateCorrectedImage(source, 2.0, oneByOne, out correction);
                Assert.Equal("Dark", correction);
                Assert.Equal(4800, new ImageChannelStatistics(corrected).MaximumIntensity());
                Assert.Equal(4700, new ImageChannelStatistics(library.CalculateCorrectedImage(source, 3.0, oneByOne, out correction)).MaximumIntensity());
                Assert.Equal(4950, new ImageChannelStatistics(library.CalculateCorrectedImage(source, 0.5, oneByOne, out correction)).MaximumIntensity());
                var small = new ImageChannel16bpp();
                small.LoadRowOrderedData(Enumerable.Repeat((ushort)5000, 4).ToArray(), 2, 2);
                // A source whose size matches no master comes back as the same instance,
                // uncorrected.
                Assert.Same(small, library.CalculateCorrectedImage(small, 2.0, oneByOne, out correction));
                // 6 s lies past the longest dark; the call is only expected not to throw.
                library.CalculateCorrectedImage(source, 6.0, oneByOne, out correction);
                Assert.Equal(1000, new ImageChannelStatistics(library.GetBiasImage(oneByOne)).MaximumIntensity());
                // With no 2x2 bias in the library, GetBiasImage throws.
                Assert.Throws<Exception>(() => library.GetBiasImage(_f.System.BinFactorOptions[1]));

                SELVEZA.Image.IImage image = SelvezaImageTests.Gradient(4, 3, 16, 0);
                var data = (SELVEZA.Image.ImageData)image.Data;
                // A uniform 3000 image; at 2 s the same 200 dark gives 2800 at every pixel.
                for (int r = 0; r < 3; r++) for (int c = 0; c < 4; c++) data.SetData(3000, r, c);
                SELVEZA.Image.IImage darkCorrected = library.CalculateCorrectedImage(image, 2.0, oneByOne, out correction);
                Assert.Equal(new object[] { "Dark", 2800 }, new object[] { correction, ((SELVEZA.Image.ImageData)darkCorrected.Data).GetData(1, 1) });

                ImageChannelSettings channel = _f.Channel(2, 3, 1);
                string flat;
                // Flat correction works in place and returns the same image, and a uniform flat
                // leaves the pixels at 3000.
                Assert.Same(image, library.CalculateFlatCorrectedImage(image, channel, out flat));
                Assert.Equal(new object[] { "Flat", 3000 }, new object[] { flat, data.GetData(2, 3) });
                // Light 3 matches no flat, so the image comes back untouched and the correction
                // name is empty.
                Assert.Same(image, library.CalculateFlatCorrectedImage(image, _f.Channel(3, 3, 1), out flat));
                Assert.Equal("", flat);
            }
            finally
            {
                // Masters are removed and the library reloaded even after a failed assertion, so
                // other tests see an empty library.
                foreach (string file in Directory.GetFiles(masters))
                    File.Delete(file);
                _f.System.MasterLibrary.LoadLibraryInfo();
            }
        }
    }

    /// <summary>
    /// Builds its own system from the shipped config with SimulationMode on and no board, once per
    /// test instance.
    /// </summary>
    public class SimulatedImagingSystemTests : IDisposable
    {
        readonly string _Application = "PrinetixSim" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string _ConfigDir = Path.Combine(Path.GetTempPath(), "imaging-sim-" + Guid.NewGuid().ToString("N"));
        readonly BaseImagingSystemViewModel _System = new BaseImagingSystemViewModel();

        public SimulatedImagingSystemTests()
        {
            string bin = Path.GetDirectoryName(typeof(SimulatedImagingSystemTests).Assembly.Location);
            Directory.CreateDirectory(_ConfigDir);
            XDocument config = XDocument.Load(Path.Combine(bin, "config", "config.xml"));
            config.Root.Element("SimulationMode").SetAttributeValue("Value", "true");
            config.Save(Path.Combine(_ConfigDir, "config.xml"));
            _System.Initialize(_Application);
            _System.LoadConfigurationFile(Path.Combine(_ConfigDir, "config.xml"));
        }

        public void Dispose()
        {
            _System.Camera.Dispose();
            _System.Dispose();
            Directory.Delete(_ConfigDir, true);
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prinetix", _Application), true);
        }

        [Fact]
        public void SimulationRunsCommandsWithoutHardwareAndWithoutTheBoard()
        {
            Assert.True(_System.IsSimulationMode && _System.IsConnected);
            Assert.False(_System.HasControllerBoard);
            // Without a board, the filter wheel position reads −1.
            Assert.Equal(-1, ImagingSystemHelper.GetFilterWheelPosition(_System));

            // Each command, connect and disconnect included, completes without hardware;
            // afterwards the camera type is NO_CAMERA.
            foreach (BaseCommand command in new BaseCommand[] {
                new ConnectCommand(null, _System.Camera, _System.ControlBoardSerialPort, _System.HasControllerBoard),
                new GetSystemStateCommand(_System.Camera, _System), new SetTemperatureCommand(_System.Camera, true, -5),
                new QueryTemperatureStatusCommand(_System.Camera), new DisconnectCommand(null, _System.Camera, _System.ControlBoardSerialPort, false) })
            {
                var done = new ManualResetEvent(false);
                ExecutionState result = null;
                command.Completed += (sender, state) => { result = state; done.Set(); };
                _System.ExecuteCommand(command);
                Assert.True(done.WaitOne(10000));
                Assert.Equal(ExecutionState.ExecutionStatus.Completed, result.Status);
            }
            Assert.Equal(CameraType.NO_CAMERA, _System.Camera.CameraType);
            // Simulated actions are logged with a SIMULATION: prefix.
            Assert.Contains("SIMULATION: Connecting to imaging system", File.ReadAllText(_System.LogFilePath));
        }
    }
}
