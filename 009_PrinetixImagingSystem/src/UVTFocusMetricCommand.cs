/*
 * Measures focus in four corner regions of the image at 20 motor positions on each side of the
 * channel's stored focus position, logging one line per frame. DoTask first moves to the focus
 * position and steps clockwise one position at a time. It then returns to the focus position and
 * steps counterclockwise the same way. Each frame comes from GrabImage, which applies the
 * channel's exposure and readout mode and retries on RX or TX timeouts; DoTask wraps it in one
 * more retry on those timeouts. _CropRect places the top and right edges of the corner regions,
 * and ImageGrabCompleted is raised after each frame.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Drawing;
using Prinetix.CommandLib;
using Prinetix.CameraLib;
using Prinetix.Imaging.Processing;
using SELVEZA.Image;
using Image = SELVEZA.Image.Image;

namespace Prinetix.ImagingSystem
{
    public class UVTFocusMetricCommand : BaseCommand
    {
        private Camera _Camera;
        private ImageChannelSettings _ImageChannel;
        private Dispatcher _CallingDispatcher;
        /// <summary>
        /// Only its Y and Width are used: Y is the top of the two upper regions, and Width sets
        /// where the right-hand regions end.
        /// </summary>
        private Rectangle _CropRect;
        public event ImageGrabCompletedCallback ImageGrabCompleted;

        public UVTFocusMetricCommand(Dispatcher callingDispatcher, Camera camera,
            ImageChannelSettings imageChannel, Rectangle cropRect)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ImageChannel = imageChannel;
            _CropRect = cropRect;      
        }

        protected override void DoTask()
        {
            IImage image = new Image();
            double dExpTime = _ImageChannel.ExposureTime;
            // Each move is one motor position, so each pass samples the focus position and the 19
            // positions after it in that direction.
            int iStepSize = 1;
            int iPosition = 0;
            double dTop = 0;
            double dBottom = 0;
            double dTopLeft = 0;
            double dTopRight = 0;
            Rectangle rectTopLeft;
            Rectangle rectTopRight;
            Rectangle rectBottomLeft;
            Rectangle rectBottomRight;
            // Size of each square corner region in pixels.
            int width = 200;
            int height = 200;
            
            _OwningMediator.Logger.LogMessage("UV leveling focus metric calculation:");
            _OwningMediator.Logger.LogMessage(String.Format("Image Capture Exposure Time: {0}", dExpTime));

            // Move to the final focus 20 positions clockwise
            ImagingSystemHelper.MoveFocusMotorToPosition(_ImageChannel.FocusPosition,
                _ImageChannel, _CallingDispatcher);
            Thread.Sleep(100);

            _OwningMediator.Logger.LogMessage("Clockwise Direction (from focus position): ");
            for (int i = 0; i < 20; i++)
            {
                // Only timeout messages get one more GrabImage call; any other error, or a second
                // failure, ends the command.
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

                // The image width cancels out, leaving _CropRect.Width minus 200, so the right
                // regions end at the crop width. Example: a crop width of 1500 puts them at x =
                // 1300.
                int iTopRightX = image.Width - (image.Width - _CropRect.Width) - width;
                // The left regions start at x = 0 rather than at the crop's X. The bottom regions
                // sit on the image's bottom edge rather than the crop's.
                rectTopLeft = new Rectangle(0, _CropRect.Y, width, height);
                rectTopRight = new Rectangle(iTopRightX, _CropRect.Y, width, height);
                rectBottomLeft = new Rectangle(0, image.Height - height, width, height);
                rectBottomRight = new Rectangle(iTopRightX, image.Height - height, width, height);

                dTopLeft = ImageProcessingHelper.GetFocusMetric(image, rectTopLeft);
                dTopRight = ImageProcessingHelper.GetFocusMetric(image, rectTopRight);
                // dBottom holds the bottom-left metric and dTop the bottom-right one; the log line
                // prints them in that order after the two top values.
                dBottom = ImageProcessingHelper.GetFocusMetric(image, rectBottomLeft);
                dTop = ImageProcessingHelper.GetFocusMetric(image, rectBottomRight);

                // The position is read after the grab and before the move, so each log line gives
                // the position the frame was taken at.
                iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);
                Thread.Sleep(100);

                // Callback for OnPreviewImageGrabCompleted
                if (ImageGrabCompleted != null)
                {
                    ImageGrabCompleted();
                }

                _OwningMediator.Logger.LogMessage(String.Format("\nPosition: {0}\t{1}\t{2}\t{3}\t{4}",
                    iPosition, dTopLeft, dTopRight, dBottom, dTop));

                // The motor also moves after the 20th frame, ending one position past the last
                // sample; the counterclockwise pass moves back to the focus position before it
                // starts.
                ImagingSystemHelper.MoveFocusMotorClockwise(iStepSize, _ImageChannel, _CallingDispatcher);
            }

            // Move to the final focus 20 positions counter clockwise
            ImagingSystemHelper.MoveFocusMotorToPosition(_ImageChannel.FocusPosition,
                _ImageChannel, _CallingDispatcher);
            Thread.Sleep(100);

            _OwningMediator.Logger.LogMessage("Counterclockwise Direction (from focus position): ");
            // Mirrors the clockwise pass over the focus position and the 19 positions
            // counterclockwise of it, so the focus position itself is measured in both passes.
            for (int i = 0; i < 20; i++)
            {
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

                // The regions are rebuilt from each new frame's size, with the same layout as in
                // the clockwise pass.
                int iTopRightX = image.Width - (image.Width - _CropRect.Width) - width;
                rectTopLeft = new Rectangle(0, _CropRect.Y, width, height);
                rectTopRight = new Rectangle(iTopRightX, _CropRect.Y, width, height);
                rectBottomLeft = new Rectangle(0, image.Height - height, width, height);
                rectBottomRight = new Rectangle(iTopRightX, image.Height - height, width, height);

                dTopLeft = ImageProcessingHelper.GetFocusMetric(image, rectTopLeft);
                dTopRight = ImageProcessingHelper.GetFocusMetric(image, rectTopRight);
                dBottom = ImageProcessingHelper.GetFocusMetric(image, rectBottomLeft);
                dTop = ImageProcessingHelper.GetFocusMetric(image, rectBottomRight);

                iPosition = ImagingSystemHelper.GetFocusMotorPosition(_ImageChannel, _CallingDispatcher);
                Thread.Sleep(100);

                // Callback for OnPreviewImageGrabCompleted
                if (ImageGrabCompleted != null)
                {
                    ImageGrabCompleted();
                }

                _OwningMediator.Logger.LogMessage(String.Format("\nPosition: {0}\t{1}\t{2}\t{3}\t{4}",
                    iPosition, dTopLeft, dTopRight, dBottom, dTop));

                ImagingSystemHelper.MoveFocusMotorCounterclockwise(iStepSize, _ImageChannel, _CallingDispatcher);
            }
        }

        /// <summary>
        /// Sets the channel's readout mode, turns fast readout off, applies the exposure and then
        /// grabs a frame. On a message containing RX_TIMEOUT or TX_TIMEOUT it retries once. If that
        /// fails, it closes and reopens the camera over USB, restores the saved readout mode and
        /// grabs a third time. Other errors and the final failure are thrown again.
        /// </summary>
        private void GrabImage(ref IImage image, double dExpTime)
        {
            SBIGImage sbigImage = new SBIGImage();
            ImageChannelSettings ics = _ImageChannel;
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
                            // The readout mode was saved before closing and is written back after
                            // GetCCDInfo, so the last grab uses the same mode as the failed ones.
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

            // Reached only after a successful grab. On failure the caller's image variable keeps
            // its previous value.
            image = ImageProcessingHelper.SBIGImageToIImage(sbigImage);
        }
    }
}
