/*
 * Finds a focus motor position by hill climbing on an image focus score. DoTask moves the motor
 * three steps clockwise, grabs a reference image and scores it, then steps counterclockwise one
 * step at a time for as long as each new image scores strictly higher. When a step fails to
 * improve the score, it steps back once and reads the motor position into FocusPosition. GrabImage
 * does every capture with the first channel's readout settings and recovers from camera timeouts
 * by retrying and, as a last resort, by reinitializing the camera. DoTask wraps each call in one
 * more retry for the same timeouts.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

using Prinetix.Imaging.Processing;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using SELVEZA.Image;

namespace Prinetix.ImagingSystem
{
    public class AutoFocusCommand : BaseCommand
    {
        Camera _Camera;
        List<ImageChannelSettings> _ImageChannels;
        ImageChannelSettings _CurrentImageChannel;
        Dispatcher _CallingDispatcher;
        /// <summary>
        /// Set from the constructor's current focus position. DoTask only writes it to the log and
        /// does not move the motor to it.
        /// </summary>
        int _DefaultFocusPos; 
        /// <summary>
        /// Stays 0 until DoTask reads the motor position at the end of a run that completes. A
        /// thrown exception leaves it unchanged.
        /// </summary>
        int _FocusPosition;

        public int FocusPosition 
        {
            get { return _FocusPosition; }
        }

        public AutoFocusCommand(Dispatcher callingDispatcher, Camera camera, List<ImageChannelSettings> imageChannels, int iCurrentFocusPos)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ImageChannels = imageChannels;
            _DefaultFocusPos = iCurrentFocusPos;
        }

        protected override void DoTask()
        {
            IImage calibrationImg = new Image();

            // 1. open the shutter to get a properly set exposure image.
            double exposureTime = _ImageChannels[0].ExposureTime / 2.0;

            // Holds the best score seen so far. The exposure above is half the first channel's, so
            // 0.8 s in the settings gives 0.4 s. An empty channel list has already thrown at that
            // index, before any motor move.
            double focusMetric = 0.0;
            _OwningMediator.Logger.LogMessage("Auto Focus Calibration");
            _OwningMediator.Logger.LogMessage(string.Format("Image Capture Exposure Time (ExpTime/2): {0}", exposureTime));

            // always use the first channel for calibration
            _CurrentImageChannel = _ImageChannels[0];

            _OwningMediator.Logger.LogMessage(string.Format("\nMove focus motor to the application default focus position: {0})", _DefaultFocusPos));
            // Starting point of the search: three steps clockwise from wherever the motor
            // currently is, so the counterclockwise climb below starts from that side.
            ImagingSystemHelper.MoveFocusMotorClockwise(3, _CurrentImageChannel, _CallingDispatcher);
            
            try
            {
                // Only RX_TIMEOUT and TX_TIMEOUT messages get a retry here. Any other exception, or
                // a failed retry, ends the command.
                this.GrabImage(ref calibrationImg, exposureTime);
            }
            catch (Exception e)
            {
                // Camera time out problems.  Get a new image.
                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    // try again
                    try
                    {
                        this.GrabImage(ref calibrationImg, exposureTime);
                    }
                    catch
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time.");
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            // Score of the starting position; it is the first value the loop has to beat.
            focusMetric = ImageProcessingHelper.GetFocusMetric(calibrationImg);

            // Ends only when a new score is not strictly higher than the best one, or when a grab
            // throws. Example: start 10, then 12, 15, 14 moves three steps counterclockwise and
            // stops on 14. An equal score also stops the loop, and if the very first step does not
            // improve, the step back returns to the start.
            while (true)
            {
                ImagingSystemHelper.MoveFocusMotorCounterclockwise(1, _CurrentImageChannel, _CallingDispatcher);
                try
                {
                    this.GrabImage(ref calibrationImg, exposureTime);
                }
                catch (Exception e)
                {
                    // Camera time out problems.  Get a new image.
                    if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                        // try again
                        try
                        {
                            this.GrabImage(ref calibrationImg, exposureTime);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time.");
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                double newFocusMetric = ImageProcessingHelper.GetFocusMetric(calibrationImg);
                if (newFocusMetric > focusMetric)
                {
                    focusMetric = newFocusMetric;
                }
                else
                {
                    break;
                }
            }
            // The loop stops one step past the best metric, so the motor is moved back one step to
            // the position with the best metric.
            ImagingSystemHelper.MoveFocusMotorClockwise(1, _CurrentImageChannel, _CallingDispatcher);

            // Read after the step back, so it is the position that gave the highest score.
            _FocusPosition = ImagingSystemHelper.GetFocusMotorPosition(_CurrentImageChannel, _CallingDispatcher);
            _OwningMediator.Logger.LogMessage(string.Format("\nAuto focus position: {0})", _FocusPosition));

        }
        
        /// <summary>
        /// Captures one light frame at the given exposure and returns it as IImage through the ref
        /// parameter. Readout mode, fast readout off and exposure time are set on every call, so
        /// the caller does not have to configure the camera first.
        /// </summary>
        private void GrabImage(ref IImage image, double dExpTime)
        {
            SBIGImage sbigImage = new SBIGImage();

            // The generic camera image capture routine:
            ImageChannelSettings imageChannel = _ImageChannels[0];
            ImagingSystemHelper.SetCameraReadOutMode(imageChannel, _Camera);

            _Camera.FastReadout = false;
            _Camera.ExposureTime = dExpTime;

            try
            {
                _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.LightFrame, true);
            }
            catch (Exception e)
            {
                // Camera time out problems.  Get a new image.
                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                {
                    // Timeouts are recognised only by the text RX_TIMEOUT or TX_TIMEOUT in the
                    // exception message. Any other failure is rethrown at once without a retry.
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    // try again
                    try
                    {
                        _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.LightFrame, false);
                    }
                    catch
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");

                        // reinitialize the camera and try again
                        try
                        {
                            // The readout mode is saved before the driver is closed and written
                            // back after GetCCDInfo, so the reinitialized camera reads out the
                            // same way as before. The order is: close device, close driver,
                            // initialize, open the USB driver, establish the link, query CCD info.
                            ushort readOutMode = _Camera.ReadoutMode;

                            _Camera.CloseDevice();
                            _Camera.CloseDriver();
                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();
                            _Camera.ReadoutMode = readOutMode;

                            _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.LightFrame, false);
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
                    throw e;
                }
            }
            // Reached only when a grab succeeded; a failure after every retry has been thrown.
            image = ImageProcessingHelper.SBIGImageToIImage(sbigImage);
        }
        

    }
}
