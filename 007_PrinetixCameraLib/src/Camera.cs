/*
 * Drives one camera through the universal driver: opening the driver and device, linking,
 * exposing, reading out, cooling, relays, tip-tilt and filter wheels. Almost every step calls
 * SBIGUniversalDriver.DriverCommand. Its status lands in the shared static LastError, and each
 * method casts CommandResults straight after its command. Exposure, readout, temperature, relay
 * and filter wheel calls first go through CheckLink, which links on first use and records the
 * camera type and minimum exposure. A grab runs GrabSetup, which derives binning and frame size
 * from ReadoutMode and the CCD info that GetCCDInfo caches. GrabMain then exposes, polls, reads
 * line by line and can subtract a dark frame.
 */
using System;
using System.Text;
using System.Threading;

namespace Prinetix.CameraLib
{
    public partial class Camera : IDisposable
    {
        #region Data Members

        /// <summary>
        /// Written to _nDrvHandle by CloseDriver after a successful close; Initialize writes the
        /// same -1 directly.
        /// </summary>
        private const int INVALID_HANDLE_VALUE		                        = -1;
        /// <summary>
        /// Printed as the class version on the last line of the GetFormattedCameraInfo report.
        /// </summary>
        private const string VERSION_STR	                                = "1.31";

        //	Temperature LookUp Table Constants 
        private const double T0			    = 25.0;		    /* Temp at R0 */
        /// <summary>
        /// DegreesCToAD and ADToDegreesC use these constants as a thermistor model. Resistance
        /// equals R0 at T0 and is multiplied by the ratio RR for every DT degrees below T0. A bias
        /// resistor RB forms a divider that is read against MAX_AD counts. The CCD sensor and the
        /// ambient sensor each have their own ratio, step and bias values.
        /// </summary>
        private const double R0				= 3.0;		    /* Resistance at T0 */
        private const double DT_CCD		    = 25.0;		    /* CCD LookUp Table Delta T */
        private const double DT_AMB		    = 45.0;		    /* Ambient LookUp Table Delta T */
        private const double RR_CCD			= 2.57;	    	/* CCD LookUp Table Ratio */
        private const double RR_AMB			= 7.791;    	/* Ambient LookUp Table Ratio */
        private const double RB_CCD			= 10.0;	    	/* CCD LookUp Table Resistor Bias */
        private const double RB_AMB			= 3.0;		    /* Ambient LookUp Table Resistor Bias */

        //	Miscellaneous Constants
        private const int MAX_AD = 4096;

        //	Class Data
        private bool _bIsDisposed;
        /// <summary>
        /// Holds the handle from CC_GET_DRIVER_HANDLE; -1 means no handle has been fetched or the
        /// driver was closed.
        /// </summary>
        private short _nDrvHandle;
        private CameraType _eCameraType;
        /// <summary>
        /// Chooses which CCD, imaging or tracking, the info queries, exposures, dumps and readouts
        /// address.
        /// </summary>
        private CCDRequest _eActiveCCD;
        private double _dExposureTime;
        private double _dMinExposureTime;
        /// <summary>
        /// Packed readout mode: the low byte selects the driver readout mode and the high byte is a
        /// vertical binning factor, where 0 is treated as 1.
        /// </summary>
        private ushort _uReadoutMode;
        private ABG_STATE7 _eABGState;
        /// <summary>
        /// Subframe origin and size in unbinned pixels; a zero width or height makes GrabSetup use
        /// the full frame instead.
        /// </summary>
        private int _nSubFrameLeft;
        private int _nSubFrameTop;
        private int _nSubFrameWidth;
        private int _nSubFrameHeight;
        /// <summary>
        /// Phase of the current grab, read by callers through GetGrabState while GrabMain runs.
        /// </summary>
        private GrabState _eGrabState;
        /// <summary>
        /// Fraction of the current phase done: elapsed time over exposure time while exposing,
        /// lines read over total lines while digitizing.
        /// </summary>
        private double _dGrabPercent;
        /// <summary>
        /// UNKNOWN means no wheel is open; the filter wheel position methods then report an error
        /// without calling the driver.
        /// </summary>
        private CFWModelSelect _eCFWModel;
        /// <summary>
        /// Last error reported by a filter wheel command, turned into text by GetCFWErrorString.
        /// </summary>
        private CFWError _eCFWError;
        /// <summary>
        /// Set only by GetFormattedCameraInfo, when the driver-reported camera name contains
        /// "Color".
        /// </summary>
        private bool _bIsColorCamera;
        private bool _FastReadout;
        /// <summary>
        /// Cached CCD info filled by GetCCDInfo. GrabSetup reads frame sizes, gain, pixel size and
        /// name from it, so it must be loaded for the active CCD before a grab.
        /// </summary>
        private GetCCDInfoResults0 gcir;

        //	Event-related things.
        public event ExposureEndingCallback ExposureEnding = null;
        /// <summary>
        /// Raised at most once per grab, from GrabMain's polling loop, the first time IsShutterOpen
        /// reports open; ExposureEnding is raised just before the exposure is ended.
        /// </summary>
        public event ShutterOpenedCallback ShutterOpened = null;

        #endregion

        #region Properties

        /// <summary>
        /// Set by EstablishLink from the driver's link results; NO_CAMERA until a link is made.
        /// </summary>
        public CameraType CameraType
        {
            get { return _eCameraType; }
        }

        /// <summary>
        /// When true, StartExposure ORs the bit 0x8000000 into the exposure value sent to the
        /// driver.
        /// </summary>
        public bool FastReadout
        {
            get { return _FastReadout; }
            set { _FastReadout = value; }
        }

        /// <summary>
        /// In seconds; negative values are clamped to zero, and MinExposureTime is not enforced
        /// here.
        /// </summary>
        public double ExposureTime
        {
            get { return _dExposureTime; }
            set { _dExposureTime = Math.Max(0.0, value); }
        }

        /// <summary>
        /// Filled by EstablishLink through SetMinimumExposureTime according to the camera type;
        /// 0.12 until then.
        /// </summary>
        public double MinExposureTime
        {
            get { return _dMinExposureTime; }
        }

        /// <summary>
        /// Sent as the abgState field in StartExposure.
        /// </summary>
        public ABG_STATE7 ABGState
        {
            get { return _eABGState; }
            set { _eABGState = value; }
        }

        /// <summary>
        /// Changing it does not refresh the cached CCD info; call GetCCDInfo again before the next
        /// grab.
        /// </summary>
        public CCDRequest ActiveCCD
        {
            get { return _eActiveCCD; }
            set { _eActiveCCD = value; }
        }

        /// <summary>
        /// Example: 0x0204 selects driver mode 4 with a vertical binning factor of 2.
        /// </summary>
        public ushort ReadoutMode
        {
            get { return _uReadoutMode; }
            set { _uReadoutMode = value; }
        }

        /// <summary>
        /// Reads static driver state, so it reflects the most recent command from any Camera
        /// instance, not only this one.
        /// </summary>
        public CameraError LastError
        {
            get { return SBIGUniversalDriver.LastError; }
        }

        /// <summary>
        /// Shared driver state like LastError, naming the most recent command sent.
        /// </summary>
        public CameraCommand LastCommand
        {
            get { return SBIGUniversalDriver.LastCommand; }
        }

        #endregion

        #region Constants

        //	Arrays of informative strings
        private readonly string[] CAMERA_TYPE_NAMES = new string [] {
            "ST-7", "ST-8", "ST-5C", "TCE", "ST-237", "STK", "ST-9", "STV", "ST-10", "ST-1001", "ST-2000", "STL",
            "ST-402", "STX", "ST-4000", "STT", "ST-i", "STF-8300"};
        /// <summary>
        /// Indexed by the A/D size from extended AO info; GetFormattedCameraInfo maps values above
        /// 2 to index 0 first.
        /// </summary>
        private readonly string[] AD_RES_NAMES = new string [] {"Unknown", "12 Bits", "16 Bits"};
        /// <summary>
        /// Indexed by the filter type from extended AO info; values above 3 are mapped to index 0
        /// before lookup.
        /// </summary>
        private readonly string[] CFW_NAMES = new string [] {"Unknown", "External", "Shutter Wheel", "CFW-5C"};

        //	Arrays of informative strings		
        private readonly string[] CAM_NAMES = new string [] {
            "Type 0", "Type 1", "Type 2", "Type 3",
            "ST-7", "ST-8", "ST-5C", "TCE", "ST-237", "ST-K",
            "ST-9", "STV", "ST-10", "ST-1K", "ST-2K", "STL", "ST-402", "STX", "ST-4K", "STT", "ST-i",
            "STF-8300"};
        /// <summary>
        /// Indexed directly by CFWError; GetCFWErrorString accepts only values 0 through 8,
        /// matching these nine entries.
        /// </summary>
        private readonly string [] CFW_ERROR_STRINGS = {
            "No CFW Error",
            "CFW Busy Error",
            "Bad CFW Command",
            "CFW Calibration Error",
            "CFW Motor Timeout Error",
            "CFW Model Error",
            "CFW Device Not Closed",
            "CFW Device Not Open",
            "CFW I2C Error"
        };

        #endregion

        #region Structures

        /// <summary>
        /// Frame geometry and binning computed by GrabSetup and consumed by GrabMain for the
        /// subframe, the readout request and the line loops.
        /// </summary>
        private GrabInfo _sGrabInfo					        = new GrabInfo();

        #endregion

        #region Member Variables

        /// <summary>
        /// 100 acts as a never-read marker: GrabMain always reads the temperature while the cached
        /// value is exactly 100.
        /// </summary>
        private double ccdTemp                              = 100;
        /// <summary>
        /// Time of the last temperature read in GrabMain; with checkTemp set, a new read happens
        /// once 30 minutes have passed.
        /// </summary>
        private DateTime lastCheckTemperature               = DateTime.Now;

        #endregion

        #region Class Constructors

        //	Default Constructor
        public Camera()
        {
            // Only resets state; no driver or device is opened, so OpenDriver must be called
            // before the camera is used.
            Initialize();
        }

        //	Constructor that takes camera information
        public Camera(OpenDeviceParams odp)
        {
            Initialize();

            // Unlike the device-type constructor, this one does not throw: the result of opening
            // the device is only stored in LastError.
            if ( OpenDriver() == CameraError.NO_ERROR )
                SBIGUniversalDriver.LastError = OpenDevice(odp);
        }

        //	Constructor that takes device type
        public Camera(SBIG_DEVICE_TYPE dev)
        {
            // OpenDriver(dev) calls Initialize itself and throws CameraException when the driver
            // or device fails to open.
            OpenDriver(dev);
        }

        // Destructor
        ~Camera()
        {
            // On finalization, Dispose closes the device and driver unless that has already been
            // done.
            Dispose();
        }

        #endregion

        #region Camera Methods

        /// <summary>
        /// Reads the value as eight packed decimal digits, low nibble first, each weighted by a
        /// growing power of ten, then divides by 100 to give two decimals. Example: 0x0131 gives 1
        /// + 3*10 + 1*100 = 131, so 1.31. Versions, gains and pixel sizes from the driver are all
        /// decoded this way.
        /// </summary>
        public static double Hex2Double(uint ul)
        {
            double d = 0.0;
            double div = 1.0;
            for (int j=0; j<8; j++)
            {
                d += div*(ul&0x0F);
                ul>>=4;
                div*=10.0;
            }
            return d/100.0;
        }

        //	Public Methods

        public void Initialize()
        {
            // Resets cached camera state to defaults; with the camera type back at NO_CAMERA, the
            // next CheckLink establishes a link again.
            _nDrvHandle			        = -1;
            _eCameraType		        = CameraType.NO_CAMERA;
            _eActiveCCD			        = CCDRequest.CCD_IMAGING;
            _dExposureTime		        = 1.0;
            _dMinExposureTime	        = 0.12;
            _uReadoutMode		        = 0;
            _eABGState			        = ABG_STATE7.ABG_CLK_MED7;
            // Chained assignment zeroes the listed subframe fields; a zero width is enough for
            // GrabSetup to pick the full frame.
            _nSubFrameLeft		        =
            _nSubFrameTop		        =
            _nSubFrameWidth		        =
            _nSubFrameWidth		        = 0;
            _eGrabState			        = GrabState.IDLE;
            _dGrabPercent		        = 0.0;
            _eCFWModel			        = CFWModelSelect.UNKNOWN;
            _eCFWError			        = CFWError.NONE;
            _bIsColorCamera		        = false;
            _FastReadout                = false;
        }

        //	Subframe method - sizes in unbinned pixels
        public void SetSubFrame(int nLeft, int nTop, int nWidth, int nHeight)
        {
            // Takes effect at the next GrabSetup only if width and height are both nonzero;
            // GrabImage zeroes the origin and width after every grab, so a subframe must be set
            // again before each grab.
            _nSubFrameLeft   = nLeft;
            _nSubFrameTop    = nTop;
            _nSubFrameWidth  = nWidth;
            _nSubFrameHeight = nHeight;
        }

        //	Subframe get method - sizes in unbinned pixels
        public void GetSubFrame(ref int nLeft, ref int nTop, ref int nWidth, ref int nHeight)
        {
            nLeft   = _nSubFrameLeft;
            nTop    = _nSubFrameTop;
            nWidth  = _nSubFrameWidth;
            nHeight = _nSubFrameHeight;
        }

        //	Method returns size of full unbinned sub-frame
        public CameraError GetFullFrame(out int nWidth, out int nHeight)
        {
            GetCCDInfoResults0 gcir0;
            GetCCDInfoParams gcip;

            // The high byte of the readout mode is the vertical binning factor; 0 counts as 1 so
            // the later division never divides by zero.
            var nVertical = (ushort)(_uReadoutMode >> 8);
            if (nVertical == 0) nVertical = 1;

            var nHorizontal = (ushort)(_uReadoutMode & 0xff);

            // Asks the driver for the info of whichever CCD is active.
            gcip.request = _eActiveCCD == CCDRequest.CCD_IMAGING ? (ushort)CCDInfoRequest.CCD_INFO_IMAGING : (ushort)CCDInfoRequest.CCD_INFO_TRACKING;

            if (SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults0)) == CameraError.NO_ERROR)
                gcir0 = (GetCCDInfoResults0)SBIGUniversalDriver.CommandResults;
            else
                throw new CameraException("Error getting full frame image size.", SBIGUniversalDriver.LastError);

            // Rejects a mode index the driver does not list, before readoutInfo is indexed.
            if (nHorizontal >= gcir0.readoutModes)
                throw new CameraException("Error getting full frame image size.", CameraError.BAD_PARAMETER);

            nWidth	= gcir0.readoutInfo[nHorizontal].width;

            // Modes 3 to 5 (2 and 3 on STI_CAMERA) take their height from the base mode three (or
            // two) entries earlier, divided by the vertical binning. Example: readout mode 0x0204
            // gives mode 4 and binning 2, so the height is readoutInfo[1].height / 2. The width
            // always comes from the mode's own entry.
            if (_eCameraType == CameraType.STI_CAMERA && nHorizontal >= 2 && nHorizontal <= 3)
                nHeight	= (int)(gcir0.readoutInfo[nHorizontal-2].height / nVertical);
            else if (nHorizontal >= 3 && nHorizontal <= 5)
                nHeight	= (int)(gcir0.readoutInfo[nHorizontal-3].height / nVertical);
            else
                nHeight	= (int)(gcir0.readoutInfo[nHorizontal].height / nVertical);

            return CameraError.NO_ERROR;
        }

        //	Method returns string describing camera type that's used in image headers
        public string GetCameraTypeString(GetCCDInfoResults0 gcir)
        {
            // Builds the header name from CAM_NAMES, indexed by the camera type value, then
            // adjusts it from the driver data in gcir.
            string rStr;
            bool bIsColor = false;

            if ((int)_eCameraType < CAM_NAMES.Length)
            {
                //	Determine camera type
                rStr = CAM_NAMES[(int)_eCameraType];

                // Without a driver-reported name, the plain table entry is returned with no
                // suffixes.
                if (null == gcir.name)
                    return rStr;

                var sCamName = new string(gcir.name);
                if (!string.IsNullOrEmpty(sCamName) && sCamName.Contains("Color"))
                    bIsColor = true;

                // An ST-237 whose first-mode gain, as stored before Hex2Double, is 256 or more
                // gets an "A" suffix.
                if (_eCameraType == CameraType.ST237_CAMERA && gcir.readoutInfo[0].gain >= 256)
                    rStr += "A";

                // For these families the driver name, with the "SBIG " prefix and surrounding
                // whitespace removed, replaces the table entry when anything is left.
                if (_eCameraType == CameraType.STL_CAMERA ||
                    _eCameraType == CameraType.ST402_CAMERA ||
                    _eCameraType == CameraType.STX_CAMERA ||
                    _eCameraType == CameraType.STT_CAMERA)
                {
                    sCamName = sCamName.Replace("SBIG ", "").Trim();
                    if (sCamName.Length > 0)
                        rStr = sCamName;
                }

                // The colour suffix is applied last, after any name replacement.
                if (bIsColor)
                    rStr += "C";
            }
            else if (_eCameraType == CameraType.NO_CAMERA)
                rStr = "No Camera";
            else
                rStr = "Unknown";
            
            return rStr;
        }

        //	OpenDriver method that takes camera type
        public void OpenDriver(SBIG_DEVICE_TYPE dev)
        {
            // Opens the driver and then the given device with zero IP and port addresses, and
            // throws if LastError is set afterwards. Ethernet devices are refused with
            // BAD_PARAMETER without contacting the driver.
            OpenDeviceParams odp;

            odp.ipAddress			= 0;
            odp.lptBaseAddress		= 0;

            //	Initialize local state data
            Initialize();

            //	Tell the driver where the device is...
            if (dev == SBIG_DEVICE_TYPE.DEV_ETH)
                SBIGUniversalDriver.LastError = CameraError.BAD_PARAMETER;
            else
            {
                // The device is opened only if the driver opened, and its result overwrites
                // LastError.
                odp.deviceType			= (ushort)dev;
                if ( OpenDriver() == CameraError.NO_ERROR )
                    SBIGUniversalDriver.LastError = OpenDevice(odp);
            }

            if (SBIGUniversalDriver.LastError != CameraError.NO_ERROR)
                throw new CameraException("Error in method OpenDriver.", SBIGUniversalDriver.LastError);
        }

        // OpenDriver method.
        protected CameraError OpenDriver()
        {
            // Opens the driver and stores its handle in _nDrvHandle. If the driver reports it is
            // already open, the current handle is set to -1 and the open is retried. Any failing
            // step ends the chain, and that step's error is returned.
            SetDriverHandleParams sdhp;
            GetDriverHandleResults gdhr;

            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_OPEN_DRIVER);
            if (err == CameraError.DRIVER_NOT_CLOSED)
            {
                //  Make sure that the current device is closed.
                sdhp.handle = -1;
                err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_SET_DRIVER_HANDLE, sdhp);
                if (err == CameraError.NO_ERROR)
                {
                    err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_OPEN_DRIVER);
                    if (err == CameraError.NO_ERROR)
                    {
                        err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_HANDLE, null, typeof(GetDriverHandleResults));
                        if (err == CameraError.NO_ERROR)
                        {
                            gdhr = (GetDriverHandleResults)SBIGUniversalDriver.CommandResults;
                            _nDrvHandle = gdhr.handle;
                        }
                    }
                }
            }
            else if (err == CameraError.NO_ERROR)
            {
                //  Get the current driver handle.
                err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_HANDLE, null, typeof(GetDriverHandleResults));
                if (err == CameraError.NO_ERROR)
                {
                    gdhr = (GetDriverHandleResults)SBIGUniversalDriver.CommandResults;
                    _nDrvHandle = gdhr.handle;
                }
            }

            // On any failure _nDrvHandle keeps its previous value.
            return err;
        }

        //	CloseDriver method
        public CameraError CloseDriver() 
        {
            // The handle is reset only if the close succeeds, so a failed close leaves it in
            // place.
            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_CLOSE_DRIVER);
            if (err == CameraError.NO_ERROR)
                _nDrvHandle = INVALID_HANDLE_VALUE;
            return err;
        }

        // OpenDevice method.
        protected CameraError OpenDevice(OpenDeviceParams odp)
        { 
            // Passes the device type and addresses straight to CC_OPEN_DEVICE; both callers store
            // the result in LastError.
            return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_OPEN_DEVICE, odp);
        }

        //	CloseDevice method
        public CameraError CloseDevice()
        {
            // Called by Dispose before the driver is closed.
            return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_CLOSE_DEVICE);
        }

        //	GetErrorString method
        public string GetErrorString(CameraError err)
        {
            // Returns an empty string when the driver cannot supply text for the code.
            var egsp = new GetErrorStringParams {errorNo = (ushort)err};
            var errStr = "";

            var drv = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_ERROR_STRING, egsp, typeof(GetErrorStringResults));
            if (drv == CameraError.NO_ERROR)
            {
                var egsr = (GetErrorStringResults)SBIGUniversalDriver.CommandResults;
                errStr = egsr.errorString.ToString();
            }
            return errStr;
        } 

        //	GetDriverInfo method
        public CameraError GetDriverInfo(DriverRequest request, ref GetDriverInfoResults0 gdir)
        {
            var gdip = new GetDriverInfoParams {request = (ushort)request};

            // Requests above DRIVER_INFO_EXTENDED are refused locally; gdir is left untouched on
            // any failure.
            if (gdip.request > (int)DriverRequest.DRIVER_INFO_EXTENDED)
                return CameraError.BAD_PARAMETER;

            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_INFO, gdip, typeof(GetDriverInfoResults0));
            if (err == CameraError.NO_ERROR)
                gdir = (GetDriverInfoResults0)SBIGUniversalDriver.CommandResults;
            return err;
        }

        //	GetReadoutInfo method
        public CameraError GetReadoutInfo(out double pixelWidth, out double pixelHeight, out double eGain)
        {
            // Returns gain and pixel size for the current readout mode. A failed query or a mode
            // index the driver does not list sets all three outputs to zero.
            GetCCDInfoResults0 gcir0;

            var gcip = new GetCCDInfoParams();

            if (SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults0)) == CameraError.NO_ERROR)
                gcir0 = (GetCCDInfoResults0)SBIGUniversalDriver.CommandResults;
            else
            {
                eGain = 0.0;
                pixelHeight = 0.0;
                pixelWidth = 0.0;
                return SBIGUniversalDriver.LastError;
            }

            //	Extract binning factors from readout mode
            var nVertical = (ushort)(_uReadoutMode >> 8);
            if (nVertical == 0) nVertical = 1;

            //	Calculate pixel & plate scales
            var nHorizontal = (ushort)(_uReadoutMode & 0xff);

            if (nHorizontal >= gcir0.readoutModes)
            {
                eGain = 0.0;
                pixelHeight = 0.0;
                pixelWidth = 0.0;
                return CameraError.BAD_PARAMETER;
            }

            // Gain and pixel sizes arrive as packed decimal. Dividing the size by 1000 turns the
            // micron value into millimetres, and only the height is scaled by vertical binning.
            // Example: a 9.00 micron pixel with binning 2 gives 0.018 in height and 0.009 in
            // width.
            eGain = Hex2Double(gcir0.readoutInfo[nHorizontal].gain);
            pixelHeight = Hex2Double(gcir0.readoutInfo[nHorizontal].pixelHeight) * nVertical / 1000.0;
            pixelWidth = Hex2Double(gcir0.readoutInfo[nHorizontal].pixelWidth) / 1000.0;

            return CameraError.NO_ERROR;
        }

        //	Grab state method
        public void GetGrabState(out GrabState grabState, out double percentComplete)
        {
            grabState = _eGrabState;
            percentComplete = _dGrabPercent;
        }

        //	Full image acquisition method
        public void GrabImage(ref SBIGImage pImg, SBIGDarkFrame dark, bool checkTemperature)
        {
            try
            {
                // ImageCanClose stays false for the whole grab and is restored in finally even if
                // a step throws.
                pImg.ImageCanClose = false;
                GrabSetup(ref pImg, dark);
                GrabMain(ref pImg, dark, checkTemperature);
                // The image is rotated left after readout. IDLE is set only on success, so after a
                // failure the grab state keeps its last phase.
                pImg.RotateLeft();
                _eGrabState = GrabState.IDLE;
            }
            finally
            {
                pImg.ImageCanClose = true;
                // Zeroing the origin and width makes the next GrabSetup use the full frame unless
                // SetSubFrame is called again.
                _nSubFrameLeft = _nSubFrameTop = _nSubFrameWidth = _nSubFrameWidth = 0;
            }
        }

        //	CheckLink method - needed for Windows CE
        public bool CheckLink()
        {
            // Links only when no camera type is known yet. EstablishLink throws on failure, so
            // this either returns true or lets the CameraException escape.
            if (_eCameraType != CameraType.NO_CAMERA || EstablishLink() == CameraError.NO_ERROR)
                return true;
            return false;
        }

        //	GetCCDInfo method that puts result in the class
        public CameraError GetCCDInfo()
        {
            // Refreshes the cached gcir for the active CCD; on failure the previous cache is kept
            // and the error is returned.
            var cip = new GetCCDInfoParams {request = _eActiveCCD == CCDRequest.CCD_IMAGING ? (ushort)CCDInfoRequest.CCD_INFO_IMAGING : (ushort)CCDInfoRequest.CCD_INFO_TRACKING };

            var drv = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, cip, typeof(GetCCDInfoResults0));
            if (drv == CameraError.NO_ERROR)
                gcir = (GetCCDInfoResults0)SBIGUniversalDriver.CommandResults;

            return drv;
        }

        //  EstablishLink method
        public CameraError EstablishLink()
        {
            var elp = new EstablishLinkParams();

            // A successful link records the camera type and sets MinExposureTime from it. A
            // failure throws instead of returning, so any value this method returns is NO_ERROR.
            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_ESTABLISH_LINK, elp, typeof(EstablishLinkResults));
            if (err == CameraError.NO_ERROR)
            {
                var elr = (EstablishLinkResults)SBIGUniversalDriver.CommandResults;
                _eCameraType = (CameraType)elr.cameraType;

                //  Set minimum exposure time.
                SetMinimumExposureTime();
            }
            else
                throw new CameraException("Error establishing camera link.", err);

            return err;
        }

        //  StartExposure method - shutterState is defined in SBIGUDestDriver.h
        public void StartExposure(ShutterCommand shutterState)
        {
            if (!CheckLink())
                throw new CameraException("Error in StartExposure method.", SBIGUniversalDriver.LastError);

            //  Convert the exposure time into an unsigned long in 1/100's
            uint exposureTime;
            // Exposures under 0.01 s are sent in thousandths with 0x10000000 set, and longer ones
            // in hundredths. Both are rounded to nearest and never drop below 1. Example: 0.005 s
            // becomes 5 | 0x10000000, and 2.5 s becomes 250.
            if (_dExposureTime < 0.01)
            {
                exposureTime = (uint)(_dExposureTime * 1000.0 + 0.5);
                if (exposureTime < 1)
                    exposureTime = 1;
                exposureTime |= 0x10000000;
            }
            else
            {
                exposureTime = (uint)(_dExposureTime * 100.0 + 0.5);
                if (exposureTime < 1)
                    exposureTime = 1;
            }

            // FastReadout adds a further flag bit on top of the time value.
            if (_FastReadout)
                exposureTime |= 0x8000000;

            // The subframe fields come from SetSubFrame; during a grab, GrabMain fills them with
            // the computed frame before calling this.
            var sep = new StartExposureParams2 {ccd = (ushort)_eActiveCCD, exposureTime = exposureTime, abgState = (ushort)_eABGState, openShutter = (ushort)shutterState, top = (ushort)_nSubFrameTop, left = (ushort)_nSubFrameLeft, height = (ushort)_nSubFrameHeight, width = (ushort)_nSubFrameWidth, readoutMode = _uReadoutMode};
            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_START_EXPOSURE2, sep);

            // On failure the shutter is reinitialized and the same request is sent once more; a
            // second failure throws.
            if (err != CameraError.NO_ERROR)
            {
                InitializeShutter();
                err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_START_EXPOSURE2, sep);
                if (err != CameraError.NO_ERROR)
                    throw new CameraException("Error in StartExposure method.", err);
            }
        }			

        //  EndExposure method
        public void EndExposure()
        {
            // Throws on any driver error, including when no exposure is in progress; GrabMain
            // catches that case before starting.
            var eep = new EndExposureParams {ccd = (ushort)_eActiveCCD};

            if (CheckLink())
            {
                var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_END_EXPOSURE, eep);
                if (err != CameraError.NO_ERROR)
                    throw new CameraException("Error in EndExposure method.", err);
            }
        }

        //  IsExposureComplete method
        public CameraError IsExposureComplete(out bool isComplete)
        {
            // Stays false if the status query fails; the returned LastError then gives the reason.
            isComplete = false;

            if (CheckLink())
            {
                QueryCommandStatusResults qcsr;
                var qcsp = new QueryCommandStatusParams {command = (ushort)CameraCommand.CC_START_EXPOSURE};

                if (SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_COMMAND_STATUS, qcsp, typeof(QueryCommandStatusResults)) == CameraError.NO_ERROR)
                {
                    qcsr = (QueryCommandStatusResults)SBIGUniversalDriver.CommandResults;

                    // Imaging status sits in bits 0-1 and tracking status in bits 2-3; the
                    // exposure counts as complete unless those two bits read binary 10.
                    if (_eActiveCCD == CCDRequest.CCD_IMAGING)
                        isComplete = (qcsr.status & 0x0003) != 0x0002;
                    else
                        isComplete = (qcsr.status & 0x000C) != 0x0008;

                }
            }
            return SBIGUniversalDriver.LastError;
        }

        //	DumpLines method
        public CameraError DumpLines(ushort noLines)
        {
            DumpLinesParams dlp;

            // The line count goes into the lineLength field, together with the active CCD and
            // readout mode.
            dlp.ccd			= (ushort)_eActiveCCD;
            dlp.lineLength	= noLines;
            dlp.readoutMode	= _uReadoutMode;

            if (CheckLink())
                return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_DUMP_LINES, dlp);

            return SBIGUniversalDriver.LastError;
        }

        //	SetTemperatureRegulation
        public CameraError SetTemperatureRegulation(bool enable, double setpoint)
        {
            if (CheckLink())
            {
                SetTemperatureRegulationParams strp;

                // The setpoint is converted with the CCD thermistor table, so it is first clamped
                // to -50..35 degrees C.
                strp.regulation			= (ushort)(enable ? 1 : 0);
                strp.ccdSetpoint		= DegreesCToAD(setpoint, true);

                return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_SET_TEMPERATURE_REGULATION, strp);
            }
            return SBIGUniversalDriver.LastError;
        }

        //	QueryTemperatureStatus
        public CameraError QueryTemperatureStatus(out bool enabled, out double ccdTemp, out double setpointTemp, out double percentTE)
        {
            // All outputs default to zero or false and keep those values if linking or the query
            // fails.
            enabled = false;
            ccdTemp = 0.0;
            setpointTemp = 0.0;
            percentTE = 0.0;

            if (CheckLink() && SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_TEMPERATURE_STATUS, null, typeof(QueryTemperatureStatusResults)) == CameraError.NO_ERROR)
            {
                var qtsr = (QueryTemperatureStatusResults)SBIGUniversalDriver.CommandResults;

                enabled = qtsr.enabled != 0;
                ccdTemp = ADToDegreesC(qtsr.ccdThermistor, true);
                setpointTemp = ADToDegreesC(qtsr.ccdSetpoint, true);
                // Cooler power is scaled to a 0..1 fraction, not a percentage: a raw 255 gives 1.0
                // and 128 gives about 0.502.
                percentTE = qtsr.power / 255.0;
            }
            return SBIGUniversalDriver.LastError;
        }

        //	GetCCDTemp method
        public CameraError GetCCDTemperature(out double ccdTemp)
        {
            double _dummy;
            bool __dummy;
            // Only the CCD temperature is kept; the regulation flag, setpoint and power are
            // discarded.
            return QueryTemperatureStatus(out __dummy, out ccdTemp, out _dummy, out _dummy);
        }

        //	ActivateRelay method
        public CameraError ActivateRelay(CameraRelay relay, double time)
        {
            if (CheckLink())
            {
                var arp = new ActivateRelayParams {tXPlus = 0, tXMinus = 0, tYPlus = 0, tYMinus = 0};

                ushort t;
                // The time in seconds becomes hundredths, and 655.35 s or more sends 0xFFFF, the
                // largest value the field holds. Only the chosen relay gets a time; the other
                // three stay zero.
                if (time >= 655.35)
                    t = 0xFFFF;
                else
                    t = (ushort)(time / 0.01);

                // A relay value outside these four sends all four times as zero.
                switch (relay)
                {
                    case CameraRelay.XPLUS:
                        arp.tXPlus = t;
                        break;
                    case CameraRelay.XMINUS:
                        arp.tXMinus = t;
                        break;
                    case CameraRelay.YPLUS:
                        arp.tYPlus = t;
                        break;
                    case CameraRelay.YMINUS:
                        arp.tYMinus = t;
                        break;
                }
                return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_ACTIVATE_RELAY, arp);
            }
            return SBIGUniversalDriver.LastError;
        }

        //	IsRelayActive method
        public CameraError IsRelayActive(CameraRelay relay, out bool isActive)
        {
            isActive = false;

            if (CheckLink())
            {
                QueryCommandStatusResults qcsr;
                var qcsp = new QueryCommandStatusParams {command = (ushort)CameraCommand.CC_ACTIVATE_RELAY};

                if (SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_COMMAND_STATUS, qcsp, typeof(QueryCommandStatusResults)) == CameraError.NO_ERROR)
                {
                    qcsr = (QueryCommandStatusResults)SBIGUniversalDriver.CommandResults;
                    // Each relay has its own status bit: X+ 0x08, X- 0x04, Y+ 0x02, Y- 0x01.
                    switch (relay)
                    {
                        case CameraRelay.XPLUS:
                            isActive = (qcsr.status & 0x08) != 0;
                            break;
                        case CameraRelay.XMINUS:
                            isActive = (qcsr.status & 0x04) != 0;
                            break;
                        case CameraRelay.YPLUS:
                            isActive = (qcsr.status & 0x02) != 0;
                            break;
                        case CameraRelay.YMINUS:
                            isActive = (qcsr.status & 0x01) != 0;
                            break;
                    }
                }
            }
            return SBIGUniversalDriver.LastError;
        }

        //	AOTipTilt method
        public CameraError AOTipTilt(AOTipTiltParams attp)
        {
            // Forwards the tip-tilt parameters unchanged once a link exists.
            if (CheckLink())
                return SBIGUniversalDriver.DriverCommand(CameraCommand.CC_AO_TIP_TILT, attp);
            return SBIGUniversalDriver.LastError;
        }

        //	ColorFilterWheelCommand method
        public CameraError ColorFilterWheelCommand(CFWParams cfwp, out CFWResults cfwr)
        {
            // cfwr is assigned on every path and left empty when linking or the command fails, so
            // callers can read its error field without checking first. The return value is the
            // driver's LastError.
            if (CheckLink())
            {
                if (SBIGUniversalDriver.DriverCommand(CameraCommand.CC_CFW, cfwp, typeof(CFWResults)) == CameraError.NO_ERROR)
                    cfwr = (CFWResults)SBIGUniversalDriver.CommandResults;
                else
                    cfwr = new CFWResults();
            }
            else
                cfwr = new CFWResults();

            return SBIGUniversalDriver.LastError;
        }

        //	InitializeShutter method
        public CameraError InitializeShutter()
        {
            // Reads the current miscellaneous-control status first so the fan bit 0x0100 can be
            // carried over. It then sends shutter command 3 with the LED state set to 1.
            var drv = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_COMMAND_STATUS, new QueryCommandStatusParams {command = (ushort)CameraCommand.CC_MISCELLANEOUS_CONTROL}, typeof(QueryCommandStatusResults));
            
            if (drv == CameraError.NO_ERROR)
            {
                var mcp = new MiscellaneousControlParams {fanEnable = ((((QueryCommandStatusResults)SBIGUniversalDriver.CommandResults).status & 0x0100) == 0) ? (ushort)0 : (ushort)1, shutterCommand = 3, ledState = 1};

                drv = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_MISCELLANEOUS_CONTROL, mcp);
            }
            return drv;
        }

        //	IsShutterOpen method.
        public bool IsShutterOpen()
        {
            var shutterOpen = false;
            var query = new QueryCommandStatusParams {command = (ushort)CameraCommand.CC_MISCELLANEOUS_CONTROL};

            var err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_COMMAND_STATUS, query, typeof(QueryCommandStatusResults));
            if (err == CameraError.NO_ERROR)
            {
                var result = (QueryCommandStatusResults)SBIGUniversalDriver.CommandResults;
                // Open is reported only when both bits of 0x0600 are clear; a failed query throws.
                var shutterStatus = result.status & 0x0600;
                
                if (shutterStatus == 0)
                    shutterOpen = true;
            }
            else if (err != CameraError.NO_ERROR)
                throw new CameraException("Error in IsShutterOpen method.", err);

            return shutterOpen;
        }

        //	GetErrorString method
        public string GetErrorString()
        {
            return GetErrorString(SBIGUniversalDriver.LastError);
        }

        //	DegreesCToAD method
        public ushort DegreesCToAD(double degC,	bool isCCD)
        {
            // Clamps to -50..35 degrees C and computes the thermistor resistance r = R0 * RR^((T0
            // - degC)/DT). The divider ratio then becomes counts as MAX_AD / (RB/r + 1), rounded.
            // Example for the CCD at 25 degrees: r = 3.0, and 4096 / 4.333 = 945.2 gives 945.
            if (degC < -50.0)
                degC = -50.0;
            else if (degC > 35)
                degC = 35.0;

            double r;
            ushort adVal;

            if (isCCD)
            {
                r =  R0 * Math.Exp(Math.Log(RR_CCD) * (T0 - degC) / DT_CCD);
                adVal = (ushort)((MAX_AD / (RB_CCD / r + 1.0)) + 0.5);
            }
            else
            {
                r =  R0 * Math.Exp(Math.Log(RR_AMB) * (T0 - degC) / DT_AMB);
                adVal = (ushort)((MAX_AD / (RB_AMB / r + 1.0)) + 0.5);
            }

            return adVal;
        }

        //	ADToDegreesC method
        public double ADToDegreesC(ushort ad, bool isCCD)
        {
            // Inverts DegreesCToAD. Counts are clamped to 1..4095 so the divider term 4096/ad - 1
            // never becomes infinite or zero. Example for the CCD: 945 counts give r of about
            // 2.999, which is about 25.0 degrees C.
            if (ad < 1)
                ad = 1;
            else if (ad >= MAX_AD-1)
                ad = (MAX_AD-1);

            double r, degC;

            if (isCCD)
            {
                r		= RB_CCD / ((double)MAX_AD / (double)ad - 1.0);
                degC	= T0 - DT_CCD * (Math.Log(r / R0) / Math.Log(RR_CCD));
            }
            else
            {
                r		= RB_AMB / ((double)MAX_AD / (double)ad - 1.0);
                degC	= T0 - DT_AMB * (Math.Log(r / R0) / Math.Log(RR_AMB));
            }
            return degC;
        }

        //	SetCFWModel method
        public CameraError SetCFWModel(CFWModelSelect cfwModel, CFWCOMPort comPort)
        {
            // Closes any wheel already open, then opens and queries the new model on the given COM
            // port. If the close fails, the old model stays selected. _eCFWError keeps the wheel
            // error from the step that failed.
            var err = CameraError.NO_ERROR;
            var cfwp = new CFWParams();

            _eCFWError = CFWError.NONE;

            //	Close the active CFW
            if (_eCFWModel != CFWModelSelect.UNKNOWN)
            {
                cfwp.cfwModel = (ushort)_eCFWModel;
                cfwp.cfwCommand = (ushort)CFWCommand.CLOSE_DEVICE;
                CFWResults _dummy;
                if ((err = ColorFilterWheelCommand(cfwp, out _dummy)) != CameraError.NO_ERROR)
                {
                    _eCFWError = (CFWError)_dummy.cfwError;
                    return SBIGUniversalDriver.LastError;  
                }
            }

            // The new model is recorded before opening, so it stays selected even if the open
            // fails.
            _eCFWModel = cfwModel;

            //	Initialize new CFW
            if (_eCFWModel != CFWModelSelect.UNKNOWN)
            {
                //	Open the device
                cfwp.cfwModel = (ushort)_eCFWModel;
                cfwp.cfwCommand = (ushort)CFWCommand.OPEN_DEVICE;
                cfwp.cfwParam1 = (ushort)comPort;
                CFWResults cfwr;
                if ((err = ColorFilterWheelCommand(cfwp, out cfwr)) != CameraError.NO_ERROR)
                {
                    _eCFWError = (CFWError)cfwr.cfwError;
                    return SBIGUniversalDriver.LastError; 
                }

                //	Query the device
                cfwp.cfwCommand = (ushort)CFWCommand.QUERY;
                // The query result only updates the wheel error; its status and position are not
                // used here.
                err = ColorFilterWheelCommand(cfwp, out cfwr);
                _eCFWError = (CFWError)cfwr.cfwError;
            }

            return err;
        }

        //	SetCFWPosition method
        public CameraError SetCFWPosition(CFWPosition position)
        {
            var err = CameraError.NO_ERROR;
            var cfwp = new CFWParams();

            // With no wheel open the driver is not called, and CFW_ERROR and DEVICE_NOT_OPEN are
            // reported instead.
            if (_eCFWModel == CFWModelSelect.UNKNOWN)
            {
                err = CameraError.CFW_ERROR;
                _eCFWError = CFWError.DEVICE_NOT_OPEN;
            }
            else
            {
                cfwp.cfwModel = (ushort)_eCFWModel;
                cfwp.cfwCommand = (ushort)CFWCommand.GOTO;
                cfwp.cfwParam1 = (ushort)position;
                CFWResults cfwr;
                err = ColorFilterWheelCommand(cfwp, out cfwr);
                _eCFWError = (CFWError)cfwr.cfwError;
            }
            return err;
        }

        //	GetCFWPositionAndStatus method
        public CameraError GetCFWPositionAndStatus(out CFWPosition position, out CFWStatus status)
        {
            var err = CameraError.NO_ERROR;
            var cfwp = new CFWParams();

            // Outputs default to unknown, which is what callers see when no wheel is open.
            position = CFWPosition.Unknown;
            status = CFWStatus.UNKNOWN;

            if (_eCFWModel == CFWModelSelect.UNKNOWN)
            {
                err = CameraError.CFW_ERROR;
                _eCFWError = CFWError.DEVICE_NOT_OPEN;
            }
            else
            {
                cfwp.cfwModel = (ushort)_eCFWModel;
                cfwp.cfwCommand = (ushort)CFWCommand.QUERY;
                CFWResults cfwr;
                err = ColorFilterWheelCommand(cfwp, out cfwr);
                _eCFWError = (CFWError)cfwr.cfwError;
                position = (CFWPosition)cfwr.cfwPosition;
                status = (CFWStatus)cfwr.cfwStatus;
            }
            return err;
        }

        //	GetCFWMaxPosition method
        public CameraError GetCFWMaxPosition(out CFWPosition position)
        {
            var err = CameraError.NO_ERROR;
            var cfwp = new CFWParams();

            position = CFWPosition.Unknown;

            if (_eCFWModel == CFWModelSelect.UNKNOWN)
            {
                err = CameraError.CFW_ERROR;
                _eCFWError = CFWError.DEVICE_NOT_OPEN;
            }
            else
            {
                cfwp.cfwModel = (ushort)_eCFWModel;
                cfwp.cfwCommand = (ushort)CFWCommand.GET_INFO;
                cfwp.cfwParam1 = 0;
                CFWResults cfwr;
                err = ColorFilterWheelCommand(cfwp, out cfwr);
                _eCFWError = (CFWError)cfwr.cfwError;
                // The second result field of GET_INFO is read as the highest filter position.
                position = (CFWPosition)cfwr.cfwResult2;
            }
            return err;
        }

        //	This method gets a CFW Error String
        public string GetCFWErrorString(CFWError err)
        {
            var errStr = "";

            // The bounds match the nine entries of CFW_ERROR_STRINGS; anything else gets a generic
            // text.
            if (err < 0 || (int)err > 8)
                errStr = "Unknown CFW Error";
            else
                errStr = CFW_ERROR_STRINGS[(int)err];

            return errStr;
        }

        //	This method gets the last CFW Error
        public string GetCFWErrorString()
        {
            return GetCFWErrorString(_eCFWError);
        }

        //	GetFormattedCameraInfo method
        public CameraError GetFormattedCameraInfo(out string ciStr)
        {
            // Builds a multi-line, tab-separated report from a chain of driver queries. Each
            // section is added only if the previous query succeeded, so the first failure ends the
            // report. The partial text is still returned together with that error. The colour flag
            // is reset and possibly set here as a side effect.
            var err = CameraError.NO_ERROR;
            var gcip = new GetCCDInfoParams();
            var gcir0 = new GetCCDInfoResults0();
            var gcir2 = new GetCCDInfoResults2();
            var gcir3 = new GetCCDInfoResults3();
            var gcir4 = new GetCCDInfoResults4();
            var gdip = new GetDriverInfoParams();
            var gdir = new GetDriverInfoResults0();

            ciStr = "";

            var sTabs = "\t\t";
            var sb = new StringBuilder();
            sb.AppendLine("");
            sb.AppendLine("Camera Info:");

            _bIsColorCamera = false;

            gcip.request = (ushort)CCDInfoRequest.CCD_INFO_IMAGING;
            if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults0))) == CameraError.NO_ERROR)
            {
                gcir0 = (GetCCDInfoResults0)SBIGUniversalDriver.CommandResults;
                var infoComplete = true;

                //	Get camera type
                string camStr;
                CCDInfoRequest request;
                // CAMERA_TYPE_NAMES starts at the ST-7, so the type is offset by ST7_CAMERA; types
                // outside ST7_CAMERA..STF8300_CAMERA are labelled Unknown.
                if (gcir0.cameraType >= (int)CameraType.ST7_CAMERA && gcir0.cameraType <= (int)CameraType.STF8300_CAMERA)
                {
                    camStr = CAMERA_TYPE_NAMES[gcir0.cameraType - (int)CameraType.ST7_CAMERA];

                    // ST-5C and ST-237 use the extended AO info, where an A/D size of 2 adds "A".
                    // Other cameras use the extended info for the colour prefix and the ABG note.
                    if (gcir0.cameraType == (int)CameraType.ST5C_CAMERA || gcir0.cameraType == (int)CameraType.ST237_CAMERA)
                    {
                        request = CCDInfoRequest.CCD_INFO_EXTENDED_AO;
                        gcip.request = (ushort)request;
                        if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults3))) != CameraError.NO_ERROR)
                            infoComplete = false;
                        else
                        {
                            gcir3 = (GetCCDInfoResults3)SBIGUniversalDriver.CommandResults;
                            if (gcir3.adSize == 2)
                                camStr += "A";
                        }
                    }
                    else
                    {
                        var name = new string(gcir0.name);

                        if (name.Contains("Color"))
                        {
                            camStr = "Color " + camStr;
                            _bIsColorCamera = true;
                        }

                        request = CCDInfoRequest.CCD_INFO_EXTENDED;
                        gcip.request = (ushort)request;
                        if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults2))) != CameraError.NO_ERROR)
                            infoComplete = false;
                        else
                        {
                            gcir2 = (GetCCDInfoResults2)SBIGUniversalDriver.CommandResults;
                            camStr += gcir2.imagingABG == 1 ? " with ABG" : " without ABG";
                        }
                    }
                }
                else
                    camStr = "Unknown";

                // A failed extended query leaves out the whole remaining report.
                if (infoComplete)
                {
                    sb.AppendLine("Camera Type:" + sTabs + camStr);
                    sb.AppendLine("Camera Name:" + sTabs + (new string(gcir0.name)).TrimEnd(new [] {'\0'}));

                    // The firmware version is packed decimal, so Hex2Double turns it into a number
                    // with two decimals.
                    var version = Hex2Double(gcir0.firmwareVersion);
                    sb.AppendLine("Firmware Version:" + sTabs + $"{version:F2}");

                    //	Serial number.
                    request = CCDInfoRequest.CCD_INFO_EXTENDED;
                    gcip.request = (ushort)request;
                    // The serial number comes from gcir2, which is filled only on the
                    // extended-info branch above.
                    if (gcir0.cameraType != (int)CameraType.ST5C_CAMERA && gcir0.cameraType != (int)CameraType.ST237_CAMERA)
                        sb.AppendLine("Serial Number:" + sTabs + (new string(gcir2.serialNumber)).TrimEnd(new [] {'\0'}));

                    if (gcir0.cameraType == (int)CameraType.ST5C_CAMERA || gcir0.cameraType == (int)CameraType.ST237_CAMERA)
                    {
                        // Out-of-range values are mapped to 0 so the lookup stays within
                        // AD_RES_NAMES and CFW_NAMES.
                        if (gcir3.adSize > 2)
                            gcir3.adSize = 0;
                        sb.AppendLine("A/D Resolution:" + sTabs + AD_RES_NAMES[gcir3.adSize]);

                        if (gcir3.filterType > 3)
                            gcir3.filterType = 0;
                        sb.AppendLine("Internal CFW:" + sTabs + CFW_NAMES[gcir3.filterType]);
                    }
                    else
                        sb.AppendLine("A/D Resolution:" + sTabs + "16 Bits");

                    request = CCDInfoRequest.CCD_INFO_EXTENDED2_TRACKING;
                    gcip.request = (ushort)request;
                    // A failed tracker capability query only skips that line; the temperature
                    // query below overwrites its error.
                    if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults4))) == CameraError.NO_ERROR)
                    {
                        gcir4 = (GetCCDInfoResults4)SBIGUniversalDriver.CommandResults;
                        // Capability bit 0x0004 gives the external tracker answer.
                        string resultStr = (gcir4.capabilitiesBits & 0x0004) > 0 ? "Can be used" : "Doesn't Support";
                        sb.AppendLine("External Tracker:" + sTabs + resultStr);
                    }

                    // The version variable is reused here to hold the CCD temperature.
                    if ((err = GetCCDTemperature(out version)) == CameraError.NO_ERROR)
                    {
                        sb.AppendLine("CCD Temperature:" + sTabs + $"{version:F2} Degress C");
                        if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_QUERY_TEMPERATURE_STATUS, null, typeof(QueryTemperatureStatusResults))) == CameraError.NO_ERROR)
                        {
                            var qtsr = (QueryTemperatureStatusResults)SBIGUniversalDriver.CommandResults;
                            // Ambient temperature uses the ambient thermistor table, unlike the
                            // CCD readings.
                            sb.AppendLine("Ambient Temp.:" + sTabs + $"{ADToDegreesC(qtsr.ambientThermistor, false):F2} Degrees C");
                            
                            //	Imaging CCD information.
                            sb.AppendLine("\nImaging CCD:" + sTabs);
                            // Size, pixel pitch and gain are taken from readout mode 0.
                            sb.AppendLine("Number of Pixels:" + sTabs + $"{gcir0.readoutInfo[0].width} x {gcir0.readoutInfo[0].height}");

                            var results = $"{Hex2Double(gcir0.readoutInfo[0].pixelWidth):F2} x {Hex2Double(gcir0.readoutInfo[0].pixelHeight):F2} microns";
                            sb.AppendLine("Pixel Size:" + sTabs + results);

                            results = $"{Hex2Double(gcir0.readoutInfo[0].gain):F2} e-/ADU";
                            sb.AppendLine("Electronic Gain:" + sTabs + results);

                            request = CCDInfoRequest.CCD_INFO_EXTENDED2_IMAGING;
                            gcip.request = (ushort)request;
                            if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults4))) == CameraError.NO_ERROR)
                            {
                                gcir4 = (GetCCDInfoResults4)SBIGUniversalDriver.CommandResults;
                                
                                // Bits 0x0001, 0x0002 and 0x0020 give the frame transfer,
                                // electronic shutter and frame buffer answers.
                                results = (gcir4.capabilitiesBits & 0x0001) > 0 ? "Frame Transfer CCD" : "Full Frame CCD";
                                sb.AppendLine("CCD Type:" + sTabs + results);

                                results = (gcir4.capabilitiesBits & 0x0002) > 0 ? "Yes, Supports ms Exposures" : "No";
                                sb.AppendLine("Electronic Shutter:" + sTabs + results);

                                results = (gcir4.capabilitiesBits & 0x0020) > 0 ? "Yes, Camera has Frame Buffer" : "No";
                                sb.AppendLine("Frame Buffer:" + sTabs + results);

                                //	Tracking CCD information.
                                request = CCDInfoRequest.CCD_INFO_TRACKING;
                                gcip.request = (ushort)request;
                                if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults0))) == CameraError.NO_ERROR)
                                {
                                    // gcir0 now holds tracking CCD info, replacing the imaging
                                    // data used above.
                                    gcir0 = (GetCCDInfoResults0)SBIGUniversalDriver.CommandResults;
                                    sb.AppendLine("Tracking CCD:" + sTabs);

                                    results = $"{gcir0.readoutInfo[0].width} x {gcir0.readoutInfo[0].height}";
                                    sb.AppendLine("Number of Pixels:" + sTabs + results);

                                    results = $"{Hex2Double(gcir0.readoutInfo[0].pixelWidth):F2} x {Hex2Double(gcir0.readoutInfo[0].pixelHeight):F2} microns";
                                    sb.AppendLine("Pixel Size:" + sTabs + results);

                                    results = $"{Hex2Double(gcir0.readoutInfo[0].gain):F2} e-/ADU";
                                    sb.AppendLine("Electronic Gain:" + sTabs + results);

                                    request = CCDInfoRequest.CCD_INFO_EXTENDED2_TRACKING;
                                    gcip.request = (ushort)request;
                                    if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_CCD_INFO, gcip, typeof(GetCCDInfoResults4))) == CameraError.NO_ERROR)
                                    {
                                        gcir4 = (GetCCDInfoResults4)SBIGUniversalDriver.CommandResults;

                                        results = (gcir4.capabilitiesBits & 0x0001) > 0 ? "Frame Transfer CCD" : "Full Frame CCD";
                                        sb.AppendLine("CCD Type:" + sTabs + results);

                                        results = (gcir4.capabilitiesBits & 0x0002) > 0 ? "Yes, Supports ms Exposures" : "No";
                                        sb.AppendLine("Electronic Shutter:" + sTabs + results);

                                        results = (gcir4.capabilitiesBits & 0x0020) > 0 ? "Yes, Camera has Frame Buffer" : "No";
                                        sb.AppendLine("Frame Buffer:" + sTabs + results);

                                        //	Get driver and loader info.
                                        sb.AppendLine("\nDriver Info:" + sTabs);
                                        gdip.request = (ushort)DriverRequest.DRIVER_INFO_STANDARD;
                                        if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_INFO, gdip, typeof(GetDriverInfoResults0))) == CameraError.NO_ERROR)
                                        {
                                            gdir = (GetDriverInfoResults0)SBIGUniversalDriver.CommandResults;
                                            results = $"Version {Hex2Double(gdir.version):F2}";
                                            sb.AppendLine("Driver Info:" + sTabs + gdir.name + " " + results);

                                            gdip.request = (ushort)DriverRequest.DRIVER_INFO_EXTENDED;
                                            if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_INFO, gdip, typeof(GetDriverInfoResults0))) == CameraError.NO_ERROR)
                                            {
                                                gdir = (GetDriverInfoResults0)SBIGUniversalDriver.CommandResults;
                                                results = $"Version {Hex2Double(gdir.version):F2}";
                                                sb.AppendLine("Ext. Driver Info:" + sTabs + gdir.name + " " + results);

                                                // A failure here skips only the USB loader line; the
                                                // class version line is still added, and this error
                                                // is the one returned.
                                                gdip.request = (ushort)DriverRequest.DRIVER_INFO_EXTENDED_LINUX_USB;
                                                if ((err = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_GET_DRIVER_INFO, gdip, typeof(GetDriverInfoResults0))) == CameraError.NO_ERROR)
                                                {
                                                    gdir = (GetDriverInfoResults0)SBIGUniversalDriver.CommandResults;
                                                    results = $"Version {Hex2Double(gdir.version):F2}";
                                                    sb.AppendLine("USB Loader Info:" + sTabs + gdir.name + " " + results);
                                                }
                                                sb.AppendLine("SBIGCam Class:" + sTabs + "Version " + VERSION_STR);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Whatever was built is returned, even if a query failed part way.
            ciStr = sb.ToString();
            return err;
        }

        //	The method that does the actual image download
        protected void GrabMain(ref SBIGImage image, SBIGDarkFrame dark, bool checkTemp)
        {

            // Reads the CCD temperature on the first grab, or with checkTemp set once 30 minutes
            // have passed since the last read. Otherwise the cached value is stamped on the image.
            if (ccdTemp == 100.0 || (checkTemp && DateTime.Now.Subtract(lastCheckTemperature) >= TimeSpan.FromMinutes(30)))
            {
                var tempErr = GetCCDTemperature(out ccdTemp);
                if (tempErr != CameraError.NO_ERROR)
                    throw new CameraException("Error in GrabMain method (GetCCDTemperature).", SBIGUniversalDriver.LastError);

                lastCheckTemperature = DateTime.Now;
            }

            image.CCDTemperature = ccdTemp;

            //	End any currently active exposures; none in progress is not an error here.
            try { this.EndExposure(); }
            catch (CameraException) when (SBIGUniversalDriver.LastError == CameraError.NO_EXPOSURE_IN_PROGRESS) { }
            // Any EndExposure failure other than no exposure in progress stops the grab.
            if (SBIGUniversalDriver.LastError != CameraError.NO_ERROR && SBIGUniversalDriver.LastError != CameraError.NO_EXPOSURE_IN_PROGRESS)
                throw new CameraException("Error in GrabMain method (EndExposure).", SBIGUniversalDriver.LastError);

            // Copies the computed frame into the subframe fields that StartExposure sends to the
            // driver.
            SetSubFrame(_sGrabInfo.left, _sGrabInfo.top, _sGrabInfo.width, _sGrabInfo.height);
            // DARK_ALSO takes the dark frame first with the shutter closed; LIGHT_ONLY exposes
            // with the shutter open.
            _eGrabState = dark == SBIGDarkFrame.LIGHT_ONLY ? GrabState.EXPOSING_LIGHT : GrabState.EXPOSING_DARK;
            StartExposure(dark == SBIGDarkFrame.LIGHT_ONLY ? ShutterCommand.OPEN_SHUTTER : ShutterCommand.CLOSE_SHUTTER);

            //  Wait for CCD to be ready for readout.
            var expStart = DateTime.Now;
            image.ImageStartTime = expStart;

            bool bComplete, shutterOpenNotified = false;
            CameraError err;

            // Polls without pausing until the driver reports completion or an error. Progress is
            // elapsed seconds over exposure time, so 3 s into a 10 s exposure gives 0.3.
            while (true)
            {
                var diff = DateTime.Now - expStart;
                _dGrabPercent = diff.TotalSeconds / _dExposureTime;

                //  Check to see if we need to notify anyone that the shutter just opened.
                if (ShutterOpened != null && !shutterOpenNotified && IsShutterOpen())
                {
                    // The flag limits ShutterOpened to one call per grab; IsShutterOpen is queried
                    // only while a handler is attached and has not yet fired.
                    shutterOpenNotified = true;
                    ShutterOpened();
                }

                if ((err = IsExposureComplete(out bComplete)) != CameraError.NO_ERROR || bComplete)
                    break;
            }

            // EndExposure runs in finally, so the exposure is ended even if an ExposureEnding
            // handler throws; errors are checked only afterwards.
            try
            {
                //  Notify anyone that the exposure is just about to end.
                if (ExposureEnding != null)
                    ExposureEnding();
            }
            finally
            {
                //  End the exposure.
                EndExposure();
            }

            //  Check for errors during the exposure.
            if (err != CameraError.NO_ERROR)
                throw new CameraException("Error in GrabMain method (IsExposureComplete).", err);
            if (SBIGUniversalDriver.LastError != CameraError.NO_ERROR)
                throw new CameraException("Error in GrabMain method (IsExposureComplete).", SBIGUniversalDriver.LastError);

            // Readout uses the same frame geometry that GrabSetup computed.
            var srp = new StartReadoutParams
                {
                    ccd = (ushort)_eActiveCCD,
                    left = (ushort)_sGrabInfo.left,
                    top = (ushort)_sGrabInfo.top,
                    height = (ushort)_sGrabInfo.height,
                    width = (ushort)_sGrabInfo.width,
                    readoutMode = _uReadoutMode
                };

            _eGrabState = dark == SBIGDarkFrame.LIGHT_ONLY ? GrabState.DIGITIZING_LIGHT : GrabState.DIGITIZING_DARK;

            //	Begin readout
            if ((err = StartReadout(srp)) == CameraError.NO_ERROR)
            {
                //	Readout data
                var rlp = new ReadoutLineParams
                    {
                        ccd = (ushort)_eActiveCCD,
                        pixelStart = (ushort)_sGrabInfo.left,
                        pixelLength = (ushort)_sGrabInfo.width,
                        readoutMode = _uReadoutMode
                    };

                // Reads one line per pass into image.PixelData at offset j * width and stops at
                // the first failing line; progress becomes lines read over height.
                for (var j = 0; j < _sGrabInfo.height && err == CameraError.NO_ERROR; j++)
                {
                    _dGrabPercent = (double)(j + 1) / (double)_sGrabInfo.height;
                    err = ReadoutLine(rlp, false, j, _sGrabInfo.width, image.PixelData);
                }
            }

            // EndReadout runs after a failed start or line too, before any stored error is thrown.
            EndReadout();

            if (err != CameraError.NO_ERROR)
                throw new CameraException("Error in GrabMain method (ReadoutLine).", err);
            if (SBIGUniversalDriver.LastError != CameraError.NO_ERROR)
                throw new CameraException("Error in GrabMain method (ReadoutLine).", SBIGUniversalDriver.LastError);

            // For DARK_ALSO a light frame follows. Its lines use the subtract command, so the dark
            // line already in the buffer is replaced by light minus dark.
            if (dark == SBIGDarkFrame.DARK_ALSO)
            {
                //	Take the light frame just like above
                _eGrabState = GrabState.EXPOSING_LIGHT;
                // No ShutterOpened or ExposureEnding events are raised for this second exposure.
                StartExposure(ShutterCommand.OPEN_SHUTTER);

                //  Wait for CCD to be ready for readout.
                expStart = DateTime.Now;
                image.ImageStartTime = expStart;
                while (true)
                {
                    var diff = DateTime.Now - expStart;
                    _dGrabPercent = diff.TotalSeconds / _dExposureTime;
                    if ((err = IsExposureComplete(out bComplete)) != CameraError.NO_ERROR || bComplete)
                        break;
                }

                EndExposure();
                if (err != CameraError.NO_ERROR)
                    throw new CameraException("Error in GrabMain method.", err);

                srp.ccd = (ushort)_eActiveCCD;
                srp.left = (ushort)_sGrabInfo.left;
                srp.top = (ushort)_sGrabInfo.top;
                srp.height = (ushort)_sGrabInfo.height;
                srp.width = (ushort)_sGrabInfo.width;
                srp.readoutMode = _uReadoutMode;

                _eGrabState = GrabState.DIGITIZING_LIGHT;

                //	Begin readout
                if ((err = StartReadout(srp)) == CameraError.NO_ERROR)
                {
                    var rlp = new ReadoutLineParams
                        {
                            ccd = (ushort)_eActiveCCD,
                            pixelStart = (ushort)_sGrabInfo.left,
                            pixelLength = (ushort)_sGrabInfo.width,
                            readoutMode = _uReadoutMode
                        };

                    for (var j = 0; j < _sGrabInfo.height && err == CameraError.NO_ERROR; j++)
                    {
                        _dGrabPercent = (double)(j + 1) / (double)_sGrabInfo.height;
                        err = ReadoutLine(rlp, true, j, _sGrabInfo.width, image.PixelData);
                    }
                }
                EndReadout();

                if (err != CameraError.NO_ERROR)
                    throw new CameraException("Error in GrabMain method.", err);

                // History is set only in this dark-subtraction branch, to a letter chosen by
                // camera family.
                _eGrabState = GrabState.DUSK;

                if (_eCameraType == CameraType.ST5C_CAMERA || _eCameraType == CameraType.ST237_CAMERA)
                    image.History = "f";
                else
                    image.History = "R";
            }

            // DUSK marks the end of the grab; GrabImage then sets IDLE.
            _eGrabState = GrabState.DUSK;

            // A note already on the image is kept; otherwise the last exposure start time is
            // written.
            if (string.IsNullOrEmpty(image.ImageNote))
                image.ImageNote = "Local time:" + expStart.ToShortDateString() + " at " + expStart.ToLongTimeString();
        }


        //	This method sets up our image
        public void GrabSetup(ref SBIGImage image, SBIGDarkFrame dark)
        {
            // DAWN marks setup, and progress starts again at zero.
            _eGrabState = GrabState.DAWN;
            _dGrabPercent = 0.0;

            //  High byte is vertical binning, low is readout mode.
            _sGrabInfo.vertNBinning = (ushort)(_uReadoutMode >> 8);
            if (_sGrabInfo.vertNBinning == 0)
                _sGrabInfo.vertNBinning = 1;
            // The low byte picks the driver mode used to index gcir.readoutInfo.
            _sGrabInfo.rm = (ushort)(_uReadoutMode & 0xFF);

            // Binning defaults to 1. On types other than STI_CAMERA, modes 0-2 bin both axes by
            // mode+1, and modes 3-5 bin horizontally by mode-2 and vertically by the high byte.
            // Modes 6-8 bin both by mode-5, mode 9 by 9, and mode 10 both by the high byte.
            // Example: 0x0304 gives mode 4, so hBin is 2 and vBin is 3.
            _sGrabInfo.hBin = _sGrabInfo.vBin = 1;

            // STI_CAMERA has a shorter table: modes 0-1 bin both axes by mode+1, and modes 2-3 bin
            // horizontally by mode-1 and vertically by the high byte.
            if (_eCameraType == CameraType.STI_CAMERA)
            {
                if (_sGrabInfo.rm < 2)
                    _sGrabInfo.hBin = _sGrabInfo.vBin = (ushort)(_sGrabInfo.rm + 1);
                else if (_sGrabInfo.rm < 4)
                {
                    _sGrabInfo.hBin = (ushort)(_sGrabInfo.rm - 1);
                    _sGrabInfo.vBin = _sGrabInfo.vertNBinning;
                }
            }
            else
            {
                if (_sGrabInfo.rm < 3)
                    _sGrabInfo.hBin = _sGrabInfo.vBin = (ushort)(_sGrabInfo.rm + 1);
                else if (_sGrabInfo.rm < 6)
                {
                    _sGrabInfo.hBin = (ushort)(_sGrabInfo.rm - 2);
                    _sGrabInfo.vBin = _sGrabInfo.vertNBinning;
                }
                else if (_sGrabInfo.rm < 9)
                    _sGrabInfo.hBin = _sGrabInfo.vBin = (ushort)(_sGrabInfo.rm - 5);
                else if (_sGrabInfo.rm == 9)
                    _sGrabInfo.hBin = _sGrabInfo.vBin = 9;
                else if (_sGrabInfo.rm == 10)
                    _sGrabInfo.hBin = _sGrabInfo.vBin = _sGrabInfo.vertNBinning;
            }

            // The full frame is used unless both subframe width and height are set.
            if (_nSubFrameWidth == 0 || _nSubFrameHeight == 0)
            {
                _sGrabInfo.left =
                _sGrabInfo.top = 0;

                // Mode 10 divides the mode 0 size by the high-byte binning on both axes; for
                // example, binning 4 turns 2048 x 1536 into 512 x 384. Other modes take the width
                // from their own entry and the height from the base mode, as GetFullFrame does.
                if (_sGrabInfo.rm == 10)
                {
                    _sGrabInfo.width = (ushort)(gcir.readoutInfo[0].width / _sGrabInfo.vertNBinning);
                    _sGrabInfo.height = (ushort)(gcir.readoutInfo[0].height / _sGrabInfo.vertNBinning);
                }
                else
                {
                    _sGrabInfo.width = gcir.readoutInfo[_sGrabInfo.rm].width;
                    if (_eCameraType == CameraType.STI_CAMERA)
                    {
                        if (_sGrabInfo.rm >= 2 && _sGrabInfo.rm <= 3)
                            _sGrabInfo.height = (ushort)(gcir.readoutInfo[_sGrabInfo.rm - 2].height / _sGrabInfo.vertNBinning);
                        else
                            _sGrabInfo.height = (ushort)(gcir.readoutInfo[_sGrabInfo.rm].height / _sGrabInfo.vertNBinning);
                    }
                    else
                    {
                        if (_sGrabInfo.rm >= 3 && _sGrabInfo.rm <= 5)
                            _sGrabInfo.height = (ushort)(gcir.readoutInfo[_sGrabInfo.rm - 3].height / _sGrabInfo.vertNBinning);
                        else
                            _sGrabInfo.height = (ushort)(gcir.readoutInfo[_sGrabInfo.rm].height / _sGrabInfo.vertNBinning);
                    }
                }
            }
            else
            {
                _sGrabInfo.left = _nSubFrameLeft;
                _sGrabInfo.top = _nSubFrameTop;
                _sGrabInfo.width = _nSubFrameWidth;
                _sGrabInfo.height = _nSubFrameHeight;
            }

            // The caller's image is reused when its size already matches and replaced otherwise,
            // which is why it is passed by ref.
            if (image == null || image.Height != _sGrabInfo.height || image.Width != _sGrabInfo.width)
                image = new SBIGImage(_sGrabInfo.height, _sGrabInfo.width);

            image.EachExposure = _dExposureTime;
            // Gain and pixel sizes follow GetReadoutInfo: packed decimal, sizes divided by 1000,
            // and only the height scaled by vertical binning.
            image.EGain = Hex2Double(gcir.readoutInfo[_sGrabInfo.rm].gain);
            image.PixelHeight = Hex2Double(gcir.readoutInfo[_sGrabInfo.rm].pixelHeight) * _sGrabInfo.vertNBinning / 1000.0;
            image.PixelWidth = Hex2Double(gcir.readoutInfo[_sGrabInfo.rm].pixelWidth) / 1000.0;

            // The exposure state starts from a fixed base. Bits are then added by camera family
            // and, for other cameras, by the active CCD.
            ushort es = 292;
            /* Set-up camera model info and shutter state */
            if (_eCameraType == CameraType.ST5C_CAMERA)
                es |= 130;
            else if (_eCameraType == CameraType.ST237_CAMERA)
                es |= 2;
            else if (_eActiveCCD == CCDRequest.CCD_TRACKING)
                es |= 130;
            else
                es |= 1;

            image.ExposureState = es;
            image.ExposureTime = _dExposureTime;
            image.NumberExposures = 1;
            image.ReadoutMode = _uReadoutMode;

            // The header name is used here only to detect an ST-237A.
            var camStr = GetCameraTypeString(gcir);

            // ST-5C and plain ST-237 saturate at 4095, the 12-bit maximum; all other cameras at
            // 65535.
            if (_eCameraType == CameraType.ST5C_CAMERA || (_eCameraType == CameraType.ST237_CAMERA && !camStr.Contains("ST-237A")))
                image.SaturationLevel = 4095;
            else
                image.SaturationLevel = 65535;

            // The model stored on the image is the raw driver name, not the header name built
            // above.
            camStr = new string(gcir.name);
            image.CameraModel = camStr;

            // Binning and subframe origin are stored on the image along with the pixel data.
            image.SetBinning(_sGrabInfo.hBin, _sGrabInfo.vBin);
            image.SetSubFrame(_sGrabInfo.left, _sGrabInfo.top);
        }

        //	StartReadout method
        protected CameraError StartReadout(StartReadoutParams srp)
        {
            // Throws if the start of readout fails; otherwise returns the driver's LastError.
            if (CheckLink() && SBIGUniversalDriver.DriverCommand(CameraCommand.CC_START_READOUT, srp) != CameraError.NO_ERROR)
                throw new CameraException("Error in StartReadout method.", SBIGUniversalDriver.LastError);

            return SBIGUniversalDriver.LastError;
        }

        //	ReadoutLine method - reads one line into pixels[line * width], subtracting the line already there when darkSubtract
        protected unsafe CameraError ReadoutLine(ReadoutLineParams rlp, bool darkSubtract, int line, int width, ushort[] pixels)
        {
            if (!CheckLink())
                return SBIGUniversalDriver.LastError;

            fixed (ushort* pLine = &pixels[line * width])
                return SBIGUniversalDriver.DriverReadoutCommand(darkSubtract ? CameraCommand.CC_READ_SUBTRACT_LINE : CameraCommand.CC_READOUT_LINE, rlp, pLine);
        }

        //	EndReadout command
        protected CameraError EndReadout()
        {
            // Throws if the driver rejects the end of readout.
            var erp = new EndReadoutParams {ccd = (ushort)_eActiveCCD};

            if (CheckLink())
            {
                var drv = SBIGUniversalDriver.DriverCommand(CameraCommand.CC_END_READOUT, erp);
                if (drv != CameraError.NO_ERROR)
                    throw new CameraException("Error in EndReadout method.", SBIGUniversalDriver.LastError);
            }
            return SBIGUniversalDriver.LastError;
        }

        //	SetMinimumExposureTime method.
        protected void SetMinimumExposureTime()
        {
            // Maps the linked camera type to its shortest exposure in seconds; unlisted types get
            // 0.12.
            switch (_eCameraType)
            {
                case CameraType.ST7_CAMERA:
                case CameraType.ST8_CAMERA:
                case CameraType.ST9_CAMERA:
                case CameraType.ST10_CAMERA:
                case CameraType.STL_CAMERA:
                case CameraType.STX_CAMERA:
                    _dMinExposureTime = 0.12;
                    break;
                case CameraType.ST402_CAMERA:
                    _dMinExposureTime = 0.04;
                    break;
                case CameraType.ST2K_CAMERA:
                case CameraType.ST4K_CAMERA:
                case CameraType.STI_CAMERA:
                    _dMinExposureTime = 0.001;
                    break;
                case CameraType.STF8300_CAMERA:
                case CameraType.ST8300_CAMERA:
                    _dMinExposureTime = 0.09;
                    break;
                case CameraType.STT_CAMERA:
                    _dMinExposureTime = 0.12;
                    break;
                default:
                    _dMinExposureTime = 0.12;
                    break;
            }
        }

        #endregion

        #region Object Disposal
        public void Dispose()
        {
            // Closes the device and then the driver only once, ignoring their errors, and
            // suppresses finalization so the finalizer does not repeat the work.
            if (!_bIsDisposed)
            {
                CloseDevice();
                CloseDriver();
                GC.SuppressFinalize(this);
                _bIsDisposed = true;
            }
        }

        #endregion
    }
}
