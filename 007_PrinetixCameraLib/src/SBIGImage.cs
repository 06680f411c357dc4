/*
 * Holds one 16-bit monochrome camera image in memory, as a row-major ushort array, together with
 * its acquisition metadata, and reads and writes a file format made of a 2048-byte ASCII header of
 * "Keyword = value" lines followed by pixel rows that are either raw little-endian words or
 * delta-compressed per row. On load, OpenImage reads the header bytes, ParseHeader fills the
 * fields and dimensions, and then the array is allocated and filled by ReadCompressedImage or
 * ReadUncompressedImage. On save, SaveImage goes the other way through CreateSBIGHeader and
 * CompressSBIGData. The processing methods change the array in place and most of them append one
 * history letter, which GetFormattedImageInfo later turns into readable phrases. Every pixel loop
 * indexes the array as row * width + column, so _nWidth and _nHeight must always agree with the
 * array length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Prinetix.CameraLib
{
    public class SBIGImage
    {      
        // File format settings
        private int _FileVersion = FILE_VERSION;
        /// <summary>
        /// ParseHeader overwrites both version numbers from the last opened header. It rejects a
        /// file version newer than FILE_VERSION and any data version other than DATA_VERSION.
        /// </summary>
        private int _DataVersion = DATA_VERSION;
        /// <summary>
        /// Keyword prefixes, each already ending in " = ", indexed by SBIGHeaderHeading.
        /// CreateSBIGHeader writes each line as prefix plus value, so this array and the enum must
        /// keep the same order. ParseHeader does not use this array; it matches keywords by its own
        /// literal strings.
        /// </summary>
        private static string[] HEADER_KEYWORDS = {"File_version = ", "Data_version = ", "Exposure = ", "Focal_length = ", 
			"Aperture = ", "Response_factor = ", "Note = ", "Background = ", "Range = ", "Height = ", "Width = ", 
			"Date = ", "Time = ", "Exposure_state = ", "Temperature = ", "Number_exposures = ", "Each_exposure = ", 
			"History = ", "Observer = ", "X_pixel_size = ", "Y_pixel_size = ", "Pedestal = ", "E_gain = ", 
			"User_1 = ", "User_2 = ", "User_3 = ", "User_4 = ", "Filter = ", "Readout_mode = ", "Track_time = ", 
			"Sat_level = ", "End" };


		/// <summary>
		/// Positions into HEADER_KEYWORDS, numbered 0 to 31 to match the array slots one for one.
		/// </summary>
		public enum SBIGHeaderHeading : uint
		{
			HH_FILE_VERSION = 0,
			HH_DATA_VERSION = 1,
			HH_EXPOSURE = 2,
			HH_FOCAL_LENGTH = 3,
			HH_APERTURE = 4,
			HH_RESPONSE_FACTOR = 5,
			HH_NOTE = 6,
			HH_BACKGROUND = 7,
			HH_RANGE = 8,
			HH_HEIGHT = 9,
			HH_WIDTH = 10,
			HH_DATE = 11,
			HH_TIME = 12,
			HH_EXPOSURE_STATE = 13,
			HH_TEMPERATURE = 14,
			HH_NUMBER_EXPOSURES = 15,
			HH_EACH_EXPOSURE = 16,
			HH_HISTORY = 17,
			HH_OBSERVER = 18,
			HH_X_PIXEL_SIZE = 19,
			HH_Y_PIXEL_SIZE = 20,
			HH_PEDESTAL = 21,
			HH_E_GAIN = 22,
			HH_USER_1 = 23,
			HH_USER_2 = 24,
			HH_USER_3 = 25,
			HH_USER_4 = 26,
			HH_FILTER = 27,
			HH_READOUT_MODE = 28,
			HH_TRACK_TIME = 29,
			HH_SAT_LEVEL = 30,
			HH_END = 31
		}
		private const int FILE_VERSION = 3; // Current file version number 
		private const int DATA_VERSION = 1; // Current data version number 
		/// <summary>
		/// The writers pad the header with zero bytes up to this length, and OpenImage consumes
		/// exactly this many bytes before it reads any pixel data.
		/// </summary>
		private const int HEADER_LEN = 2048; // Length of header in bytes 
        private const string VERSION_STR = "1.30";
        /// <summary>
        /// The position of a history letter in this string selects the phrase at the same index in
        /// HISTORY_PHRASES, and both arrays have 56 entries. For example 'D' is at index 4, "Dark
        /// Subtraction"; 'F' is 6, "Flat Field"; 'G' is 7, "Smooth Pixels"; 'L' is 12, "Flip
        /// Horizontally"; and 'M' is 13, "Flip Vertically".
        /// </summary>
        private static string HISTORY_CHARS = "@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvw";
        private static string[] HISTORY_PHRASES = {"Unknown Modification","Image Co-Addition","Scale ADU Values","Crop Image",
			"Dark Subtraction","Remove Cool Pixels","Flat Field","Smooth Pixels","Sharpen Pixels",
			"Pseudo Flat Field","Quantize ADU Values","Remove Warm Pixels","Flip Horizontally",
			"Flip Vertically","Zoom In","Further Additional Modifications","Log Scale ADU Values",
			"Combine Pixels","Auto Dark Subtraction","Replicate Pixels","Clip ADU Values",
			"Compress Dynamic Range","RGB Merge Version 2","RGB Merge Version 3","Translate Image",
			"Invert ADU Values","Sharpen Pixels Asymmetrically","Expand Dynamic Range","Modernize",
			"Resample Pixel Size","Average Images","Add/Subtract ADU Constant",
			"Multiply/Divide ADU by Constant","Enlarge Image","Reduce Image","Repair Column",
			"Adaptive Dark Subtraction","Make Pseudo 3-D Image",
			"Auto Dark Subtraction with Hot Pixel Removal","Dark Subtraction with Hot Pixel Removal",
			"LR Deconvolve Image","Spatial Median Filter","Set ADU Saturation Level","DDP Image",
			"Rotate Image","Fix TDI Background","ME CCD Spike Removal","Fix Bloomed Stars",
			"Remove Image Gradient","Extract RGB","Extract Luminance","Rotate Clockwise",
			"Rotate Counter-Clockwise","Median Combine 3 Images","Rotate 180°",
			"Raw Single Shot Color"};
        /// <summary>
        /// GetFormattedImageInfo indexes this array directly by readout modes 0-2 and 6-9. Entries
        /// 3-5 are reached through the low byte of the mode plus 3.
        /// </summary>
        private static string[] RES_NAMES = {"High","Medium","Low","1xN","2xN","3xN",
			"High-DS","Medium-DS","Low-DS","Ultra Low"};
        /// <summary>
        /// GetFileErrorString indexes this array by (int)err, so each string's position must equal
        /// the numeric value of its SBIGFileError member.
        /// </summary>
        private static string[] FILE_ERROR_STRINGS = {
			"No File Error","Error Opening Image File","Error Closing Image File",
			"Error Reading Image File","Error Writing Image File",
			"Invalid Image File Format","Insufficient Memory","FITS Header Error",
			"Image is the Wrong Size" };
		
        /// <summary>
        /// Bit fields packed into the exposure-state word. Each group is read by masking, for
        /// example (state &amp; ES_DCS_MASK) == ES_DCS_ENABLED; the anti-blooming rate uses bits
        /// 6-7 and auto-bias uses bit 8.
        /// </summary>
        public const UInt16 ES_ABG_MASK			=  0x0003;
        public const UInt16 ES_ABG_UNKNOWN		=  0x0000;
        public const UInt16 ES_ABG_LOW			=  0x0001;
        public const UInt16 ES_ABG_CLOCKED		=  0x0002;
        public const UInt16 ES_ABG_MID			=  0x0003;
        public const UInt16 ES_ABG_RATE_MASK	=  0x00C0;
        public const UInt16 ES_ABG_RATE_FIXED	=  0x0000;
        public const UInt16 ES_ABG_RATE_LOW		=  0x0040;
        public const UInt16 ES_ABG_RATE_MED		=  0x0080;
        public const UInt16 ES_ABG_RATE_HI		=  0x00c0;
        public const UInt16 ES_DCS_MASK			=  0x000C; 
        public const UInt16 ES_DCS_UNKNOWN		=  0x0000;
        public const UInt16 ES_DCS_ENABLED		=  0x0004;
        public const UInt16 ES_DCS_DISABLED		=  0x0008;
        public const UInt16 ES_DCR_MASK			=  0x0030;
        public const UInt16 ES_DCR_UNKNOWN		=  0x0000;
        public const UInt16 ES_DCR_ENABLED		=  0x0010;
        public const UInt16 ES_DCR_DISABLED		=  0x0020;
        public const UInt16 ES_AUTOBIAS_MASK	=  0x0100;
        public const UInt16 ES_AUTOBIAS_ENABLED	=  0x0100;
        public const UInt16 ES_AUTOBIAS_DISABLED=  0x0000;

        // Image data
        private int _nHeight, _nWidth;
        /// <summary>
        /// The subframe offsets and binning factors are only stored and returned through their
        /// Set/Get pairs; CreateSBIGHeader does not write them to the file.
        /// </summary>
        private int _nSubFrameTop, _nSubFrameLeft;
        private ushort[] _ImageData; // Accessed using [height_index * _nWidth + width_index]
		/// <summary>
		/// Returns the live array, not a copy, so writes through it change the image.
		/// AllocateImageBuffer and OpenImage replace the array, which leaves any reference taken
		/// earlier pointing at the old pixels.
		/// </summary>
		public ushort[] PixelData
		{
			get { return _ImageData; }
		}
		
        // Standard image parameters
        private double _dCCDTemperature;
        private double _dExposureTime;
        private double _dTrackExposure;
        private double _dEachExposure;
        private double _dFocalLength;
        private double _dApertureArea;
        private double _dResponseFactor;
        private double _dPixelHeight, _dPixelWidth;
        private double _dEGain;
        private Int64 _lBackground;
        private Int64 _lRange;
        private UInt16 _uNumberExposures;
        private UInt16 _uSaturationLevel;
		
        // CCD camera specific
        private UInt16 _uPedestal;
        private UInt16 _uExposureState;
        private UInt16 _uReadoutMode;
        private UInt16 _uHorizontalBinning, _uVerticalBinning;
        
        // Note strings
        private string _cImageNote;
        private string _cObserver;
        private string _cHistory;
        private string _cFilter;
        private string _cSoftware;
        private string _CameraModel;

        // image info
        bool _isCompressed;
        private bool _bImageModified;
        /// <summary>
        /// SaveImage uses this format when it is asked for SBIGImageFormat.Default, and it stores
        /// the format it actually used back here.
        /// </summary>
        private SBIGImageFormat _nDefaultImageFormat = SBIGImageFormat.Default;
        // Provides access to tag lists
        private List<ImageTag> _ImageTags = new List<ImageTag>();
		public List<ImageTag> ImageTags
		{
			get { return _ImageTags; }
		}
		
        /// <summary>
        /// A Date header line sets this to midnight of that day, and a Time line then adds its time
        /// of day, so the Date line must come before the Time line.
        /// </summary>
        private DateTime _sDecodedImageStartTime;
        private bool _bImageCanClose;

        //-----------------------------------------------------
        // ACCESS
        //-----------------------------------------------------
        public int Height { get { return _nHeight; } }
        public int Width { get { return _nWidth; } }

        public DateTime ImageStartTime
        {
            get { return _sDecodedImageStartTime; }
            set { _sDecodedImageStartTime = value; }
        }
        public double CCDTemperature
        {
            get { return _dCCDTemperature; }
            set { _dCCDTemperature = value; }
        }
        /// <summary>
        /// Kept in seconds. The file stores exposure times in hundredths of a second, and
        /// ParseHeader and CreateSBIGHeader convert between the two.
        /// </summary>
        public double ExposureTime
        {
            get { return _dExposureTime; }
            set { _dExposureTime = value; }
        }
        public double EachExposure
        {
            get { return _dEachExposure; }
            set { _dEachExposure = value; }
        }
        public double FocalLength
        {
            get { return _dFocalLength; }
            set { _dFocalLength = value; }
        }
        public double ApertureArea
        {
            get { return _dApertureArea; }
            set { _dApertureArea = value; }
        }
        public double ResponseFactor
        {
            get { return _dResponseFactor; }
            set { _dResponseFactor = value; }
        }
        public double PixelHeight
        {
            get { return _dPixelHeight; }
            set { _dPixelHeight = value; }
        }
        public double PixelWidth
        {
            get { return _dPixelWidth; }
            set { _dPixelWidth = value; }
        }
        public double EGain
        {
            get { return _dEGain; }
            set { _dEGain = value; }
        }
        public Int64 Background
        {
            get { return _lBackground; }
            set { _lBackground = value; }
        }
        public Int64 Range
        {
            get { return _lRange; }
            set { _lRange = value; }
        }
        public UInt16 SaturationLevel
        {
            get { return _uSaturationLevel; }
            set { _uSaturationLevel = value; }
        }
        public UInt16 NumberExposures
        {
            get { return _uNumberExposures; }
            set { _uNumberExposures = value; }
        }
        public double TrackExposure
        {
            get { return _dTrackExposure; }
            set { _dTrackExposure = value; }
        }
        public UInt16 ReadoutMode
        {
            get { return _uReadoutMode; }
            set { _uReadoutMode = value; }
        }
        public UInt16 Pedestal
        {
            get { return _uPedestal; }
            set { _uPedestal = value; }
        }
        public UInt16 ExposureState
        {
            get { return _uExposureState; }
            set { _uExposureState = value; }
        }
        public string ImageNote
        {
            get { return _cImageNote; }
            set { _cImageNote = value; }
        }
        public string Observer
        {
            get { return _cObserver; }
            set { _cObserver = value; }
        }
        public string History
        {
            get { return _cHistory; }
            set { _cHistory = value; }
        }
        public string Filter
        {
            get { return _cFilter; }
            set { _cFilter = value; }
        }
        public string Software
        {
            get { return _cSoftware; }
            set { _cSoftware = value; }
        }
		public string CameraModel
		{
			get {return _CameraModel;}
			set { _CameraModel = value; }
		}
        public bool ImageModified
        {
            get { return _bImageModified; }
            set { _bImageModified = value; }
        }
		public SBIGImageFormat DefaultImageFormat
		{
			get { return _nDefaultImageFormat; }
			set { _nDefaultImageFormat = value;}
		}
        public bool ImageCanClose
        {
            get { return _bImageCanClose; }
            set { _bImageCanClose = value; }
        }

        //-----------------------------------------------------
        // CONSTRUCTION
        //-----------------------------------------------------
        public SBIGImage()
        {
            // ImageModified starts as true so that a freshly built image counts as unsaved. No
            // pixel buffer exists until AllocateImageBuffer or OpenImage runs.
            DateTime now = DateTime.Now;// Initialize members to reasonable values
            _nHeight = 0; // no image data allocated
            _nWidth = 0;
            _ImageData = null;
            _dCCDTemperature = 25;
            _dExposureTime = 1.0;
            _dEachExposure = 1.0;
            _dTrackExposure = 0.0;
            _dFocalLength = 80; // nominal telescope
            _dApertureArea = 50.26548245743669; // Square inches
            _dResponseFactor = 2000;
            _dPixelHeight = _dPixelWidth = 0.009;
            _dEGain = 2.3;
            _lBackground = 0;
            _lRange = 65535;
            _uNumberExposures = 1;
            _uSaturationLevel = 65535;
            _uPedestal = 0;
            _uExposureState = 0x0125;
            _uReadoutMode = 0;
            _cImageNote = "";
            _cObserver = "Image acquired with SBIGDecoder";
            _cHistory = "";    // Was never modified
            _cFilter = "None";
            _cSoftware = "SBIGDecoder Ver 1.30";
            _CameraModel = "ST-7";
            _bImageModified = true; // new data -- not saved
            _nDefaultImageFormat = SBIGImageFormat.Uncompressed;
            _nSubFrameTop = _nSubFrameLeft = 0;
            _uHorizontalBinning = _uVerticalBinning = 1;
            _bImageCanClose = true;
        }

        public SBIGImage(int height, int width) 
            : this() // dual constructor - allocate image buffer
        {
            // Runs the default constructor first, so every metadata field is set before the buffer
            // is allocated.
            AllocateImageBuffer(height, width);
        }

        /// <summary>
        /// Allocates image buffer (invalidates exisitng image data )
        /// </summary>
        /// <param name="height">Height of the image</param>
        /// <param name="width">Width of the image</param>
        public void AllocateImageBuffer(int height, int width)
        {
            // The old size and data are cleared before validation. A bad argument or an
            // overflowing size therefore leaves an empty image instead of dimensions that disagree
            // with the array.
            _ImageData = null;
            _nHeight = 0;
            _nWidth = 0;
            if (height <= 0)
                throw new ArgumentException("Height must be > 0.");
            if (width <= 0)
                throw new ArgumentException("Width must be > 0.");
            // The checked multiplication throws OverflowException instead of wrapping, for example
            // for 50000 x 50000, which exceeds int.MaxValue.
            _ImageData = new ushort[checked(width * height)];
            // Set Height and Width after memory allocation to keep data intact even if OOM occurs.
            _nHeight = height;
            _nWidth = width;
        }
        public void SetSubFrame(int nLeft, int nTop)
        {
            _nSubFrameLeft = nLeft;
            _nSubFrameTop = nTop;
        }
        public void GetSubFrame(out int nLeft, out int nTop)
        {
            nLeft = _nSubFrameLeft;
            nTop = _nSubFrameTop;
        }

        public void SetBinning(UInt16 uHoriz, UInt16 uVert)
        {
            _uHorizontalBinning = uHoriz;
            _uVerticalBinning = uVert;
        }
        public void GetBinning(out UInt16 uHoriz, out UInt16 uVert)
        {
            uHoriz = _uHorizontalBinning;
            uVert = _uVerticalBinning;
        }

        public void AddHistory(string str) // append an arbitrary string to the image history
        {
            // Null or empty input is ignored. For the appended text to show up as phrases in
            // GetFormattedImageInfo, it should consist of letters from HISTORY_CHARS.
            if ((str != null) && (str.Length > 0))
            {
                if (_cHistory.Length == 0)
                { _cHistory = str; }
                else
                    _cHistory += str;
            }
        }


        //-----------------------------------------------------
        // FILE
        //-----------------------------------------------------
        public void OpenImage(string fullPath)
        {
            if (!File.Exists(fullPath))
            {
                throw new Exception("Cannot open image file. File does not exist.");
            }
            _isCompressed = false;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fullPath)))
            {
                // Load header
                byte[] rawHeader = reader.ReadBytes(HEADER_LEN);
                // Files shorter than the fixed header are rejected before any field is changed.
                if (rawHeader == null || rawHeader.Length != HEADER_LEN)
                {
                    throw new Exception("Image file header format error.");
                }
                string header = Encoding.ASCII.GetString(rawHeader);
                // The previous size is kept so that, if parsing or allocation fails, the
                // dimensions can be put back to match the old pixel array, which is only replaced
                // after validation succeeds. Other header fields that ParseHeader already
                // overwrote are not restored.
                int prevHeight = _nHeight, prevWidth = _nWidth;
                try
                {
                    ParseHeader(header);

                    // Check pixel array and allocate
                    if (_nHeight < 0 || _nWidth < 0 || 2L * _nHeight * _nWidth > int.MaxValue)
                        throw new Exception("Image file header format error: invalid image size.");
                    _ImageData = new UInt16[_nHeight * _nWidth];
                }
                catch
                {
                    _nHeight = prevHeight;
                    _nWidth = prevWidth;
                    throw;
                }

                // Read image either compressed (if _is_compressed == true) or uncompressed
                if (_isCompressed) { ReadCompressedImage(reader); }
                else { ReadUncompressedImage(reader); }
            }
            // Runs only when reading has not thrown, marking the in-memory image as matching the
            // file on disk.
            _bImageModified = false;
            // Do not reset _nDefaultImageFormat if its value is SBIGImageFormat.FITS which may be set before loading an image
            if (_nDefaultImageFormat != SBIGImageFormat.FITS) _nDefaultImageFormat = _isCompressed ? SBIGImageFormat.Compressed : SBIGImageFormat.Uncompressed;
            return;
        }

        /// <summary>
        /// Save image to a specified path in specified image format
        /// </summary>
        /// <param name="pFullPath"></param>
        /// <param name="fmt"></param>
        public void SaveImage(string pFullPath, SBIGImageFormat fmt)
        {
            // The caller's header text is left empty here, so CreateSBIGHeader builds the whole
            // header from the fields.
            String cHeader = "";

            // Setup and get header string
            if (fmt == SBIGImageFormat.Default)
            {
                fmt = _nDefaultImageFormat;
            }

            // FITS and any unknown value throw before a file is created. On success the format
            // that was used becomes the new default, so a later save with Default repeats it.
            switch (fmt)
            {
                case SBIGImageFormat.Compressed:
                    SaveCompressedImage(pFullPath, cHeader);
                    break;
                case SBIGImageFormat.Uncompressed:
                    SaveUncompressedImage(pFullPath, cHeader);
                    break;
                case SBIGImageFormat.FITS:
                    throw new Exception("Unsupported save format.");
                default:
                    throw new Exception("Unsupported save format.");
            }
            _bImageModified = false;
            _nDefaultImageFormat = fmt;
        }

        public void SaveCompressedImage(string fullPath, string header)
        {
            int len;
            string sbigHeader = header;
            // The buffer holds a 2-byte length prefix plus at most a raw row of 2 * width bytes,
            // because CompressSBIGData falls back to raw data before compressed output could reach
            // that size.
            byte[] pRowBuf = new byte[_nWidth * 2 + 2];

            sbigHeader = CreateSBIGHeader(header, true);

            using (BinaryWriter writer = new BinaryWriter(File.Open(fullPath, FileMode.Create)))
            {
                // BinaryWriter encodes these chars with its default UTF-8 encoding, which gives
                // one byte per ASCII character.
                writer.Write(sbigHeader.ToCharArray());
                writer.Flush();
                // Flush pushes buffered bytes into the stream so that BaseStream.Length counts the
                // header text before the zero padding is added up to HEADER_LEN.
                while (writer.BaseStream.Length < HEADER_LEN)
                {
                    writer.Write((byte)0);
                    writer.Flush();
                }
                // Image data - the header is only a prefix for our case
                for (int i = 0; i < _nHeight; i++)
                {
                    // Each row is written as a 2-byte little-endian length followed by the row
                    // bytes; len includes both parts.
                    len = CompressSBIGData(pRowBuf, i);
                    writer.Write(pRowBuf, 0, len);
                }
            }
        }

        public void SaveUncompressedImage(string pFullPath, string pHeader)
        {
            // A header with the plain-image first line, so that ParseHeader leaves _isCompressed
            // false on reload.
            string sbigHeader = CreateSBIGHeader(pHeader, false);

            using (BinaryWriter writer = new BinaryWriter(File.Open(pFullPath, FileMode.Create)))
            {
                writer.Write(sbigHeader.ToCharArray());
                writer.Flush();
                while (writer.BaseStream.Length < HEADER_LEN)
                    writer.Write((byte)0);
                // Image data - row by row, little-endian as ReadUncompressedImage reads it
                for (int i = 0; i < _nHeight * _nWidth; i++)
                    writer.Write(_ImageData[i]);
            }
        }


        private void ParseHeader(string header)
        {
            // Resets the flag so that only a first line containing "Compressed Image" marks the
            // file as compressed.
            _isCompressed = false;
            if (String.IsNullOrEmpty(header))
                throw new Exception("Image file header format error: header is empty.");
            // Split tag lines into "parameter = value" strings
            string[] parStrings = header.Split(new string[] { "\n\r" }, StringSplitOptions.RemoveEmptyEntries);
            _CameraModel = "ST-7";
            // Identify type of image and camera
            string teststr = parStrings[0].Trim();
            if (teststr.Contains("Compressed Image"))
            {
                _isCompressed = true;
                teststr = teststr.Replace("Compressed Image", " ");
            }
            teststr = teststr.Trim();
            if (string.Compare(teststr, "SBIGDecoder") != 0)
            {
                _CameraModel = teststr;
            }
            // Set defaults for ST line
            _dPixelWidth = 0.01375;
            _dPixelHeight = 0.016;
            _uPedestal = 0;
            _dEGain = 6.3;
            // Now parse actual parameter tags, each following a line
            for (int strItr = 1; strItr < parStrings.Length; strItr++)
            {
                string oneLine = parStrings[strItr];
                // Only the first two pieces after splitting on '=' are used, so a value that
                // contains '=' is cut off at it. Keywords not listed in the switch are ignored.
                string[] parVal = oneLine.Split(new char[] { '=' });
                if (parVal.Length >= 2)
                {
                    // Get parameter name and value
                    string parameter = parVal[0].Trim();
                    string paramVal = parVal[1].Trim();
                    // Find matching tag value
                    switch (parameter)
                    {
                        case "File_version":
                            ParseInteger("File_version", paramVal, out _FileVersion);
                            // Older file versions are accepted; only versions above the one this
                            // class writes are refused.
                            if (_FileVersion > FILE_VERSION)
                                throw new Exception("Unsupported 'File_version': " + _FileVersion);
                            break;
                        case "Data_version":
                            ParseInteger("Data_version", paramVal, out _DataVersion); if (_DataVersion != DATA_VERSION) throw new Exception("Unsupported 'Data_version': " + _DataVersion); 
                            break;
                        case "Exposure":
                            // Exposure may be in 100ths of second but group them together
                            ParseDouble("Exposure", paramVal, out _dExposureTime);
                            if (_dExposureTime < 1.0) _dExposureTime = 1.0;
                            _dExposureTime /= 100.0;
                            break;
                        case "Focal_length":
                            ParseDouble("Focal_length", paramVal, out _dFocalLength);
                            // Zero or negative optical values are clamped to a small positive
                            // minimum so that later arithmetic never divides by them.
                            if (_dFocalLength < 0.001)
                                _dFocalLength = 0.001;
                            break;
                        case "Aperture":
                            ParseDouble("Aperture", paramVal, out _dApertureArea);
                            if (_dApertureArea < 0.001) _dApertureArea = 0.001; break;
                        case "Response_factor":
                            ParseDouble("Response_factor", paramVal, out _dResponseFactor);
                            if (_dResponseFactor < 0.001) _dResponseFactor = 0.001; break;
                        case "Note":
                            _cImageNote = paramVal;
                            // A lone "-" means empty, which matches what CreateSBIGHeader writes
                            // for an empty string.
                            if (_cImageNote.Length == 1 && _cImageNote[0] == '-') _cImageNote = ""; break;
                        case "Background":
                            ParseLong("Background", paramVal, out _lBackground); break;
                        case "Range":
                            ParseLong("Range", paramVal, out _lRange);
                            // A range below 1 becomes 1, so the display range is always positive.
                            if (_lRange < 1) _lRange = 1; break;
                        case "Height":
                            ParseInteger("Height", paramVal, out _nHeight); break;
                        case "Width":
                            ParseInteger("Width", paramVal, out _nWidth); break;
                        case "Date":
                            // The date is written as month/day/two-digit year. Year 0 becomes
                            // 2000, 85-99 become 1985-1999 and 1-84 become 2001-2084; for example
                            // "07/04/23" gives 4 July 2023. An out-of-range month or day makes the
                            // DateTime constructor throw, which fails the open.
                            string[] dateParts = paramVal.Split('/');
                            if (dateParts.Length >= 3)
                            {
                                // Get day month year
                                int month, day, year;
                                ParseInteger("Date", dateParts[0], out month);
                                ParseInteger("Date", dateParts[1], out day);
                                ParseInteger("Date", dateParts[2], out year);
                                if (year == 0) year = 2000;
                                else
                                    if (year >= 85) year = 1900 + year; else year = 2000 + year;
                                _sDecodedImageStartTime = new DateTime(year, month, day, 0, 0, 0);
                            }
                            break;
                        case "Time":
                            // Adds the time of day to the date parsed earlier. If no Date line
                            // came first, the time is added to whatever date the field already
                            // held.
                            string[] timeParts = paramVal.Split(':');
                            if (timeParts.Length >= 3)
                            {
                                // Get hour min sec
                                int hour, min, sec;
                                ParseInteger("Time", timeParts[0], out hour);
                                ParseInteger("Time", timeParts[1], out min);
                                ParseInteger("Time", timeParts[2], out sec);
                                _sDecodedImageStartTime = _sDecodedImageStartTime.Add(new TimeSpan(hour, min, sec));
                            }
                            break;
                        case "Exposure_state":
                            ParseUshort("Exposure_state", paramVal, out _uExposureState);
                            break;
                        case "Temperature":
                            ParseDouble("Temperature", paramVal, out _dCCDTemperature);
                            break;
                        case "Number_exposures":
                            int tmp = 0; ParseInteger("Number_exposures", paramVal, out tmp);
                            // Math.Min caps parsed values above 65535 before the cast to ushort.
                            _uNumberExposures = (ushort)Math.Min(UInt16.MaxValue, tmp);
                            break;
                        case "Each_exposure":
                            ParseDouble("Each_exposure", paramVal, out _dEachExposure);
                            // Handled the same way as Exposure: values below 1 are raised to 1,
                            // then converted from hundredths to seconds.
                            if (_dEachExposure < 1.0) _dEachExposure = 1.0;
                            _dEachExposure /= 100.0;
                            break;
                        case "History":
                            _cHistory = paramVal;
                            if (_cHistory.Length == 1 && _cHistory[0] == '-') _cHistory = "";
                            break;
                        case "Observer":
                            _cObserver = paramVal;
                            if (_cObserver.Length == 1 && _cObserver[0] == '-') _cObserver = "";
                            break;
                        case "X_pixel_size":
                            ParseDouble("X_pixel_size", paramVal, out _dPixelWidth);
                            if (_dPixelWidth < 0.0001) _dPixelWidth = 0.0001; break;
                        case "Y_pixel_size":
                            ParseDouble("Y_pixel_size", paramVal, out _dPixelHeight);
                            if (_dPixelHeight < 0.0001) _dPixelHeight = 0.0001; break;
                        case "Pedestal":
                            int tmp2 = 0; ParseInteger("Pedestal", paramVal, out tmp2);
                            _uPedestal = (ushort)Math.Min(UInt16.MaxValue, tmp2);
                            break;
                        case "E_gain":
                            ParseDouble("E_gain", paramVal, out _dEGain); if (_dEGain < 0.01) _dEGain = 0.01; break;
                        case "User_1":
                            // The User_1 line carries the acquisition software name, which is why
                            // it is read into _cSoftware.
                            _cSoftware = paramVal;
                            if (_cSoftware.Length == 1 && _cSoftware[0] == '-') _cSoftware = "";
                            break;
                        case "User_2":
                            string tmpStr = paramVal; // Exclude common default values
                            // Values that are a single character or start with '-' are treated as
                            // placeholders and do not replace the camera model found on the first
                            // line.
                            if ((tmpStr.Length > 1) && (tmpStr[0] != '-'))
                            {
                                _CameraModel = tmpStr;
                            }
                            break;
                        case "Filter":
                            _cFilter = paramVal;
                            // A value of one character or fewer, or one that starts with '-', is
                            // stored as empty, so one-letter filter names are not kept.
                            if (_cFilter.Length <= 1 || _cFilter[0] == '-') _cFilter = "";
                            break;
                        case "Readout_mode":
                            int tmp4 = 0; ParseInteger("Readout_mode", paramVal, out tmp4);
                            _uReadoutMode = (ushort)Math.Min(UInt16.MaxValue, tmp4);
                            break;
                        case "Track_time":
                            // Group track time with exposure time, so it's in seconds
                            ParseDouble("Track_time", paramVal, out _dTrackExposure);
                            // Negative values become 0, then hundredths are converted to seconds;
                            // for example "250" gives 2.5 s.
                            if (_dTrackExposure < 0.0) _dTrackExposure = 0.0;
                            _dTrackExposure /= 100.0;
                            break;
                        case "Sat_level":
                            int tmp5 = 0; ParseInteger("Sat_level", paramVal, out tmp5);
                            _uSaturationLevel = (ushort)Math.Min(UInt16.MaxValue, tmp5); break;
                        case "End":
                            strItr = parStrings.Length; // break out of loop
                            break;
                    }
                }
            }

        }

        /// <summary>
        /// Each row starts with a UInt16 byte count L. If L equals 2 * width, the row is raw words.
        /// Otherwise the first pixel is 2 bytes, and each following pixel is either a signed byte
        /// delta from the previous pixel or the escape byte 0x80 followed by a 2-byte little-endian
        /// absolute value.
        /// </summary>
        private unsafe void ReadCompressedImage(BinaryReader reader)
        {
            int len;
            byte cData;
            UInt16 wData;
            byte[] rowData = null;
            ushort testMachineEndian = 0x1234;
            // Reads the first byte in memory of 0x1234; on little-endian hardware that byte is
            // 0x34, and on any other machine the method throws.
            bool adjustBytes = ((*(byte*)&testMachineEndian) != 0x34); // little-endian is the assumption (Win32/Intel)
            if (adjustBytes)
            {
                throw new Exception("Big-endian not supported.");
            }

            // Read rows
            for (int row = 0; row < _nHeight; row++)
            {
                // Get length of compressed row
                len = reader.ReadUInt16();
                // A compressed row needs at least 2 bytes for the first pixel plus 1 byte for each
                // other pixel, that is width + 1, and at most 2 * width bytes. For a width of 100
                // the valid range is 101 to 200.
                if (len > 2 * _nWidth) throw new Exception("Image file error, row too long for compressed data.");
                if (len < _nWidth + 1) throw new Exception("Image file error, row too short for compressed data.");

                // Read a raw row and process it pixel by pixel
                if (len == 2 * _nWidth) // No compressed pixels on this row
                {
                    for (int col = 0; col < _nWidth; col++)
                    {
                        _ImageData[row * _nWidth + col] = reader.ReadUInt16();
                    }
                }
                else // At least one compressed pixel on this row
                {
                    // First pixel is stored in the row as 2 bytes
                    wData = reader.ReadUInt16();
                    // The length includes the first pixel's 2 bytes, so they are subtracted before
                    // the rest of the row is read.
                    len -= 2;
                    rowData = reader.ReadBytes(len);
                    if (rowData.Length != len) throw new Exception("Image file error, unexpected end of compressed data.");
                    _ImageData[row * _nWidth + 0] = wData;
                    int col;
                    // instead the reader.ReadUInt16 read the value already in few cases
                    // endianness issue
                    unsafe
                    {
                        fixed (byte* pRowData = rowData)
                        {
                            byte* pData = pRowData;
                            for (col = 1; col < _nWidth && len > 0; col++)
                            {
                                cData = *pData++;
                                len--;
                                // The encoder only emits deltas from -127 to 127, which leaves the
                                // byte 0x80 (-128) free to mark a full 2-byte value.
                                if (cData == 0x80)
                                {
                                    if (len < 2)  // should only happen at last column
                                    {
                                        break;  // Trouble, image too full for remaining row
                                    }

                                    wData = *pData++;
                                    UInt16 t = wData;
                                    wData = (UInt16)(t + (((UInt16)(*pData++)) << 8));
                                    len -= 2;
                                }
                                else
                                {
                                    UInt16 word = (UInt16)cData;
                                    // Sign extension lets ushort wraparound perform the
                                    // subtraction. For example, a previous value of 1000 plus byte
                                    // 0xFE (extended to 0xFFFE) gives 66534 mod 65536 = 998.
                                    if ((cData & 0x80) > 0) word += 0xff00;        // sign extend
                                    wData += word;
                                }
                                // fill the colums data for the row
                                _ImageData[row * _nWidth + col] = wData;
                            }
                        }
                    }
                    // Did we fill the whole row?
                    if (col != _nWidth)
                    { // This is normally not an error, the software end 
                        return;
                    }
                    else
                    {
                        if (len != 0)
                            return;
                    }
                }
            }   //for rows
            return;
        }

        private void ReadUncompressedImage(BinaryReader reader)
        {
            // Reads the whole pixel block at once. If the file is shorter, ReadBytes returns fewer
            // bytes and BitConverter throws once the index passes the end. BitConverter uses
            // machine byte order, which matches the file on little-endian hardware.
            byte[] tmp = reader.ReadBytes(2 * _nWidth * _nHeight);
            int B2Bct = 0;
            for (int nRow = 0; nRow < _nHeight; nRow++)
            {
                for (int nColumn = 0; nColumn < _nWidth; nColumn++)
                {
                    _ImageData[nRow * _nWidth + nColumn] = BitConverter.ToUInt16(tmp, B2Bct);
                    B2Bct += 2;

                }
            }

        }

        private string CreateSBIGHeader(string header, bool isCompressed)
        {
            StringBuilder text = new StringBuilder { };
            if (String.IsNullOrEmpty(header))
            {
                text.Append(header);
            }
            // The first line's wording is what ParseHeader checks to detect compression. Every
            // line ends with LF then CR, the separator ParseHeader splits on.
            text.Append(String.Format("SBIG {0}Image\n\r", isCompressed ? "Compressed " : ""));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_FILE_VERSION], FILE_VERSION));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_DATA_VERSION], DATA_VERSION));
            // Times are written as rounded hundredths of a second; for example 1.234 s becomes
            // (Int64)(123.4 + 0.5) = 123. Exposure and Each_exposure below 0.01 s are written as
            // 1, while Track_time below 0.01 s is written as 0.
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_EXPOSURE],
                _dExposureTime < 0.01 ? 1 : (Int64)((_dExposureTime * 100.0) + 0.5)));
            text.Append(String.Format("{0}{1:F3}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_FOCAL_LENGTH], _dFocalLength));
            text.Append(String.Format("{0}{1:F4}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_APERTURE], _dApertureArea));
            text.Append(String.Format("{0}{1:F3}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_RESPONSE_FACTOR], _dResponseFactor));
            // Empty strings are written as "-" so that ParseHeader reads them back as empty. The
            // note and the software name are cut to 70 characters and the observer to 30.
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_NOTE],
                _cImageNote.Length == 0 ? "-" : (_cImageNote.Length > 70 ? _cImageNote.Substring(0, 70) : _cImageNote)));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_BACKGROUND], _lBackground));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_RANGE], _lRange));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_HEIGHT], _nHeight));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_WIDTH], _nWidth));
            // Only the last two digits of the year are written here, so ParseHeader's 85/2000 rule
            // decides the century on reload. The User_4 line also records the full year.
            text.Append(String.Format("{0}{1:00}/{2:00}/{3:00}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_DATE],
                _sDecodedImageStartTime.Month, _sDecodedImageStartTime.Day, _sDecodedImageStartTime.Year % 100));
            text.Append(String.Format("{0}{1:00}:{2:00}:{3:00}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_TIME],
                _sDecodedImageStartTime.Hour, _sDecodedImageStartTime.Minute, _sDecodedImageStartTime.Second));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_EXPOSURE_STATE], _uExposureState));
            text.Append(String.Format("{0}{1:F2}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_TEMPERATURE], _dCCDTemperature));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_NUMBER_EXPOSURES], _uNumberExposures));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_EACH_EXPOSURE],
                _dEachExposure < 0.01 ? 1 : (Int64)((_dEachExposure * 100.0) + 0.5)));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_HISTORY], _cHistory.Length == 0 ? "-" : _cHistory));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_OBSERVER],
                _cObserver.Length == 0 ? "-" : (_cObserver.Length > 30 ? _cObserver.Substring(0, 30) : _cObserver)));
            text.Append(String.Format("{0}{1:F4}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_X_PIXEL_SIZE], _dPixelWidth));
            text.Append(String.Format("{0}{1:F4}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_Y_PIXEL_SIZE], _dPixelHeight));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_PEDESTAL], _uPedestal));
            text.Append(String.Format("{0}{1:F2}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_E_GAIN], _dEGain));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_USER_1], _cSoftware.Length == 0 ? "-" : (_cSoftware.Length > 70 ? _cSoftware.Substring(0, 70) : _cSoftware)));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_USER_2], _CameraModel.Length == 0 ? "-" : _CameraModel));
            // Records the unrounded times in seconds; ParseHeader does not read this line back.
            text.Append(String.Format("{0}Exposure = {1:F3}, Each_exposure = {2:F3}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_USER_3], _dExposureTime, _dEachExposure));
            text.Append(String.Format("{0}{1}{2}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_USER_4], "Y2KYear = ", _sDecodedImageStartTime.Year));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_FILTER], _cFilter.Length == 0 ? "-" : _cFilter));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_READOUT_MODE], _uReadoutMode));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_TRACK_TIME],
                _dTrackExposure < 0.01 ? 0 : (Int64)((_dTrackExposure * 100.0) + 0.5)));
            text.Append(String.Format("{0}{1}\n\r", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_SAT_LEVEL], _uSaturationLevel));
            // The header text ends with End, a line separator and the character with code 26; zero
            // padding follows up to HEADER_LEN.
            text.Append(String.Format("{0}\n\r{1}", HEADER_KEYWORDS[(int)SBIGHeaderHeading.HH_END], (char)26));
            return text.ToString();
        }

        /// <summary>
        /// Compresses one image row into pCmpData, reserving bytes 0-1 for the row length, and
        /// returns the total byte count including those two bytes. For width 4 and pixels 1000,
        /// 1003, 1500, 1499 the row is 2 bytes for the first pixel, 1 for delta 3, 3 for 0x80 plus
        /// 1500, and 1 for delta -1: 7 bytes, so the method returns 9.
        /// </summary>
        private unsafe int CompressSBIGData(byte[] pCmpData, int imgRow)
        {
            // if this fails to pass all pixels, data is still good
            // this function is based on ST-7 camera 'byte-flipped' data format - val must be swapped on non-Intel platform
            int outPnt = 0;
            fixed (ushort* pImgRow = & _ImageData[imgRow * _nWidth])
            {
            ushort* pImageVal = pImgRow;
            fixed (byte* pcd = & pCmpData[0])
            {
            byte* pCompRow = pcd + 2; // Set up for row length
            outPnt = 0;
            ushort imgStVal = *pImageVal++;
            *pCompRow = (byte)(imgStVal & 0xFF); pCompRow++;
            *pCompRow = (byte)(imgStVal >> 8); pCompRow++;
            // outPnt counts row bytes without the length prefix, starting with the first pixel's 2
            // bytes. For width 1 the loop never runs, so the length is 2 = 2 * width, which the
            // reader correctly treats as one raw word.
            outPnt += 2; // init for row length info
            int col;
            for (col = 1; col < _nWidth; col++)
            {
                // The difference is taken against the previous pixel before the pointer advances;
                // imgStVal then holds the current pixel for the next step.
                long lDif = ((long)(*pImageVal)) - ((long)imgStVal);
                imgStVal = *pImageVal++;
                if ((lDif >= -127) & (lDif <= 127)) // 1-byte variation
                {
                    *pCompRow = (byte)lDif; pCompRow++;
                    outPnt++;
                    // Stopping once 2 * width bytes are reached ensures a compressed row is always
                    // shorter than a raw row. A length equal to 2 * width would make
                    // ReadCompressedImage read the row as raw words.
                    if (outPnt >= 2 * _nWidth) // compressed row is longer than raw row??
                        break;
                    else
                        continue;
                }
                // variation does not fit 1 byte -> compress as escape + full-word
                if (outPnt + 3 >= 2 * _nWidth) break; // compressed worse than full uncompressed
                *pCompRow = (byte)('\x80'); pCompRow++;
                *pCompRow = (byte)(imgStVal & 0xFF); pCompRow++;
                *pCompRow = (byte)(imgStVal >> 8); pCompRow++;
                outPnt += 3;
            }
            // handle broken row - could copy image data for uncompressed row
            if (col < _nWidth)
            {
                // An abandoned row is rewritten over the partial output as raw little-endian words
                // with length 2 * width, so the reader takes its raw path.
                IntelCopyBytes((pcd + 2), imgRow); outPnt = 2 * _nWidth;
            }
            pCmpData[0] = (byte)(outPnt & 0xFF);
            pCmpData[1] = (byte)(outPnt >> 8);
            }
            }
            return outPnt + 2;
        }
        /// <summary>
        /// Writes the given image row as little-endian byte pairs starting at pRevData.
        /// CompressSBIGData calls it with a pointer just past the length prefix, so the caller's
        /// buffer must have room for 2 * width bytes there.
        /// </summary>
        private unsafe void IntelCopyBytes(byte* pRevData, int imgRow)
        {
            fixed (ushort* pImgRow = &_ImageData[imgRow * _nWidth])
            {
            ushort* pImageVal = pImgRow;
            byte* pCmpData = pRevData;
            for (int i = 0; i < _nWidth; i++)
            {
                ushort imageVal = *pImageVal++;
                *pCmpData = (byte)(imageVal & 0xFF); pCmpData++;
                *pCmpData = (byte)(imageVal >> 8); pCmpData++;
            }
            }
        }
        public string GetFileErrorString(SBIGFileError err)
        {
            string retStr;
            // Any value outside the string table gives "Unknown Error" instead of an index
            // exception.
            if ((err < SBIGFileError.NoError) || (err >= SBIGFileError.NoError + FILE_ERROR_STRINGS.Length))
                retStr = "Unknown Error";
            else
                retStr = FILE_ERROR_STRINGS[(int)err];
            return retStr;
        }

        // Return variable with information about the image
        public string GetFormattedImageInfo(bool htmlFormat)
        {
            // In HTML mode every entry is a two-cell table row; in text mode it is a label, a tab
            // and a value ending in a newline. An image with zero height or width produces no
            // entries, only the table tags in HTML mode.
            string newLines, curLine, divider, blankLine;
            string startBold, endBold;
            System.Text.StringBuilder retStr = new System.Text.StringBuilder();
            if (htmlFormat)
            {
                curLine = "<TR><TD valign=\"top\">"; newLines = "</TD></TR>\n"; divider = "</TD><TD>";
                blankLine = "<TR><TD>&nbsp;</TD><TD></TD></TR>\n"; startBold = "<b><u>"; endBold = "</b></u>";
                retStr.AppendLine("<TABLE border=\"0\" cellspacing=\"1\" summary = \"\">");
            }
            else
            {
                startBold = endBold = curLine = newLines = divider = blankLine = "";
                curLine = ""; newLines = "\n"; divider = "\t"; blankLine = "\n";
            }
            // Strings describing image
            if ((_nHeight != 0) && (_nWidth != 0))
            {
                string line = "";

                retStr.Append(curLine + startBold + "Image Parameters:" + endBold + newLines);
                retStr.Append(curLine + "Observation Date:" + divider + _sDecodedImageStartTime.ToShortDateString() + newLines);
                retStr.Append(curLine + "Observation Time:" + divider + _sDecodedImageStartTime.ToLongTimeString() + newLines);
                retStr.Append(curLine + "Observer:" + divider + _cObserver + newLines);
                retStr.Append(curLine + "Note:" + divider + _cImageNote + newLines);
                retStr.Append(curLine + "Acquisition Software:" + divider + _cSoftware + newLines);
                // Strings describing CCD camera
                retStr.Append(blankLine + curLine + startBold + "CCD Parameters:" + endBold + divider + newLines);
                retStr.Append(curLine + "Camera Model:" + divider + _CameraModel + newLines);
                line = string.Format("{0:F3} Seconds", _dExposureTime);
                retStr.Append(curLine + "Exposure:" + divider + line + newLines);
                line = string.Format("{0} of {1:F3} Seconds Each", _uNumberExposures, _dEachExposure);
                retStr.Append(curLine + "Exposures:" + divider + line + newLines);
                line = string.Format("{0} Pixels Wide x {1} Pixels High", _nWidth, _nHeight);
                retStr.Append(curLine + "Image Size:" + divider + line + newLines);
                // Modes 0-2 and 6-9 map directly to names. Any other mode whose low byte is 0-2
                // maps to entries 3-5; for example 0x0101 has low byte 1 and gives "2xN", while
                // modes 3-5 give "Unknown".
                if ((_uReadoutMode <= 2) || (_uReadoutMode >= 6 && _uReadoutMode <= 9))
                    line = RES_NAMES[_uReadoutMode];
                else
                {
                    if ((_uReadoutMode & 0x00FF) <= 2)
                    {
                        line = RES_NAMES[(_uReadoutMode & 0x00FF) + 3];
                    }
                    else
                        line = "Unknown";
                }
                retStr.Append(curLine + "Resolution mode:" + divider + line + newLines);
                // Pixel sizes are multiplied by 1000 to be shown as microns, so the stored values
                // are millimetres; the default 0.009 shows as 9.00.
                line = string.Format("{0:F2} x {1:F2} Microns", _dPixelWidth * 1000.0, _dPixelHeight * 1000.0);
                retStr.Append(curLine + "Pixel Dimensions:" + divider + line + newLines);
                line = string.Format("{0:F2} Degrees C", _dCCDTemperature);
                retStr.Append(curLine + "CCD Temperature:" + divider + line + newLines);
                line = string.Format("{0} ADU", _uPedestal);
                retStr.Append(curLine + "Pedestal Offset:" + divider + line + newLines);
                line = string.Format("{0:F2} e-/ADU", _dEGain);
                retStr.Append(curLine + "Electronic Gain:" + divider + line + newLines);
                line = string.Format("{0:F2}", _dResponseFactor);
                retStr.Append(curLine + "Magnitude Cal Factor:" + divider + line + newLines);
                // Strings describing telescope
                retStr.Append(blankLine + curLine + startBold + "Telescope Parameters:" + endBold + divider + newLines);
                line = string.Format("{0:F2} Inches", (_dFocalLength));
                retStr.Append(curLine + "Focal Length:" + divider + line + newLines);
                line = string.Format("{0:F2} Square Inches", (_dApertureArea));
                retStr.Append(curLine + "Aperture Area:" + divider + line + newLines);
                retStr.Append(curLine + "Optical Filter:" + divider + _cFilter + newLines);
                if (_dTrackExposure == 0)
                    line = "None";
                else
                    line = string.Format("{0:F3} Seconds", _dTrackExposure);
                retStr.Append(curLine + "Tracking:" + divider + line + newLines);
                if (!String.IsNullOrEmpty(_cHistory))
                {
                    bool firstline = true;
                    retStr.Append(blankLine + curLine + startBold + "Modifications:" + endBold + divider + newLines);
                    // History letters are placed two per row, alternating between the left cell
                    // and the right cell, which closes the row. NUL characters are skipped, and
                    // letters not found in HISTORY_CHARS give index 0, "Unknown Modification".
                    foreach (char ch in _cHistory.ToCharArray())
                    {
                        if (ch != '\0')
                        {
                            int idx = Math.Max(0, HISTORY_CHARS.IndexOf(ch));
                            if (firstline)
                            {
                                retStr.Append(curLine + HISTORY_PHRASES[idx]);
                            }
                            else
                            {
                                retStr.Append(divider + HISTORY_PHRASES[idx] + newLines);
                            }
                            firstline = !firstline;
                        }
                    }
                    // With an odd number of phrases the last row has only a left cell, so an empty
                    // right cell is added to close it.
                    if (!firstline) retStr.Append(divider + newLines);
                }
            }
            if (htmlFormat) retStr.Append("</TABLE>");
            return retStr.ToString();
        }

        //-----------------------------------------------------
        // MODIFICATION 
        //-----------------------------------------------------
        /// <summary>
        /// Calculates and sets background and range values for auto display
        /// </summary>
        public void AutoBackgroundAndRange() // automatically set the background and range for display of image
        {
            // Builds a 4096-bin histogram from the top 12 bits of each pixel (value >> 4) and
            // finds the bins where the running count first reaches 20% and 99% of all pixels.
            UInt64[] adus = new UInt64[4096];

            if (_ImageData == null)
                return;

            // Scan image and divide pixel counts into bins according to ADU level
            int rowCt, colCt;
            for (rowCt = 0; rowCt < _nHeight; rowCt++)
            {
                for (colCt = 0; colCt < _nWidth; colCt++)
                {
                    adus[_ImageData[rowCt * _nWidth + colCt] >> 4]++;
                }
            }
            // Find pixel counts 20% and 99% points
            UInt64 pixelCount = (UInt64)_nWidth * (UInt64)_nHeight;
            UInt64 limit20 = 20 * pixelCount / 100;
            UInt64 limit99 = 99 * pixelCount / 100;
            UInt64 runningCount = 0;
            UInt16 adu20 = UInt16.MaxValue;
            UInt16 adu99 = UInt16.MaxValue; // defaults in case math is wrong
            for (rowCt = 0; rowCt < 4096; rowCt++)
            {
                runningCount += adus[rowCt];
                if (runningCount >= limit20 && adu20 == UInt16.MaxValue) adu20 = (UInt16)rowCt;
                if (runningCount >= limit99 && adu99 == UInt16.MaxValue) adu99 = (UInt16)rowCt;
            }
            // Set background and range (x16 for 16-bit definition)
            Int64 range = (16 * (adu99 - adu20)) * 11 / 10;
            if (range < 64) range = 64;
            else if (range > 65536) range = 65536;
            Int64 background = (16 * adu20) - range / 10;
            // When the 20% point is in bin 4080 or higher, the background is set so that
            // background plus range reaches 65280.
            if (adu20 >= 16 * 255) background = (16 * 4080) - range;
            _lBackground = background;
            _lRange = range;
        }

        public unsafe void HorizontalFlip() // reverses the left-right pixel order
        {
            if (_ImageData == null)
                return;

            int h, w;
            ushort tmp;
            fixed (ushort* pImgD = _ImageData)
            {
                for (h = 0; h < _nHeight; h++)
                {
                    ushort* pImage = pImgD + h * _nWidth;
                    // Swaps mirrored pairs inside each row; with an odd width the middle column
                    // stays where it is. Appends history letter 'L'.
                    for (w = 0; w < _nWidth / 2; w++)
                    {
                        tmp = pImage[w];
                        pImage[w] = pImage[_nWidth - 1 - w];
                        pImage[_nWidth - 1 - w] = tmp;
                    }
                }
            }
            _cHistory += "L";
            ImageModified = true;
        }

        public unsafe void VerticalFlip() // reverses the top-bottom pixel order
        {
            if (_ImageData == null)
                return;
            int h, w;
            fixed (ushort* pImgD = _ImageData)
            {
                // Swaps each pixel in the top half with its mirror row in the bottom half; with an
                // odd height the middle row stays where it is. Appends history letter 'M'.
                for (w = 0; w < _nWidth; w++)
                {
                    for (h = 0; h < _nHeight / 2; h++)
                    {
                        ushort* pImage = pImgD + h * _nWidth + w;
                        ushort* pMirror = pImgD + (_nHeight - h - 1) * _nWidth + w;
                        ushort tmp = *pImage;
                        *pImage = *pMirror;
                        *pMirror = tmp;
                    }
                }
            }

            _cHistory += "M";
            ImageModified = true;
        }

        public unsafe SBIGFileError DarkSubtract(SBIGImage image) // subtract a dark image and equalize their pedestal offsets
        {
            // A null dark frame returns MemoryError and a size mismatch returns WrongSize; in both
            // cases no pixel is changed.
            SBIGFileError err = SBIGFileError.NoError;
            // Nonulls
            if (image == null)
                { err = SBIGFileError.MemoryError; }

            else if (_nHeight != image.Height || _nWidth != image.Width)
            {   // Check for same size arrays
                err = SBIGFileError.WrongSize;
            }
            else
            {
                int row, col;
                Int64 long_adu;
                fixed (ushort* pDark = image._ImageData, pImage = _ImageData)
                {
                    ushort* pD = pDark;
                    ushort* pImg = pImage;
                    for (row = 0; row < _nHeight; row++)
                    {
                        for (col = 0; col < _nWidth; col++)
                        {
                            long_adu = (*pImg);
                            // Each pixel becomes image - dark + 100, clamped to 0..65535; for
                            // example 1200 - 300 + 100 = 1000. The pedestal then becomes this
                            // image's pedestal minus the dark frame's, with 0 as the floor.
                            long_adu -= (*pD++) - 100;
                            if (long_adu < 0)
                            {
                                long_adu = 0;
                            }
                            else
                            {
                                if (long_adu > UInt16.MaxValue)
                                    long_adu = UInt16.MaxValue;
                            }
                            *pImg++ = (ushort)long_adu;
                        }
                    }
                    // loop for rows
                }

                long_adu = _uPedestal - image._uPedestal;
                if (long_adu < 0)
                    long_adu = 0;
                else if (long_adu > UInt16.MaxValue)
                    long_adu = UInt16.MaxValue;
                _uPedestal = (ushort)long_adu;

                _cHistory += "D";
                ImageModified = true;
            }
            return err;
        }

        public unsafe SBIGFileError FlatField(SBIGImage image)
        {
            // Null and size errors are reported the same way as in DarkSubtract, again without
            // changing any pixel.
            SBIGFileError err = SBIGFileError.NoError;

            // No nulls
            if (image == null)
            {
                err = SBIGFileError.MemoryError;
            }
            else if (_nHeight != image.Height || _nWidth != image.Width)
            {
                err = SBIGFileError.WrongSize;
            }
            else
            {
                int row, col;
                Int64 long_adu;
                Int64 multiplierPedestal = _uPedestal;
                Int64 flatPedestal = image._uPedestal;
                Int64 divider = 0, mult = 0;
                // The flat frame's rounded average, shifted by the same 100 offset and pedestal,
                // becomes the common numerator that each pixel's flat value divides into.
                divider = image.GetAveragePixelValue() - 100 + flatPedestal;
                fixed (ushort* pFlat = image._ImageData, pImage = _ImageData)
                {
                    for (row = 0; row < _nHeight; row++)
                    {
                        ushort* pF = pFlat + row * _nWidth;
                        ushort* pImg = pImage + row * _nWidth;
                        for (col = 0; col < _nWidth; col++)
                        {
                            mult = (*pF++) - 100 + flatPedestal;
                            if (mult <= 0)
                                mult = 1;

                            // With both pedestals 0, a flat average of 1100 gives a divider of
                            // 1000. A flat pixel of 600 gives mult 500, so an image pixel of 300
                            // becomes (200 * 1000 / 500) + 100 = 500. Division truncates, and a
                            // flat value of zero or below is treated as 1.
                            long_adu = ((*pImg) - 100 + multiplierPedestal) * divider / mult + 100 - multiplierPedestal;

                            if (long_adu < 0)
                                long_adu = 0;
                            else if (long_adu > UInt16.MaxValue)
                                long_adu = UInt16.MaxValue;

                            *pImg++ = (UInt16)long_adu;

                        }        // for cols
                    }        // for rows
                }

                _cHistory += "F";
                ImageModified = true;
            }
            return err;
        }
        public UInt16 GetAveragePixelValue()
        {
            // Averages the whole image by passing its full bounds to the region overload.
            return GetAveragePixelValue(0, 0, _nWidth, _nHeight);
        }

        /// <summary>
        /// Coordinates outside the image are clamped to the nearest edge, so a region that spills
        /// over repeats the edge pixels. The mean is rounded to nearest: pixels 3 and 4 give (7 +
        /// 1) / 2 = 4. An empty region or image returns 0.
        /// </summary>
        public UInt16 GetAveragePixelValue(int left, int top, int width, int height) // get average (not max) pixel value in region
        {
            if (height > 0 && width > 0 && _nHeight > 0 && _nWidth > 0)
            {
                int row, col;
                Int64 sum = 0;
                for (row = 0; row < height; row++)
                {
                    int r = row + top;
                    if (r < 0) r = 0;
                    else if (r >= _nHeight) r = _nHeight - 1;
                    for (col = 0; col < width; col++)
                    {
                        int c = col + left;
                        if (c < 0) c = 0;
                        else if (c >= _nWidth) c = _nWidth - 1;
                        sum += _ImageData[r * _nWidth + c];
                    }
                }
                return (UInt16)((sum + (Int64)(height * width / 2.0)) / ((Int64)height * (Int64)(width)));
            }
            return 0;
        }

        public unsafe void RotateLeft()
        {
            if (_ImageData == null) return;

            // Rotates counter-clockwise: source row y-1, column x-1 moves to new row width - x,
            // column y-1. A 2x3 image [a b c / d e f] becomes 3x2 [c f / b e / a d]. The pixel
            // count does not change, so the result is copied back into the same array.
            ushort[] img = new ushort[_nWidth * _nHeight];
            ushort* src, dest;

            int newWidth = _nHeight, newHeight = _nWidth;
            fixed (ushort* pImgD = _ImageData, pImg = img)
            {
                for (int x = 1; x <= _nWidth; x++)
                {
                    for (int y = 1; y <= _nHeight; y++)
                    {
                        src = pImgD + _nWidth * (y - 1) + (x - 1);
                        dest = pImg + (newHeight * newWidth - newWidth * x) + (y - 1);
                        *dest = *src;
                    }
                }
            }
            Buffer.BlockCopy(img, 0, _ImageData, 0, img.Length * sizeof(ushort));

            _nWidth = newWidth;
            _nHeight = newHeight;
        }
        public unsafe uint MaximumIntensity()
        {
            if (_ImageData == null) return 0;
            uint maxIntensity = 0, iTmp;
            fixed (ushort* pImgD = _ImageData)
            {
                // Only interior pixels are scanned, which leaves out the one-pixel border. An
                // image with fewer than 3 rows or columns returns 0.
                for (int i = 1; i < (_nHeight - 1); i++)
                {
                    for (int j = 1; j < (_nWidth - 1); j++)
                    {
                        iTmp = (uint)*(pImgD + i * _nWidth + j);
                        maxIntensity = (iTmp > maxIntensity) ? iTmp : maxIntensity;
                    }
                }

            }

            return maxIntensity;
        }
        /// <summary>
        /// Replaces each pixel with the rounded mean of a 2x2 block made of itself, its right
        /// neighbour and the two pixels below them; for example 1, 2, 2, 2 gives (7 + 2) / 4 = 2.
        /// The last column averages only the vertical pair. Appends history letter 'G'.
        /// </summary>
        public unsafe void RemoveBayerColor()
        {
            int row, col;
            ushort[] pBufRows = new ushort[2 * _nWidth];
            fixed (ushort* pImgD = _ImageData)
            {
                ushort* pImg = pImgD;
                for (row = 0; row < _nHeight; row++)// get 2-row buffer
                {
                    // The current row and the next are copied into a buffer because the current
                    // row is overwritten in place while its original right-hand neighbours are
                    // still needed.
                    if (row < _nHeight - 1) // copy a full row and the next one to the buffer
                    {
                        Array.Copy(_ImageData, row * _nWidth, pBufRows, 0, _nWidth);
                        Array.Copy(_ImageData, (row + 1) * _nWidth, pBufRows, _nWidth, _nWidth);
                    }
                    else // Last row: copy the next row from the top of the image
                    {
                        // The last row pairs with row 0, which at this point already holds its own
                        // averaged values.
                        Array.Copy(_ImageData, row * _nWidth, pBufRows, 0, _nWidth);
                        Array.Copy(_ImageData, 0, pBufRows, _nWidth, _nWidth);
                    }
                    for (col = 0; col < _nWidth - 1; col++) // Make averages of 2x2 blocks
                    {
                        *pImg++ =
                            (ushort)((pBufRows[col] + pBufRows[col + 1] + pBufRows[col + _nWidth] + pBufRows[col + _nWidth + 1] + 2) / 4);
                    }
                    *pImg++ = (ushort)((pBufRows[col] + pBufRows[col + _nWidth] + 1) / 2);   //last one in the row
                }
            }
            _cHistory += "G";
            ImageModified = true;
        }

        //-----------------------------------------------------
        // UTILS
        //-----------------------------------------------------
        private void ParseUshort(string paramName, string paramVal, out UInt16 parameter)
        {
            // TryParse uses the current culture, matching the String.Format calls in
            // CreateSBIGHeader when a file is written and read on the same machine. A failed parse
            // throws with the tag name and the raw value, which aborts OpenImage.
            if (!UInt16.TryParse(paramVal, out parameter))
            {
                throw new Exception(string.Format("Error parsing '{0}' tag. Cannot parse value: {1}", paramName, paramVal));
            }
        }
        private void ParseInteger(string paramName, string paramVal, out int parameter)
        {
            if (!Int32.TryParse(paramVal, out parameter))
            {
                throw new Exception(string.Format("Error parsing '{0}' tag. Cannot parse value: {1}", paramName, paramVal));
            }
        }
        private void ParseLong(string paramName, string paramVal, out Int64 parameter)
        {
            if (!Int64.TryParse(paramVal, out parameter))
            {
                throw new Exception(string.Format("Error parsing '{0}' tag. Cannot parse value: {1}", paramName, paramVal));
            }
        }
        private void ParseDouble(string paramName, string paramVal, out double parameter)
        {
            if (!Double.TryParse(paramVal, out parameter))
            {
                throw new Exception(string.Format("Error parsing '{0}' tag. Cannot parse value: {1}", paramName, paramVal));
            }
        }
    }
}
