/*
 * Fixed numeric codes and sequentially laid-out records for calls into the native camera driver.
 * What reaches the driver is each enum's numbers and each struct's field order and widths, not
 * their names; most codes and sizes are ushort fields. Several enums give one value many names, so
 * names used elsewhere in the imaging system map onto the same code. Numbering is positional, so
 * the order of members carries meaning.
 */
using System;
using System.Runtime.InteropServices;

namespace Prinetix.CameraLib
{
    // Enums and structures of the SBIG Universal Driver interface, with the SDK's values and layouts.

    public delegate void ExposureEndingCallback();
    public delegate void ShutterOpenedCallback();

    /// <summary>
    /// Members are numbered from 0 in order, so CC_START_EXPOSURE2 is 50; inserting or reordering a
    /// member renumbers every later one. SET_DRIVER_HANDLE is a second name for
    /// CC_SET_DRIVER_HANDLE, which is 34.
    /// </summary>
    public enum CameraCommand
    {
        CC_NULL, CC_START_EXPOSURE, CC_END_EXPOSURE, CC_READOUT_LINE, CC_DUMP_LINES, CC_SET_TEMPERATURE_REGULATION,
        CC_QUERY_TEMPERATURE_STATUS, CC_ACTIVATE_RELAY, CC_PULSE_OUT, CC_ESTABLISH_LINK, CC_GET_DRIVER_INFO,
        CC_GET_CCD_INFO, CC_QUERY_COMMAND_STATUS, CC_MISCELLANEOUS_CONTROL, CC_READ_SUBTRACT_LINE, CC_UPDATE_CLOCK,
        CC_READ_OFFSET, CC_OPEN_DRIVER, CC_CLOSE_DRIVER, CC_TX_SERIAL_BYTES, CC_GET_SERIAL_STATUS, CC_AO_TIP_TILT,
        CC_AO_SET_FOCUS, CC_AO_DELAY, CC_GET_TURBO_STATUS, CC_END_READOUT, CC_GET_US_TIMER, CC_OPEN_DEVICE,
        CC_CLOSE_DEVICE, CC_SET_IRQL, CC_GET_IRQL, CC_GET_LINE, CC_GET_LINK_STATUS, CC_GET_DRIVER_HANDLE,
        CC_SET_DRIVER_HANDLE, CC_START_READOUT, CC_GET_ERROR_STRING, CC_SET_DRIVER_CONTROL, CC_GET_DRIVER_CONTROL,
        CC_USB_AD_CONTROL, CC_QUERY_USB, CC_GET_PENTIUM_CYCLE_COUNT, CC_RW_USB_I2C, CC_CFW, CC_BIT_IO,
        CC_USER_EEPROM, CC_AO_CENTER, CC_BTDI_SETUP, CC_MOTOR_FOCUS, CC_QUERY_ETHERNET, CC_START_EXPOSURE2,
        SET_DRIVER_HANDLE = CC_SET_DRIVER_HANDLE
    }

    /// <summary>
    /// NO_ERROR is 0 and the rest follow in order, so a returned number maps to the right name only
    /// while this order is kept.
    /// </summary>
    public enum CameraError
    {
        NO_ERROR, CAMERA_NOT_FOUND, EXPOSURE_IN_PROGRESS, NO_EXPOSURE_IN_PROGRESS, UNKNOWN_COMMAND, BAD_CAMERA_COMMAND,
        BAD_PARAMETER, TX_TIMEOUT, RX_TIMEOUT, NAK_RECEIVED, CAN_RECEIVED, UNKNOWN_RESPONSE, BAD_LENGTH, AD_TIMEOUT,
        KBD_ESC, CHECKSUM_ERROR, EEPROM_ERROR, SHUTTER_ERROR, UNKNOWN_CAMERA, DRIVER_NOT_FOUND, DRIVER_NOT_OPEN,
        DRIVER_NOT_CLOSED, SHARE_ERROR, TCE_NOT_FOUND, AO_ERROR, ECP_ERROR, MEMORY_ERROR, DEVICE_NOT_FOUND,
        DEVICE_NOT_OPEN, DEVICE_NOT_CLOSED, DEVICE_NOT_IMPLEMENTED, DEVICE_DISABLED, OS_ERROR, SOCK_ERROR,
        SERVER_NOT_FOUND, CFW_ERROR, MF_ERROR, FIRMWARE_ERROR, DIFF_GUIDER_ERROR, NEXT_ERROR, FAKE_DRIVER
    }

    public enum CameraType
    {
        /// <summary>
        /// Numbering starts at 4 and runs on, so STT_CAMERA is 19 and STF8300_CAMERA 21; the model
        /// names after it continue from ST8300_CAMERA at 22 to SBIG at 29.
        /// </summary>
        ST7_CAMERA = 4, ST8_CAMERA, ST5C_CAMERA, TCE_CONTROLLER, ST237_CAMERA, STK_CAMERA, ST9_CAMERA, STV_CAMERA,
        ST10_CAMERA, ST1K_CAMERA, ST2K_CAMERA, STL_CAMERA, ST402_CAMERA, STX_CAMERA, ST4K_CAMERA, STT_CAMERA,
        STI_CAMERA, STF8300_CAMERA,
        // Model names of the imaging system's cameras, each with a value of its own; the 128-overscan-row camera has two.
        ST8300_CAMERA, SBIG3200, SBIGST10, AstroCam, KAI16803MMagCam, AndoriKon_BV, RevoTLFSI3, SBIG,
        /// <summary>
        /// Because it shares 27 with AndoriKon_BV, the OverscanRows check in ImageProcessingHelper
        /// gives this camera 128 rows as well; ToString on that value may return either name.
        /// </summary>
        STT_YB18_4104_128 = AndoriKon_BV,
        /// <summary>
        /// NO_CAMERA and None share 0xFFFF, outside the numbered range.
        /// </summary>
        NO_CAMERA = 0xFFFF, None = NO_CAMERA
    }

    public enum CCDRequest { CCD_IMAGING, CCD_TRACKING }

    public enum CCDInfoRequest
    {
        CCD_INFO_IMAGING, CCD_INFO_TRACKING, CCD_INFO_EXTENDED, CCD_INFO_EXTENDED_AO, CCD_INFO_EXTENDED2_IMAGING,
        CCD_INFO_EXTENDED2_TRACKING
    }

    public enum DriverRequest { DRIVER_INFO_STANDARD, DRIVER_INFO_EXTENDED, DRIVER_INFO_EXTENDED_LINUX_USB }

    public enum ABG_STATE7 { ABG_LOW7, ABG_CLK_LOW7, ABG_CLK_MED7, ABG_CLK_HI7 }

    public enum ShutterCommand { LEAVE_SHUTTER, OPEN_SHUTTER, CLOSE_SHUTTER, INITIALIZE_SHUTTER }

    /// <summary>
    /// The ushort base matches OpenDeviceParams.deviceType, so a value casts without loss; DEV_ETH
    /// is 0x7F01 and DEV_USB1 to DEV_USB4 run from 0x7F02 to 0x7F05, and the two names on the next
    /// line only repeat DEV_ETH and DEV_USB.
    /// </summary>
    public enum SBIG_DEVICE_TYPE : ushort
    {
        DEV_NONE, DEV_LPT1, DEV_LPT2, DEV_LPT3, DEV_USB = 0x7F00, DEV_ETH, DEV_USB1, DEV_USB2, DEV_USB3, DEV_USB4,
        DEV_ETHERNET = DEV_ETH, NAME_USB = DEV_USB
    }

    public enum CFWModelSelect
    {
        UNKNOWN, CFW2, CFW5, CFW8, CFWL, CFW402, AUTO, CFW6A, CFW10, CFW10_SERIAL, CFW9, CFWL8, CFWL8G, CFW1603,
        FW5_STX, FW5_8300, FW8_8300, FW7_STX, FW8_STT
    }

    public enum CFWCommand { QUERY, GOTO, INIT, GET_INFO, OPEN_DEVICE, CLOSE_DEVICE }

    public enum CFWStatus { UNKNOWN, IDLE, BUSY }

    public enum CFWError { NONE, BUSY, BAD_COMMAND, CAL_ERROR, MOTOR_TIMEOUT, BAD_MODEL, DEVICE_NOT_CLOSED, DEVICE_NOT_OPEN, I2C_ERROR }

    /// <summary>
    /// Unknown takes 0, so P1 to P10 equal their slot numbers 1 to 10.
    /// </summary>
    public enum CFWPosition { Unknown, P1, P2, P3, P4, P5, P6, P7, P8, P9, P10 }

    /// <summary>
    /// Starting at 1 makes each value equal its port number.
    /// </summary>
    public enum CFWCOMPort { COM1 = 1, COM2, COM3, COM4 }

    public enum CameraRelay { XPLUS, XMINUS, YPLUS, YMINUS }

    public enum GrabState { IDLE, DAWN, EXPOSING_DARK, DIGITIZING_DARK, EXPOSING_LIGHT, DIGITIZING_LIGHT, DUSK }

    /// <summary>
    /// LIGHT_ONLY exposes with the shutter open; DARK_ONLY with it closed; DARK_ALSO takes a dark frame and then a
    /// light frame read with dark subtraction. The other names are those the imaging system uses.
    /// </summary>
    public enum SBIGDarkFrame
    {
        /// <summary>
        /// DARK_ALSO, which is 2, is the only value with no other names.
        /// </summary>
        LIGHT_ONLY, DARK_ONLY, DARK_ALSO,
        /// <summary>
        /// Every name on this line equals LIGHT_ONLY, 0, and every name on the next equals
        /// DARK_ONLY, 1, so a switch can use only one name per value, and a saved name such as Open
        /// parses back to LIGHT_ONLY.
        /// </summary>
        FALSE = LIGHT_ONLY, None = LIGHT_ONLY, Open = LIGHT_ONLY, LightFrame = LIGHT_ONLY, ExposeWithShutter = LIGHT_ONLY, ImageData = LIGHT_ONLY,
        TRUE = DARK_ONLY, Dark = DARK_ONLY, DARK_FRAME = DARK_ONLY, DarkWithoutShutter = DARK_ONLY, BiasFrame = DARK_ONLY
    }

    public enum SBIGImageFormat { Compressed, Uncompressed, FITS, Default }

    public enum SBIGFileError { NoError, Open, Close, Read, Write, Format, MemoryError, FitsHeader, WrongSize }

    /// <summary>
    /// A reference type without StructLayout, so the runtime chooses its field layout, unlike the
    /// sequential structs below.
    /// </summary>
    public class GrabInfo
    {
        public ushort vertNBinning, hBin, vBin, rm;
        public int left, top, width, height;
    }

    /// <summary>
    /// Sequential layout keeps declaration order: the two ushorts take offsets 0 and 2 and
    /// ipAddress 4, eight bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenDeviceParams { public ushort deviceType; public ushort lptBaseAddress; public uint ipAddress; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SetDriverHandleParams { public short handle; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetDriverHandleResults { public short handle; }

    [StructLayout(LayoutKind.Sequential)]
    public struct EstablishLinkParams { public ushort sbigUseOnly; }

    [StructLayout(LayoutKind.Sequential)]
    public struct EstablishLinkResults { public ushort cameraType; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetCCDInfoParams { public ushort request; }

    /// <summary>
    /// The four ushorts fill offsets 0 to 7 and the two uints 8 and 12, so each entry takes 16
    /// bytes inside the array below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ReadoutInfo
    {
        public ushort mode, width, height, gain;
        public uint pixelWidth, pixelHeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetCCDInfoResults0
    {
        public ushort firmwareVersion;
        public ushort cameraType;
        /// <summary>
        /// ByValArray fields are fixed-size arrays stored inline; a marshalled result always
        /// carries exactly SizeConst elements, here 64 characters and 20 ReadoutInfo entries,
        /// however many the camera fills.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] name;
        public ushort readoutModes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public ReadoutInfo[] readoutInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetCCDInfoResults2
    {
        public ushort badColumns;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public ushort[] columns;
        public ushort imagingABG;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public char[] serialNumber;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetCCDInfoResults3 { public ushort adSize, filterType; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetCCDInfoResults4 { public ushort capabilitiesBits, dumpExtra; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetDriverInfoParams { public ushort request; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetDriverInfoResults0
    {
        public ushort version;
        /// <summary>
        /// ByValTStr reserves a fixed 64-character buffer inline; the string read back stops at the
        /// first terminating zero.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string name;
        public ushort maxRequest;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetErrorStringParams { public ushort errorNo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GetErrorStringResults { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string errorString; }

    [StructLayout(LayoutKind.Sequential)]
    public struct QueryTemperatureStatusResults { public ushort enabled, ccdSetpoint, power, ccdThermistor, ambientThermistor; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SetTemperatureRegulationParams { public ushort regulation, ccdSetpoint; }

    /// <summary>
    /// Default packing aligns exposureTime to 4, so two padding bytes follow ccd; the seven ushorts
    /// then occupy offsets 8 to 21 and the struct is 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StartExposureParams2
    {
        public ushort ccd;
        public uint exposureTime;
        public ushort abgState, openShutter, readoutMode, top, left, height, width;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EndExposureParams { public ushort ccd; }

    [StructLayout(LayoutKind.Sequential)]
    public struct StartReadoutParams { public ushort ccd, readoutMode, top, left, height, width; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ReadoutLineParams { public ushort ccd, readoutMode, pixelStart, pixelLength; }

    [StructLayout(LayoutKind.Sequential)]
    public struct EndReadoutParams { public ushort ccd; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DumpLinesParams { public ushort ccd, readoutMode, lineLength; }

    [StructLayout(LayoutKind.Sequential)]
    public struct QueryCommandStatusParams { public ushort command; }

    [StructLayout(LayoutKind.Sequential)]
    public struct QueryCommandStatusResults { public ushort status; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MiscellaneousControlParams { public ushort fanEnable, shutterCommand, ledState; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ActivateRelayParams { public ushort tXPlus, tXMinus, tYPlus, tYMinus; }

    [StructLayout(LayoutKind.Sequential)]
    public struct AOTipTiltParams { public ushort xDeflection, yDeflection; }

    /// <summary>
    /// The IntPtr fields make the size depend on the process: outPtr sits at 16 either way, but
    /// inLength, inPtr and the total come to 20, 24 and 28 bytes in a 32-bit process and 24, 32 and
    /// 40 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CFWParams
    {
        public ushort cfwModel, cfwCommand;
        public uint cfwParam1, cfwParam2;
        public ushort outLength;
        /// <summary>
        /// The struct carries only addresses, so the buffers behind outPtr and inPtr must stay
        /// valid and unmoved for the whole call.
        /// </summary>
        public IntPtr outPtr;
        public ushort inLength;
        public IntPtr inPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CFWResults
    {
        public ushort cfwModel, cfwPosition, cfwStatus, cfwError;
        public uint cfwResult1, cfwResult2;
    }
}
