/*
 * Finds an exposure time for each channel marked for auto-exposure by capturing test frames and
 * rescaling the time until the filtered peak signal sits in a usable part of the 16-bit range.
 * DoTask walks the channel list in order, picks a starting time and binning for each channel, and
 * repeatedly calls CaptureAutoExposeImage. That method grabs a frame with timeout retries, reads
 * the overscan bias and returns the peak after a 3x3 mean filter. Each result goes to the
 * channel's AutoExposureTime, through the calling dispatcher when DoTask runs on another thread.
 * _CurrentImageChannel is shared by the capture, abort and exposure-ending paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Prinetix.Imaging;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.WPF.Framework;
using System.IO.Ports;
using System.Windows.Threading;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// _OwningMediator, whose optional Logger receives the progress messages, comes from
    /// BaseCommand.
    /// </summary>
    public class AutoExposureCommand : BaseCommand
    {
        Camera _Camera;
        List<ImageChannelSettings> _ImageChannels;
        /// <summary>
        /// The channel DoTask is working on. CaptureAutoExposeImage reads its exposure type from
        /// it, and the abort and exposure-ending handlers pass it to the lighting helper. It stays
        /// null until the first channel is reached.
        /// </summary>
        ImageChannelSettings _CurrentImageChannel;
        /// <summary>
        /// The dispatcher whose thread should receive the results. When it is set and DoTask runs
        /// on a different thread, channel writes go through it.
        /// </summary>
        Dispatcher _CallingDispatcher;

        public List<ImageChannelSettings> ImageChannels
        {
            get { return _ImageChannels; }
        }

        bool _WantImageSequences;
        public bool WantImageSequences
        {
            get { return _WantImageSequences; }
            set { _WantImageSequences = value; }
        }


        private bool _IsTempRegulationEnabled;
        public bool IsTempRegulationEnabled
        {
            get { return _IsTempRegulationEnabled; }
        }

        private double _SetpointTempDegC;
        public double SetpointTempDegC
        {
            get { return _SetpointTempDegC; }
        }

        private double _MeasuredTempDegC;
        public double MeasuredTempDegC
        {
            get { return _MeasuredTempDegC; }
        }

        private double _PercentPowerApplied;
        public double PercentPowerApplied
        {
            get { return _PercentPowerApplied; }
        }

        public event ImageFrameCapturedDelegate ImageFrameCaptured;

        /// <summary>
        /// Keeps references to the caller's camera and channel list, so results are written into
        /// the caller's own channel objects.
        /// </summary>
        public AutoExposureCommand(Dispatcher callingDispatcher, Camera camera, List<ImageChannelSettings> imageChannels)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ImageChannels = imageChannels;
        }

        protected override void DoTask()
        {
            int count = 0;
            double fraction = 0.0;
            // The bias and the peak are filled by ref on each capture and are not reset between
            // channels, so they always hold the values from the last frame grabbed.
            double overscanBiasValue = 0.0;
            double exposureTime = 0.100; //  seconds
            BinFactorType autoExpBinFactor = null;
            double binFactorMultiplier = 1.0;
            int iExpFrameSequence = 0;
            int maximumIntensity = 0;
            Prinetix.Imaging.Processing.Mean3x3Filter meanFilter = new Prinetix.Imaging.Processing.Mean3x3Filter();


            // Channels are processed in list order. A channel without IsAutoExposure is skipped
            // and its AutoExposureTime is left untouched.
            for (int i = 0; i < _ImageChannels.Count; i++)
            {
                _CurrentImageChannel = _ImageChannels[i];

                if (!_CurrentImageChannel.IsAutoExposure)
                    continue;

                count = 0;
                fraction = 0.0;
                exposureTime = 0.100; //  seconds
                autoExpBinFactor = new BinFactorType(_CurrentImageChannel.SelectedBinFactorType);
                iExpFrameSequence = 0;

                // Low-signal mode starts at 1 s and raises both bin counts by two, capped at 10.
                // For example, a nominal 9 becomes 11 and is then cut to 10. A nominal value
                // outside 0..10 leaves the binning as it is. Other channels start at the camera
                // minimum exposure time.
                if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                {
                    exposureTime = 1.0;

                    int nominalBinFactor = autoExpBinFactor.VerticalBins;
                    int tempBinFactor = nominalBinFactor; // Note: 1x1 == 0x0

                    // Note: VerticalBins == HorizontalBins
                    if (tempBinFactor >= 0 && tempBinFactor <= 10)
                    {
                        tempBinFactor += 2;

                        if (tempBinFactor > 10)
                        {
                            tempBinFactor = 10;
                        }

                        autoExpBinFactor.VerticalBins = tempBinFactor;
                        autoExpBinFactor.HorizontalBins = tempBinFactor;

                        // The low-signal estimate is rescaled to the nominal binning by the ratio
                        // of pixel areas. For example, nominal 2 raised to 4 gives 16 / 4 = 4, so
                        // the stored time is four times the binned estimate. A nominal value of 0
                        // stands for 1x1. binFactorMultiplier is not reset per channel, so a
                        // channel that skips this block keeps the previous channel's value.
                        binFactorMultiplier = Math.Pow(autoExpBinFactor.VerticalBins, 2) / Math.Pow(Math.Max(nominalBinFactor, 1), 2);
                    }

                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage(String.Concat("Low signal mode, using \"", autoExpBinFactor.VerticalBins, "x", autoExpBinFactor.HorizontalBins, "\" binning."));
                    }
                }
                else
                {
                    exposureTime = _Camera.MinExposureTime;
                }

                // There are at most ten captures per channel. If no frame lands in range, the
                // estimate from the tenth pass is stored as it stands.
                while (count < 10)
                {
                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage("Start capture auto expose image");
                    }

                    CaptureAutoExposeImage(exposureTime,
                                            autoExpBinFactor,
                                            iExpFrameSequence,
                                            meanFilter,
                                            ref overscanBiasValue,
                                            ref maximumIntensity);

                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage("Auto expose image is captured");
                    }

                    // The peak above bias as a share of the headroom up to 65535. For example, a
                    // peak of 33000 over a bias of 1000 gives 32000 / 64535, about 0.496. The
                    // absolute value keeps a peak below the bias from giving a negative fraction.
                    fraction = maximumIntensity - overscanBiasValue;

                    if (fraction < 0.0)
                    {
                        fraction *= -1;
                    }

                    fraction /= (ushort.MaxValue - overscanBiasValue);

                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage(String.Format("Fraction = {0:F5}", fraction));
                    }

                    // Scales the time by the inverse of the signal fraction so the next peak lands
                    // near full scale. For example, 0.5 s with a fraction of 0.25 gives 2.0 s. A
                    // fraction of exactly zero gives no estimate, so the time is kept.
                    if (fraction > 0.0)
                        exposureTime /= fraction;

                    // At 1.0 the frame is saturated, so the true peak is unknown. The ratio
                    // estimate is then halved again as a further step down, and it is never set
                    // below the camera minimum.
                    if (fraction >= 1.0)
                    {
                        // A saturated frame whose scaled time is already at or below the minimum
                        // cannot be shortened further. The search therefore stops and stores Tmin.
                        if (exposureTime <= _Camera.MinExposureTime)
                        {
                            exposureTime = _Camera.MinExposureTime;

                            if (_OwningMediator.Logger != null)
                            {
                                _OwningMediator.Logger.LogMessage("** WARNING: Exposure Time Estimate is less than or equal to minimum camera exposure time (Tmin).");
                                _OwningMediator.Logger.LogMessage("**          Aborting auto-exposure and setting exposure time to Tmin.");
                                _OwningMediator.Logger.LogMessage(String.Format("Exposure Time Estimate = {0:F3}", exposureTime));
                            }

                            break;
                        }
                        else
                        {
                            exposureTime = Math.Max((0.5 * exposureTime), _Camera.MinExposureTime);
                        }
                    }
                    else if (fraction >= 0.15)
                    {
                        // A fraction from 0.15 up to just under 1.0 ends the search. Because
                        // exposureTime has already been divided by the fraction, the stored value
                        // is the predicted full-scale time, not the time just captured. For
                        // example, 0.2 s at 0.4 stores 0.5 s.
                        if (_OwningMediator.Logger != null)
                        {
                            _OwningMediator.Logger.LogMessage("");

                            if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                            {
                                _OwningMediator.Logger.LogMessage(String.Format("Final Low Signal Exposure Time Estimate (Binning Scaled) = {0:F3}", binFactorMultiplier * exposureTime));
                            }
                            else
                            {
                                _OwningMediator.Logger.LogMessage(String.Format("Final Exposure Time Estimate = {0:F3}", exposureTime));
                            }
                        }

                        break;
                    }
                    else
                    {
                        // Below 0.15 the enlarged estimate is only logged, and the loop captures
                        // again with it.
                        if (_OwningMediator.Logger != null)
                        {
                            _OwningMediator.Logger.LogMessage(String.Format("New Exposure Time Estimate = {0:F3}", exposureTime));
                        }
                    }

                    count++;
                }

                // The dispatcher path applies only when a dispatcher exists and DoTask is not
                // already on its thread.
                if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                {
                    if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                    {
                        // Invoke blocks until the write is done, so the lambda still sees this
                        // channel before the next iteration replaces _CurrentImageChannel.
                        _CallingDispatcher.Invoke((Action)(() => _CurrentImageChannel.AutoExposureTime = binFactorMultiplier * exposureTime));
                    }
                    else
                    {
                        _CallingDispatcher.Invoke((Action)(() => _CurrentImageChannel.AutoExposureTime = exposureTime));
                    }
                }
                else
                {
                    // With no dispatcher, or when already on its thread, the channel is written
                    // directly.
                    if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                    {
                        _CurrentImageChannel.AutoExposureTime = binFactorMultiplier * exposureTime;
                    }
                    else
                    {
                        _CurrentImageChannel.AutoExposureTime = exposureTime;
                    }
                }
            }
        }

        /// <summary>
        /// Grabs one frame at the given time and binning for the current channel's exposure type.
        /// It returns the overscan bias in expScale and the peak of the mean-filtered frame in
        /// maximumIntensity. iExpFrameSequence is accepted but not read here.
        /// </summary>
        protected void CaptureAutoExposeImage(double exposureTime,
                                                BinFactorType autoExpBinFactor,
                                                int iExpFrameSequence,
                                                Prinetix.Imaging.Processing.Mean3x3Filter meanFilter,
                                                ref double expScale,
                                                ref int maximumIntensity)
        {
            // Exposure time and readout mode are set on the camera before any grab, because the
            // grab calls take neither as an argument.
            _Camera.ExposureTime = exposureTime;

            SBIGImage grabbedImage = new SBIGImage() ;
            // The readout mode follows the auto-exposure binning, which low-signal mode raises.
            _Camera.ReadoutMode = (ushort)(0x0A + 0x100 * autoExpBinFactor.VerticalBins);

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Image Exposure Time = {0:F3}", exposureTime));
                _OwningMediator.Logger.LogMessage("Exposure type: " + _CurrentImageChannel.ExposureType);
            }

            ushort readoutMode;

            try
            {
                // Normal passes the dark-frame flag as FALSE, and Dark passes TRUE. Bias also
                // passes TRUE, after forcing the camera to its minimum time, which overrides the
                // exposureTime argument. Any other exposure type grabs nothing and leaves the
                // freshly constructed image in place.
                switch (_CurrentImageChannel.ExposureType)
                {
                    case ExposureType.Normal:
                        _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.FALSE, true);
                        break;
                    case ExposureType.Dark:
                        _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, true);
                        break;
                    case ExposureType.Bias:
                        _Camera.ExposureTime = _Camera.MinExposureTime;
                        _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, true);
                        break;
                }
            }
            catch (Exception exception)
            {

                // Only errors whose message contains RX_TIMEOUT or TX_TIMEOUT are retried. Any
                // other error is rethrown and ends the command. Both retries pass false as the
                // last GrabImage argument, whereas the first attempt passes true.
                if (exception.Message.Contains("RX_TIMEOUT") || exception.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                    try
                    {
                        switch (_CurrentImageChannel.ExposureType)
                        {
                            case ExposureType.Normal:
                                _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.FALSE, false);
                                break;
                            case ExposureType.Dark:
                                _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, false);
                                break;
                            case ExposureType.Bias:
                                _Camera.ExposureTime = _Camera.MinExposureTime;
                                _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, false);
                                break;
                        }
                    }
                    catch(Exception)
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");

                        try
                        {
                            // The readout mode is saved before closing and restored after the
                            // driver, the USB link and the CCD info are back. This makes the
                            // reinitialized camera read out with the same binning. The close,
                            // initialize, open, link and info calls run in that order.
                            readoutMode = _Camera.ReadoutMode;
                            _Camera.CloseDevice();
                            _Camera.CloseDriver();

                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();
                            _Camera.ReadoutMode = readoutMode;

                            switch (_CurrentImageChannel.ExposureType)
                            {
                                case ExposureType.Normal:
                                    _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.FALSE, false);
                                    break;
                                case ExposureType.Dark:
                                    _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, false);
                                    break;
                                case ExposureType.Bias:
                                    _Camera.ExposureTime = _Camera.MinExposureTime;
                                    _Camera.GrabImage(ref grabbedImage, SBIGDarkFrame.TRUE, false);
                                    break;
                            }
                        }
                        catch(Exception)
                        {
                            // If the last attempt also fails, the command ends with that error.
                            _OwningMediator.Logger.LogMessage("Image is still not grabbed after reinitializing the camera, giving up now.");
                            throw;
                        }
                    }
                }
                else
                {
                    throw exception;
                }
            }


            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Image grabbed");
            }

            try
            { 
                // The bias is measured on the unfiltered frame using the auto-exposure bin count.
                // If this throws, the error text is shown in a message box, expScale keeps its
                // previous value, and processing continues.
                expScale = Prinetix.Imaging.Processing.ImageProcessingHelper.GetOverscanBiasValue(_Camera, grabbedImage, autoExpBinFactor.VerticalBins);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Bias value = {0:F3}", expScale));
            }

            // The peak is taken from the 3x3 mean, so an isolated bright pixel is averaged with
            // its neighbours before it can set maximumIntensity.
            SBIGImage image = meanFilter.ApplyFilter(grabbedImage);
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Mean filter applied...");
            }

            // The cast to int drops any fractional part of the filtered maximum.
            maximumIntensity = (int)image.MaximumIntensity();

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Maximum Intensity: {0}", maximumIntensity));
            }
        }

        /// <summary>
        /// Simulation captures nothing and changes no channel's AutoExposureTime.
        /// </summary>
        protected override void SimulateDoTask()
        {
        }

        /// <summary>
        /// On abort, passes the channel being processed and the dispatcher to the lighting helper.
        /// If no channel has been reached yet, _CurrentImageChannel is still null here.
        /// </summary>
        protected override void CleanUpOnAbort()
        {
            ImagingSystemHelper.TurnOffSystemLighting(_CurrentImageChannel, _CallingDispatcher);
        }

        /// <summary>
        /// Makes the same lighting-off call as CleanUpOnAbort for whichever channel is current when
        /// it runs.
        /// </summary>
        protected void _Camera_ExposureEnding()
        {
            ImagingSystemHelper.TurnOffSystemLighting(_CurrentImageChannel, _CallingDispatcher);
        }
    }
}
