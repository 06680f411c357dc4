/*
 * Builds a darkmaster library on disk. For each bin mode it saves one bias TIFF when bias capture
 * is requested or a zero exposure is listed. Then, for every non-zero exposure and bin mode, it
 * combines bias-subtracted dark frames into one darkmaster TIFF in the target directory. DoTask
 * drives the run, SetReadoutMode switches the camera's binning before each set, and
 * CaptureBiasImage and CaptureDarkmaster grab frames through the shared Camera, changing its
 * ExposureTime and ReadoutMode. Every grab follows the same ladder: on a timeout message, one
 * retry, then a camera reinitialization with the saved readout mode and a last grab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using dotFurther.Imaging.Processing;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace Prinetix.ImagingSystem
{
    public class DarkmasterCommand : BaseCommand
    {

        private Camera _Camera;
        private Dispatcher _CallingDispatcher;
        private List<double> _ExposureTimes;
        private List<string> _BinModes;
        /// <summary>
        /// Bias capture flag; the constructor forces it on when the exposure list holds a zero, so
        /// it may differ from the caller's argument.
        /// </summary>
        private bool _bCaptureBiasImages;

        private Stopwatch _StopWatch = new Stopwatch();
        /// <summary>
        /// Minimum seconds per frame iteration, with 0 meaning no pause; only the two capture loops
        /// in CaptureBiasImage read it.
        /// </summary>
        private double _DelayBetweenFrames = 0.0;

        private bool _IsTempRegulationEnabled;

        private double _SetpointTempDegC = 0.0;
        private double _MeasuredTempDegC = 0.0;
        private double _PercentPowerApplied = 0.0;

        private string _TargetDirectory = "";
        /// <summary>
        /// Frame counts per set: with the default of 16, each bias file costs 32 grabs (16 at Tmin
        /// plus 16 at 2*Tmin) and each darkmaster costs 16 dark plus 16 bias grabs.
        /// </summary>
        private int _NumBiasCaptureFrames = 16;
        private int _NumDarkCaptureFrames = 16;

        public int NumBiasCaptureFrames
        {
            get
            {
                return _NumBiasCaptureFrames;
            }
            set
            {
                _NumBiasCaptureFrames = value;
            }
        }

        public int NumDarkCaptureFrames
        {
            get
            {
                return _NumDarkCaptureFrames;
            }
            set
            {
                _NumDarkCaptureFrames = value;
            }
        }
        
        public double DelayBetweenFrames
        {
            get
            {
                return _DelayBetweenFrames;
            }
            set
            {
                _DelayBetweenFrames = value;
            }
        }

        public bool IsTempRegulationEnabled
        {
            get
            {
                return _IsTempRegulationEnabled;
            }
        }

        public double SetpointTempDegC
        {
            get
            {
                return _SetpointTempDegC;
            }
        }

        public double MeasuredTempDegC
        {
            get
            {
                return _MeasuredTempDegC;
            }
        }

        public double PercentPowerApplied
        {
            get
            {
                return _PercentPowerApplied;
            }
        }

        public event ImageFrameCapturedDelegate ImageFrameCaptured = null;
        public event PercentCompleteDelegate PercentComplete = null;

        /// <summary>
        /// Constructs the object, stores the various state
        /// variables that control the command's behaviour.
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="targetDirectory"></param>
        public DarkmasterCommand(Dispatcher callingDispatcher, Camera camera, List<string> binModes, List<double> exposureTimes, string targetDirectory, bool captureBiasImages)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _BinModes = binModes;
            _ExposureTimes = exposureTimes;
            _TargetDirectory = targetDirectory;
            // Only null lists are rejected; an empty list passes and simply yields no files along
            // that dimension.
            if (_Camera == null)
            {
                throw new ArgumentNullException("Camera argument cannot be null.");
            }

            if (_BinModes == null)
            {
                throw new ArgumentException("Binning modes list argument cannot be null or empty.");
            }

            if (_ExposureTimes == null)
            {
                throw new ArgumentException("Exposure times list argument cannot be null or empty.");
            }

            // Creating the folder up front gives every later SaveFile call an existing parent
            // directory; CreateDirectory also builds any missing intermediate folders.
            if (!Directory.Exists(_TargetDirectory))
            {
                Directory.CreateDirectory(_TargetDirectory);
            }
            _bCaptureBiasImages = captureBiasImages;
            // A zero exposure stands for the bias set: here it switches bias capture on, and
            // DoTask skips it in the dark loop, so {0, 10} gives bias files plus darkmasters for
            // 10 s only.
            if (_ExposureTimes.Contains(0))
            {
                _bCaptureBiasImages = true;
            }
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override void DoTask()
        {
            string binningStr = "";
            ushort readout = 10;

            Subtraction imageSubtractor = new Subtraction();

            LogMessage("Starting darkmaster image capture command...");

            // Set once before any grab, so every bias and dark frame of the run is read with fast
            // readout off.
            _Camera.FastReadout = false;

            // One bias image per bin mode, saved as Bias_<binMode>.tif for the master library.
            if (_bCaptureBiasImages)
            {
                foreach (string binMode in _BinModes)
                {
                    SetReadoutMode(binMode, ref binningStr, ref readout);
                    LogMessage(string.Format("Starting bias image for {0}", binningStr));
                    CaptureBiasImage(binMode);
                }
            }

            // Outer loop over exposures, inner over bin modes: exposures {0, 10, 30} with bins
            // {1x1, 2x2} give two bias files from the block above and four darkmaster files here.
            foreach (double exposureTime in _ExposureTimes)
            {
                double expTime = exposureTime;
                if (expTime== 0)
                {
                    continue;
                }
                foreach (string binMode in _BinModes)
                {
                    // The inner loop leaves the camera on the last bin mode, so the mode is
                    // reapplied on every pass rather than once per bin.
                    SetReadoutMode(binMode, ref binningStr, ref readout);

                    LogMessage(string.Format("Starting darkmaster for Binning = {0}, Exposure = {1}", binMode, expTime));

                    IImageChannel darkmaster =
                        CaptureDarkmaster(expTime);

                    // Name is built from the raw bin string and the exposure's culture-formatted
                    // text, e.g. "2x2" and 0.5 give Darkmaster_2x2_Exp_0.5.tif in an
                    // invariant-style culture.
                    string fileName = "Darkmaster_" + binMode + "_Exp_" + expTime.ToString();
                    ImageFile imgFile = new ImageFile(fileName);
                    ImageFrame frame = new ImageFrame(darkmaster);
                    frame.SetMetadata(new ImageFrameMetadata());
                    frame.Metadata.CameraManufacturer = "Prinetix";
                    frame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    // DateTime.Now.ToString uses the current culture's format, so the stored date
                    // text varies with machine settings.
                    frame.Metadata.DateTaken = DateTime.Now.ToString();
                    frame.Metadata.Comment = "Darkmaster: " + binMode + String.Format(", Exposure = {0} [sec]",expTime);
                    imgFile.AddImageFrame(frame);

                    fileName = Path.Combine(_TargetDirectory, fileName + ".tif");
                    // Saved uncompressed as a 16-bit channel; a rerun with the same bin mode and
                    // exposure produces the same path.
                    imgFile.SaveFile(fileName, TiffCompressOption.None);
                }
            }

        }

        /// <summary>
        /// Sends progress text to the mediator's logger and does nothing when no logger is
        /// attached.
        /// </summary>
        private void LogMessage(string message)
        {
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(message);
            }
        }

        private void SetReadoutMode(string binMode, ref string binningStr, ref ushort readout)
        {
            //  Based on the bin mode, sets the readout code value and the
            //  appropriate string to be logged.
            //
            switch (binMode)
            {
                case "1x1":
                    readout = 266;
                    binningStr = "Binning = 1x1";
                    break;
                case "2x2":
                    readout = 522;
                    binningStr = "Binning = 2x2";
                    break;
                case "3x3":
                    readout = 778;
                    binningStr = "Binning = 3x3";
                    break;
                case "4x4":
                    readout = 1034;
                    binningStr = "Binning = 4x4";
                    break;
                case "5x5":
                    readout = 1290;
                    binningStr = "Binning = 5x5";
                    break;
                case "6x6":
                    readout = 1546;
                    binningStr = "Binning = 6x6";
                    break;
                case "7x7":
                    readout = 1802;
                    binningStr = "Binning = 7x7";
                    break;
                case "8x8":
                    readout = 2058;
                    binningStr = "Binning = 8x8";
                    break;
                case "9x9":
                    readout = 2314;
                    binningStr = "Binning = 9x9";
                    break;
                case "10x10":
                    readout = 2570;
                    binningStr = "Binning = 10x10";
                    break;
                default:
                    throw new ArgumentException("Unsupported bin mode \"" + binMode + "\"");
            }
            // Written to the camera only after a successful match, so an unsupported mode leaves
            // the previous readout mode in place.
            _Camera.ReadoutMode = readout;
        }

        /// <summary>
        /// Produces one darkmaster for the current readout mode. Each iteration grabs a dark frame
        /// at the given exposure, then a bias frame at the camera's minimum exposure, and subtracts
        /// the bias from the dark pixel by pixel. The differences are then combined by
        /// MultiChannelOutlierRemovalAverage.
        /// </summary>
        private IImageChannel CaptureDarkmaster(double exposureTime)
        {
            MultiChannelOutlierRemovalAverage findDarkmasterQuartMean = new MultiChannelOutlierRemovalAverage();

            SBIGImage darkFrame = new SBIGImage();
            SBIGImage biasFrame = new SBIGImage();

            List<IImageChannel> darkmasterFrames = new List<IImageChannel>();

            double originalExpTime = 0;

            // Captured before any grab so the reinitialization paths can put back the binning
            // chosen by SetReadoutMode, because the reopen sequence runs before the final retry.
            ushort readoutMode = _Camera.ReadoutMode;

            _Camera.ExposureTime = exposureTime;
            // Kept so the exposure can be restored after each minimum-exposure bias grab switches
            // it away.
            originalExpTime = exposureTime;

            bool bCheckTemperature = true;
            for (int captureNum = 0; captureNum < _NumDarkCaptureFrames; captureNum++)
            {
                ImageChannel16bpp im = new ImageChannel16bpp();
                LogMessage(String.Format("Starting dark capture frame {0} of {1}",
                                        (captureNum + 1), _NumDarkCaptureFrames));

                // The third GrabImage argument is true only for frame 0; every later grab in this
                // set, retries included, passes false.
                if (captureNum > 0)
                {
                    bCheckTemperature = false;
                }

                try
                {
                    _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.Open, bCheckTemperature);
                }
                catch (Exception exp)
                {
                    // Timeouts are recognised only by the exception text containing RX_TIMEOUT or
                    // TX_TIMEOUT; any other failure is rethrown at once.
                    if (exp.Message.Contains("RX_TIMEOUT") || exp.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Dark image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.Open, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();
                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();
                                _Camera.ReadoutMode = readoutMode;
                                _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.Open, false);
                            }
                            catch (Exception)
                            {
                                _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after reinitializing the camera, giving up now.");
                                // A dark grab that fails even after reinitialization propagates
                                // out of DoTask and ends the whole run.
                                throw;
                                
                            }
                        }
                    }
                    else
                    {
                        throw exp;
                    }
                }
                // The bias grab uses the minimum exposure, so the exposure must be restored below
                // before the next dark frame.
                _Camera.ExposureTime = _Camera.MinExposureTime;
                try
                {
                 
                    LogMessage("Capturing bias image.");
                    _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.Open, false);
                }
                catch (Exception exp)
                {
                    LogMessage("Error occurred when grabbing Bias image..." + exp.Message);

                    if (exp.Message.Contains("RX_TIMEOUT") || exp.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.Open, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();
                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();
                                _Camera.ReadoutMode = readoutMode;
                                _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.Open, false);
                            }
                            catch (Exception)
                            {
                                _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after reinitializing the camera, giving up now.");

                            }
                        }
                    }
                    else
                    {
                        throw exp;
                    }
                }
                // Restores the dark exposure for the next iteration, including after a bias
                // failure that was only logged.
                _Camera.ExposureTime = originalExpTime;
                // A frame is kept only when a non-empty bias frame is present; otherwise the dark
                // frame is dropped, e.g. 16 requested with one empty bias leaves 15 frames in the
                // average.
                if (biasFrame != null && biasFrame.Width > 0 )
                {
                    // Dark pixels are loaded row by row and the bias pixel data is subtracted in
                    // place, so both frames must share the same dimensions from the same readout
                    // mode.
                    im.LoadRowOrderedData(darkFrame.PixelData, darkFrame.Width, darkFrame.Height);
                    im.SubtractLocalData(biasFrame.PixelData);

                    darkmasterFrames.Add(im);
                }
                else
                {
                    LogMessage("Bias image is empty, darkmaster image won't be generated properly.");
                }
            }

            LogMessage("Calculating the quartile mean of current darkmaster image data set...");
            IImageChannel img = null;
            // All kept difference frames are combined into one channel; the pixel count matches
            // the current readout mode.
            img = findDarkmasterQuartMean.Execute(darkmasterFrames.ToArray(), null);

            //clear captured images
            darkFrame = null;
            biasFrame = null;
            darkmasterFrames.Clear();
            darkmasterFrames = null;
            return img;

        }

        /// <summary>
        /// Builds the bias image for one bin mode from two sets of NumBiasCaptureFrames grabs. The
        /// first set grabs at the minimum exposure Tmin and doubles each frame. The second set
        /// grabs at 2*Tmin. The two averaged sets are then passed to Subtraction, doubled set
        /// first. The result is saved as Bias_&lt;binMode&gt;.tif and also returned.
        /// </summary>
        private IImageChannel CaptureBiasImage(string binMode)
        {
            Stopwatch sw = new Stopwatch();
            MultiChannelOutlierRemovalAverage findBiasQuartMean = new MultiChannelOutlierRemovalAverage();
            MultiChannelMedian findBiasQuartMedian = new MultiChannelMedian();
            Subtraction generateBiasSubtraction = new Subtraction();
            Multiply multiplyFrames = new Multiply();

            SBIGImage minExposureFrame = new SBIGImage();
            SBIGImage twoBiasExposureFrame = new SBIGImage();

            List<IImageChannel> biasMinusTminAccum = new List<IImageChannel>();

            // Saved so a reinitialized camera is set back to the same binning before its final
            // grab.
            ushort readoutMode = _Camera.ReadoutMode;

            bool bCheckTemperature = true;
            // Capture all the bias images twice minexposure bias at minexposure
            //
            for (int captureNum = 0; captureNum < _NumBiasCaptureFrames; captureNum++)
            {
                ImageChannel16bpp im = new ImageChannel16bpp();
                ImageChannel16bpp im2 = new ImageChannel16bpp();

                sw.Reset();
                sw.Start();

                LogMessage(String.Format("Starting capture of bias image 2*Bias(Tmin) for frame {0} of {1}",
                                        (captureNum + 1), _NumBiasCaptureFrames));
                if (captureNum > 0)
                {
                    bCheckTemperature = false;
                    
                }
                // Reset every pass, because the previous frame is always grabbed at Tmin in this
                // loop and nothing else changes it.
                _Camera.ExposureTime = _Camera.MinExposureTime;
                try
                {
                    _Camera.GrabImage(ref minExposureFrame, SBIGDarkFrame.Open, bCheckTemperature);
                }
                catch (Exception exp)
                {
                    if (exp.Message.Contains("RX_TIMEOUT") || exp.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Bias mage is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref minExposureFrame, SBIGDarkFrame.Open, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();
                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();
                                _Camera.ReadoutMode = readoutMode;
                                _Camera.GrabImage(ref minExposureFrame, SBIGDarkFrame.Open, false);
                            }
                            catch (Exception)
                            {
                                // After this message the loop continues; the Width check below
                                // decides whether a frame is added.
                                _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after reinitializing the camera, giving up now.");

                            }
                        }
                    }
                    else
                    {
                        throw exp;
                    }
                }
                // A missing or zero-width frame is skipped, so the average may cover fewer than
                // NumBiasCaptureFrames images.
                if (minExposureFrame != null && minExposureFrame.Width > 0)
                {
                 
                    im.LoadRowOrderedData(minExposureFrame.PixelData, minExposureFrame.Width, minExposureFrame.Height);
                    // Each Tmin frame is scaled by 2.0, e.g. a pixel reading 1000 counts enters
                    // the first set as 2000.
                    im2 = (ImageChannel16bpp)multiplyFrames.Execute(im, new object[] { 2.0 });

                    biasMinusTminAccum.Add(im2);
                }



                // Pads each iteration to DelayBetweenFrames: with a delay of 2.0 s and a grab
                // taking 1500 ms, the thread sleeps 500 ms; slower grabs get no pause.
                if (sw.ElapsedMilliseconds < (1000 * _DelayBetweenFrames))
                {
                    Thread.Sleep((int)((1000 * _DelayBetweenFrames) - sw.ElapsedMilliseconds));
                }
            }

            LogMessage("Calculating the quartile mean of 2*Bias(Tmin) bias image data set...");
            // Mean of the doubled Tmin set; the list is then cleared and reused for the second
            // set.
            IImageChannel bias2TminQuartMean = findBiasQuartMean.Execute(biasMinusTminAccum.ToArray(), null);
            biasMinusTminAccum.Clear();

            // Second set: every grab here passes false for the temperature argument, since frame 0
            // of the first set already passed true.
            for (int captureNum = 0; captureNum < _NumBiasCaptureFrames; captureNum++)
            {
                ImageChannel16bpp im = new ImageChannel16bpp();

                sw.Reset();
                sw.Start();

                LogMessage(String.Format("Starting capture of bias image Bias(2*Tmin) for frame {0} of {1}",
                                        (captureNum + 1), _NumBiasCaptureFrames));

                _Camera.ExposureTime = _Camera.MinExposureTime;
                // The exposure ends at twice the minimum for every grab in this set.
                _Camera.ExposureTime = 2.0 * _Camera.MinExposureTime;
                try
                {
                    _Camera.GrabImage(ref twoBiasExposureFrame, SBIGDarkFrame.Open, false);
                }
                catch (Exception exp)
                {
                    if (exp.Message.Contains("RX_TIMEOUT") || exp.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref twoBiasExposureFrame, SBIGDarkFrame.Open, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();
                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();
                                _Camera.ReadoutMode = readoutMode;
                                _Camera.GrabImage(ref twoBiasExposureFrame, SBIGDarkFrame.Open, false);
                            }
                            catch (Exception)
                            {
                                _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after reinitializing the camera, giving up now.");

                            }
                        }
                    }
                    else
                    {
                        throw exp;
                    }
                }
                if (twoBiasExposureFrame != null && twoBiasExposureFrame.Width > 0)
                {
                    im.LoadRowOrderedData(twoBiasExposureFrame.PixelData, twoBiasExposureFrame.Width, twoBiasExposureFrame.Height);
                    biasMinusTminAccum.Add(im);
                }



                if (sw.ElapsedMilliseconds < (1000 * _DelayBetweenFrames))
                {
                    Thread.Sleep((int)((1000 * _DelayBetweenFrames) - sw.ElapsedMilliseconds));
                }
            }

            LogMessage("Calculating the quartile mean of Bias(2*Tmin)bias image data set...");
            IImageChannel bias2TminQuartLesserMean = findBiasQuartMean.Execute(biasMinusTminAccum.ToArray(), null);
            biasMinusTminAccum.Clear();

            // Combines the two means through Subtraction, with the doubled Tmin mean as the first
            // operand and the 2*Tmin mean as the second; both come from the same readout mode, so
            // their sizes match.
            ImageChannel16bpp imageData = (ImageChannel16bpp)generateBiasSubtraction.Execute(
                                                    new IImageChannel[] { bias2TminQuartMean, bias2TminQuartLesserMean },
                                                    null);

            minExposureFrame = null;
            twoBiasExposureFrame = null;

            // Subtraction finished. Now save the bias image to 16 bit TIFF
            //
            string fileName = "Bias_" + binMode;
            ImageFile imgFile = new ImageFile(fileName);
            ImageFrame frame = new ImageFrame(imageData);
            frame.SetMetadata(new ImageFrameMetadata());
            frame.Metadata.CameraManufacturer = "Prinetix";
            frame.Metadata.CameraModel = _Camera.CameraType.ToString();
            frame.Metadata.DateTaken = DateTime.Now.ToString();
            frame.Metadata.Comment = "Bias Image: " + binMode;
            imgFile.AddImageFrame(frame);

            // Stored as Bias_<binMode>.tif in the target directory, e.g. Bias_1x1.tif.
            fileName = Path.Combine(_TargetDirectory, fileName + ".tif");
            imgFile.SaveFile(fileName, TiffCompressOption.None);

            // The returned channel is the same data written to the file.
            return imageData;
        }
        


        protected override void SimulateDoTask()
        {
            // Simulate a 5 second long task for testing purposes.
            //
            Thread.Sleep(5 * 1000);
        }

    }



}
