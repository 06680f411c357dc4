/*
 * Captures a flat-field image for one channel and writes it as a TIFF with serialized metadata
 * into a target directory. DoTask records the camera temperature status and grabs a light frame,
 * lit either by camera events or by switching the system lighting on. It then grabs a bias frame
 * at the minimum exposure and subtracts it. The result is corrected through the channel owner's
 * master library, smoothed with a large Gaussian at quarter resolution, resized back and saved
 * under a name built from the filter, light, aperture and tray positions. Each grab retries once
 * on a camera timeout, then reinitializes the camera for a final attempt.
 */
using System;
using System.Windows.Threading;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using SELVEZA.Image;
using System.Linq;
using Size = System.Drawing.Size;

namespace Prinetix.ImagingSystem
{

	public class FlatfieldImageCaptureCommand : BaseCommand
	{
		Camera _Camera;	
	    ImageChannelSettings _FlatfieldImageChannel;
	    Dispatcher _CallingDispatcher;
		/// <summary>
		/// The four temperature fields are filled by the query at the start of DoTask and are
		/// exposed read-only. Before that they hold default values.
		/// </summary>
		bool _IsTempRegulationEnabled;
	    double _SetpointTempDegC;
	    double _MeasuredTempDegC;
	    double _PercentPowerApplied;
		/// <summary>
		/// When set, the light position in the file name is forced to 1 instead of the selected
		/// light's position.
		/// </summary>
		bool _IsChemiApplication;
		/// <summary>
		/// Chooses how the light frame is lit. True flashes the white LED when the shutter opens;
		/// false turns the system lighting on before the grab.
		/// </summary>
		bool _IsFlashLED;


        public ImageChannelSettings FlatfieldImageChannel
        {
            get { return _FlatfieldImageChannel; }
        }

        public bool IsTempRegulationEnabled
        {
            get { return _IsTempRegulationEnabled; }
        }

        public double SetpointTempDegC
        {
            get { return _SetpointTempDegC; }
        }

        public double MeasuredTempDegC
        {
            get { return _MeasuredTempDegC; }
        }

        public double PercentPowerApplied
        {
            get { return _PercentPowerApplied; }
        }

        /// <summary>
        /// Holds the calibration text that the master library correction reports during DoTask. A
        /// value set from outside is overwritten by that call.
        /// </summary>
        public string Calibration 
        {
            get { return _Calibration; } 
            set { _Calibration = value; } 
        }
        string _Calibration = string.Empty;

        private string _TargetDirectory = string.Empty;

        public event ImageFrameCapturedDelegate ImageFrameCaptured;


        public FlatfieldImageCaptureCommand(Dispatcher callingDispatcher, Camera camera, 
			ImageChannelSettings imageChannel, string targetDirectory, bool bIsChemiApp, bool bIsFlashLED)
		{
			_CallingDispatcher = callingDispatcher;
			_Camera = camera;
			_FlatfieldImageChannel = imageChannel;
            _TargetDirectory = targetDirectory;
			_IsChemiApplication = bIsChemiApp;
			_IsFlashLED = bIsFlashLED;

            // The directory is created when the command is constructed, not when it runs, so a
            // path that cannot be created throws from the constructor.
            if (!Directory.Exists(_TargetDirectory))
            {
                Directory.CreateDirectory(_TargetDirectory);
            }
          


		}
        protected override void DoTask()
        {      
            _OwningMediator.Logger.LogMessage("Starting flat-field image capture command...");

            // Normal Camera Operation:
            _Camera.FastReadout = false;

            // 2. Query the temperature status:
            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled,
                out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                    _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }

            // The generic camera image capture routine:
            ImagingSystemHelper.SetCameraReadOutMode(_FlatfieldImageChannel, _Camera);
            _Camera.ExposureTime = _FlatfieldImageChannel.ExposureTime;
            SBIGImage lightFrame = new SBIGImage();
            SBIGImage biasFrame = new SBIGImage();

            // Turns all system lighting off when the exposure ends, in both lighting modes. It is
            // removed in the finally block below, so the later bias grab does not trigger it;
            // removal with a new delegate works because delegates compare equal by target and
            // method.
            _Camera.ExposureEnding += new ExposureEndingCallback(_Camera_ExposureEnding);

			if(_IsFlashLED)
			{
			    // The handler detaches itself on its first call, so only one flash fires per
			    // subscription.
			    _Camera.ShutterOpened += new ShutterOpenedCallback(this.Camera_ShutterOpened);
			}
			else
			{
				// Use preset system lighting duty cycle
				ImagingSystemHelper.TurnOnSystemLighting(_FlatfieldImageChannel, _CallingDispatcher);
			}
            try
            {
                // Timeout recovery matches RX_TIMEOUT or TX_TIMEOUT in the exception message. It
                // makes one plain retry, then reinitializes the camera with the readout mode kept,
                // then makes a last attempt. Other errors, and a failed last attempt, propagate
                // out of DoTask.
                _Camera.GrabImage(ref lightFrame, SBIGDarkFrame.LightFrame, true);
            }
            catch (Exception e)
            {
                // Camera time out problems.  Get a new image.
                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Flatfield image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    // try again
                    try
                    {
                        _Camera.GrabImage(ref lightFrame, SBIGDarkFrame.LightFrame, false);
                    }
                    catch
                    {
						_OwningMediator.Logger.LogMessage("Flatfield image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");

                        // reinitialize the camera and try again
                        try
                        {
                            ushort readOutMode = _Camera.ReadoutMode;

                            _Camera.CloseDevice();
                            _Camera.CloseDriver();
                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();
                            _Camera.ReadoutMode = readOutMode;

                            _Camera.GrabImage(ref lightFrame, SBIGDarkFrame.LightFrame, false);
                        }
                        catch (Exception)
                        {
                            _OwningMediator.Logger.LogMessage("Flatfield image is still not grabbed after reinitializing the camera, giving up now.");
                            throw;
                        }
                    }
                }
                else
                {
                    throw e;
                }
            }
            finally
            {
                // Undo the initial camera configuration:
                _Camera.ExposureEnding -= new ExposureEndingCallback(_Camera_ExposureEnding);
            }

            SELVEZAImageMetadata metadata = new SELVEZAImageMetadata();
            // Stores the text of DateTime.Now.ToString(), which is local time in the current
            // culture's format.
            metadata.CapturedDateTime = string.Format("{0:G}", DateTime.Now.ToString());
            metadata.LightSource = _FlatfieldImageChannel.SelectedLightType.DisplayName;
            metadata.FilterWheel = _FlatfieldImageChannel.SelectedEmissionFilter.DisplayName;
            metadata.ExposureTime = _Camera.ExposureTime;

            // save the original exposure time
            double origExpTime = _Camera.ExposureTime;
            // The bias frame uses the camera's shortest exposure. The light frame's time is kept
            // in origExpTime and restored after the bias grab. If every bias attempt throws, the
            // restore is not reached and the camera keeps the minimum exposure.
            _Camera.ExposureTime = _Camera.MinExposureTime;

            try
            {
                // Passes false as the third argument, as every retry does. The light frame's first
                // attempt is the only grab in this file that passes true.
                _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.BiasFrame, false);
            }
            catch (Exception e)
            {
                // Camera time out problems.  Get a new image.
                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");

                    // try again
                    try
                    {
                        _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.BiasFrame, false);
                    }
                    catch
                    {
                        _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");

                        // reinitialize the camera and try again
                        try
                        {
                            ushort readOutMode = _Camera.ReadoutMode;

                            _Camera.CloseDevice();
                            _Camera.CloseDriver();
                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();
                            _Camera.ReadoutMode = readOutMode;

                            _Camera.GrabImage(ref biasFrame, SBIGDarkFrame.BiasFrame, false);
                        }
                        catch (Exception)
                        {
                            _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after reinitializing the camera, giving up now.");
                            throw;
                        }
                    }
                }
                else
                {
                    throw e;
                }
            }
            _Camera.ExposureTime = origExpTime;

            // remove the dark current
            lightFrame.DarkSubtract(biasFrame);
            // Calibration starts as "Bias" and is replaced below only when the library returns a
            // non-empty description.
            metadata.Calibration = "Bias";
       

            IImage flatImage = null;
            flatImage = Prinetix.Imaging.Processing.ImageProcessingHelper.SBIGImageToIImage(lightFrame);

            // correct the white flat image
            flatImage =_FlatfieldImageChannel.Owner.MasterLibrary.CalculateCorrectedImage(flatImage, _FlatfieldImageChannel.ExposureTime, _FlatfieldImageChannel.SelectedBinFactorType, out _Calibration);
            // The correction uses the channel's exposure time and bin factor and writes its
            // description into _Calibration, which the Calibration property also returns.
            if (string.IsNullOrEmpty(_Calibration) == false)
            {
                metadata.Calibration = _Calibration;
            }
         

            // Create the flat
            int imgWidth = flatImage.Width;
            int imgHeight = flatImage.Height;

            // resize the image to make it small for maximum gaussian blur which can take a while to do
            int newWidth = imgWidth / 4;
            // Integer division by 4: a 3072 x 2048 image becomes 768 x 512. A width such as 1023
            // becomes 255, losing the remainder.
            int newHeight = imgHeight / 4;
            Size newSmallSize = new Size(newWidth, newHeight);
            flatImage.Resize(newSmallSize);

            // Smoothing the corrected image with the gaussian filter
            Size zK = new Size(51,51);
            // A 51 x 51 kernel at quarter resolution spans about 204 x 204 original pixels, so the
            // flat keeps only broad changes in illumination.
            Prinetix.Imaging.Processing.FastGaussianFilter gauFilter = new Prinetix.Imaging.Processing.FastGaussianFilter(zK);
            gauFilter.Apply(flatImage);

            // resize the image back to its original size
            Size originalSize = new Size(imgWidth, imgHeight);
            // Resizing to the saved width and height gives the flat the same dimensions as the
            // corrected frame.
            flatImage.Resize(originalSize);

                flatImage.ImageMetadata = metadata;

            // Write Out the Flat to a File
            int iLtPos = 0;
            if (_IsChemiApplication)
            {
                iLtPos = 1;
            }
            else
            {
                iLtPos = _FlatfieldImageChannel.SelectedLightType.Position;
            }
            // For filter 2, light 3, aperture 1 and tray 0 the name is Flat_2x3x1x0, and .tif is
            // appended below inside the target directory.
            string flatName = string.Format("Flat_{0}x{1}x{2}x{3}",
                _FlatfieldImageChannel.SelectedEmissionFilter.Position,
                iLtPos,
                _FlatfieldImageChannel.SelectedApertureType.Position,
                _FlatfieldImageChannel.SelectedTrayType.Position);
            flatName = Path.Combine(_TargetDirectory, flatName + ".tif");
            SELVEZA.Image.ImageWriter imageWriter = new SELVEZA.Image.ImageWriter();
            try
            {
                if (flatImage != null)
                {
                    imageWriter.Save(flatImage, flatName, false);

                    // Metadata is written after the image, to the same path, as the bytes returned
                    // by ObjectToByteArray.
                    byte[] metaDataBytes = ObjectToByteArray(metadata);
                    string img2write = ".tif";
                    imageWriter.SaveMetaData(flatName, metaDataBytes, img2write, false);
                }
            }
            catch (Exception e)
            {
                // Save failures are shown in a message box and are not rethrown, so DoTask
                // completes normally even when no file is written. The image is disposed either
                // way.
                MessageBox.Show(e.ToString());
            }
            finally
            {
                // dispose of image
                if (flatImage != null)
                    flatImage.Dispose();
            }
        }

        protected void _Camera_ExposureEnding()
        {
            // Use preset system lighting duty cycle
            ImagingSystemHelper.TurnOffAllSystemLighting(_FlatfieldImageChannel, _CallingDispatcher);
        }

		// Camera event handling:
		private void Camera_ShutterOpened()
        {
			// Detaching first means a later shutter opening, during the bias frame or another
			// capture, does not flash again.
			_Camera.ShutterOpened -= new ShutterOpenedCallback(this.Camera_ShutterOpened);
			int flashDuration = 30; //[ms]
			ImagingSystemHelper.TurnWhiteLEDOnOff(flashDuration, _FlatfieldImageChannel, _CallingDispatcher);
        }

        /// <summary>
        /// Returns null for null input. Otherwise it serializes with BinaryFormatter, which throws
        /// a SerializationException unless the object's type is marked serializable.
        /// </summary>
        private byte[] ObjectToByteArray(Object obj)
        {
            if (obj == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        /// <summary>
        /// In simulation nothing is captured or written.
        /// </summary>
        protected override void SimulateDoTask()
        {
        }
	}
}
