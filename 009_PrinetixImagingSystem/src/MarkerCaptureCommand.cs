/*
 * Captures marker images from the camera as a command. For each requested frame it walks the
 * configured image channels and auto-exposes the channels flagged for capture. It grabs each frame
 * with timeout retries and camera reinitialization, then applies bias or dark correction,
 * flat-field and an optional despeckle before tagging metadata and appending the result to
 * CaptureImage. AutoExposureCalculation drives CaptureAutoExposeImage, which sets the readout mode
 * through SetAutoExpCameraReadOutMode, until the smoothed peak lands in range. Owner and channel
 * properties are written through the calling dispatcher when it belongs to another thread, and in
 * RGB mode the last red, green and blue images are merged into iImage at the end.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;

using SELVEZA.Image;
using SELVEZA.Image.Operations;

using Prinetix.CameraLib;
using Prinetix.WPF.Framework;
using Prinetix.CommandLib;
using Prinetix.Imaging.Processing;

namespace Prinetix.ImagingSystem
{    
    /// <summary>
    /// DoTask does the capture work, SimulateDoTask only waits, and CleanUpOnAbort switches off the
    /// current channel's lighting. The fields hold the state DoTask shares with the helper methods,
    /// chiefly _CurrentImageChannel and the camera's exposure time and readout mode, which several
    /// steps change and read back.
    /// </summary>
    public class MarkerCaptureCommand : BaseCommand
    {
        #region Attributes
        /// <summary>
        /// Each processed channel image of every frame is appended here in capture order. Nothing
        /// in this class clears it, and CaptureImage hands out this same list.
        /// </summary>
        private List<IImage> _CapturedImages = new List<IImage>();
        private List<ImageFile> _AutoExpImageFiles = new List<ImageFile>();

        /// <summary>
        /// Supplied by the caller and read in order for each frame. Element 0 also decides mono
        /// versus RGB mode in the constructor and supplies the settings used to switch all lighting
        /// off at the start of DoTask.
        /// </summary>
        private List<ImageChannelSettings> _ImageChannels;
        /// <summary>
        /// The channel being processed. For capture channels DoTask replaces it with a new settings
        /// object that shares only Owner with the list entry, so settings written to it do not
        /// change the entry in _ImageChannels; for other channels it is the list entry itself. It
        /// stays null until the first channel starts.
        /// </summary>
        private ImageChannelSettings _CurrentImageChannel;

        /// <summary>
        /// May be null. When it is set and its thread is not the current one, owner and channel
        /// writes go through Invoke, which blocks this command until the dispatcher thread has
        /// applied them.
        /// </summary>
        private Dispatcher _CallingDispatcher;

        private ImageFile _RawImageFile;
        private ImageFile _CorrectedImageFile;

        /// <summary>
        /// DoTask refuses to run when this, CorrectImageFrames and WantAutoExpImageSequences are
        /// all false.
        /// </summary>
        private bool _KeepRawImageFrames = true;
        /// <summary>
        /// When true, Normal grabs also get a dynamic bias frame or an overscan offset measurement,
        /// and every capture type then gets master-library or simple-offset correction according to
        /// _CorrectionType.
        /// </summary>
        private bool _bCorrectImageFrames;
        private bool _WantAutoExpImageSequences = false;
        private bool _DespeckleCorrectedImage = true;

        /// <summary>
        /// Number of passes over the whole channel list. Zero or less skips capture entirely; in
        /// RGB mode the composite is then still built, from three null channel images.
        /// </summary>
        private int _NumCaptureFrames = 1;
        /// <summary>
        /// Seconds. Each channel pass sleeps until the per-frame stopwatch reaches this value; see
        /// the sleep at the end of the channel loop.
        /// </summary>
        private double _DelayBetweenFrames;
        /// <summary>
        /// Zero-based index of the frame in progress. DoTask resets it to 0 and logs it plus one,
        /// so "frame #1 of 3" is index 0.
        /// </summary>
        private int _iImageFrameSequence;

        /// <summary>
        /// These four values are refreshed from the camera before every channel capture, so the
        /// public getters report the most recent reading.
        /// </summary>
        private bool _IsTempRegulationEnabled;
        private double _SetpointTempDegC;
        private double _MeasuredTempDegC;
        private double _PercentPowerApplied;

        /// <summary>
        /// Dynamic keeps the normal readout, grabs a minimum-exposure bias frame for subtraction
        /// and then applies the owner's master library. Simple switches to fast readout and
        /// subtracts the overscan bias. Any other value also selects fast readout.
        /// </summary>
        private CorrectionType _CorrectionType;
        Camera _Camera;

        /// <summary>
        /// Copied from the channel's SelectedExposureType, but forced to AutoExposure for capture
        /// channels. Only the AutoExposure value runs the auto-exposure step in DoTask.
        /// </summary>
        private GelManExposureType _GelManExposureType;
        private bool _MarkerAllowed;

        /// <summary>
        /// Latest processed channel image during DoTask. After an RGB run it is replaced by the
        /// composite.
        /// </summary>
        private IImage _iImage;
        private List<ImageCaptureFrame> _ImageCaptureFrame;
        /// <summary>
        /// False only when the first channel's name is "Mono" in any letter case.
        /// </summary>
        private bool _IsCaptureModeRGB;

        /// <summary>
        /// Text recording the corrections applied to the current image. It is reset per channel and
        /// copied into the image metadata. For example, Simple correction followed by a flat-field
        /// value "F" yields "Simplified Bias + F".
        /// </summary>
        private string _calibration;
        #endregion

        #region Interface

        public List<ImageChannelSettings> ImageChannels
        {
            get
            { return _ImageChannels; }
        }

        public ImageChannelSettings CurrentImageChannel
        {
            get
            { return _CurrentImageChannel; }
        }

        public ImageFile RawImageFile
        {
            get
            { return _RawImageFile; }
        }

        public IImage iImage
        {
            get { return _iImage; }
        }

        /// <summary>
        /// Returns the live list, so callers see images as DoTask appends them, and any change they
        /// make affects the same list.
        /// </summary>
        public List<IImage> CaptureImage
        {
            get
            { return _CapturedImages; }
        }

        public ImageFile CorrectedImageFile
        {
            get
            { return _CorrectedImageFile; }
        }

        public List<ImageFile> AutoExpImageFiles
        {
            get
            { return _AutoExpImageFiles; }
        }

        public bool KeepRawImageFrames
        {
            get { return _KeepRawImageFrames; }
            set { _KeepRawImageFrames = value; }
        }

        public bool CorrectImageFrames
        {
            get { return _bCorrectImageFrames; }
            set { _bCorrectImageFrames = value; }
        }

        public bool WantAutoExpImageSequences
        {
            get { return _WantAutoExpImageSequences; }
            set { _WantAutoExpImageSequences = value; }
        }

        public bool DespeckleCorrectedImage
        {
            get { return _DespeckleCorrectedImage; }
            set { _DespeckleCorrectedImage = value; }
        }

        public int NumCaptureFrames
        {
            get { return _NumCaptureFrames; }
            set { _NumCaptureFrames = value; }
        }
        
        public double DelayBetweenFrames
        {
            get { return _DelayBetweenFrames; }
            set { _DelayBetweenFrames = value; }
        }

        /// <summary>
        /// DoTask sets the counter back to 0 before looping, so a value written beforehand does not
        /// skip frames. Reading it during capture gives the frame in progress.
        /// </summary>
        public int ImageFrameSequence
        {
            get { return _iImageFrameSequence; }
            set { _iImageFrameSequence = value; }
        }

        public bool IsTempRegulationEnabled { get { return _IsTempRegulationEnabled; } }

        public double SetpointTempDegC { get { return _SetpointTempDegC; } }
        
        public double MeasuredTempDegC { get { return _MeasuredTempDegC; } }
        
        public double PercentPowerApplied { get { return _PercentPowerApplied; } }

        /// <summary>
        /// DoTask clears and rebuilds this for each channel, so after a run it describes only the
        /// last image processed.
        /// </summary>
        public string Calibration
        {
            get { return _calibration; }
            set { _calibration = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Requires a non-empty channel list, because element 0 is read here and again at the start
        /// of DoTask. calculateCorrectedImage becomes the CorrectImageFrames flag; the other flags
        /// keep their field defaults until set through the properties.
        /// </summary>
        public MarkerCaptureCommand(Dispatcher callingDispatcher, Camera camera, List<ImageChannelSettings> imageChannels, List<ImageCaptureFrame> imageCaptureFrame, int numCaptureFrames, bool markerAllowed, CorrectionType correctionType, bool calculateCorrectedImage = false)
        {           
            _CallingDispatcher = callingDispatcher;       
            _Camera = camera;
            _ImageChannels = imageChannels;
            _ImageCaptureFrame = imageCaptureFrame;
            _CorrectionType = correctionType;
            _NumCaptureFrames = numCaptureFrames;
            _MarkerAllowed = markerAllowed;
            _bCorrectImageFrames = calculateCorrectedImage;            
            
            // Example: channels named "Red", "Green", "Blue" give RGB mode, while a first channel
            // named "mono" gives mono mode whatever the later names are.
            if (String.Equals(_ImageChannels[0].ChannelName, "Mono", StringComparison.OrdinalIgnoreCase))
                _IsCaptureModeRGB = false;
            else
                _IsCaptureModeRGB = true;      

        }//end constructor
        #endregion


        #region Events        
        /// <summary>
        /// Raised after each channel image is stored, with the zero-based frame index, so all
        /// channels of one frame report the same number. UpdateAutoExposureImageSequence raises it
        /// with its own sequence number, and only when auto-exposure sequences are wanted.
        /// </summary>
        public event ImageFrameCapturedDelegate ImageFrameCaptured;

        /// <summary>
        /// Carries a status text and the current channel name. It is raised directly from this
        /// method, not through the dispatcher.
        /// </summary>
        public event ImageFrameCapturedStatusDelegate ImageFrameCapturedStatus;

        public event MultiCapturedFrameUpdatedDelegate MultiCapturedFrameUpdated;
        #endregion

        #region Methods
        // -----------------------------------------------------------
        //  Public Methods -----------------------------------------
        // -----------------------------------------------------------
        protected override void DoTask()
        {
            // The outer stopwatch times a whole frame for the inter-frame delay. stopwatch2 is
            // restarted around single steps so that their durations go to the log in milliseconds.
            Stopwatch stopwatch = new Stopwatch();
            double exposureTime = 0;
            // Overscan bias measured during a Normal grab in Simple mode with correction on, and
            // subtracted after the image is wrapped. No other grab updates it, so later images
            // reuse the last value, which starts at 0.
            int backOffset = 0;
            Stopwatch stopwatch2 = new Stopwatch();
            string capturedBy = string.Empty;
            Despeckle3x3Filter despeckleFilter = new Despeckle3x3Filter();
            // The per-color images, light names, filter names and exposure times persist across
            // frames, so later frames overwrite earlier ones. "--" and 0 remain for colors not yet
            // captured and show up in the metadata that way.
            IImage redImage = null;
            IImage greenImage = null;
            IImage blueImage = null;
            string redLightType = "--";
            string greenLightType = "--";
            string blueLightType = "--";
            string redEmissionFilter = "--";
            string greenEmissionFilter = "--";
            string blueEmissionFilter = "--";
            double redChannelExposureTime = 0;
            double greenChannelExposureTime = 0;
            double blueChannelExposureTime = 0;
            // True only on frame 0. It is passed as the last GrabImage argument on first attempts
            // and cleared from frame 1 onward.
            bool wantExtraCorrectionTasks = true;
         
            // -----------------------------------------------
            // Turn off all the lighting
            // -----------------------------------------------
            if (_ImageChannels[0] != null)
            {
                // Uses channel 0's settings to switch every light off before anything moves.
                ImagingSystemHelper.TurnOffAllSystemLighting(_ImageChannels[0], _CallingDispatcher);
            }
          
            // ------------------------------------------------
            // * Make sure hardware binning is turned off
            // * when auto exposing.
            // ------------------------------------------------
            _Camera.FastReadout = false;          
            // Frames are counted from 0 on every run, whatever ImageFrameSequence held before.
            _iImageFrameSequence = 0;

            // -----------------------------------------------
            // Verify all three properties 'KeepRawImageFrames'
            // 'CorrectImageFrames', 'WantAutoExpImageSequences' 
            // and has not all been set to false.
            // -----------------------------------------------
            if (_KeepRawImageFrames == false && _bCorrectImageFrames == false && _WantAutoExpImageSequences == false)
            {
                // Raised after the lighting and fast readout have already been changed, but before
                // any frame is grabbed.
                throw new Exception("MarkerCaptureCommand properties 'KeepRawImageFrames', 'CorrectImageFrames', and 'WantAutoExpImageSequences' cannot all be set to False.");
            }

            while (_iImageFrameSequence < _NumCaptureFrames)
            {
                #region Image Capture Sequence

                // *** Start TIMER
                stopwatch.Reset();
                stopwatch.Start();

                // Extra correction tasks are requested for the first frame only; see
                // wantExtraCorrectionTasks.
                if (_iImageFrameSequence > 0)
                    wantExtraCorrectionTasks = false;

                // ------------------------------------------------
                // Capture the next image in image channel sequence
                // ------------------------------------------------
                for (int i = 0; i < _ImageChannels.Count; i++)
                {
                    #region Image Channel Decode                
                    _CurrentImageChannel = _ImageChannels[i];
                    _GelManExposureType = _CurrentImageChannel.SelectedExposureType;

                    // Capture channels are rebuilt. AstroCam cameras get a fixed filter, light and
                    // 1x1 binning, with newly created default aperture and tray objects. Other
                    // cameras copy focus, filter, light, aperture, tray and binning from the
                    // owner's marker settings. Every rebuilt channel is then forced into auto
                    // exposure.
                    if (_CurrentImageChannel.IsCaptureImageChannel)
                    {
                        _CurrentImageChannel = new ImageChannelSettings();
                        _CurrentImageChannel.Owner = _ImageChannels[i].Owner;

                        FilterWheelType filterWheelType = new FilterWheelType();
                        LightingType lightingType = new LightingType();
                        BinFactorType binFactorType = new BinFactorType();
                        ApertureType apertureType = new ApertureType();
                        TrayType trayType = new TrayType();

                        if (_Camera.CameraType == CameraType.AstroCam)
                        {
                            filterWheelType.DisplayName = "Orange - 590/50)";
                            filterWheelType.Position = 2;

                            lightingType.DisplayName = "Blue LED";
                            lightingType.Position = 4;

                            binFactorType.DisplayName = "1x1";
                            binFactorType.HorizontalBins = 1;
                            binFactorType.VerticalBins = 1;
                        }
                        else
                        {
                            _CurrentImageChannel.FocusPosition = _ImageChannels[i].FocusPosition;
                            filterWheelType = _ImageChannels[i].Owner.MarkerSettings.FilterWheelType;
                            lightingType = _ImageChannels[i].Owner.MarkerSettings.LightingType;
                            apertureType = _ImageChannels[i].Owner.MarkerSettings.ApertureType;
                            trayType = _ImageChannels[i].Owner.MarkerSettings.TrayType;
                            binFactorType = _ImageChannels[i].Owner.MarkerSettings.BinFactorType;
                        }

                        _CurrentImageChannel.SelectedEmissionFilter = filterWheelType;
                        _CurrentImageChannel.SelectedLightType = lightingType;
                        _CurrentImageChannel.SelectedApertureType = apertureType;
                        _CurrentImageChannel.SelectedTrayType = trayType;
                        _CurrentImageChannel.SelectedBinFactorType = binFactorType;
                        _CurrentImageChannel.IsAutoExposure = true;
                        _CurrentImageChannel.SelectedExposureType = GelManExposureType.AutoExposure;
                        _GelManExposureType = GelManExposureType.AutoExposure;

                        // Only the KAI16803MMagCam type moves the focus motor, and it moves the
                        // aperture motor only when an aperture type is set.
                        if (_Camera.CameraType == CameraType.KAI16803MMagCam)
                        {
                            // MarkerCaptureCommand - MoveFocusMotorToPosition
                            ImagingSystemHelper.MoveFocusMotorToPosition(_CurrentImageChannel.FocusPosition, _CurrentImageChannel, _CallingDispatcher);
                            if (_CurrentImageChannel.SelectedApertureType != null)
                            {
                                //MarkerCaptureCommand - MoveApertureMotorToPosition
                                ImagingSystemHelper.MoveApertureMotorToPosition(_CurrentImageChannel.SelectedApertureType.MotorPosition, _CurrentImageChannel, _CallingDispatcher);
                            }
                        }
                    }

                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage("Starting capture of image channel \"" + _CurrentImageChannel.ChannelName + "\" for frame #" + (_iImageFrameSequence + 1) + " of " + _NumCaptureFrames);
                    }

                    // -------------------------------------------------------
                    // TERMPERATURE
                    // -------------------------------------------------------
                    _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);

                    // The temperature reading is taken once per channel, just before its capture,
                    // and logged with two decimals for the temperatures and three for the power.
                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage(String.Format("Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                                                                                                              _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
                    }

                    // Cleared here so each image's Calibration metadata reflects only the
                    // corrections made for this channel.
                    _calibration = string.Empty;
                    // -------------------------------------------------------
                    // AUTO EXPOSURE
                    // -------------------------------------------------------
                    if (_GelManExposureType == GelManExposureType.AutoExposure)
                    {
                        // The 20 ms pause follows the notice only when a handler is attached.
                        if (ImageFrameCapturedStatus != null)
                        {
                            ImageFrameCapturedStatus(this, "Preparing to Capture...", _CurrentImageChannel.ChannelName);
                            Thread.Sleep(20);
                        }

                        //timing
                        stopwatch2.Reset();
                        stopwatch2.Start();

                        // The filter wheel is moved before lighting and auto exposure, so the
                        // trial frames are taken through the channel's filter. The Normal case
                        // below moves it again.
                        ImagingSystemHelper.MoveFilterWheel(_CurrentImageChannel, _CallingDispatcher);

                        //timing
                        stopwatch2.Stop();
                        _OwningMediator.Logger.LogMessage(string.Format("Move filter wheel: {0}", stopwatch2.ElapsedMilliseconds));

                        //timing
                        stopwatch2.Reset();
                        stopwatch2.Start();
                            
                        // Update the status
                        if (ImageFrameCapturedStatus != null)
                        {
                            ImageFrameCapturedStatus(this, "Calculating auto-exposure time...", _CurrentImageChannel.ChannelName);
                        }

                        // *** Turn on lighting here
                        ImagingSystemHelper.TurnOnSystemLighting(_CurrentImageChannel, _CallingDispatcher);

                        // The owner flag is written on the dispatcher thread when one is supplied
                        // and differs from this thread; otherwise it is set directly. The same
                        // pattern recurs for every owner and channel write below.
                        if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != Thread.CurrentThread))
                        {
                             _CallingDispatcher.Invoke(new Action(() =>
                              {
                                  // Set before the trial grabs; the Normal case clears it again
                                  // when acquisition begins.
                                  _CurrentImageChannel.Owner.IsCalculatingAutoExposure = true;

                              }));
                        }
                        else
                        {
                            _CurrentImageChannel.Owner.IsCalculatingAutoExposure = true;
                                                        
                        }
                            
                        // Stores its estimate in _CurrentImageChannel.AutoExposureTime. The trial
                        // grabs leave the camera's exposure time and readout mode changed, and the
                        // readout mode is set again for the real capture just below.
                        AutoExposureCalculation();
                        stopwatch2.Stop();
                        _OwningMediator.Logger.LogMessage(string.Format("Auto Exposure Calculation: {0}", stopwatch2.ElapsedMilliseconds));
                    }

                    // Always "Marker"; it becomes the image's FileName further down.
                    capturedBy = "Marker";         
            
                    // Create the two images
                    SBIGImage baseFrame = new SBIGImage();
                    // baseFrame receives the light, dark or bias frame. temp is only filled by the
                    // dynamic bias grab in the Normal case.
                    SBIGImage temp = new SBIGImage();

                    // Setup the readout mode for the camera
                    ImagingSystemHelper.SetCameraReadOutMode(_CurrentImageChannel, _Camera);                                         

                    #region Capture Frame

                    // Capture the frame based on the exposure type
                    switch (_CurrentImageChannel.ExposureType)
                    {
                        // Normal: a lit exposure with the shutter open, followed by optional bias
                        // handling.
                        case ExposureType.Normal:
                            // The ExposureEnding handler stays attached for every grab inside this
                            // try, including the dynamic bias frame. The finally block detaches it
                            // even when a grab throws, so later Normal passes do not stack extra
                            // copies of the lighting callback.
                            try
                            {
                                // Hook the ExposureEnding event so that we can turn the lights off
                                _Camera.ExposureEnding += new ExposureEndingCallback(_Camera_ExposureEnding);
                                
                                if (ImageFrameCapturedStatus != null)
                                {
                                    ImageFrameCapturedStatus(this, "Preparing to Capture...", _CurrentImageChannel.ChannelName);
                                    Thread.Sleep(20);
                                }

                                //timing
                                stopwatch2.Reset();
                                stopwatch2.Start();

                                ImagingSystemHelper.MoveFilterWheel(_CurrentImageChannel, _CallingDispatcher);

                                //timing
                                stopwatch2.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Move filter wheel: {0}", stopwatch2.ElapsedMilliseconds));
                                stopwatch2.Reset();
                                stopwatch2.Start();
                                // Turn on lights                                
                                if (!_CurrentImageChannel.IsAutoExposure && !_CurrentImageChannel.SelectedLightType.DisplayName.Equals("None", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Manual-exposure channels turn their light on here unless the
                                    // light is named "None". Auto-exposed channels already turned
                                    // it on before AutoExposureCalculation, and no light-off
                                    // callback was attached during those trial grabs.
                                    ImagingSystemHelper.TurnOnSystemLighting(_CurrentImageChannel, _CallingDispatcher);
                                }

                                //timing
                                stopwatch2.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Turn on light: {0}", stopwatch2.ElapsedMilliseconds));
                                stopwatch2.Reset();
                                stopwatch2.Start();

                                // Dynamic correction keeps the normal readout, and any other
                                // correction type grabs in fast readout mode.
                                if (_CorrectionType == CorrectionType.Dynamic)
                                {                                    
                                    _Camera.FastReadout = false;
                                }
                                else
                                {
                                    _Camera.FastReadout = true;
                                    _OwningMediator.Logger.LogMessage("Grabbing the image with \"FastReadout\" mode");
                                }

                                // EstimatedCaptureTime is taken from the camera's current exposure
                                // time, which is whatever the earlier steps left set.
                                if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != Thread.CurrentThread))
                                {
                                    _CallingDispatcher.Invoke(new Action(() =>
                                    {
                                        _CurrentImageChannel.Owner.IsAcquiring = true;
                                        _CurrentImageChannel.Owner.CaptureStartTime = DateTime.Now;
                                        _CurrentImageChannel.Owner.IsCalculatingAutoExposure = false;
                                        _CurrentImageChannel.Owner.EstimatedCaptureTime = _Camera.ExposureTime;
                                    }));
                                }
                                else
                                {
                                    _CurrentImageChannel.Owner.IsAcquiring = true;
                                    _CurrentImageChannel.Owner.CaptureStartTime = DateTime.Now;
                                    _CurrentImageChannel.Owner.IsCalculatingAutoExposure = false;
                                    _CurrentImageChannel.Owner.EstimatedCaptureTime = _Camera.ExposureTime;
                                }
  
                                try
                                {
                                    // This is the retry ladder used across this class. A message
                                    // containing RX_TIMEOUT or TX_TIMEOUT gets one more grab
                                    // without the extra correction tasks, then a full camera
                                    // reinitialization and a third grab. Any other error, or a
                                    // failure on the third try, leaves DoTask.
                                    _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Open, wantExtraCorrectionTasks);                                    
                                }
                                catch (Exception e)
                                {
                                    if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                                    {
                                        _OwningMediator.Logger.LogMessage("Normal marker image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                        try
                                        {
                                            _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Open, false);                                            
                                        }
                                        catch(Exception)
                                        {
                                             _OwningMediator.Logger.LogMessage("Normal marker image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                             try
                                             {
                                                 // *************************************
                                                 // Call Name: Re-Initialize The Camera
                                                 // *************************************
                                                 // Save the current read out mode
                                                 ushort currentReadOutMode = _Camera.ReadoutMode;

                                                 // Reinitialize the camera
                                                 _Camera.CloseDevice();
                                                 // Teardown then bring-up: the device and driver are
                                                 // closed, the library is reinitialized, the USB
                                                 // driver is opened, the link is established and the
                                                 // CCD info is reread. The readout mode saved
                                                 // beforehand is written back afterwards, so the
                                                 // final grab uses the same mode.
                                                 _Camera.CloseDriver();
                                                 _Camera.Initialize();
                                                 _Camera.OpenDriver(SBIG_DEVICE_TYPE.NAME_USB);
                                                 _Camera.EstablishLink();
                                                 _Camera.GetCCDInfo();

                                                 // Reset the readout mode using the saved value
                                                 _Camera.ReadoutMode = currentReadOutMode; 

                                                 // Grab the image again
                                                 _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Open, false);
                                             }
                                             catch(Exception)
                                             {
                                                 _OwningMediator.Logger.LogMessage("Normal marker image is still not grabbed after reinitializing the camera, giving up now.");
                                                 // Rethrows the last failure; the finally below still
                                                 // detaches the ExposureEnding handler.
                                                 throw;
                                             }
                                        }                                        
                                    }
                                    else
                                    {
                                        // Non-timeout errors skip the retries entirely and end the
                                        // capture.
                                        throw e;
                                    }                                   
                                }

                                //timing
                                stopwatch2.Stop();
                                // Logged as the first grab; the dynamic bias frame below is the
                                // second.
                                _OwningMediator.Logger.LogMessage(string.Format("Grab 1st image: {0}", stopwatch2.ElapsedMilliseconds));

                                // *************************************                                
                                // ****** Execute Extra Correction Code
                                // *************************************               
                                if (_bCorrectImageFrames == true && _CorrectionType == CorrectionType.Dynamic)
                                {
                                    #region Dynamic Dark Correct
                                    // The light frame's exposure is saved because the bias frame
                                    // below is taken at the camera minimum. Restoring it
                                    // afterwards keeps ExpoTime and the metadata showing the light
                                    // exposure; for example, a 2.5 s exposure is swapped to the
                                    // minimum for the bias grab and set back to 2.5 s.
                                    exposureTime = _Camera.ExposureTime;
                                    // *************************************
                                    // Create dark frame for subtraction
                                    // *************************************
                                    stopwatch2.Reset();
                                    stopwatch2.Start();
                                    _Camera.ExposureTime = _Camera.MinExposureTime;

                                    try
                                    {
                                        // Bias frame: closed shutter at minimum exposure, grabbed
                                        // without extra correction tasks on every attempt. It uses
                                        // the same timeout ladder as the light frame.
                                        _Camera.GrabImage(ref temp, SBIGDarkFrame.Dark, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                                        {
                                            _OwningMediator.Logger.LogMessage("Normal bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                            try
                                            {
                                                _Camera.GrabImage(ref temp, SBIGDarkFrame.Dark, false);
                                            }
                                            catch (Exception)
                                            {
                                                _OwningMediator.Logger.LogMessage("Normal bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                                try
                                                {
                                                    // *************************************
                                                    // Call Name: Re-Initialize The Camera
                                                    // *************************************
                                                    // Save the current read out mode
                                                    ushort currentReadOutMode = _Camera.ReadoutMode;

                                                    // Reinitialize the camera
                                                    _Camera.CloseDevice();
                                                    _Camera.CloseDriver();
                                                    _Camera.Initialize();
                                                    _Camera.OpenDriver(SBIG_DEVICE_TYPE.NAME_USB);
                                                    _Camera.EstablishLink();
                                                    _Camera.GetCCDInfo();

                                                    // Reset the readout mode using the saved value
                                                    _Camera.ReadoutMode = currentReadOutMode; 

                                                    // Grab the image again
                                                    _Camera.GrabImage(ref temp, SBIGDarkFrame.Dark, false);
                                                }
                                                catch (Exception)
                                                {
                                                    _OwningMediator.Logger.LogMessage("Normal bias image is still not grabbed after reinitializing the camera, giving up now.");
                                                    throw;
                                                }
                                            }  
                                        }
                                        else
                                        {
                                            throw ex;
                                        }   
                                    }

                                    stopwatch2.Stop();
                                    _OwningMediator.Logger.LogMessage(string.Format("Grab 2nd image (dynamic bias correction): {0}", stopwatch2.ElapsedMilliseconds));

                                    // Restore the exposure time
                                    _Camera.ExposureTime = exposureTime;

                                    // Subtract the bias frame

                                    stopwatch2.Reset();
                                    stopwatch2.Start();

                                    // The bias frame is subtracted using baseFrame, the buffer
                                    // wrapped below. "Bias" is the calibration text unless the
                                    // master library later reports its own.
                                    baseFrame.DarkSubtract(temp);
                                    _calibration = "Bias";

                                    stopwatch2.Stop();
                                    _OwningMediator.Logger.LogMessage(string.Format("Subtract bias: {0}", stopwatch2.ElapsedMilliseconds));
                                    #endregion
                                }
                                // For simple bias correction mode
                                else if (_bCorrectImageFrames == true && _CorrectionType == CorrectionType.Simple)
                                {
                                    stopwatch2.Reset();
                                    stopwatch2.Start();

                                    BinFactorType binFactorType = _CurrentImageChannel.SelectedBinFactorType;
                                    // The offset is only measured here. The subtraction happens
                                    // after wrapping, in the Simple branch of the correction step,
                                    // and the channel's vertical bin count is passed to the
                                    // helper.
                                    backOffset = ImageProcessingHelper.GetOverscanBiasValue(_Camera, baseFrame, binFactorType.VerticalBins);

                                    stopwatch2.Stop();
                                    _OwningMediator.Logger.LogMessage(string.Format("Get black value from overscan: {0}", stopwatch2.ElapsedMilliseconds));
                                }
                            }
                            finally
                            {
                                _Camera.ExposureEnding -= new ExposureEndingCallback(_Camera_ExposureEnding);
                            }
                            break;

                            // Dark frames skip the filter move, lighting, fast-readout selection
                            // and ExposureEnding hook of the Normal case. They pass
                            // wantExtraCorrectionTasks on all three attempts, where the other
                            // cases pass false on retries.
                            case ExposureType.Dark:
                            try
                            {
                                _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, wantExtraCorrectionTasks);
                            }
                            catch (Exception)
                            {
                                // Unlike the other cases, every exception is retried here, not
                                // only timeouts; the last failure is rethrown.
                                _OwningMediator.Logger.LogMessage("Dark image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                try
                                {
                                    _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, wantExtraCorrectionTasks);

                                }
                                catch (Exception)
                                {
                                    _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                    try
                                    {                                        
                                        // *************************************
                                        // Call Name: Re-Initialize The Camera
                                        // *************************************
                                        // Save the current read out mode
                                        ushort currentReadOutMode = _Camera.ReadoutMode;
                                        
                                        // Reinitialize the camera
                                        _Camera.CloseDevice();
                                        _Camera.CloseDriver();
                                        _Camera.Initialize();
                                        _Camera.OpenDriver(SBIG_DEVICE_TYPE.NAME_USB);
                                        _Camera.EstablishLink();
                                        _Camera.GetCCDInfo();

                                        // Reset the readout mode using the saved value
                                        _Camera.ReadoutMode = currentReadOutMode;

                                        // Grab the image again
                                        _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, wantExtraCorrectionTasks);                                       


                                    }
                                    catch (Exception)
                                    {
                                        _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after reinitializing the camera, giving up now.");
                                        throw;
                                    }
                                }  
                            }
                            break;

                        case ExposureType.Bias:
                            // The exposure is set to the camera minimum and left there, so
                            // ExpoTime and the metadata of this image record the minimum.
                            _Camera.ExposureTime = _Camera.MinExposureTime;
                                
                            try
                            {
                                // Same timeout ladder as the Normal case, with retries made
                                // without the extra correction tasks.
                                _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, wantExtraCorrectionTasks);                                
                            }
                            catch (Exception e)
                            {
                                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                                {
                                    _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                    try
                                    {
                                        _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, false);
                                    }
                                    catch (Exception)
                                    {
                                        _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                        try
                                        {
                                            // *************************************
                                            // Call Name: Re-Initialize The Camera
                                            // *************************************
                                            // Save the current read out mode
                                            ushort currentReadOutMode = _Camera.ReadoutMode;

                                            // Reinitialize the camera
                                            _Camera.CloseDevice();
                                            _Camera.CloseDriver();
                                            _Camera.Initialize();
                                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.NAME_USB);
                                            _Camera.EstablishLink();
                                            _Camera.GetCCDInfo();

                                            // Reset the readout mode using the saved value
                                            _Camera.ReadoutMode = currentReadOutMode;

                                            // Grab the image again
                                            _Camera.GrabImage(ref baseFrame, SBIGDarkFrame.Dark, false);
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
                            break;
                    }
                    #endregion Capture Frame

                    // Cleared once any of the three capture types completes.
                    if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != Thread.CurrentThread))
                    {
                        _CallingDispatcher.Invoke(new Action(() =>
                         {                            
                             _CurrentImageChannel.Owner.IsAcquiring = false;                            
                         }));
                    }
                    else
                    {
                        _CurrentImageChannel.Owner.IsAcquiring = false;
                    }
                    #region Post Capture Processing                    
                    // *************************************
                    // Wrap in SELVEZA Image
                    // *************************************

                    stopwatch2.Reset();
                    stopwatch2.Start();

                    unsafe
                    {
                        // PixelData is pinned for the whole block, so the native pointer stays
                        // valid while the reader builds the image. An empty pixel array throws on
                        // index 0.
                        fixed (ushort* bufferPtr = &baseFrame.PixelData[0])
                        {
                            // Create size info
                            System.Drawing.Size imageSize = new System.Drawing.Size(baseFrame.Width, baseFrame.Height);
                            ImageReader imageReader = new ImageReader();
                              
                            IntPtr intPtr = new IntPtr(bufferPtr);

                            //if this the mono camera e.g not color
                            if (_IsCaptureModeRGB == false)
                            {
                                // Mono mode reads the buffer as one 16-bit monochrome plane, and
                                // the rectangle covers the whole frame.
                                _iImage = imageReader.CreateImageFromBuffer(imageSize, 16, ImageKind.Monochrome, new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height), false, true, intPtr);                                                                
                            }
                            else
                            {
                                try
                                {
                                    ImageKind imageKind = ImageKind.Monochrome;

                                    if (_CurrentImageChannel.ChannelName.Equals("Red", StringComparison.OrdinalIgnoreCase))
                                        imageKind = ImageKind.RedChannel;
                                    else if (_CurrentImageChannel.ChannelName.Equals("Green", StringComparison.OrdinalIgnoreCase))
                                        imageKind = ImageKind.GreenChannel;
                                    else if (_CurrentImageChannel.ChannelName.Equals("Blue", StringComparison.OrdinalIgnoreCase))
                                        imageKind = ImageKind.BlueChannel;

                                    // Channel names other than Red, Green or Blue are read as
                                    // monochrome. A reader failure is shown to the user and ends
                                    // the capture.
                                    _iImage = imageReader.CreateImageFromUshortBuffer(imageSize, 16, imageKind, new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height), false, true, intPtr);
                                }
                                catch(Exception e)
                                {
                                    MessageBox.Show(e.Message);
                                    throw;
                                }
                            }
                            
                            // Fudge until something happens to the max
                            _iImage.Data.MaxValue = 65535;
                            // ExpoTime comes from the camera after any restore or Bias override,
                            // not from the channel settings.
                            _iImage.ExpoTime = _Camera.ExposureTime;
                        }
                    }

                    stopwatch2.Stop();
                    _OwningMediator.Logger.LogMessage(string.Format("Converting to SELVEZA image type: {0}", stopwatch2.ElapsedMilliseconds));
                    
                    // Output log message           
                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage("Finished image channel \"" + _CurrentImageChannel.ChannelName + "\" capture for frame #" + (_iImageFrameSequence + 1) + " of " + _NumCaptureFrames + ".");
                    }

                    // Raised directly, before the correction starts.
                    if (ImageFrameCapturedStatus != null)
                    {
                        ImageFrameCapturedStatus(this, "Processing...", _CurrentImageChannel.ChannelName);
                    }
                    
                    // *************************************
                    //    Apply Correction Task
                    // *************************************                      
                    if (_bCorrectImageFrames == true)
                    {
                        // Dynamic correction: the master library corrects for the channel's
                        // exposure time and binning, and its calibration text replaces "Bias" only
                        // when non-empty. This branch also applies to Dark and Bias captures,
                        // which had no bias frame subtracted above.
                        if (_CorrectionType == CorrectionType.Dynamic)
                        {
                            stopwatch2.Reset();
                            stopwatch2.Start();

                            string staticCalibrationValue = string.Empty;
                            _iImage = _CurrentImageChannel.Owner.MasterLibrary.CalculateCorrectedImage(_iImage, _CurrentImageChannel.ExposureTime,
                                                                                                         _CurrentImageChannel.SelectedBinFactorType, out staticCalibrationValue);
                            
                            if (!string.IsNullOrEmpty(staticCalibrationValue))
                            {
                                _calibration = staticCalibrationValue;
                            }

                            stopwatch2.Stop();
                            _OwningMediator.Logger.LogMessage(string.Format("Darkmaster correction: {0}", stopwatch2.ElapsedMilliseconds));
                        }
                        // For simple bias correction mode
                        else if (_CorrectionType == CorrectionType.Simple)
                        {
                            // Simple correction subtracts the overscan offset from the image; for
                            // example, an offset of 1000 turns a pixel of 5000 into 4000.
                            ImageArithmetic imageArithmetic = new ImageArithmetic();

                            stopwatch2.Reset();
                            stopwatch2.Start();

                            _iImage = imageArithmetic.Subtract(_iImage, backOffset);
                            _calibration = "Simplified Bias";

                            stopwatch2.Stop();
                            _OwningMediator.Logger.LogMessage(string.Format("Subtract black value from image: {0}", stopwatch2.ElapsedMilliseconds));
                        }
                    }

                    // Flat Field Correction
                    stopwatch2.Reset();
                    stopwatch2.Start();

                    string value = string.Empty;
                    // Flat-field runs for every image, whether or not CorrectImageFrames is set. A
                    // non-empty result is appended; for example, "Bias" and "F" give "Bias + F".
                    _iImage = _CurrentImageChannel.Owner.MasterLibrary.CalculateFlatCorrectedImage(_iImage, _CurrentImageChannel, out value);
                    if (!string.IsNullOrEmpty(value))
                    {
                        _calibration = string.Format("{0} + {1}", _calibration, value);
                    }

                    stopwatch2.Stop();
                    _OwningMediator.Logger.LogMessage(string.Format("Apply flat-field: {0}", stopwatch2.ElapsedMilliseconds));

                    // *************************************
                    //    Apply Despeckle Correction Task
                    // ************************************* 
                    if (_CurrentImageChannel.Owner.ApplyMeanFilter == true)
                    {
                        // Gated by the owner's ApplyMeanFilter, not by DespeckleCorrectedImage.
                        stopwatch2.Reset();
                        stopwatch2.Start();

                        try
                        {
                            _iImage = despeckleFilter.Execute(_iImage, null);
                        }
                        catch(Exception e)
                        {
                            System.Windows.MessageBox.Show("Image Capture Error: " + e.Message);
                            // On a filter failure the message is shown and DoTask returns
                            // normally. This image is not stored, the remaining channels and
                            // frames are skipped, and no RGB composite is built.
                            return;
                        }

                        stopwatch2.Stop();
                        _OwningMediator.Logger.LogMessage(string.Format("Apply despeckle filter: {0}", stopwatch2.ElapsedMilliseconds));
                    }

                    // *************************************
                    //    Post Image Capture Procesing
                    // ************************************* 
                    #region Multi-Image
                    if (_IsCaptureModeRGB == true)
                    {
                        // Only channels named Red, Green or Blue feed the composite. Others are
                        // still stored in CaptureImage with their own metadata.
                        if (_CurrentImageChannel.ChannelName.Equals("Red", StringComparison.OrdinalIgnoreCase))
                        {
                            redImage = _iImage;
                            redLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                            redEmissionFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                            redChannelExposureTime = _Camera.ExposureTime;
                        }
                        else if (_CurrentImageChannel.ChannelName.Equals("Green", StringComparison.OrdinalIgnoreCase))
                        {
                            greenImage = _iImage;
                            greenLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                            greenEmissionFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                            greenChannelExposureTime = _Camera.ExposureTime;
                        }
                        else if (_CurrentImageChannel.ChannelName.Equals("Blue", StringComparison.OrdinalIgnoreCase))
                        {
                            blueImage = _iImage;
                            blueLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                            blueEmissionFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                            blueChannelExposureTime = _Camera.ExposureTime;
                        }
                    }
                    #endregion Multi-Image

                    // Each image gets its own metadata object. Exposure type, binning, tray and
                    // aperture are read from the current channel's selected settings, so those
                    // objects must be non-null.
                    SELVEZAImageMetadata metadata = new SELVEZAImageMetadata();
                    metadata.ExposureType = _CurrentImageChannel.ExposureType.ToString();
                    metadata.Binning = _CurrentImageChannel.SelectedBinFactorType.DisplayName;
                    // DateTime.Now.ToString() is already a string, so the "G" specifier has no
                    // effect and the text is the current culture's default date and time.
                    metadata.CapturedDateTime = String.Format("{0:G}", DateTime.Now.ToString());                    
                    metadata.Calibration = _calibration;
                    metadata.TrayType = _CurrentImageChannel.SelectedTrayType.DisplayName;
                    metadata.ApertureType = _CurrentImageChannel.SelectedApertureType.DisplayName;
                    // RGB metadata lists the three colors in red / green / blue order, as captured
                    // so far. Example: with channels Red, Green and Blue, the red image of frame 0
                    // carries "<red light> / -- / --" and a green exposure time of 0.
                    if (_IsCaptureModeRGB)
                    {
                        metadata.LightSource = redLightType + " / " + greenLightType + " / " + blueLightType;
                        metadata.FilterWheel = redEmissionFilter + " / " + greenEmissionFilter + " / " + blueEmissionFilter;
                        metadata.RedChannelExposureTime = redChannelExposureTime;
                        metadata.GreenChannelExposureTime = greenChannelExposureTime;
                        metadata.BlueChannelExposureTime = blueChannelExposureTime;
                    }
                    else
                    {
                        metadata.LightSource = _CurrentImageChannel.SelectedLightType.DisplayName;
                        metadata.FilterWheel = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                        metadata.ExposureTime = _Camera.ExposureTime;
                    }

                    // Marks the image as a marker and names it "Marker" before it is stored and
                    // announced.
                    _iImage.IsMarkerImage = true;
                    _iImage.FileName = capturedBy;
                    _iImage.ImageMetadata = metadata;

                    // Add the the captured images
                    _CapturedImages.Add(_iImage);
                    #endregion Post Capture Processing

                    if (ImageFrameCaptured != null)
                    {
                        ImageFrameCaptured(this, _iImageFrameSequence);
                    }

                    // -------------------------------------------------------
                    // AUTO CAPTURED FRAME
                    // -------------------------------------------------------
                    if (_GelManExposureType == GelManExposureType.MultiImageMarker || _GelManExposureType == GelManExposureType.MultiImageSample)
                    {
                        // Return if this is a marker frame
                        if (_iImage.IsMarkerImage == false)
                        {
                            if (MultiCapturedFrameUpdated != null)
                            {
                                MultiCapturedFrameUpdated(_iImage);
                            }
                        }
                    }
                        
                    // Make sure we remain fixed for the desired period of time
                    if (stopwatch.ElapsedMilliseconds < 1000.0 * _DelayBetweenFrames)
                    {
                        // Example: with a 2 s delay, a first channel finishing after 500 ms sleeps
                        // 1500 ms. Later channels in the same frame find the stopwatch already
                        // past 2000 ms and do not wait, because the stopwatch restarts only once
                        // per frame.
                        Thread.Sleep((int)(1000.0 * _DelayBetweenFrames - stopwatch.ElapsedMilliseconds));
                    }
                }
                #endregion Image Channel Decode
                #endregion Image Capture Sequence
                // Advanced only after every channel of the frame has been processed.
                _iImageFrameSequence++;
            }

            if (_IsCaptureModeRGB)
            {
                // The argument order is blue, green, red. Only the last frame's images are
                // combined, and any color never captured is passed as null.
                _iImage = CompositeImage.Create(blueImage, greenImage, redImage);
            }
        }//end DoTask

        
        /// <summary>
        /// Touches no hardware; it only blocks for five seconds.
        /// </summary>
        protected override void SimulateDoTask()
        {
            Thread.Sleep(5000);
        }//end SimulateDoTask

        
        /// <summary>
        /// Switches off the light of the current channel. If the abort happens before any channel
        /// starts, that channel is still null.
        /// </summary>
        protected override void CleanUpOnAbort()
        {
            TurnOffSystemLightingCallback();
        }//end CleanUpOnAbort

        /// <summary>
        /// I don't want to make this methond private because other sub class may use it too.
        /// </summary>
        protected void TurnOffSystemLightingCallback()
        {
            // Shared by the abort path and the ExposureEnding handler. It acts on whatever
            // _CurrentImageChannel holds at the time of the call.
            ImagingSystemHelper.TurnOffSystemLighting(_CurrentImageChannel, _CallingDispatcher);
        }
                
        /// <summary>
        /// Takes trial frames and rescales the exposure until the smoothed peak reaches at least
        /// 15% of the range above bias. Each pass divides the time by the fraction, so the accepted
        /// estimate is the time projected to bring the peak to full scale. Example: 0.1 s giving
        /// 0.25 yields 0.4 s and stops, while 0.1 s giving 0.05 yields 2 s and grabs again. At most
        /// ten passes run, and the last estimate is stored in AutoExposureTime either way.
        /// </summary>
        protected void AutoExposureCalculation()
        {
            #region Method Variables
            int iterations = 0;
            double fraction = 0;

            double exposureTime = 0.1;
            double expScale = 0;

            BinFactorType camBin = null;
            double binFactorMultiplier = 1.0;

            int iExpFrameSequence = 0;
            int maximumIntensity = 0;

            // camBin is a separate object, so low-signal mode can raise its bins without altering
            // the channel's SelectedBinFactorType object.
            camBin = new BinFactorType(_CurrentImageChannel.SelectedBinFactorType);                     
            
            // The trial frames are smoothed before the peak is read, so a single bright pixel
            // carries less weight than a bright region.
            Mean3x3Filter smoothingFilter = new Mean3x3Filter();

            //Variable to determine if Low Signal Mode is active or not
            bool selected = _CurrentImageChannel.IsAutoExpLowSignalMode;
            #endregion Method Variables

            // Check if Low Signal Mode is active or not
            if (selected)
            {
                //Use 1 second exposure
                exposureTime = 1;

                // Make the binning bigger

                // Extract binning from cam bin
                int actualBin = camBin.VerticalBins;
                // Low-signal mode bins two steps heavier, capped at 10, and records the area ratio
                // so the final time can be converted back to the channel's own binning. Examples:
                // 1x1 becomes 3x3 with multiplier 9, 9x9 becomes 10x10 with multiplier 100/81
                // (about 1.23), and 10x10 stays with multiplier 1. Bin counts outside 0 to 10 are
                // left unchanged.
                int lastBin = actualBin;

                // Compound the binning, limited to 10
                if (actualBin >= 0 && actualBin <= 10)
                {
                    actualBin += 2;

                    if (actualBin > 10)
                        actualBin = 10;

                    camBin.VerticalBins = actualBin;
                    camBin.HorizontalBins = actualBin;

                    // Figure out the multiplier to use at the end
                    binFactorMultiplier = Math.Pow(camBin.VerticalBins, 2) / Math.Pow(lastBin, 2);
                }

                if (_OwningMediator.Logger != null)
                    _OwningMediator.Logger.LogMessage("Low signal mode, using \"" + camBin.VerticalBins + "x" + camBin.HorizontalBins + "\" binning.");
            }
            else
            {
                // Normal mode starts from the camera minimum. The 0.1 s initial value is replaced
                // in both branches.
                exposureTime = _Camera.MinExposureTime;
            }

            // Start the process loop
            while (iterations < 10)
            {
                // Each pass grabs at the current estimate and returns the overscan bias in
                // expScale and the smoothed peak in maximumIntensity through the ref arguments.
                if(_OwningMediator.Logger != null)
                    _OwningMediator.Logger.LogMessage("Start capture auto expose image");
                
                // Perform the capture operation
                CaptureAutoExposeImage(exposureTime, camBin, iExpFrameSequence,
                                       smoothingFilter, ref expScale, ref maximumIntensity);

                if (_OwningMediator.Logger != null)
                    _OwningMediator.Logger.LogMessage("Auto expose image is captured");

                // Update the result and log
                fraction = maximumIntensity - expScale;
                if (fraction < 0)
                {
                    // Taking the absolute value means a peak below the bias still gives a positive
                    // fraction.
                    fraction = -1.0 * fraction;
                }
                // Fraction is the distance of the smoothed peak from the overscan bias, scaled to
                // the counts left above the bias. For example, a peak of 20000 over a bias of 1000
                // gives 19000 / 64535, about 0.294. A peak equal to the bias gives 0, which gives
                // no estimate, so the exposure is then kept.
                fraction /= 65535 - expScale;

                if (_OwningMediator.Logger != null)
                    _OwningMediator.Logger.LogMessage(String.Format("Fraction = {0:F5}", fraction));

                // Adjust the exposure time based on our results
                if (fraction > 0.0)
                    exposureTime /= fraction;
                // A fraction of 1 means the frame is saturated, so the true peak is unknown. The
                // time has already been divided down at this point and
                // is halved again, never below the camera minimum.
                if (fraction >= 1.0)
                {
                    // Halving is only possible while the time is above the minimum; at or below it
                    // the loop gives up and keeps the minimum.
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
                        // Example: saturated at 0.4 s, a fraction of 1 leaves 0.4 s, which is
                        // halved to 0.2 s for the next pass unless that falls below the minimum.
                        exposureTime = Math.Max((0.5 * exposureTime), _Camera.MinExposureTime);
                    }
                }
                else if (fraction >= 0.15)
                {
                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage("");

                        if (_CurrentImageChannel.IsAutoExpLowSignalMode == true)
                        {
                            _OwningMediator.Logger.LogMessage(String.Format("Final Low Signal Exposure Time Estimate (Binning Scaled) = {0:F3}", binFactorMultiplier * exposureTime));                            
                        }
                        else
                        {
                            _OwningMediator.Logger.LogMessage(String.Format("Final Exposure Time Estimate = {0:F3}", exposureTime));
                        }                        
                    }

                    // Accepted: the estimate already includes this pass's division, and in
                    // low-signal mode it is logged with the bin multiplier applied.
                    break;
                }

                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(String.Format("New Exposure Time Estimate = {0:F3}", exposureTime));
                }

                // A pass that is saturated above the minimum, or below 0.15, is counted here;
                // after ten such passes the last estimate is used unchanged.
                iterations++;
            }

            // Assign results to image channel variable
            if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != Thread.CurrentThread))
            {
                // Only AutoExposureTime is written back. In low-signal mode it is multiplied by
                // the bin area ratio; for example, 0.2 s measured at 3x3 for a 1x1 channel becomes
                // 1.8 s.
                if (_CurrentImageChannel.IsAutoExpLowSignalMode == true)
                {
                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        _CurrentImageChannel.AutoExposureTime = binFactorMultiplier * exposureTime;
                    }));
                }
                else
                {
                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        _CurrentImageChannel.AutoExposureTime = exposureTime;
                    }));
                }
            }
            else
            {
                if (_CurrentImageChannel.IsAutoExpLowSignalMode == true)
                {
                    _CurrentImageChannel.AutoExposureTime = binFactorMultiplier * exposureTime;
                }
                else
                {
                    _CurrentImageChannel.AutoExposureTime = exposureTime;
                }
            }
        }
                        
        /// <summary>
        /// Stores the given exposure as AutoExposureTime. When WantAutoExpImageSequences is set, it
        /// also wraps imageChannel in a frame with camera and exposure metadata, appends it to
        /// currentImageFile and raises ImageFrameCaptured with iExpFrameSequence. The whole body
        /// runs on the dispatcher thread when a dispatcher is supplied and belongs to another
        /// thread.
        /// </summary>
        protected void UpdateAutoExposureImageSequence(double exposureTime, double fraction, int iExpFrameSequence, ImageFile currentImageFile, ImageChannel16bpp imageChannel, ImageChannelStatistics imageChannStats)
        {           
            if ((_CallingDispatcher != null) && (_CallingDispatcher.Thread != Thread.CurrentThread))
            {
                _CallingDispatcher.Invoke(new Action(() =>
                {
                    _CurrentImageChannel.AutoExposureTime = exposureTime;

                    if (_WantAutoExpImageSequences == true)
                    {
                        ImageFrame imageFrame = new ImageFrame(imageChannel);
                        imageFrame.SetMetadata(new ImageFrameMetadata());

                        // Set up the metadata for the image frame                        
                        imageFrame.Metadata.CameraManufacturer = "Prinetix";
                        // The model is the camera type's enum name, and the date is the current
                        // local time as text.
                        imageFrame.Metadata.CameraModel = _Camera.CameraType.ToString();
                        imageFrame.Metadata.DateTaken = DateTime.Now.ToString();
                        // Example: 0.4 s, fraction 0.25 and a peak of 16384 give "Exposure =
                        // 0.400[sec], Fraction = 0.250,  Max Counts = 16384".
                        imageFrame.Metadata.Comment = string.Format("Exposure = {0:F3}[sec], Fraction = {1:F3},  Max Counts = {2}", exposureTime, fraction, imageChannStats.MaximumIntensity());

                        currentImageFile.AddImageFrame(imageFrame);

                        if (ImageFrameCaptured != null)
                        {
                            ImageFrameCaptured(this, iExpFrameSequence);
                        }
                    }
                    
                }));
            }
            else
            {                
                _CurrentImageChannel.AutoExposureTime = exposureTime;
                
                if (_WantAutoExpImageSequences == true)
                {
                    // Same steps as the dispatcher branch, run directly on this thread; the frame
                    // comment here carries exposure and peak only.
                    ImageFrame imageFrame = new ImageFrame(imageChannel);
                    imageFrame.SetMetadata(new ImageFrameMetadata());

                    // Set up the metadata for the image frame                    
                    imageFrame.Metadata.CameraManufacturer = "Prinetix";
                    imageFrame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    imageFrame.Metadata.DateTaken = DateTime.Now.ToString();
                    imageFrame.Metadata.Comment = string.Format("Exposure = {0:F3}[sec], Max Counts = {1}", exposureTime, imageChannStats.MaximumIntensity());

                    currentImageFile.AddImageFrame(imageFrame);
                    
                    if (ImageFrameCaptured != null)
                    {
                        ImageFrameCaptured(this, iExpFrameSequence);
                    }
                }
            }
        }//end UpdateAutoExposureImageSequence

        /// <summary>
        /// Maps the vertical bin count to a readout mode. Bin counts n from 1 to 10 add (n - 1) *
        /// 0x100 to 266, so 3 bins give 0x200 + 266. A null bin factor or any other count keeps the
        /// 1-bin value, and horizontal bins are not consulted.
        /// </summary>
        protected void SetAutoExpCameraReadOutMode(BinFactorType autoExpBinFactor)
        {
            ushort newReadOutMode = 0x00 + 266;           
        
            if (autoExpBinFactor != null)
            {                
                //Normal(raw) mode :  Zero bias offset for:  Pixel_Count = Total_Pixel_Count / ((Vertical_Bins^2) * (Horizontal_Bins^2))
                switch (autoExpBinFactor.VerticalBins)
                {
                    case 1:
                        newReadOutMode = 0x00 + 266;
                        break;
                    case 2:
                        newReadOutMode = 0x100 + 266;
                        break;
                    case 3:
                        newReadOutMode = 0x200 + 266;
                        break;
                    case 4:
                        newReadOutMode = 0x300 + 266;
                        break;
                    case 5:
                        newReadOutMode = 0x400 + 266;
                        break;
                    case 6:
                        newReadOutMode = 0x500 + 266;
                        break;
                    case 7:
                        newReadOutMode = 0x600 + 266;
                        break;
                    case 8:
                        newReadOutMode = 0x700 + 266;
                        break;
                    case 9:
                        newReadOutMode = 0x800 + 266;
                        break;
                    case 10:
                        newReadOutMode = 0x900 + 266;
                        break;
                }
            }                                         

            // Written on every call, so each trial grab uses the bin mode requested for it.
            _Camera.ReadoutMode = newReadOutMode;                        

        }

        // Grab the auto expose image and setup all the required data
        protected void CaptureAutoExposeImage(double exposureTime, BinFactorType autoExpBinFactor, int iExpFrameSequence,
                                              Mean3x3Filter meanFilter, ref double expScale, ref int maximumIntensity)
        {
            // Set the image channel's exposure
            _Camera.ExposureTime = exposureTime;

            // Create the image to use
            SBIGImage image = new SBIGImage();

            // Set the camera read out mode
            SetAutoExpCameraReadOutMode(autoExpBinFactor);

            // For Bias channels the switch below overwrites the exposure with the camera minimum,
            // so the logged time differs from the one used.
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("Image Exposure Time = {0:F3}", exposureTime));
                _OwningMediator.Logger.LogMessage("Exposure type: " + _CurrentImageChannel.ExposureType);
            }

            // Grab the image
            // The auto exposure image is captured using the exposure type (whether it is Normal, Dark, or Bias)
            try
            {
                // First attempts ask for the extra correction tasks; the retries below do not.
                switch (_CurrentImageChannel.ExposureType)
                {                    
                    case ExposureType.Normal:
                        _Camera.GrabImage(ref image, SBIGDarkFrame.Open, true);
                        break;

                    case ExposureType.Dark:
                        _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, true);
                        break;

                    case ExposureType.Bias:
                        _Camera.ExposureTime = _Camera.MinExposureTime;
                        _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, true);
                        break;
                }
            }
            catch (Exception e)
            {
                // Only transport timeouts are retried: once as-is, then after a full camera
                // reinitialization. Any other exception is rethrown, and so is a
                // failure after reinitializing.
                if (e.Message.Contains("RX_TIMEOUT") || e.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                    try
                    {
                        switch (_CurrentImageChannel.ExposureType)
                        {
                            case ExposureType.Normal:
                                _Camera.GrabImage(ref image, SBIGDarkFrame.Open, false);
                                break;

                            case ExposureType.Dark:
                                _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, false);
                                break;

                            case ExposureType.Bias:
                                _Camera.ExposureTime = _Camera.MinExposureTime;
                                _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, false);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                        try
                        {
                            // *************************************
                            // Call Name: Re-Initialize The Camera
                            // *************************************
                            // Save the current read out mode
                            ushort currentReadOutMode = _Camera.ReadoutMode;

                            // Reinitialize the camera
                            _Camera.CloseDevice();
                            _Camera.CloseDriver();
                            _Camera.Initialize();
                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.NAME_USB);
                            _Camera.EstablishLink();
                            _Camera.GetCCDInfo();

                            // Reset the readout mode using the saved value
                            _Camera.ReadoutMode = currentReadOutMode;

                            switch (_CurrentImageChannel.ExposureType)
                            {
                                case ExposureType.Normal:
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.Open, false);
                                    break;

                                case ExposureType.Dark:
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, false);
                                    break;

                                case ExposureType.Bias:
                                    _Camera.ExposureTime = _Camera.MinExposureTime;
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.Dark, false);
                                    break;
                            }
                        }
                        catch(Exception)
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

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Image grabbed");
            }

            // Find and store the overscan bias value
            try
            {
                // The bias comes from the overscan at the trial binning. A failure, including one
                // from a null bin factor, shows the error and leaves expScale at the caller's
                // previous value, which is 0 on the first pass.
                expScale = ImageProcessingHelper.GetOverscanBiasValue(_Camera, image, autoExpBinFactor.VerticalBins);
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }


            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Bias value = {0:F3}", expScale));
            }            
            
            // Apply the mean filter
            SBIGImage smoothedImage = meanFilter.ApplyFilter(image);

            // The peak is read from the smoothed copy, not from the raw trial frame, and is
            // truncated to an integer.
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Mean filter applied...");
            }

            // Store the maximum intensity
            maximumIntensity = (int)smoothedImage.MaximumIntensity();

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Maximum Intensity: {0}", maximumIntensity));
            }
           
        }

        /// <summary>
        /// Attached only during DoTask's Normal capture, so the light goes off when the camera
        /// reports that the exposure is ending.
        /// </summary>
        protected void _Camera_ExposureEnding()
        {
            TurnOffSystemLightingCallback();
        }

        #endregion Methods

    }//end MarkerCaptureCommand
}
