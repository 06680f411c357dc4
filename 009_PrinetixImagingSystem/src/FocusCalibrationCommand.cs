/*
 * Finds the focus motor position that gives the sharpest image for one channel by grabbing frames
 * and comparing a focus metric computed from each. DoTask first drives the motor counterclockwise
 * by its current position minus one, then takes 21 coarse samples across the range, then refines
 * twice around the best one through GetFocusPosition: first with a third of the coarse step, then
 * with a step of 1. Every frame comes from GrabImage, which applies the channel's exposure and
 * readout mode and retries on RX or TX timeouts; each caller wraps it in one more retry.
 * _FocusPosition holds the best position so far and is shared by both methods; FocusPosition
 * exposes it.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Prinetix.CommandLib;
using Prinetix.CameraLib;
using Prinetix.Imaging.Processing;
using SELVEZA.Image;

namespace Prinetix.ImagingSystem
{
    public class FocusCalibrationCommand : BaseCommand
    {
        private Camera _Camera;
        private ImageChannelSettings _ImageChannel;
        private Dispatcher _CallingDispatcher;
        /// <summary>
        /// Search direction for GetFocusPosition's hill climb; the code only compares it against
        /// its two values.
        /// </summary>
        private enum FocusDirection
        {
            Clockwise = 0,
            CounterClockwise = 1
        };
        /// <summary>
        /// Best position so far. DoTask's coarse sweep writes it, and so does each GetFocusPosition
        /// pass, which also returns it, so after DoTask it holds the result of the step-1 pass.
        /// </summary>
        private int _FocusPosition;
        /// <summary>
        /// Raised with no arguments after every frame whose metric has been computed, in both the
        /// coarse sweep and the refinement passes.
        /// </summary>
        public event ImageGrabCompletedCallback ImageGrabCompleted;

        public int FocusPosition
        {
            get { return _FocusPosition; }
        }

        public FocusCalibrationCommand(Dispatcher callingDispatcher, Camera camera,
            ImageChannelSettings imageChannel)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ImageChannel = imageChannel;      
        }

        protected override void DoTask()
        {
            IImage image = new Image();
            double dExpTime = _ImageChannel.ExposureTime;
            int iStepSize = 1;
            int iPosition = 0;
            int iFocusMaxPosition = 0;
            double dFocusMetric = 0;

            _OwningMediator.Logger.LogMessage("Focus Calibration");
            _OwningMediator.Logger.LogMessage(String.Format("Image Capture Exposure Time: {0}", dExpTime));

            // The maximum position sets the coarse step size below.
            iFocusMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(_ImageChannel,
                _CallingDispatcher);
            Thread.Sleep(100);
            _OwningMediator.Logger.LogMessage(String.Format("Focus Max Positions: {0}", iFocusMaxPosition));
            iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);
            Thread.Sleep(100);

            // move the focus motor counterclockwise from its last position
            ImagingSystemHelper.MoveFocusMotorCounterclockwise(iPosition - 1, _ImageChannel, 
                _CallingDispatcher);

            // The focus range is divided into 20 segments. A measurement is taken at each
            // segment boundary, moving the focus motor clockwise by one segment after each one.
            _OwningMediator.Logger.LogMessage("\nFind initial peak position:");
            // Starts at 0, so the first frame with a positive metric becomes the best; ties keep
            // the earlier position because the check is strictly greater.
            double dMaxFocusMetric = 0;
            // The number of clockwise moves across the focus range
            int iFocusMeasurements = 20;
            // Integer division: a maximum of 1000 gives a step of 50. The loop runs 21 times, for
            // i from 0 to 20, so the sweep spans 20 steps.
            iStepSize = iFocusMaxPosition / iFocusMeasurements;
            for (int i = 0; i <= iFocusMeasurements; i++)
            {
                // An outer retry on top of GrabImage's own retries. Only a message containing
                // RX_TIMEOUT or TX_TIMEOUT earns one more GrabImage call; any other error, or a
                // second failure, ends the calibration by rethrowing.
                try
                {
                    GrabImage(ref image, dExpTime);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                        try
                        {
                            GrabImage(ref image, dExpTime);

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

                dFocusMetric = ImageProcessingHelper.GetFocusMetric(image);

                // The position is read after the grab and before the next move, so it is the
                // position the frame was taken at.
                iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);
                Thread.Sleep(20);

                // Callback for OnPreviewImageGrabCompleted
                if (ImageGrabCompleted != null)
                {
                    ImageGrabCompleted();
                }

                _OwningMediator.Logger.LogMessage(String.Format("\nPosition: {0} Focus Metric: {1}",
                    iPosition, dFocusMetric));

                if (dFocusMetric > dMaxFocusMetric)
                {
                    dMaxFocusMetric = dFocusMetric;
                    _FocusPosition = iPosition;
                }
                // The move also happens after the 21st measurement, so the motor ends one step
                // past the last sampled position; GetFocusPosition moves to its start position
                // before measuring.
                ImagingSystemHelper.MoveFocusMotorClockwise(iStepSize, _ImageChannel, _CallingDispatcher);
            }

            _OwningMediator.Logger.LogMessage(String.Format("\nRESULT: Position: {0} Focus Metric: {1}",
                _FocusPosition, dMaxFocusMetric));

            // Use a finer step size to refine the focus position
            iStepSize = iStepSize / 3;

            // get the position location with focus metrics close to where stepSize = 1
            _OwningMediator.Logger.LogMessage(String.Format("\nGet focus position: Initial position: {0} Step size: {1}",
                _FocusPosition, iStepSize));
            // Example: a coarse step of 50 becomes 16 here, so this pass searches around the
            // coarse best in steps of 16 positions.
            _FocusPosition = GetFocusPosition(_FocusPosition, iStepSize);

            // The final pass starts from the refined position and moves one position at a time, so
            // the result is a local peak at the motor's full resolution.
            iStepSize = 1;
            // get the focus position with the min possible step size
            _OwningMediator.Logger.LogMessage(String.Format("\nGet focus position: Initial position: {0} Step size: {1}",
                _FocusPosition, iStepSize));
            _FocusPosition = GetFocusPosition(_FocusPosition, iStepSize);
        }

        /// <summary>
        /// Takes one frame with fast readout off and the channel's readout mode. On an RX or TX
        /// timeout it retries once, then reopens the camera over Ethernet, restores the readout
        /// mode, and tries a third time. Other errors are thrown again, and so is the last
        /// failure.
        /// </summary>
        private void GrabImage(ref IImage image, double dExpTime)
        {
            SBIGImage sbigImage = new SBIGImage();
            ImageChannelSettings ics = _ImageChannel;
            // The readout mode is set from the channel before every grab, so each frame uses the
            // channel's setting whatever the camera held before.
            ImagingSystemHelper.SetCameraReadOutMode(ics, _Camera);

            _Camera.FastReadout = false;
            _Camera.ExposureTime = dExpTime;

            try
            {
                _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.None, true); 
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    try
                    {
                        _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.None, false);

                    }
                    catch
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                        try
                        {
                            //Reinitialize the camera
                            UInt16 readoutMode = _Camera.ReadoutMode;
                            // The readout mode is read before the device is closed and written
                            // back after GetCCDInfo, so the reopened camera grabs with the mode in
                            // force when this call began.
                            _Camera.CloseDevice();
                            _Camera.CloseDriver();
                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();
                            _Camera.ReadoutMode = readoutMode;
                            _Camera.GrabImage(ref sbigImage, SBIGDarkFrame.None, false);
                        }
                        catch
                        {
                            _OwningMediator.Logger.LogMessage("Image is still not grabbed after reinitializing the camera, giving up now.");
                            throw;
                        }
                    }

                }
                else
                {
                    throw ex;
                }

            }

            // Reached only after one of the grabs succeeds. On failure the exception leaves the
            // method and the caller's image variable keeps its previous value.
            image = ImageProcessingHelper.SBIGImageToIImage(sbigImage);
        }

        // The focus breadth based on a given step size and starting position (iStartPosition) 
        // and return the focus position with the best focus metric in that region 
        private int GetFocusPosition(int iStartPosition, int iStepSize)
        {
            IImage image = new Image();
            double dExpTime = _ImageChannel.ExposureTime;
            int iPosition = 0;
            int iFocusMaxPosition = 0;
            bool bIsFirstFocusMetricCalculated = true;
            double dFocusMetric = 0;
            FocusDirection enumFocusDirection = FocusDirection.Clockwise;

            // Get some focus motor parameters
            iFocusMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(_ImageChannel,
                _CallingDispatcher);
            // move to the center of the breadth
            ImagingSystemHelper.MoveFocusMotorToPosition(iStartPosition, _ImageChannel,
                _CallingDispatcher);

            // If the motor reports 0 after the move, the previous best is kept as the fallback
            // result. Otherwise the start position becomes the result unless a later frame beats
            // it.
            iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);
            _FocusPosition = (iPosition == 0) ? _FocusPosition : iPosition;

            // Log for diagnostic
            _OwningMediator.Logger.LogMessage(String.Format("Focus Calibration - Step size: {0}", iStepSize));
            _OwningMediator.Logger.LogMessage(String.Format("Image Capture Exposure Time: {0}", dExpTime));

            // 1. Try center position and clockwise direction
            try
            {
                GrabImage(ref image, dExpTime);

            }
            catch (Exception ex)
            {
                // Same single outer retry as in DoTask: only timeout messages get a second
                // GrabImage call.
                if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    try
                    {
                        GrabImage(ref image, dExpTime);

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
     
            // Baseline metric at the start position; every later frame must beat it strictly to
            // count as better.
            double dMaxFocusMetric = ImageProcessingHelper.GetFocusMetric(image);

            _OwningMediator.Logger.LogMessage(String.Format("\nPosition: {0} Focus Metric: {1}",
                iPosition, dMaxFocusMetric));

            // Steps one increment clockwise before the loop, so the first loop frame is taken one
            // step clockwise of the start.
            ImagingSystemHelper.MoveFocusMotorClockwise(iStepSize, _ImageChannel, _CallingDispatcher);
            enumFocusDirection = FocusDirection.Clockwise;

            // Callback for OnPreviewImageGrabCompleted
            if (ImageGrabCompleted != null)
            {
                ImageGrabCompleted();
            }

            // 2. Start finding the focus position
            while (true)
            {
                // A hill climb. Each pass grabs a frame, reads the position, compares the metric
                // with the best so far and then moves one step in the current direction. After the
                // first comparison, the first frame that does not beat the best ends the loop.
                try
                {
                    GrabImage(ref image, dExpTime);

                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                        try
                        {
                            GrabImage(ref image, dExpTime);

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

                dFocusMetric = ImageProcessingHelper.GetFocusMetric(image);
                iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);

                // Log for diagnostic
                _OwningMediator.Logger.LogMessage(String.Format("\nPosition: {0} Focus Metric: {1}",
                    iPosition, dFocusMetric));

                // Callback for OnPreviewImageGrabCompleted
                if (ImageGrabCompleted != null)
                {
                    ImageGrabCompleted();
                }

                // 2.1 accounting for clockwise direction on first measurement
                if (bIsFirstFocusMetricCalculated)
                {
                    // The first comparison decides the direction. An equal metric keeps the
                    // clockwise direction and records nothing; a lower one sends the motor back
                    // toward the start.
                    bIsFirstFocusMetricCalculated = false;

                    // first focus metric lower than starting metric, so the focus is
                    // somewhere counterclockwise of the initial position
                    if (dFocusMetric < dMaxFocusMetric)
                    {
                        // This move returns the motor to the start, and the move at the bottom of
                        // the loop adds one more counterclockwise step. Example with step 16 and
                        // start 500: the frame at 516 scores lower, this move goes back to 500,
                        // the bottom move goes to 484, and the next frame is taken at 484.
                        if (enumFocusDirection == FocusDirection.Clockwise)
                        {
                            // switch to counterclockwise direction
                            enumFocusDirection = FocusDirection.CounterClockwise;
                            // move two steps counterclockwise
                            ImagingSystemHelper.MoveFocusMotorCounterclockwise(iStepSize,
                                _ImageChannel, _CallingDispatcher);
                        }
                    }
                    else if (dFocusMetric > dMaxFocusMetric)
                    {
                        // record new max focus metric 
                        dMaxFocusMetric = dFocusMetric;
                        // A higher first metric means the peak lies clockwise, so the climb goes
                        // on clockwise from here.
                        _FocusPosition = iPosition;
                    }

                }
                else
                {
                    // if focus metric greater than starting metric record new max focus metric 
                    if (dFocusMetric > dMaxFocusMetric)
                    {
                        // Equal metrics fall through to the break as well, so a flat reading ends
                        // the climb.
                        dMaxFocusMetric = dFocusMetric;
                        _FocusPosition = iPosition;
                    }
                    else
                    {
                        // the focus metric stopped improving, so the best position has been passed
                        break;
                    }
                }

                // moving either counter clockwise or clockwise
                if (enumFocusDirection == FocusDirection.CounterClockwise)
                {
                    // check whether the position of the focus motor is within its bounds
                    if (iPosition > 1)
                    {
                        // At or below position 1 no move is made, so the next frame repeats this
                        // position and the climb ends unless that frame scores strictly higher.
                        ImagingSystemHelper.MoveFocusMotorCounterclockwise(iStepSize, 
                            _ImageChannel, _CallingDispatcher);
                    }
                }
                else
                {
                    // Clockwise moves stop one below the maximum position, with the same effect at
                    // that end of the range.
                    if (iPosition < iFocusMaxPosition - 1)
                    {
                        ImagingSystemHelper.MoveFocusMotorClockwise(iStepSize, 
                            _ImageChannel, _CallingDispatcher);
                    }
                }

            }

            // The result is the start position if nothing beat the baseline, or else the last
            // position that set a new best.
            _OwningMediator.Logger.LogMessage(String.Format("\nFinal focus position: {0} | Step size: {1}",
                _FocusPosition, iStepSize));

            // return the position of the focus motor with the best focus metric
            return _FocusPosition;
        }

        // Find the max position in the incremental steps list
        private int GetMaxFocusPosition(double[] focusMetricsCW, double[] focusMetricsCCW,
            int maxPositions)
        {
            double dMaxFocusMetric = focusMetricsCW[0];
            int iMaxPosition = 0;
            for (int j = 0; j < focusMetricsCW.Length; j++)
            {
                if (focusMetricsCW[j] > dMaxFocusMetric)
                {
                    dMaxFocusMetric = focusMetricsCW[j];
                    iMaxPosition = j;
                }
            }

            for (int j = 0; j < focusMetricsCCW.Length; j++)
            {
                if (focusMetricsCCW[j] > dMaxFocusMetric)
                {
                    dMaxFocusMetric = focusMetricsCCW[j];
                    iMaxPosition = j;

                }
            }

            return iMaxPosition;
        }
    }
}
