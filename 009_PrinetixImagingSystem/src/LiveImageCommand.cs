using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.WPF.Framework;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command to acquire the camera image for live mode.
    /// </summary>
    public class LiveImageCommand : BaseCommand
    {
        #region Constructors and Event handler

        /// <summary>
        /// Construct a live image command passing in the camera and other necessary parameters.
        /// </summary>
        public LiveImageCommand( Dispatcher callingDispatcher, Camera camera, ImageChannelSettings activeImageChannel )
        {
            _CallingDispatcher = callingDispatcher;            
            _Camera            = camera;          
            _LiveImageChannel  = activeImageChannel;
        }

        /// <summary>
        /// Declare the image updated handler
        /// </summary>
        public event ImageUpdatedHandler ImageUpdated;

        #endregion

        #region Variables

        private Dispatcher _CallingDispatcher = null;

        /// <summary>
        /// Represents the camera object being used for capture.
        /// </summary>
        Camera _Camera;

        ImageChannelSettings _LiveImageChannel;

        ImageChannelSettings _CurrentImageCh;

        /// <summary>
        /// A flag indicating whether the system lighting should be ignored
        /// when grabbing image. This flag is for temporary use when taking 
        /// dark frame image. Once dark frame image is captured, system will reset
        /// this flag.
        /// </summary>
        private bool _bIgnoreSystemLighting = false;

        #endregion

        #region Properties

        /// <summary>
        /// A flag indicating whether the system lighting should be ignored
        /// when grabbing image. This flag is for temporary use when taking 
        /// dark frame image. Once dark frame image is captured, system will reset
        /// this flag.
        /// </summary>        
        public bool IgnoreSystemLighting
        {
            get { return _bIgnoreSystemLighting; }
            set { _bIgnoreSystemLighting = value; }
        }

        /// <summary>
        /// Query if temperature control has been enabled within the camera.
        /// </summary>
        private bool _IsTempRegulationEnabled;
        public bool IsTempRegulationEnabled { get { return _IsTempRegulationEnabled; } }

        /// <summary>
        /// Query temperature setpoint for the camera.  Only valid if regulation is enabled.
        /// </summary>
        private double _SetpointTempDegC;
        public double SetpointTempDegC { get { return _SetpointTempDegC; } }

        /// <summary>
        /// Query temperature of the CCD sensor.
        /// </summary>
        private double _MeasuredTempDegC;
        public double MeasuredTempDegC { get { return _MeasuredTempDegC; } }

        /// <summary>
        /// Query the percent of power being applied to the TE (thermal electric) cooler.  Value range from 0.0 to 100.0.
        /// </summary>
        private double _PercentPowerApplied;
        public double PercentPowerApplied { get { return _PercentPowerApplied; } }


        #endregion

        protected override void DoTask()
        {
            SBIGImage image = new SBIGImage();

            // Only the very first grab of this command passes true to GrabImage; every later frame
            // passes false, and the retry after a timeout passes false as well.
            bool firstTimeGrabbingImage = true;

            /*
             * Set the camera read mode to it's fastest mode.
             * */
            _Camera.FastReadout    = true;

            /*
             * Set the camera exposure time.
             * */
            _Camera.ExposureTime   = _LiveImageChannel.ExposureTime;

            /*
             * Set the camera read mode based for capturing 
             * */
            ImagingSystemHelper.SetCameraReadOutMode( _LiveImageChannel, _Camera);

            // The loop runs until IsLiveMode turns false on the owner; a stop clears it in
            // CleanUpOnAbort and then aborts the frame that is being grabbed.
            while (_LiveImageChannel.Owner.IsLiveMode)
            {
                // This is reset for each frame, so a frame given up after the camera restart only
                // suppresses that one ImageUpdated call and the loop then carries on.
                bool abort_live_image = false;

                /* Grab the image */
                try
                {
                    _Camera.GrabImage(ref image, SBIGDarkFrame.ImageData, firstTimeGrabbingImage);
                    firstTimeGrabbingImage = false;
                }
                catch (System.Exception ex)
                {
                    // Only RX_TIMEOUT and TX_TIMEOUT messages get a retry and a restart; any other
                    // exception leaves DoTask and ends live mode.
                    if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                    {
                        _OwningMediator.Logger.LogMessage("Live image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");  
                        try 
	                    {	        
		                    // One plain retry with the same image buffer comes before the heavier
		                    // restart of the camera.
		                    _Camera.GrabImage(ref image, SBIGDarkFrame.ImageData, false);
	                    }
	                    catch (System.Exception)
	                    {
		                    _OwningMediator.Logger.LogMessage("Live image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                            try
                            {
                                // The readout mode is saved before the restart so it can be put
                                // back after GetCCDInfo.
                                UInt16 readOutMode = _Camera.ReadoutMode; 

                                // The camera restarts in this order: close device, close driver,
                                // initialize, open driver, link, read the CCD info. Reordering
                                // these steps can leave the link unopened before the grab.
                                _Camera.CloseDevice();
                                _Camera.CloseDriver();

                                _Camera.Initialize();

                                _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                _Camera.EstablishLink();
                                _Camera.GetCCDInfo();

                                _Camera.ReadoutMode = readOutMode;

                                // After the restart, true is passed again, just as on the first
                                // grab of the command.
                                _Camera.GrabImage(ref image, SBIGDarkFrame.ImageData, true);

                            }
                            catch (System.Exception)
                            {
                                // A failed restart skips this frame's update but does not leave
                                // the loop, so the next pass tries the grab again.
                                abort_live_image = true;
                                _OwningMediator.Logger.LogMessage("Live image is still not grabbed after reinitializing the camera, giving up now."); 
	                        }

	                    }
                    }
                    else
                        throw ex;
                }

                // When the retry or the restart succeeds, the image from that grab is the one sent
                // to ImageUpdated.
                if( (ImageUpdated != null) && (abort_live_image == false) )
                    ImageUpdated(image.PixelData, image.Height, image.Width);
            }
        }

        /// <summary>
        /// Leaves live mode and restores the normal camera readout.
        /// </summary>
        protected override void CleanUpOnAbort()
        {
            // FastReadout is turned off again because DoTask set it to true at the start.
            _Camera.FastReadout = false;
            _LiveImageChannel.Owner.IsLiveMode = false;
        }

        /// <summary>
        /// Turns off all lights and then turns on the light selected for the given image channel.
        /// </summary>
        /// <param name="imageCh">The image channel whose light type is turned on.</param>
        protected void TurnOnSystemLighting( ImageChannelSettings imageCh )
        {
            // Without a controller board, nothing is written and there is no delay.
            if (imageCh.Owner.HasControllerBoard == true)
            {
                // When called from a thread that is not the dispatcher's, each port write is
                // marshalled to that thread. The Sleep calls stay on this thread, between the
                // writes.
                if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != System.Threading.Thread.CurrentThread))
                {
                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        imageCh.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.
                    }), null);
                    // A 20 ms pause follows each off command before the next write to the board.
                    Thread.Sleep(20);

                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        imageCh.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.
                    }), null);
                    Thread.Sleep(20);

                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        imageCh.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                    }), null);
                    Thread.Sleep(20);

                    // The match ignores case but needs the exact display text; any other name
                    // leaves all three lights off.
                    switch (imageCh.SelectedLightType.DisplayName.ToLower()) 
                    {
                        case "uv":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                imageCh.Owner.ControlBoardSerialPort.Write("d0020e#");
                            }), null);
                            // Only the UV case waits, for UVLightDelayMs from the system
                            // configuration, after switching on.
                            Thread.Sleep(imageCh.Owner.SysConfigSettings.UVLightDelayMs);
                            break;
                        case "white led":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                imageCh.Owner.ControlBoardSerialPort.Write("d0030e#");
                            }), null);
                            break;
                        case "blue led":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                imageCh.Owner.ControlBoardSerialPort.Write("d0040e#");
                            }), null);
                            break;
                    }
                }
                else
                {
                    imageCh.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.
                    Thread.Sleep(20);

                    imageCh.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.
                    Thread.Sleep(20);

                    imageCh.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                    Thread.Sleep(20);

                    switch (imageCh.SelectedLightType.DisplayName.ToLower()) 
                    {
                        case "uv":
                            imageCh.Owner.ControlBoardSerialPort.Write("d0020e#");//This turns on UV.
                            Thread.Sleep(imageCh.Owner.SysConfigSettings.UVLightDelayMs);
                            break;
                        case "white led":
                            imageCh.Owner.ControlBoardSerialPort.Write("d0030e#");//This turns on white.
                            break;
                        case "blue led":
                            imageCh.Owner.ControlBoardSerialPort.Write("d0040e#");//This turns on Blue.
                            break;
                    }

                }

                // A final 10 ms pause comes after any lighting change on the board.
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Turns off the light selected for the live image channel.
        /// </summary>
        private void TurnOffSystemLighting()
        {
            if (_LiveImageChannel.Owner.HasControllerBoard == true)
            {
                if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != System.Threading.Thread.CurrentThread))
                {
                    // Only the light of the live image channel is switched off; other lights that
                    // are on stay as they are.
                    switch (_LiveImageChannel.SelectedLightType.DisplayName.ToLower()) 
                    {
                        case "uv":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.
                            }), null);
                            break;
                        case "white led":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.
                            }), null);
                            break;
                        case "blue led":
                            _CallingDispatcher.Invoke(new Action(() =>
                            {
                                _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                            }), null);
                            break;
                    }
                    

                }
                else
                {
                    switch (_LiveImageChannel.SelectedLightType.DisplayName.ToLower()) 
                    {
                        case "uv":
                            _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.
                            break;
                        case "white led":
                            _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.
                            break;
                        case "blue led":
                            _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                            break;
                    }

                }

                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Turns off the UV, white and blue lights.
        /// </summary>
        private void TurnOffAllSystemLighting()
        {
            if (_LiveImageChannel.Owner.HasControllerBoard == true)
            {
                if (
                        (
                            (_CallingDispatcher != null) &&
                            (_CallingDispatcher.Thread != System.Threading.Thread.CurrentThread)
                        )
                    )
                {
                    // Unlike TurnOnSystemLighting, all three writes and both pauses here run
                    // inside a single dispatcher call, so the dispatcher thread is blocked for
                    // about 40 ms.
                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.
                        System.Threading.Thread.Sleep(20);
                        _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.
                        System.Threading.Thread.Sleep(20);
                        _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                        
                    }), null);
                }
                else
                {
                    _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0021e#");//This turns off UV.   
                    System.Threading.Thread.Sleep(20);
                    _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0031e#");//This turns off white.  
                    System.Threading.Thread.Sleep(20);
                    _LiveImageChannel.Owner.ControlBoardSerialPort.Write("d0041e#");//This turns off Blue.
                }
            }
        }
    }
}
