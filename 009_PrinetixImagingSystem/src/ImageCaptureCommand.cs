/*
 * Runs a camera capture sequence. For each frame it walks the configured image channels, positions
 * the motors, filter wheel and lighting, and optionally finds an auto-exposure time. It then grabs
 * a camera frame, converts it to a 16-bit image, applies bias or dark-master, flat-field and
 * despeckle steps, and stores one finished image per frame in a list. In RGB mode the red, green
 * and blue channel images of a frame are merged into one composite, and in summed multi-frame mode
 * each frame is added onto the previous stored result. When a marker is allowed, one extra last
 * frame is captured with marker lighting and filter settings and auto-exposure. UI-bound owner
 * flags and the channel's auto-exposure time are written through the calling dispatcher when the
 * work runs on another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SELVEZA.Image;
using SELVEZA.Image.Operations;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using System.Diagnostics;
using System.Threading;
using System.Windows;

using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.WPF.Framework;
using Prinetix.Imaging.Processing;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command whose DoTask performs the whole capture and leaves the results in CaptureImage.
    /// SimulateDoTask and CleanUpOnAbort override base-command hooks with a fixed sleep and a
    /// lighting shut-off. Events report status text, each stored frame and multi-frame updates
    /// while DoTask runs.
    /// </summary>
    public class ImageCaptureCommand : BaseCommand
    {
        /// <summary>
        /// Latest image being processed. Each channel's capture overwrites it, and in RGB mode the
        /// composite replaces it after the channel loop. Its value at the end of a frame, after any
        /// summing, is what is added to _CapturedImages.
        /// </summary>
        IImage _iImage;
        Camera _Camera;
        /// <summary>
        /// Channels captured in list order on every frame. Entry 0 must exist: the constructor
        /// reads its name to choose mono or RGB mode, and DoTask uses it to switch all lighting off
        /// before capturing.
        /// </summary>
        List<ImageChannelSettings> _ImageChannels;
        /// <summary>
        /// Channel being captured. On the marker frame it is replaced by a new settings object
        /// built in DoTask. After the loop it still points at the last capture channel, which feeds
        /// the frame metadata and the lighting shut-off in CleanUpOnAbort.
        /// </summary>
        ImageChannelSettings _CurrentImageChannel;
        /// <summary>
        /// Dispatcher whose thread owns the channel owner objects. When it is null, or when DoTask
        /// already runs on its thread, owner properties are set directly instead of through Invoke.
        /// </summary>
        System.Windows.Threading.Dispatcher _CallingDispatcher;
        /// <summary>
        /// One image per completed frame, in frame order. Summed mode reads the entry at the
        /// previous frame index, so entries must stay in place while a capture runs.
        /// </summary>
        List<IImage> _CapturedImages = new List<IImage>();

        ImageFile _RawImageFile;
        ImageFile _CorrectedImageFile;
        List<ImageFile> _AutoExpImageFiles = new List<ImageFile>();

        /// <summary>
        /// DoTask throws before capturing anything when this flag, CorrectImageFrames and
        /// WantAutoExpImageSequences are all false.
        /// </summary>
        bool _KeepRawImageFrames = true;
        bool _bCorrectImageFrames;
        bool _WantAutoExpImageSequences;
        bool _DespeckleCorrectedImage = true;
        /// <summary>
        /// Number of frames DoTask loops over. The constructor adds one when a marker is allowed,
        /// so the last index is the marker frame. For example, 3 requested frames with a marker
        /// gives 4, with indices 0 to 2 normal and index 3 the marker.
        /// </summary>
        int _NumCaptureFrames = 1;
        /// <summary>
        /// Minimum length of one frame in seconds, timed from the start of the frame. Shorter
        /// frames are padded with a sleep at the end of the loop.
        /// </summary>
        double _DelayBetweenFrames;
        /// <summary>
        /// Index of the frame in progress. DoTask resets it to 0, and it is incremented only after
        /// a frame's image is stored and its events are raised.
        /// </summary>
        int _iImageFrameSequence;

        /// <summary>
        /// Temperature readings, refreshed from the camera before each channel capture and logged
        /// right after.
        /// </summary>
        bool _IsTempRegulationEnabled;
        double _SetpointTempDegC;
        double _MeasuredTempDegC;
        double _PercentPowerApplied;

        /// <summary>
        /// NEW selects normal readout, a second shutterless bias frame that is subtracted, and the
        /// master-library dark correction. Simple selects fast readout and subtraction of a
        /// constant overscan bias. Any other value uses fast readout with no bias step.
        /// </summary>
        CorrectionType _CorrectionType;
        /// <summary>
        /// Exposure mode of the channel in progress, forced to AutoExposure on the marker frame.
        /// The value left after the channel loop decides summing and whether
        /// MultiCapturedFrameUpdated is raised.
        /// </summary>
        GelManExposureType _GelManExposureType;

        bool _MarkerAllowed;

        /// <summary>
        /// Per-frame exposure settings. MultiFrame reads the entry at the current frame index, so
        /// it needs an entry for each normal frame, while MultiFrameSummed reads only entry 0.
        /// </summary>
        List<ImageCaptureFrame> _ImageCaptureFrame;

        /// <summary>
        /// Set once in the constructor: false only when the first channel is named "Mono" (ignoring
        /// case).
        /// </summary>
        bool _IsCaptureModeRGB;
        /// <summary>
        /// Calibration label of the channel just processed. It is reset per channel, set to "Bias"
        /// or "Simplified Bias", replaced by a dark master file type when one is returned, and
        /// extended with " + " and a flat file type.
        /// </summary>
        string _calibration;

        #region "Public Interface"

        public List<ImageChannelSettings> ImageChannels { get { return _ImageChannels; } }
        public ImageChannelSettings CurrentImageChannel { get { return _CurrentImageChannel; } }
        public ImageFile RawImageFile { get { return _RawImageFile; } }
        public IImage iImage { get { return _iImage; } }
        /// <summary>
        /// Returns the live list that DoTask appends to, not a snapshot.
        /// </summary>
        public List<IImage> CaptureImage { get { return this._CapturedImages; } }

        public ImageFile CorrectedImageFile { get { return _CorrectedImageFile; } }
        public List<ImageFile> AutoExpImageFiles { get { return _AutoExpImageFiles; } }

        public bool KeepRawImageFrames { get { return _KeepRawImageFrames; } set { _KeepRawImageFrames = value; } }
        public bool CorrectImageFrames { get { return _bCorrectImageFrames; } set { _bCorrectImageFrames = value; } }
        public bool WantAutoExpImageSequences { get { return _WantAutoExpImageSequences; } set { _WantAutoExpImageSequences = value; } }
        public bool DespeckleCorrectedImage { get { return _DespeckleCorrectedImage; } set { _DespeckleCorrectedImage = value; } }
        public int NumCaptureFrames { get { return _NumCaptureFrames; } set { _NumCaptureFrames = value; } }
        public double DelayBetweenFrames { get { return _DelayBetweenFrames; } set { _DelayBetweenFrames = value; } }

        /// <summary>
        /// DoTask resets this to 0 before capturing, so a value set from outside has no effect on
        /// where a run starts.
        /// </summary>
        public int ImageFrameSequence { get { return _iImageFrameSequence; } set { _iImageFrameSequence = value; } }

        /// <summary>
        /// Raised with the frame index after each frame is stored, and with the sequence index when
        /// an auto-exposure test image is added to a file.
        /// </summary>
        public event ImageFrameCapturedDelegate ImageFrameCaptured;

        /// <summary>
        /// Raised with a status text and the channel name at each stage of a channel capture, only
        /// when a handler is attached.
        /// </summary>
        public event ImageFrameCapturedStatusDelegate ImageFrameCapturedStatus;

        /// <summary>
        /// Raised with the stored image for MultiFrame and MultiFrameSummed frames other than the
        /// marker frame.
        /// </summary>
        public event MultiCapturedFrameUpdatedDelegate MultiCapturedFrameUpdated;

        /// <summary>
        /// These four values reflect the last temperature query made in DoTask and read zero or
        /// false before any capture.
        /// </summary>
        public bool IsTempRegulationEnabled { get { return _IsTempRegulationEnabled; } }
        public double SetpointTempDegC { get { return _SetpointTempDegC; } }
        public double MeasuredTempDegC { get { return _MeasuredTempDegC; } }
        public double PercentPowerApplied { get { return _PercentPowerApplied; } }
        /// <summary>
        /// DoTask overwrites this for every channel, so a value set before a run is discarded.
        /// </summary>
        public string Calibration { get { return this._calibration; } set { this._calibration = value; } }

        /// <summary>
        /// Stores the capture settings and derives the frame count and colour mode. imageChannels
        /// must hold at least one entry, because entry 0 is read here. calculateCorrectedImage sets
        /// CorrectImageFrames, which turns on the bias and dark correction paths.
        /// </summary>
        public ImageCaptureCommand(System.Windows.Threading.Dispatcher callingDispatcher,
                                    Camera camera,
                                    List<ImageChannelSettings> imageChannels,
                                    List<ImageCaptureFrame> imageCaptureFrame,
                                    int numCaptureFrames,
                                    bool markerAllowed,
                                    CorrectionType correctionType,
                                    bool calculateCorrectedImage = false)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ImageChannels = imageChannels;
            _ImageCaptureFrame = imageCaptureFrame;
            _CorrectionType = correctionType;
            _NumCaptureFrames = numCaptureFrames;
            _MarkerAllowed = markerAllowed;
            _bCorrectImageFrames = calculateCorrectedImage;

            // The marker is captured as an extra frame after the requested ones, so the loop bound
            // grows by one.
            if (_MarkerAllowed)
                _NumCaptureFrames++;

            // Only the first channel's name is checked. Any other name, including "Red" or
            // something unrelated, selects RGB mode.
            if (string.Equals(_ImageChannels[0].ChannelName, "Mono", StringComparison.OrdinalIgnoreCase))
            {
                _IsCaptureModeRGB = false;
            }
            else
            {
                _IsCaptureModeRGB = true;
            }
        }

        #endregion

        /// <summary>
        /// Returns the private memory size in bytes of the current process for the log lines in
        /// DoTask, or 0 if any step throws.
        /// </summary>
        private long GetMemoryInfo()
        {
            try
            {
                DriveInfo[] lstDrives = System.IO.DriveInfo.GetDrives();
                Process proc = System.Diagnostics.Process.GetCurrentProcess();
                return proc.PrivateMemorySize64;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs the full capture. It must not run with all three output flags false. It loops over
        /// frames and, within each frame, over capture channels, and then builds metadata, stores
        /// the image and raises events per frame. unsafe is needed to pin the camera pixel buffer
        /// and pass its address to the image converter. A failure in the dark, flat or despeckle
        /// step shows a message and returns early, leaving earlier frames in CaptureImage.
        /// </summary>
        protected unsafe override void DoTask()
        {
            // Times the whole frame so the delay between frames can be measured from its start.
            Stopwatch timer = new Stopwatch();
            double exposureTime = 0.0;

            // Overscan bias found by the Simple correction path for the channel just grabbed, and
            // subtracted from that channel's image later in the same pass.
            int bias = 0;
            Stopwatch RestartTimer = new Stopwatch();
            // Label written into each stored image's FileName: "Marker", "Multiple", "Cumulative"
            // or "Untitled". The last capture channel of the frame sets it.
            string captureSequence = string.Empty;
            int count = 0;

            // A single filter instance is reused for every channel and frame.
            Despeckle3x3Filter despeckle = new Despeckle3x3Filter();

            //
            // Initialize the RGB capture image index to "none"
            //
            IImage iRedImage = null;
            IImage iGreenImage = null;
            IImage iBlueImage = null;

            // "--" stays in the RGB light, filter and exposure metadata for any colour channel
            // that was not captured. These locals are not reset between frames, so a later frame
            // reuses an earlier frame's values for a missing colour.
            string redLightType = "--";
            string greenLightType = "--";
            string blueLightType = "--";

            string redCameraFilter = "--";
            string greenCameraFilter = "--";
            string blueCameraFilter = "--";

            double redExposureTime = 0.0;
            double greenExposureTime = 0.0;
            double blueExposureTime = 0.0;
            // Running exposure total for summed mode. It stays 0 until the first summed frame sets
            // it to that frame's exposure.
            double summedExposureTime = 0.0;

            // Passed as the third GrabImage argument on the first attempt of every grab. Only
            // frame 0 passes true, and every retry passes false.
            bool bFirstImageCapture = true;

            // Holds the previous frame's stored result while summed mode adds the new image onto
            // it.
            IImage comparisonImage = null;

            //
            // Turn Off System Lighting
            //
            if (_ImageChannels[0] != null)
                ImagingSystemHelper.TurnOffAllSystemLighting(_ImageChannels[0], _CallingDispatcher);

            // DoTask starts in normal readout. The Normal exposure path later switches to fast
            // readout unless the correction type is NEW.
            _Camera.FastReadout = false;

            _iImageFrameSequence = 0;

            // At least one output flag must be true, otherwise nothing is captured and an
            // exception is thrown.
            if (!_KeepRawImageFrames && !_bCorrectImageFrames && !_WantAutoExpImageSequences)
            {
                throw new Exception("ImageCaptureCommand properties 'KeepRawImageFrames', 'CorrectImageFrames', and 'WantAutoExpImageSequences' cannot all be set to False.");
            }
            else
            {
                _OwningMediator.Logger.LogMessage("Memory occupied before capturing images is: " + GetMemoryInfo());
                
                // One pass per frame, including the extra marker frame when allowed.
                while (_iImageFrameSequence < _NumCaptureFrames)
                {                   
                    timer.Reset();
                    timer.Start();
                    // From the second frame on, first grab attempts pass false as well.
                    if (_iImageFrameSequence > 0)
                        bFirstImageCapture = false;
                    
                    // loop over image channels
                    for (int iMultiFrameImageChannel = 0; iMultiFrameImageChannel < _ImageChannels.Count; iMultiFrameImageChannel++)
                    {
                        //
                        // Get Current Image Channel
                        //
                        _CurrentImageChannel = _ImageChannels[iMultiFrameImageChannel];
                        // Read from the configured channel before any marker replacement. The
                        // marker branch below then overrides this value.
                        _GelManExposureType = _CurrentImageChannel.SelectedExposureType;

                        //
                        // Make sure this is a capture image channel
                        //
                        if (_CurrentImageChannel.IsCaptureImageChannel)
                        {
                            // On the marker frame each capture channel is replaced for this pass
                            // by a new settings object, so a list with several capture channels
                            // captures the marker once per channel. The configured channel objects
                            // are not modified.
                            if (_MarkerAllowed && _iImageFrameSequence == _NumCaptureFrames - 1)
                            {
                                // Only Owner is copied from the configured channel. Everything
                                // else comes from the branch below or stays as the new object's
                                // defaults.
                                _CurrentImageChannel = new ImageChannelSettings();
                                _CurrentImageChannel.Owner = _ImageChannels[iMultiFrameImageChannel].Owner;
                                
                                FilterWheelType filterWheel = new FilterWheelType();
                                LightingType lightingType = new LightingType();
                                BinFactorType binFactorType = new BinFactorType();
                                ApertureType apertureType = new ApertureType();
                                TrayType trayType = new TrayType();
								
                                // For this camera type the marker uses fixed filter, lighting and
                                // 1x1 binning values. Aperture and tray stay as the new default
                                // objects, and FocusPosition is not copied.
                                if(_Camera.CameraType == CameraType.SBIG3200)
                                {
                                    //Marker channel color always 590-50 Orange filter and 1X1 binning
                                    filterWheel.DisplayName = "Orange - 590/50)";
                                    filterWheel.Position = 2;
                                    lightingType.DisplayName = "Blue LED";
                                    lightingType.Position = 4;
                                    binFactorType.DisplayName = "1x1";
                                    binFactorType.HorizontalBins = 1;
                                    binFactorType.VerticalBins = 1;
                                }
                                else
                                {
								
                                // Other camera types take focus from the configured channel and
                                // filter, lighting, aperture, tray and binning from the owner's
                                // marker settings.
                                _CurrentImageChannel.FocusPosition = _ImageChannels[iMultiFrameImageChannel].FocusPosition;
                                filterWheel = _ImageChannels[iMultiFrameImageChannel].Owner.MarkerSettings.FilterWheelType;
                                lightingType = _ImageChannels[iMultiFrameImageChannel].Owner.MarkerSettings.LightingType;
                                apertureType = _ImageChannels[iMultiFrameImageChannel].Owner.MarkerSettings.ApertureType;
                                trayType = _ImageChannels[iMultiFrameImageChannel].Owner.MarkerSettings.TrayType;
                                binFactorType = _ImageChannels[iMultiFrameImageChannel].Owner.MarkerSettings.BinFactorType;
                                
								}

                                _CurrentImageChannel.SelectedEmissionFilter = filterWheel;
                                _CurrentImageChannel.SelectedLightType = lightingType;
                                _CurrentImageChannel.SelectedApertureType = apertureType;
                                _CurrentImageChannel.SelectedTrayType = trayType;
                                _CurrentImageChannel.SelectedBinFactorType = binFactorType;
                                // The marker is always auto-exposed, whatever the configured
                                // channel's exposure mode.
                                _CurrentImageChannel.IsAutoExposure = true;
                                _CurrentImageChannel.SelectedExposureType = GelManExposureType.AutoExposure;

                                // Updating the local copy too makes the auto-exposure block below
                                // run for the marker pass.
                                _GelManExposureType = GelManExposureType.AutoExposure;
                                
                            }
                            
                            //
                            // Move focus motor to the assigned position for this image channel
                            //
                            if (this._Camera.CameraType == CameraType.SBIGST10)
                            {
                                // Focus and aperture motors are moved only for this one camera
                                // type; other types skip both moves.
                                ImagingSystemHelper.MoveFocusMotorToPosition(_CurrentImageChannel.FocusPosition, _CurrentImageChannel, _CallingDispatcher);
                                
                                //
                                // Move aperture motor to the assigned position for this image channel
                                //
                                if (_CurrentImageChannel.SelectedApertureType != null)
                                {
                                    ImagingSystemHelper.MoveApertureMotorToPosition(_CurrentImageChannel.SelectedApertureType.MotorPosition, _CurrentImageChannel, _CallingDispatcher);
                                }
                            }
                            //
                            // Log info message that we are starting this capture
                            //
                            if (_OwningMediator.Logger != null)
                            {
                                // Frame numbers are logged 1-based, so frame index 0 of 4 appears
                                // as "frame #1 of 4".
                                _OwningMediator.Logger.LogMessage(string.Format("Starting capture of image channel \"" + _CurrentImageChannel.ChannelName +
                                                                                "\" for frame #{0} of {1}",
                                                                                _iImageFrameSequence + 1,
                                                                                _NumCaptureFrames));
                            }
                            //
                            // Query the current CCD temperatures
                            //
                            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled,
                                                            out _MeasuredTempDegC,
                                                            out _SetpointTempDegC,
                                                            out _PercentPowerApplied);
                            //
                            // Log CCD temp info
                            //
                            if (_OwningMediator.Logger != null)
                            {
                                // The temperature was just read through out parameters into the
                                // public fields, so the log and the properties show the same
                                // values.
                                _OwningMediator.Logger.LogMessage(string.Format("Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                                                                                _IsTempRegulationEnabled,
                                                                                _MeasuredTempDegC,
                                                                                _SetpointTempDegC,
                                                                                _PercentPowerApplied));
                            }

                            // The label is cleared per channel so one channel's corrections do not
                            // carry into the next.
                            _calibration = string.Empty;
                            // Auto-exposure runs before the real grab, and its result is used as
                            // the channel exposure set on the camera below.
                            if (_GelManExposureType == GelManExposureType.AutoExposure)
                            {
                                
                                //
                                // First, do an AutoExposure capture calculation
                                //
                                if (ImageFrameCapturedStatus != null)
                                {
                                    ImageFrameCapturedStatus(this, "Preparing to Capture...", _CurrentImageChannel.ChannelName);
                                    Thread.Sleep(20);
                                }
                                RestartTimer.Reset();
                                RestartTimer.Start();
                                // The filter wheel is moved and the lighting switched on before
                                // the calculation, so its test frames are taken under the
                                // channel's own filter and light.
                                ImagingSystemHelper.MoveFilterWheel(_CurrentImageChannel, _CallingDispatcher);
                                RestartTimer.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Move filter wheel: {0}", RestartTimer.ElapsedMilliseconds));
                                RestartTimer.Reset();
                                RestartTimer.Start();
                                if (ImageFrameCapturedStatus != null)
                                    ImageFrameCapturedStatus(this, "Calculating auto-exposure time...", _CurrentImageChannel.ChannelName);
                                ImagingSystemHelper.TurnOnSystemLighting(_CurrentImageChannel, _CallingDispatcher);

                                // IsCalculatingAutoExposure is an owner property, so it is set on
                                // the dispatcher thread when DoTask runs elsewhere. The Normal
                                // capture path clears it again when acquisition starts.
                                if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                                _CallingDispatcher.Invoke(new System.Action(() =>
                                {
                                    _CurrentImageChannel.Owner.IsCalculatingAutoExposure = true;
                                }));
                                else
                                {
                                    _CurrentImageChannel.Owner.IsCalculatingAutoExposure = true;
                                }
                                
                                // Grabs test frames, changes the camera readout mode and exposure
                                // time, and stores the estimate in the channel's AutoExposureTime.
                                AutoExposureCalculation();
                                RestartTimer.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Auto Exposure Calculation: {0}", RestartTimer.ElapsedMilliseconds));
                            }
                            // The marker pass is auto-exposed, so the camera takes the channel's
                            // exposure that the calculation above has set.
                            if (_MarkerAllowed && _iImageFrameSequence == _NumCaptureFrames - 1) 
                            {
                                _Camera.ExposureTime = _CurrentImageChannel.ExposureTime;
                                // A marker frame is labelled "Marker" whatever the channel's
                                // exposure mode.
                                captureSequence = "Marker";
                            }
                            else
                            {
                                if (_GelManExposureType == GelManExposureType.MultiFrame)
                                {
                                    // MultiFrame takes a different exposure for each frame from
                                    // the frame list, indexed by the frame number.
                                    _Camera.ExposureTime = _ImageCaptureFrame[_iImageFrameSequence].ExposureTime;
                                    count++;
                                    captureSequence = "Multiple";
                                }
                                else if (_GelManExposureType == GelManExposureType.MultiFrameSummed)
                                {
                                    // Summed mode uses the first frame entry's exposure for every
                                    // frame, so all summed frames share one exposure time.
                                    _Camera.ExposureTime = _ImageCaptureFrame[0].ExposureTime;
                                    count++;
                                    captureSequence = "Cumulative";
                                }
                                else
                                {
                                    captureSequence = "Untitled";
                                    // Single and auto-exposed channels use the channel's own
                                    // exposure time.
                                    _Camera.ExposureTime = _CurrentImageChannel.ExposureTime;
                                }
                            }

                            // New image buffers per channel. darkFrame is filled only by the NEW
                            // correction path.
                            SBIGImage sourceImage = new SBIGImage();
                            SBIGImage darkFrame = new SBIGImage();
                            //
                            // Next, call the camera driver to capture the desired image
                            //
                            ImagingSystemHelper.SetCameraReadOutMode(_CurrentImageChannel, _Camera);
                            // Branches on the channel's shutter and exposure kind (Normal, Dark or
                            // Bias). This is separate from the exposure mode that chose the
                            // exposure time above. Other values grab nothing, and the conversion
                            // below then reads the empty buffer.
                            switch (_CurrentImageChannel.ExposureType)
                            {
                                case ExposureType.Normal:
                                    try
                                    {
                                        // While the grab runs, ExposureEnding switches the channel
                                        // lighting off. The finally block removes the handler
                                        // again; a new delegate for the same target and method
                                        // compares equal, so the removal works.
                                        _Camera.ExposureEnding += new ExposureEndingCallback(_Camera_ExposureEnding);

                                        if (ImageFrameCapturedStatus != null)
                                        {
                                            ImageFrameCapturedStatus(this, "Preparing to Capture " + _CurrentImageChannel.ChannelName + " channel...", _CurrentImageChannel.ChannelName);
                                            Thread.Sleep(20);
                                        }
                                        RestartTimer.Reset();
                                        RestartTimer.Start();

                                        ImagingSystemHelper.MoveFilterWheel(_CurrentImageChannel, _CallingDispatcher);
                                        RestartTimer.Stop();
                                        _OwningMediator.Logger.LogMessage(string.Format("Move filter wheel: {0}", RestartTimer.ElapsedMilliseconds));
                                        RestartTimer.Reset();
                                        RestartTimer.Start();
                                        // Auto-exposed channels already had lighting switched on
                                        // before their calculation, so only manual channels whose
                                        // light type is not "None" are lit here.
                                        if (!_CurrentImageChannel.IsAutoExposure)
                                        {
                                            if (!_CurrentImageChannel.SelectedLightType.DisplayName.Equals("None", StringComparison.OrdinalIgnoreCase))
                                            {
                                                ImagingSystemHelper.TurnOnSystemLighting(_CurrentImageChannel, _CallingDispatcher);
                                            }
                                        }
                                        RestartTimer.Stop();
                                        _OwningMediator.Logger.LogMessage(string.Format("Turn on light: {0}", RestartTimer.ElapsedMilliseconds));
                                        RestartTimer.Reset();
                                        RestartTimer.Start();
                                        // NEW correction uses normal readout for both the exposure
                                        // and its bias frame. Every other correction type grabs in
                                        // fast readout.
                                        if (_CorrectionType == CorrectionType.NEW)
                                        {
                                            _Camera.FastReadout = false;
                                        }
                                        else
                                        {
                                            _Camera.FastReadout = true;
                                            _OwningMediator.Logger.LogMessage("Grabbing the image with \"FastReadout\" mode");
                                        }
                                        // The owner's acquiring flag, start time and estimated
                                        // duration are set on the dispatcher thread before the
                                        // grab starts. The auto-exposure flag is cleared in the
                                        // same step.
                                        if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                                            _CallingDispatcher.Invoke(new System.Action(() =>
                                            {
                                                _CurrentImageChannel.Owner.IsAcquiring = true;
                                                _CurrentImageChannel.Owner.CaptureStartTime = DateTime.Now;
                                                _CurrentImageChannel.Owner.IsCalculatingAutoExposure = false;
                                                _CurrentImageChannel.Owner.EstimatedCaptureTime = _Camera.ExposureTime;
                                            }));
                                        else
                                        {
                                            _CurrentImageChannel.Owner.IsAcquiring = true;
                                            _CurrentImageChannel.Owner.CaptureStartTime = DateTime.Now;
                                            _CurrentImageChannel.Owner.IsCalculatingAutoExposure = false;
                                            _CurrentImageChannel.Owner.EstimatedCaptureTime = _Camera.ExposureTime;
                                        }
                                        try
                                        {
                                            // The grab is tried up to three times. A first failure
                                            // whose message contains RX_TIMEOUT or TX_TIMEOUT gets
                                            // one plain retry, and if that also fails the camera
                                            // link is closed and reopened before a last attempt.
                                            // Any other error, or a failed last attempt, is thrown
                                            // out of DoTask.
                                            _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.ExposeWithShutter, bFirstImageCapture);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                                            {
                                                _OwningMediator.Logger.LogMessage("Normal mage is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                                try
                                                {
                                                    _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.ExposeWithShutter, false);
                                                }
                                                catch (Exception)
                                                {
                                                    _OwningMediator.Logger.LogMessage("Normal image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                                    try
                                                    {
                                                        // The readout mode is saved before the camera is
                                                        // closed and written back after the link is
                                                        // reopened, so the last attempt uses the same
                                                        // readout as the failed ones.
                                                        ushort readoutMode = _Camera.ReadoutMode;
                                                        _Camera.CloseDevice();
                                                        _Camera.CloseDriver();
                                                        _Camera.Initialize();
                                                        _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                                        _Camera.EstablishLink();
                                                        _Camera.GetCCDInfo();
                                                        _Camera.ReadoutMode = readoutMode;
                                                        _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.ExposeWithShutter, false);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        _OwningMediator.Logger.LogMessage("Normal image is still not grabbed after reinitializing the camera, giving up now.");
                                                        throw;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                throw ex;
                                            }
                                        }
                                        RestartTimer.Stop();
                                        _OwningMediator.Logger.LogMessage(string.Format("Grab 1st image: {0}", RestartTimer.ElapsedMilliseconds));
                                        // NEW correction grabs a second, shutterless frame at the
                                        // camera's minimum exposure and subtracts it from the
                                        // exposed frame.
                                        if (_bCorrectImageFrames && _CorrectionType == CorrectionType.NEW)
                                        {
                                            // The exposure time is saved here and restored after
                                            // the bias grab, so ExpoTime and the metadata later
                                            // show the real exposure rather than the minimum.
                                            exposureTime = _Camera.ExposureTime;
                                            RestartTimer.Reset();
                                            RestartTimer.Start();
                                            _Camera.ExposureTime = _Camera.MinExposureTime;
                                            try
                                            {
                                                _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.DarkWithoutShutter, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                                                {
                                                    _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                                    try
                                                    {
                                                        _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.DarkWithoutShutter, false);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                                        try
                                                        {
                                                            ushort readoutMode = _Camera.ReadoutMode;
                                                            _Camera.CloseDevice();
                                                            _Camera.CloseDriver();
                                                            _Camera.Initialize();
                                                            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                                            _Camera.EstablishLink();
                                                            _Camera.GetCCDInfo();
                                                            _Camera.ReadoutMode = readoutMode;
                                                            _Camera.GrabImage(ref darkFrame, SBIGDarkFrame.DarkWithoutShutter, false);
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
                                                    throw ex;
                                                }
                                            }
                                            RestartTimer.Stop();
                                            _OwningMediator.Logger.LogMessage(string.Format("Grab 2nd image (dynamic bias correction): {0}", RestartTimer.ElapsedMilliseconds));
                                            _Camera.ExposureTime = exposureTime;
                                            RestartTimer.Reset();
                                            RestartTimer.Start();

                                            sourceImage.DarkSubtract(darkFrame); // Darksubtract does Bias subtraction too

                                            // Marks the channel as bias-subtracted. A dark master
                                            // file type returned later replaces this label.
                                            this._calibration = "Bias";
                                            RestartTimer.Stop();
                                            _OwningMediator.Logger.LogMessage(string.Format("Subtract bias: {0}", RestartTimer.ElapsedMilliseconds));
                                        }
                                        else if (_bCorrectImageFrames && _CorrectionType == CorrectionType.Simple)
                                        {
                                            RestartTimer.Reset();
                                            RestartTimer.Start();
                                            // Simple correction reads a constant black level from
                                            // the overscan area, using the channel's vertical
                                            // binning. The value is subtracted after the image is
                                            // converted.
                                            BinFactorType binFactorType = _CurrentImageChannel.SelectedBinFactorType;
                                            bias = Prinetix.Imaging.Processing.ImageProcessingHelper.GetOverscanBiasValue(_Camera, sourceImage, binFactorType.VerticalBins);
                                            RestartTimer.Stop();
                                            _OwningMediator.Logger.LogMessage(string.Format("Get black value from overscan: {0}", RestartTimer.ElapsedMilliseconds));
                                        }
                                    }
                                    finally
                                    {
                                        // Runs whether or not the grab succeeded, so the lighting
                                        // handler never stays attached to the camera.
                                        _Camera.ExposureEnding -= new ExposureEndingCallback(_Camera_ExposureEnding);
                                    }
                                    break;
                                // Dark frames are grabbed shutterless at the channel's exposure
                                // time. They get no lighting, no bias frame and no overscan step.
                                case ExposureType.Dark:
                                    try
                                    {
                                        _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, bFirstImageCapture);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                                        {
                                            _OwningMediator.Logger.LogMessage("Dark image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                            try
                                            {
                                                _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, false);
                                            }
                                            catch (Exception)
                                            {
                                                _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                                try
                                                {
                                                    ushort readoutMode = _Camera.ReadoutMode;
                                                    _Camera.CloseDevice();
                                                    _Camera.CloseDriver();
                                                    _Camera.Initialize();
                                                    _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                                    _Camera.EstablishLink();
                                                    _Camera.GetCCDInfo();
                                                    _Camera.ReadoutMode = readoutMode;
                                                    _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, false);
                                                }
                                                catch (Exception)
                                                {
                                                    _OwningMediator.Logger.LogMessage("Dark image is still not grabbed after reinitializing the camera, giving up now.");
                                                    throw;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            throw ex;
                                        }
                                    }
                                    break;
                                case ExposureType.Bias:
                                    // Bias frames use the minimum exposure, and the camera keeps
                                    // it afterwards, so ExpoTime and the metadata report the
                                    // minimum.
                                    _Camera.ExposureTime = _Camera.MinExposureTime;
                                    try
                                    {
                                        _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, bFirstImageCapture);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                                        {
                                            _OwningMediator.Logger.LogMessage("Bias image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                                            try
                                            {
                                                _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, false);
                                            }
                                            catch (Exception)
                                            {
                                                _OwningMediator.Logger.LogMessage("Bias image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                                                try
                                                {
                                                    ushort readoutMode = _Camera.ReadoutMode;
                                                    _Camera.CloseDevice();
                                                    _Camera.CloseDriver();
                                                    _Camera.Initialize();
                                                    _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);
                                                    _Camera.EstablishLink();
                                                    _Camera.GetCCDInfo();
                                                    _Camera.ReadoutMode = readoutMode;
                                                    _Camera.GrabImage(ref sourceImage, SBIGDarkFrame.DarkWithoutShutter, false);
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
                                            throw ex;
                                        }
                                    }
                                    break;
                            }  

                            // Runs after every exposure kind, but only when the grab did not
                            // throw.
                            if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                                _CallingDispatcher.Invoke(new System.Action(() =>
                                {
                                    _CurrentImageChannel.Owner.IsAcquiring = false;
                                }));
                            else
                            {
                                _CurrentImageChannel.Owner.IsAcquiring = false;
                            }

                            RestartTimer.Reset();
                            RestartTimer.Start();

                            //
                            // Convert image buffer into an IImage object
                            // 
                            fixed (ushort* ptr = &sourceImage.PixelData[0])
                            {
    							// Inside the fixed block the pixel array is pinned, so the address
    							// passed to the converter stays valid while it copies. PixelData
    							// must hold at least one element, or taking element 0 throws.
    							const ImageKind DefaultImageType = ImageKind.Grayscale;    		
                                var imageSize = new System.Drawing.Size(sourceImage.Width, sourceImage.Height);
                                bool bRotate180UponCreation = _CurrentImageChannel.Flip180Degrees;
                                bool bHorizontalMirrorUponCreation = _CurrentImageChannel.MirrorLR;
                                // The crop rectangle covers the whole frame, so no pixels are
                                // dropped. Rotation by 180 degrees and left-right mirroring are
                                // applied during conversion from the channel settings.
                                var crop = new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height);
                                try
                                {
                                    ImageReader imageConverter = new ImageReader();

                                    _iImage = imageConverter.CreateImageFromUshortBuffer(imageSize,
                                                                                        (ushort)16,
                                                                                        DefaultImageType,
                                                                                        crop,
                                                                                        bRotate180UponCreation,
                                                                                        bHorizontalMirrorUponCreation,
                                                                                        new IntPtr(ptr));

                                }
                                catch (Exception ex)
                                {
                                    // A conversion failure is shown to the user and then rethrown,
                                    // ending DoTask.
                                    MessageBox.Show(ex.Message);
                                    throw;
                                }
                            }

                            // Sets the intensity ceiling to 65535, the full 16-bit range of the
                            // camera data.
                            _iImage.Data.MaxValue = 65535;
                            // For Bias exposures this is the minimum exposure. For NEW correction
                            // it is the restored real exposure.
                            _iImage.ExpoTime = _Camera.ExposureTime;
                            RestartTimer.Stop();
                            _OwningMediator.Logger.LogMessage(string.Format("Converting to SELVEZA image type: {0}", RestartTimer.ElapsedMilliseconds));

                            if (_OwningMediator.Logger != null)
                            {
                                _OwningMediator.Logger.LogMessage(string.Format("Finished image channel \"{0}\" capture for frame #{1} of {2}.",
                                                                                _CurrentImageChannel.ChannelName,
                                                                                _iImageFrameSequence + 1,
                                                                                _NumCaptureFrames));
                            }

                            if (ImageFrameCapturedStatus != null)
                            {
                                ImageFrameCapturedStatus(this, "Processing " + _CurrentImageChannel.ChannelName + " image...", _CurrentImageChannel.ChannelName);
                            }
                            // This and the Simple branch below run only when correction is
                            // enabled, and they mirror the choice made at grab time.
                            if (_bCorrectImageFrames && _CorrectionType == CorrectionType.NEW)
                            {
                                //
                                // Calculate the corrected image
                                //
                                RestartTimer.Reset();
                                RestartTimer.Start();
                                // Filled by the library call. When it is non-empty it replaces the
                                // label, so "Bias" from the earlier subtraction is overwritten by
                                // the dark master file type.
                                string dMasterFileType = string.Empty;
                                try
                                {
                                    // The dark master correction is given the exposure time the
                                    // camera used for this frame and the channel's binning. On any
                                    // failure the whole capture stops after showing a message, and
                                    // the frames captured so far stay in _CapturedImages.
                                    _iImage = _CurrentImageChannel.Owner.MasterLibrary.CalculateCorrectedImage(_iImage, _Camera.ExposureTime, _CurrentImageChannel.SelectedBinFactorType, out dMasterFileType);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show("Error occured in Darkmaster Correction.");
                                    return;
                                }
                                if (!string.IsNullOrEmpty(dMasterFileType))
                                {
                                    _calibration = dMasterFileType;
                                }
                                RestartTimer.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Darkmaster correction: {0}", RestartTimer.ElapsedMilliseconds));
                            }
                            else if (_bCorrectImageFrames && _CorrectionType == CorrectionType.Simple)
                            {
                                // Subtracts the single overscan bias value found right after the
                                // grab. For example, an overscan level of 1000 takes 1000 counts
                                // off every pixel.
                                ImageArithmetic imageArithmetic = new ImageArithmetic();
                                RestartTimer.Reset();
                                RestartTimer.Start();
                                try
                                {
                                    _iImage = imageArithmetic.Subtract(_iImage, bias);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show("Error occured in Dark Correction.");
                                    return;
                                }
                                this._calibration = "Simplified Bias";
                                RestartTimer.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Subtract black value from image: {0}", RestartTimer.ElapsedMilliseconds));
                            }
                            RestartTimer.Reset();
                            RestartTimer.Start();
                            string fMasterFileType = string.Empty;
                            // The flat-field step runs for every channel, even when
                            // CorrectImageFrames is false.
                            try
                            {
                                _iImage = _CurrentImageChannel.Owner.MasterLibrary.CalculateFlatCorrectedImage(_iImage, _CurrentImageChannel, out fMasterFileType);
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Error occured in Flat Field Correction.");
                                return;
                            }
                            if (!string.IsNullOrEmpty(fMasterFileType))
                            {
                                // A returned flat type is appended with " + ". For example, dark
                                // type "A" and flat type "B" give the label "A + B".
                                _calibration = string.Format("{0} + {1}", _calibration, fMasterFileType);
                            }
                            RestartTimer.Stop();
                            _OwningMediator.Logger.LogMessage(string.Format("Apply flat-field: {0}", RestartTimer.ElapsedMilliseconds));
                            // Despeckling is controlled by the owner's ApplyMeanFilter flag, not
                            // by the DespeckleCorrectedImage property. It runs after the
                            // flat-field step.
                            if (_CurrentImageChannel.Owner.ApplyMeanFilter == true)
                            {
                                RestartTimer.Reset();
                                RestartTimer.Start();
                                try
                                {
                                    _iImage = despeckle.Execute(_iImage, null);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show("Error occured in Despeckle filter.");
                                    return;
                                }
                                RestartTimer.Stop();
                                _OwningMediator.Logger.LogMessage(string.Format("Apply despeckle filter: {0}", RestartTimer.ElapsedMilliseconds));
                            }

                            // In RGB mode each channel's image and settings are kept by name.
                            // Channels named other than Red, Green or Blue (ignoring case) are
                            // processed but left out of the composite.
                            if (_IsCaptureModeRGB)
                            {
                                if (_CurrentImageChannel.ChannelName.Equals("Red", StringComparison.OrdinalIgnoreCase))
                                {
                                    iRedImage = _iImage;
                                    redLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                                    redCameraFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                                    redExposureTime = _Camera.ExposureTime;
                                }
                                else if (_CurrentImageChannel.ChannelName.Equals("Green", StringComparison.OrdinalIgnoreCase))
                                {
                                    iGreenImage = _iImage;
                                    greenLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                                    greenCameraFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                                    greenExposureTime = _Camera.ExposureTime;
                                }
                                else if (_CurrentImageChannel.ChannelName.Equals("Blue", StringComparison.OrdinalIgnoreCase))
                                {
                                    iBlueImage = _iImage;
                                    blueLightType = _CurrentImageChannel.SelectedLightType.DisplayName;
                                    blueCameraFilter = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                                    blueExposureTime = _Camera.ExposureTime;
                                }
                            }
                        }
                    }

                    if (_IsCaptureModeRGB)
                    {
                        // The composite takes its inputs in blue, green, red order. Any colour not
                        // captured this run is passed as null.
                        _iImage = CompositeImage.Create(iBlueImage, iGreenImage, iRedImage);
                    }

                    //
                    // Create SELVEZA Image Metadata
                    //
                    SELVEZAImageMetadata metadata = new SELVEZAImageMetadata();
                    // Exposure kind, binning, tray and aperture come from the last capture channel
                    // of the frame, which on the marker frame is the replacement settings object.
                    metadata.ExposureType = _CurrentImageChannel.ExposureType.ToString();
                    metadata.Binning = _CurrentImageChannel.SelectedBinFactorType.DisplayName;
     
                    // DateTime.Now is already formatted by ToString, so the "G" format in the
                    // outer call has no effect on the result.
                    metadata.CapturedDateTime = string.Format("{0:G}", DateTime.Now.ToString());
                    metadata.Calibration = _calibration;
                    metadata.TrayType = _CurrentImageChannel.SelectedTrayType.DisplayName;
                    metadata.ApertureType = _CurrentImageChannel.SelectedApertureType.DisplayName;

                    if (_IsCaptureModeRGB)
                    {
                        // Light sources and filters are joined in red / green / blue order.
                        // Uncaptured colours show "--".
                        metadata.LightSource = string.Format("{0} / {1} / {2}", redLightType, greenLightType, blueLightType);
                        metadata.FilterWheel = string.Format("{0} / {1} / {2}", redCameraFilter, greenCameraFilter, blueCameraFilter);
                        metadata.RedChannelExposureTime = redExposureTime;
                        metadata.GreenChannelExposureTime = greenExposureTime;
                        metadata.BlueChannelExposureTime = blueExposureTime;
                    }
                    else
                    {
                        metadata.LightSource = _CurrentImageChannel.SelectedLightType.DisplayName;
                        metadata.FilterWheel = _CurrentImageChannel.SelectedEmissionFilter.DisplayName;
                        // Mono frames record the camera's current exposure. Summed frames
                        // overwrite it with the running total below, from the second frame on.
                        metadata.ExposureTime = _Camera.ExposureTime;
                    }

                    // Only the last frame of a marker-enabled run is flagged as the marker itself.
                    // It skips summing.
                    if (_MarkerAllowed && _iImageFrameSequence == _NumCaptureFrames - 1)
                        _iImage.IsMarkerImage = true;
                    else
                    {
                        if (_GelManExposureType == GelManExposureType.MultiFrameSummed)
                        {
                            // Worked example for three summed frames at 2 s each: frame 0 sets the
                            // total to 2, frame 1 adds the previous sum to give 4 s, and frame 2
                            // gives 6 s. Each stored image carries its running total.
                            if (summedExposureTime == 0)
                                summedExposureTime = _Camera.ExposureTime;

                            // Summing starts with the second frame. _CapturedImages holds one
                            // image per frame, so the previous frame's entry is the previous summed
                            // result, and each stored image is the sum of every frame so far.
                            if (_iImageFrameSequence > 0)
                            {
                                ImageArithmetic imageArithmetic = new ImageArithmetic();
                                comparisonImage = _CapturedImages[_iImageFrameSequence - 1];
                                _iImage = imageArithmetic.AddImage(ref comparisonImage, ref _iImage);
                                summedExposureTime = summedExposureTime + _Camera.ExposureTime;
                                metadata.ExposureTime = summedExposureTime;
                            }
                        }
                        // Every non-marker frame of a marker-enabled run is flagged as having a
                        // marker image.
                        if (_MarkerAllowed)
                            _iImage.HasMarkerImage = true;
                    }

                // Stored with the frame: the sequence label from the capture step and the metadata
                // built above.
                _iImage.FileName = captureSequence;
                _iImage.ImageMetadata = metadata;
                    _CapturedImages.Add(_iImage);

                    //
                    // Fire image captured event with completed iImage
                    //
                    if (ImageFrameCaptured != null)
                    {
                        ImageFrameCaptured(this, _iImageFrameSequence);
                    }

                    // Uses the exposure mode left by the last channel of the frame. The marker
                    // frame is excluded because IsMarkerImage is set.
                    if (_GelManExposureType == GelManExposureType.MultiFrame || _GelManExposureType == GelManExposureType.MultiFrameSummed)
                    {
                        if (!_iImage.IsMarkerImage)
                        {
                            if (MultiCapturedFrameUpdated != null)
                            {
                                MultiCapturedFrameUpdated(_iImage);
                            }
                        }
                    }

                    //
                    // Determine if we need to sleep between subframes
                    //
                    if (timer.ElapsedMilliseconds < 1000.0 * _DelayBetweenFrames)
                    {
                        // Pads the frame to the requested delay. For example, with a 2.5 s delay
                        // and a frame that took 1800 ms, the loop sleeps 700 ms; longer frames get
                        // no sleep.
                        Thread.Sleep((int)(1000.0 * _DelayBetweenFrames - timer.ElapsedMilliseconds));
                    }

                    // The index is advanced only after the frame's image is stored and its events
                    // are raised, so handlers see the index of the frame just finished.
                    _iImageFrameSequence++;
                    // A full collection runs after each frame so the memory figure logged next
                    // reflects the released buffers.
                    GC.Collect();
                    _OwningMediator.Logger.LogMessage("Memory occupied after capturing image " + _iImageFrameSequence + " is: " + GetMemoryInfo());
                }
            }
            
        }

        /// <summary>
        /// Stands in for a capture without touching the camera by sleeping five seconds.
        /// </summary>
        protected override void SimulateDoTask()
        {
            Thread.Sleep(5000);
        }

        /// <summary>
        /// On abort, the lighting of the channel being captured is switched off.
        /// </summary>
        protected override void CleanUpOnAbort()
        {
            TurnOffSystemLightingCallback();
        }

        /// <summary>
        /// Shared by the abort cleanup and the ExposureEnding handler. It always acts on the
        /// channel held in _CurrentImageChannel.
        /// </summary>
        protected void TurnOffSystemLightingCallback()
        {
            ImagingSystemHelper.TurnOffSystemLighting(_CurrentImageChannel, _CallingDispatcher);
        }

        /// <summary>
        /// Finds an exposure time for the current channel by repeated test grabs, up to 10. Each
        /// pass grabs at the current estimate, measures the overscan bias and the mean-filtered
        /// peak, and computes fraction = |peak - bias| / (65535 - bias). The estimate is divided by
        /// that fraction. The loop stops when the fraction lies between 0.15 and 1, or when a
        /// saturated frame would need Tmin or less. The result goes to the channel's
        /// AutoExposureTime, scaled for binning in low-signal mode.
        /// </summary>
        protected void AutoExposureCalculation()
        {
            // Pass counter. After 10 passes without stopping, the last estimate is used as is.
            int count = 0;
            double fraction = 0.0;
            double exposureTime = 0.1;
            double bias = 0.0;
            Stopwatch timer = new Stopwatch();
            // A new bin factor built from the channel's setting. Low-signal mode changes the bins
            // on this object, and it sets the test-frame readout mode.
            BinFactorType autoExpBinFactor = null;
            double binFactorMultiplier = 1.0;
            int iExpFrameSequence = 0;
            Mean3x3Filter meanFilter = new Mean3x3Filter();

            int maximumIntensity = 0;

            //
            // Get bin factor for Auto-Exposure
            //
            autoExpBinFactor = new BinFactorType(_CurrentImageChannel.SelectedBinFactorType);
            // Low-signal mode starts at 1 s and bins two steps coarser, capped at 10, to collect
            // more signal per pixel. Otherwise the test grabs start at the camera's minimum
            // exposure.
            if (_CurrentImageChannel.IsAutoExpLowSignalMode)
            {
                //
                // Use 1.0 second exposure instead of min exposure
                //
                exposureTime = 1.0;

                int originalBinFactor = autoExpBinFactor.VerticalBins;
                int binFactor = originalBinFactor;
                // Only vertical bin values from 0 to 10 are changed. Outside that range the
                // binning and the multiplier of 1 stay as they are.
                if (binFactor >= 0 && binFactor <= 10)
                {
                    binFactor += 2;
                    if (binFactor > 10)
                    {
                        binFactor = 10;
                    }
                    autoExpBinFactor.VerticalBins = binFactor;
                    autoExpBinFactor.HorizontalBins = binFactor;
                    //
                    // This factor scales the auto exposure time to give us an estimated exposure
                    // time for image captured at original binning. 
                    //
                    binFactorMultiplier = Math.Pow(autoExpBinFactor.VerticalBins, 2) / Math.Pow(originalBinFactor, 2);
                }
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Low signal mode, using \"" + autoExpBinFactor.VerticalBins + "x" + autoExpBinFactor.HorizontalBins +
                                                      "\" binning.");
                }
            }
            else
            {
                //
                // Determine the minimum exposure time
                //
                exposureTime = _Camera.MinExposureTime;
            }

            while (count < 10)
            {
                //
                // Grab auto exposure image
                //
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Start capture auto expose image");
                }

                // Sets the camera exposure and readout for the test grab and returns the overscan
                // bias and the peak through the ref arguments.
                CaptureAutoExposeImage(exposureTime, autoExpBinFactor, iExpFrameSequence, meanFilter, ref bias, ref maximumIntensity);
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Auto expose image is captured");
                }
                //
                // Calculate maximum % deviation from desired maximum intensity
                //
                fraction = (double)(maximumIntensity - bias);
                // The absolute value keeps the fraction positive when the peak is below the bias.
                if (fraction < 0.0)
                {
                    fraction = -1.0 * fraction;
                }
                // Worked example: bias 1000 and peak 7500 give 6500 / 64535 ≈ 0.101, so a 0.1 s
                // estimate becomes about 0.99 s and another pass follows. A second peak of 60000
                // gives about 0.914, the estimate becomes about 1.09 s, and the loop stops.
                fraction = fraction / (65535.0 - bias);
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(string.Format("Fraction = {0:F5}", fraction));
                }
                //
                // Calculate a new exposure estimate
                //
                exposureTime = exposureTime / fraction;
                // At 1 the frame is saturated, so the true peak is unknown. If the
                // reduced exposure falls to Tmin or below, Tmin is used and the search stops;
                // otherwise it is halved again as a safety margin, but never below Tmin.
                if (fraction >= 1.0)
                {
                    //
                    // Make sure that we don't go negative
                    //
                    if (exposureTime <= _Camera.MinExposureTime)
                    {
                        // Saturated at or below the minimum: the estimate is clamped to Tmin and
                        // no more test frames are grabbed.
                        exposureTime = _Camera.MinExposureTime;
                        if (_OwningMediator.Logger != null)
                        {
                            _OwningMediator.Logger.LogMessage("** WARNING: Exposure Time Estimate is less than or equal to minimum camera exposure time (Tmin).");
                            _OwningMediator.Logger.LogMessage("**          Aborting auto-exposure and setting exposure time to Tmin.");
                            _OwningMediator.Logger.LogMessage(string.Format("Exposure Time Estimate = {0:F3}", exposureTime));
                        }
                        break;
                    }
                    else
                    {
                        // Halving after a saturated frame, floored at Tmin. With fraction exactly
                        // 1 the division leaves the estimate unchanged, so this halving is the
                        // only reduction.
                        exposureTime = Math.Max(0.5 * exposureTime, _Camera.MinExposureTime);
                    }
                }
                else if (fraction >= 0.15)
                {
                    //
                    // Check for convergence
                    //
                    if (_OwningMediator.Logger != null)
                    {
                        _OwningMediator.Logger.LogMessage(string.Empty);
                        if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                        {
                            _OwningMediator.Logger.LogMessage(string.Format("Final Low Signal Exposure Time Estimate (Binning Scaled) = {0:F3}", (binFactorMultiplier * exposureTime)));
                        }
                        else
                        {
                            _OwningMediator.Logger.LogMessage(string.Format("Final Exposure Time Estimate = {0:F3}", exposureTime));
                        }
                    }
                    // The estimate was already rescaled before this check, so the value kept is
                    // the corrected time, not the exposure of the last test frame.
                    break;
                }
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(string.Format("New Exposure Time Estimate = {0:F3}", exposureTime));
                }
                count++;
            }
            //
            // Finished
            //
            if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
            {
                // Low-signal mode stores the binning-scaled time. Both cases write through the
                // dispatcher when called off its thread.
                if (_CurrentImageChannel.IsAutoExpLowSignalMode)
                {
                    _CallingDispatcher.Invoke(new System.Action(() =>
                    {
                        _CurrentImageChannel.AutoExposureTime = binFactorMultiplier * exposureTime;
                    }));
                }
                else
                {
                    _CallingDispatcher.Invoke(new System.Action(() =>
                    {
                        _CurrentImageChannel.AutoExposureTime = exposureTime;
                    }));
                }
            }
            else
            {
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
        
        /// <summary>
        /// Stores the exposure in the channel's AutoExposureTime. When WantAutoExpImageSequences is
        /// true, it also wraps the given channel data in a new frame with camera and exposure
        /// metadata, appends it to the given file and raises ImageFrameCaptured with the sequence
        /// index. The dispatcher path includes the fraction in the comment text; the direct path
        /// leaves it out.
        /// </summary>
        protected void UpdateAutoExposureImageSequence(double exposureTime,
                                                      double fraction,
                                                      int iExpFrameSequence,
                                                      ImageFile currentImageFile, 
                                                      ImageChannel16bpp imageChannel,
                                                      ImageChannelStatistics imageChannStats)
        {
            if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                _CallingDispatcher.Invoke(new System.Action(() =>
            {
                //
                // Save image
                //
                _CurrentImageChannel.AutoExposureTime = exposureTime;
                if (_WantAutoExpImageSequences)
                {
                    ImageFrame imageFrame = new ImageFrame(imageChannel);
                    imageFrame.SetMetadata(new ImageFrameMetadata());
                    imageFrame.Metadata.CameraManufacturer = "Prinetix";
                    imageFrame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    imageFrame.Metadata.DateTaken = System.DateTime.Now.ToString();
                    imageFrame.Metadata.Comment = string.Format("Exposure = {0:F3}[sec], Fraction = {1:F3},  Max Counts = {2}",
                                                                exposureTime, fraction, imageChannStats.MaximumIntensity());
                    currentImageFile.AddImageFrame(imageFrame);
                    if (ImageFrameCaptured != null)
                    {
                        ImageFrameCaptured(this, iExpFrameSequence);
                    }
                }
            }));
            else
            {
                _CurrentImageChannel.AutoExposureTime = exposureTime;
                if (_WantAutoExpImageSequences)
                {
                    ImageFrame imageFrame = new ImageFrame(imageChannel);
                    imageFrame.SetMetadata(new ImageFrameMetadata());
                    imageFrame.Metadata.CameraManufacturer = "Prinetix";
                    imageFrame.Metadata.CameraModel = _Camera.CameraType.ToString();
                    imageFrame.Metadata.DateTaken = System.DateTime.Now.ToString();
                    imageFrame.Metadata.Comment = string.Format("Exposure = {0:F3}[sec], Max Counts = {1}",
                                                                exposureTime, imageChannStats.MaximumIntensity());
                    currentImageFile.AddImageFrame(imageFrame);
                    if (ImageFrameCaptured != null)
                    {
                        ImageFrameCaptured(this, iExpFrameSequence);
                    }
                }
            }
                  
        }

        /// <summary>
        /// Chooses the test-frame readout mode from the vertical bin count alone. Values 1 to 10
        /// map to entries of the table below, and a null bin factor or any other count uses the 1x1
        /// value. Horizontal bins are not read.
        /// </summary>
        protected void SetAutoExpCameraReadOutMode(BinFactorType autoExpBinFactor)
        {
            ushort autoExpCameraReadOutMode = 266; // two mode(1x1) together
            if (autoExpBinFactor != null)
            {
                switch (autoExpBinFactor.VerticalBins)
                {
                    case 1:
                        autoExpCameraReadOutMode = 266; //two modes together (1x1)
                        break;
                    case 2:
                        autoExpCameraReadOutMode = 522;//(2x2)
                        break;
                    case 3:
                        autoExpCameraReadOutMode = 778;//(3x3)
                        break;
                    case 4:
                        autoExpCameraReadOutMode = 1034;//(4x4)
                        break;
                    case 5:
                        autoExpCameraReadOutMode = 1290;//(5x5)
                        break;
                    case 6:
                        autoExpCameraReadOutMode = 1546;//(6x6)
                        break;
                    case 7:
						autoExpCameraReadOutMode = 1802;//(7x7)
                        break;
                    case 8:
                        autoExpCameraReadOutMode = 2058;//(8x8)
                        break;
                    case 9:
                        autoExpCameraReadOutMode = 2314;//(9x9)
                        break;
                    case 10:
						autoExpCameraReadOutMode = 2570;//(10x10)
                        break;
                    default:
                        autoExpCameraReadOutMode = 266; 
                        break;
                }
            }
            // Stays set after the test grabs. DoTask sets the channel's own readout mode again
            // before the real capture.
            _Camera.ReadoutMode = autoExpCameraReadOutMode;
        }

        /// <summary>
        /// Grabs one test frame for the auto-exposure search. It returns the overscan bias in
        /// expScale and the peak of a 3x3 mean-filtered copy in maximumIntensity. The first grab
        /// passes true as its third argument. Timeouts get the same retry, reopen and rethrow
        /// sequence as DoTask.
        /// </summary>
        protected void CaptureAutoExposeImage(double exposureTime,
                                              BinFactorType autoExpBinFactor,
                                              int iExpFrameSequence,
                                              Mean3x3Filter meanFilter,
                                              ref double expScale,
                                              ref int maximumIntensity)
        {

            _Camera.ExposureTime = exposureTime;

            SBIGImage image = new SBIGImage();
            SetAutoExpCameraReadOutMode(autoExpBinFactor);
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("Image Exposure Time = {0:F3}",
                                                                exposureTime));
                _OwningMediator.Logger.LogMessage("Exposure type: " + _CurrentImageChannel.ExposureType);
            }
            try
            {
                // There is no default case, so an exposure kind other than these three leaves the
                // test image empty.
                switch (_CurrentImageChannel.ExposureType)
                {
                    case ExposureType.Normal:
                        _Camera.GrabImage(ref image, SBIGDarkFrame.ExposeWithShutter, true);
                        break;
                    case ExposureType.Dark:
                        _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, true);
                        break;
                    case ExposureType.Bias:
                        // Bias test frames always use the minimum exposure, whatever estimate was
                        // passed in.
                        _Camera.ExposureTime = _Camera.MinExposureTime;
                        _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("RX_TIMEOUT") || ex.Message.Contains("TX_TIMEOUT"))
                {
                    _OwningMediator.Logger.LogMessage("Image is not grabbed due to an error of RX_TIMEOUT/TX_TIMEOUT let's try one more time.");
                    try
                    {
                        switch (_CurrentImageChannel.ExposureType)
                        {
                            case ExposureType.Normal:
                                _Camera.GrabImage(ref image, SBIGDarkFrame.ExposeWithShutter, false);
                                break;
                            case ExposureType.Dark:
                                _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                                break;
                            case ExposureType.Bias:
                                _Camera.ExposureTime = _Camera.MinExposureTime;
                                _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        _OwningMediator.Logger.LogMessage("Image is still not grabbed after trying one more time. We are going to reinitialize the camera and try again.");
                        try
                        {
                            ushort readoutMode = _Camera.ReadoutMode;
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
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.ExposeWithShutter, false);
                                    break;
                                case ExposureType.Dark:
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                                    break;
                                case ExposureType.Bias:
                                    _Camera.ExposureTime = _Camera.MinExposureTime;
                                    _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                                    break;
                            }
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
                    throw ex;
                }
            }
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Image grabbed");
            }
            //
            // Calculate overscan average
            //
            try
            {
                // A failure here is shown in a message box but not thrown, and expScale keeps the
                // value passed in by reference.
                expScale = Prinetix.Imaging.Processing.ImageProcessingHelper.GetOverscanBiasValue(_Camera, image, autoExpBinFactor.VerticalBins);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("Bias value = {0:F3}", expScale));
            }
            // A negative bias leads to one more grab and a new measurement. A failure of that grab
            // is only logged, and measuring continues on the image already held.
            if (expScale < 0.0)
            {
                _OwningMediator.Logger.LogMessage("Bias value is not correct, let's try again.");
                try
                {
                    switch (_CurrentImageChannel.ExposureType)
                    {
                        case ExposureType.Normal:
                            _Camera.GrabImage(ref image, SBIGDarkFrame.ExposeWithShutter, false);
                            break;
                        case ExposureType.Dark:
                            _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                            break;
                        case ExposureType.Bias:
                            _Camera.ExposureTime = _Camera.MinExposureTime;
                            _Camera.GrabImage(ref image, SBIGDarkFrame.DarkWithoutShutter, false);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _OwningMediator.Logger.LogMessage("Second Image failed: " + ex.Message);
                }

                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Second Image grabbed");
                }

                //
                // Calculate overscan average
                //
                try
                {
                    expScale = Prinetix.Imaging.Processing.ImageProcessingHelper.GetOverscanBiasValue(_Camera, image, autoExpBinFactor.VerticalBins);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage(string.Format("Second Bias value = {0:F3}", expScale));
                }
            }
            //
            // Apply mean filter
            //
            SBIGImage meanFilteredData = meanFilter.ApplyFilter(image);
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Mean filter applied...");
            }

            //
            // Determine maximum intensity from mean filtered image
            //
            maximumIntensity = (int)meanFilteredData.MaximumIntensity();
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("Maximum Intensity: {0}", maximumIntensity));
            }

        }

        /// <summary>
        /// Attached to the camera only while a Normal exposure is grabbed in DoTask. It switches
        /// the lighting off as soon as the camera reports that the exposure is ending.
        /// </summary>
        protected void _Camera_ExposureEnding()
        {
            TurnOffSystemLightingCallback();
        }
    }
}
