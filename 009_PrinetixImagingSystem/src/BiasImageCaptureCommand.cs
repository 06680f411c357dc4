/*
 * Captures a run of bias frames from the camera and combines them into one bias image. Each pass
 * of the loop first queries the CCD temperature. It then grabs a dark frame at the channel's
 * exposure time and a second one at twice that time, and takes twice the short frame minus the
 * long one as that frame's bias channel. Each bias channel is added to BiasImageSequenceFile, and
 * ImageFrameCaptured is raised for it. After the loop, all the channels go through an
 * outlier-removing average into SingleBiasImageFile, tagged with the mean measured temperature.
 * Writes to either file run through the calling dispatcher when DoTask runs on a different thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using dotFurther.Imaging.Processing;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command that runs the bias capture in DoTask, with the frame count and frame period set
    /// through properties before it runs.
    /// </summary>
    public class BiasImageCaptureCommand : BaseCommand
    {
        ///////////////////////////////////////////////////////////////////////////////
        // Member Variables
        ///////////////////////////////////////////////////////////////////////////////
        private Camera _Camera;
        /// <summary>
        /// Channel settings that supply the exposure time and the bin factor used to pick the
        /// readout mode.
        /// </summary>
        private ImageChannelSettings _BiasImageChannel;
        /// <summary>
        /// Dispatcher whose thread must perform the additions to the two image files, or null to
        /// add them on the calling thread.
        /// </summary>
        private Dispatcher _CallingDispatcher;

        /// <summary>
        /// Receives one frame per loop pass, each holding that pass's 2×short − long result.
        /// </summary>
        private ImageFile _BiasImageSequenceFile;
        /// <summary>
        /// Receives the single combined frame produced after all passes finish.
        /// </summary>
        private ImageFile _SingleBiasImageFile;

        //////////////////////////////////////////////////////////////////////////////
        // Public members and properties
        //////////////////////////////////////////////////////////////////////////////
        public ImageChannelSettings BiasImageChannel
        {
            get { return (_BiasImageChannel); }
        }

        public ImageFile BiasImageSequenceFile
        {
            get { return (_BiasImageSequenceFile); }
        }

        public ImageFile SingleBiasImageFile
        {
            get { return (_SingleBiasImageFile); }
        }

        /// <summary>
        /// Number of loop passes, and the divisor for the mean temperature; it defaults to 16. At
        /// zero the loop is skipped and the average temperature becomes NaN (0.0/0).
        /// </summary>
        public int NumBiasCaptureFrames
        {
            get { return (_NumBiasCaptureFrames); }
            set { _NumBiasCaptureFrames = value; }
        }

        /// <summary>
        /// Frame period in seconds, counted from the start of each pass rather than as a gap after
        /// it; the default of 0 means the loop never sleeps.
        /// </summary>
        public double DelayBetweenFrames
        {
            get { return (_DelayBetweenFrames); }
            set { _DelayBetweenFrames = value; }
        }

        /// <summary>
        /// These four temperature values come from the most recent query, so after DoTask they hold
        /// the readings taken in the last pass.
        /// </summary>
        public bool IsTempRegulationEnabled
        {
            get { return (_IsTempRegulationEnabled); }
        }

        public double SetpointTempDegC
        {
            get { return (_SetpointTempDegC); }
        }

        public double MeasuredTempDegC
        {
            get { return (_MeasuredTempDegC); }
        }

        public double PercentPowerApplied
        {
            get { return (_PercentPowerApplied); }
        }

        ///////////////////////////////////////////////////////////////////////////////
        // Constructors
        ///////////////////////////////////////////////////////////////////////////////
        public BiasImageCaptureCommand(Dispatcher callingDispatcher, Camera camera, ImageChannelSettings imageChannels)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;

            _BiasImageChannel = imageChannels;
            // The file names include the current local time, formatted with the current culture's
            // DateTime.ToString().
            _BiasImageSequenceFile = new ImageFile("BiasImageSeq_" + DateTime.Now.ToString());
            _SingleBiasImageFile = new ImageFile("BiasImageCalc_" + DateTime.Now.ToString());
        }
        
        ////////////////////////////////////////////////////////////////////////////
        // Events
        ////////////////////////////////////////////////////////////////////////////
        public event ImageFrameCapturedDelegate ImageFrameCaptured;

        ///////////////////////////////////////////////////////////////////////////////
        // Private Member Variables
        ///////////////////////////////////////////////////////////////////////////////
        // number of bias calculation frames to capture
        private int _NumBiasCaptureFrames = 16;

        // Private Members to retain controller state
        // these are queried at the beginning of each Bias calculation frame capture
        private bool _IsTempRegulationEnabled;
        private double _SetpointTempDegC;
        private double _MeasuredTempDegC;
        private double _PercentPowerApplied;
        
        private double _Tmin = 10e-3;    // 10ms
        private double _DelayBetweenFrames;

        ////////////////////////////////////////////////////////////////////////////////
        // Worker Functions
        ////////////////////////////////////////////////////////////////////////////////
        protected override void DoTask()
        {
            // Only the outlier-average, subtraction and multiply processors are used below.
            MultiChannelOutlierRemovalAverage outlierRemoveAvgProcessor = new MultiChannelOutlierRemovalAverage();
            MultiChannelMedian medianImageProc = new MultiChannelMedian();
            Stopwatch stopWatch = new Stopwatch();
            Subtraction subtractionProc = new Subtraction();
            Multiply multiplyProc = new Multiply();
            List<IImageChannel> capturedImageColl = new List<IImageChannel>();
            // Stays empty when there is no bin factor, or when its VerticalBins falls outside 1 to
            // 10, so the frame comments then start with ", Temp".
            string binningStr = "";
            // Default mode used when no case below matches.
            ushort readoutMode = 10;
            // True only for the first grab of the first pass; every later grab, including all
            // retries, passes false.
            bool checkTemperature = true;

            _OwningMediator.Logger.LogMessage("Starting Bias image capture ...");

            // always set fast readout to false so we don't DMA any image
            _Camera.FastReadout = false;

            // to get the right readoutmode number to pass in you need to know a few things:
            //   1. 75 kHz or 25 kHz. 75kHz is readoutmode 10, and when 25kHz is specified, the ccd speed gets readoutmode number that is 256 greater
            //      the 75kHz number to get added, i.e. 266.

            if (_BiasImageChannel.SelectedBinFactorType != null)
            {
                // Only VerticalBins selects the case. Each step adds 256, so the mode is 10 + 256
                // × bins: 2 bins gives 10 + 512 = 522, and 10 bins gives 2570.
                switch (_BiasImageChannel.SelectedBinFactorType.VerticalBins)
                {
                    case 1:
                        {
                            readoutMode = 266;
                            binningStr = "Binning = 1x1";
                        }
                        break;
                    case 2:
                        {
                            readoutMode = 522;
                            binningStr = "Binning = 2x2";
                        }
                        break;
                    case 3:
                        {
                            readoutMode = 778;
                            binningStr = "Binning = 3x3";
                        }
                        break;
                    case 4:
                        {
                            readoutMode = 1034;
                            binningStr = "Binning = 4x4";
                        }
                        break;
                    case 5:
                        {
                            readoutMode = 1290;
                            binningStr = "Binning = 5x5";
                        }
                        break;
                    case 6:
                        {
                            readoutMode = 1546;
                            binningStr = "Binning = 6x6";
                        }
                        break;
                    case 7:
                        {
                            readoutMode = 1802;
                            binningStr = "Binning = 7x7";
                        }
                        break;
                    case 8:
                        {
                            readoutMode = 2058;
                            binningStr = "Binning = 8x8";
                        }
                        break;
                    case 9:
                        {
                            readoutMode = 2314;
                            binningStr = "Binning = 9x9";
                        }
                        break;
                    case 10:
                        {
                            readoutMode = 2570;
                            binningStr = "Binning = 10x10";
                        }
                        break;
                }
            }

            // Sum of the measured temperatures, one per pass, which is divided by the frame count
            // after the loop.
            double avgTemp = 0.0;
            for (int i = 0; i < _NumBiasCaptureFrames; i++)
            {
                ImageChannel16bpp frame2T, frame1T;

                frame2T = new ImageChannel16bpp();
                frame1T = new ImageChannel16bpp();

                // Reset at the start of each pass, so the sleep at the end tops each pass up to
                // the full frame period.
                stopWatch.Reset();
                stopWatch.Start();

                if (i > 0)
                    checkTemperature = false;

                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(String.Format("Starting capture of bias image for frame {0} of {1}", i + 1, _NumBiasCaptureFrames));
                }

                // query temp - record values
                _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);
                avgTemp += _MeasuredTempDegC;

                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(String.Format("Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                        _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
                }

                // The readout mode and exposure time are set on every pass, so each pass starts
                // with them as the loop expects even after a reinitialisation in an earlier pass.
                _Camera.ExposureTime = _BiasImageChannel.ExposureTime;

                // grab frames --------------------------

                SBIGImage imageTemp = new SBIGImage();

                _Camera.ReadoutMode = readoutMode;

                // short exposure
                _Camera.ExposureTime = _BiasImageChannel.ExposureTime;
                try
                {
                    // Only exceptions whose message holds RX_TIMEOUT or TX_TIMEOUT get a retry;
                    // any other failure, or a failed retry, ends the command.
                    _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, checkTemperature);
                }
                catch (Exception ex)
                {
                    // The first retry keeps the current connection. If it throws, the second
                    // attempt closes and reopens the whole USB link before grabbing again.
                    if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                // The readout mode is read before the device is closed and written
                                // back once CCD info has been fetched again, so the reinitialised
                                // camera uses the mode chosen for this capture.
                                ushort readoutM = _Camera.ReadoutMode;
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();

                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();

                                _Camera.ReadoutMode = readoutM;
                                _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, false);
                            }
                            catch (Exception)
                            {
                                _OwningMediator.Logger.LogMessage("Image is still not grabbed after reinitializing the camera, giving up now.");
                                // Rethrows the exception from the reinitialise-and-grab attempt,
                                // which ends DoTask with capturedImageColl partly filled and no
                                // combined frame written.
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Errors that are not timeouts get no retry and leave DoTask at once.
                        throw;
                    }
                    
                }

                // copy image into frame
                frame2T.LoadRowOrderedData(imageTemp.PixelData, imageTemp.Width, imageTemp.Height);
                
                // mupltiply by 2
                frame2T = (ImageChannel16bpp)multiplyProc.Execute(frame2T, 2.0);
                


                // long exposure
                _Camera.ExposureTime = (2.0 * _BiasImageChannel.ExposureTime);
                // The long exposure uses the same retry and reinitialise sequence as the short
                // one. The short image has to be loaded into frame2T and doubled before this
                // point, because imageTemp is passed by ref to this grab as well.
                try
                {
                    _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, false);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                        try
                        {
                            _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                ushort readoutM = _Camera.ReadoutMode;
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();
                                _Camera.Initialize();

                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();

                                _Camera.ReadoutMode = readoutM;
                                _Camera.GrabImage(ref imageTemp, SBIGDarkFrame.DARK_FRAME, false);
                            }
                            catch (Exception)
                            {
                                _OwningMediator.Logger.LogMessage("Image is still not grabbed after reinitializing the camera, giving up now.");
                                throw;
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                    
                }

                // copy image into frame
                frame1T.LoadRowOrderedData(imageTemp.PixelData, imageTemp.Width, imageTemp.Height);
                
                // Dropping the reference lets the next pass start with a fresh SBIGImage.
                imageTemp = null;

                // ---------------------------
                // subtract 2*Image(Tmin) - Image(2*Tmin)

                ImageChannel16bpp biasImageChannel = (ImageChannel16bpp)subtractionProc.Execute(new IImageChannel[] { frame2T, frame1T });
                // biasImageChannel holds frame2T − frame1T. For example, a pixel reading 1000 in
                // the short frame and 1100 in the long one gives 2000 − 1100 = 900. If a reading
                // is bias B plus rate r times time T, then 2(B + rT) − (B + 2rT) = B. The channel
                // stays in this list for the final average and also goes into the sequence file,
                // so it is not disposed like the two input frames.
                capturedImageColl.Add(biasImageChannel);

                // release images
                frame1T.Dispose();
                // Only the two exposure frames are disposed; the subtraction result lives on in
                // capturedImageColl and the sequence file.
                frame2T.Dispose();

                frame1T = null;
                frame2T = null;

                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(String.Format("Finished single channel bias image frame (2*Bias(Tmin)-Bias(2*Tmin)) capture for frame #{0} of {1}.", i + 1, _NumBiasCaptureFrames));
                }

                // Add to capture output temp file
                if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                {
                    // Invoke is synchronous, so the pass waits until the frame has been added on
                    // the dispatcher thread before it raises the event or sleeps.
                    _CallingDispatcher.Invoke((Action)(delegate()
                    {
                        ImageFrame frame = new ImageFrame(biasImageChannel);
                        frame.SetMetadata(new ImageFrameMetadata());
                        frame.Metadata.CameraManufacturer = "Prinetix";
                        frame.Metadata.CameraModel = _Camera.CameraType.ToString();
                        frame.Metadata.DateTaken = DateTime.Now.ToString();
                        frame.Metadata.Comment = binningStr + String.Format(", Temp = {0:F3} [C]", _MeasuredTempDegC);
                        _BiasImageSequenceFile.AddImageFrame(frame);
                    }));
                }
                else
                {
                    ImageFrame frame = new ImageFrame(biasImageChannel);
                    frame.SetMetadata(new ImageFrameMetadata());
                    frame.Metadata.CameraManufacturer = "Prinetix";
                    frame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    frame.Metadata.DateTaken = DateTime.Now.ToString();
                    frame.Metadata.Comment = binningStr + String.Format(", Temp = {0:F3} [C]", _MeasuredTempDegC);
                    _BiasImageSequenceFile.AddImageFrame(frame);
                }

                // The event passes the zero-based pass index i, while the log messages count from
                // 1.
                if (ImageFrameCaptured != null)
                    ImageFrameCaptured(this, i);

                // delay specified amount so we can control the framerate
                if (stopWatch.ElapsedMilliseconds < (1000.0 * _DelayBetweenFrames))
                {
                    // Sleeps only for the time left in the period. With DelayBetweenFrames = 2.0
                    // and a pass that took 1500 ms, the sleep is 2000 − 1500 = 500 ms; a pass that
                    // took longer than 2000 ms gets no sleep.
                    Thread.Sleep((int)(1000.0 * _DelayBetweenFrames - stopWatch.ElapsedMilliseconds));
                }
            }

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Calculating the quartile mean of all bias image channels...");
            }

            // For example, two passes measuring −10.1 and −9.9 give a sum of −20.0, and dividing
            // by 2 gives −10.0.
            avgTemp = avgTemp / _NumBiasCaptureFrames;

            // All the per-pass bias channels are combined in one call into the channel written to
            // SingleBiasImageFile.
            IImageChannel outlierRemoveAvgChannel = (IImageChannel)outlierRemoveAvgProcessor.Execute(capturedImageColl.ToArray());

            // Uses the same thread check as the sequence file, so both files are always written
            // from the same thread.
            if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
            {
                _CallingDispatcher.Invoke((Action)(delegate()
                {
                    ImageFrame frame = new ImageFrame(outlierRemoveAvgChannel);
                    frame.SetMetadata(new ImageFrameMetadata());
                    frame.Metadata.CameraManufacturer = "Prinetix";
                    frame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    frame.Metadata.DateTaken = DateTime.Now.ToString();
                    frame.Metadata.Comment = binningStr + String.Format(", Avg. Temp = {0:F3} [C]", avgTemp);
                    _SingleBiasImageFile.AddImageFrame(frame);
                }));
            }
            else
            {
                ImageFrame frame = new ImageFrame(outlierRemoveAvgChannel);
                frame.SetMetadata(new ImageFrameMetadata());
                frame.Metadata.CameraManufacturer = "Prinetix";
                frame.Metadata.CameraModel = _Camera.CameraType.ToString();
                frame.Metadata.DateTaken = DateTime.Now.ToString();
                frame.Metadata.Comment = binningStr + String.Format(", Avg. Temp = {0:F3} [C]", avgTemp);
                _SingleBiasImageFile.AddImageFrame(frame);
            }

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Finished calculating the quartile mean of all bias image channels.");
            }
        }

        /// <summary>
        /// Empty, so this path captures no frames and leaves both image files without frames.
        /// </summary>
        protected override void SimulateDoTask()
        {
        }
    }
}
