/*
 * Stand-in for the SBIG Universal Driver (libSBIGUDrv.so): not SBIG's driver.
 * It simulates one USB camera so that Prinetix.CameraLib runs without the device: driver and device
 * open/close, link, CCD info with readout modes 0-10, exposures whose pixel values follow from the exposure
 * time, the binned frame and the shutter (bias and dark current only when the shutter is closed, bias only in the
 * overscan columns at the end of each line), line readout, temperature
 * regulation that moves the CCD toward its setpoint, a filter wheel, shutter, relays and AO tip/tilt.
 * Structures use the SDK layouts with 32-bit unsigned long fields, as the C# side marshals them.
 */
#include <stdint.h>
#include <string.h>
#include <stdio.h>
#include <math.h>
#include <time.h>

enum { CC_START_EXPOSURE = 1, CC_END_EXPOSURE = 2, CC_READOUT_LINE = 3, CC_DUMP_LINES = 4,
       CC_SET_TEMPERATURE_REGULATION = 5, CC_QUERY_TEMPERATURE_STATUS = 6, CC_ACTIVATE_RELAY = 7,
       CC_ESTABLISH_LINK = 9, CC_GET_DRIVER_INFO = 10, CC_GET_CCD_INFO = 11, CC_QUERY_COMMAND_STATUS = 12,
       CC_MISCELLANEOUS_CONTROL = 13, CC_READ_SUBTRACT_LINE = 14, CC_OPEN_DRIVER = 17, CC_CLOSE_DRIVER = 18,
       CC_AO_TIP_TILT = 21, CC_END_READOUT = 25, CC_OPEN_DEVICE = 27, CC_CLOSE_DEVICE = 28,
       CC_GET_DRIVER_HANDLE = 33, CC_SET_DRIVER_HANDLE = 34, CC_START_READOUT = 35, CC_GET_ERROR_STRING = 36,
       CC_CFW = 43, CC_START_EXPOSURE2 = 50 };

enum { CE_NO_ERROR = 0, CE_CAMERA_NOT_FOUND = 1, CE_EXPOSURE_IN_PROGRESS = 2, CE_NO_EXPOSURE_IN_PROGRESS = 3,
       CE_UNKNOWN_COMMAND = 4, CE_BAD_PARAMETER = 6, CE_DRIVER_NOT_OPEN = 20, CE_DRIVER_NOT_CLOSED = 21,
       CE_AO_ERROR = 24, CE_DEVICE_NOT_FOUND = 27, CE_DEVICE_NOT_OPEN = 28, CE_DEVICE_NOT_CLOSED = 29,
       CE_CFW_ERROR = 35, CE_NEXT_ERROR = 39 };

static const char *ERROR_NAMES[] = {
    "No Error", "Camera Not Found", "Exposure In Progress", "No Exposure In Progress", "Unknown Command",
    "Bad Camera Command", "Bad Parameter", "TX Timeout", "RX Timeout", "NAK Received", "CAN Received",
    "Unknown Response", "Bad Length", "A/D Timeout", "Keyboard Escape", "Checksum Error", "EEPROM Error",
    "Shutter Error", "Unknown Camera", "Driver Not Found", "Driver Not Open", "Driver Not Closed", "Share Error",
    "TCE Not Found", "AO Error", "ECP Error", "Memory Error", "Device Not Found", "Device Not Open",
    "Device Not Closed", "Device Not Implemented", "Device Disabled", "OS Error", "Socket Error",
    "Server Not Found", "CFW Error", "MF Error", "Firmware Error", "Diff Guider Error" };

typedef struct { uint16_t mode, width, height, gain; uint32_t pixelWidth, pixelHeight; } ReadoutInfo;
typedef struct { uint16_t firmwareVersion, cameraType; char name[64]; uint16_t readoutModes; ReadoutInfo readoutInfo[20]; } GetCCDInfoResults0;
typedef struct { uint16_t badColumns, columns[4], imagingABG; char serialNumber[10]; } GetCCDInfoResults2;
typedef struct { uint16_t adSize, filterType; } GetCCDInfoResults3;
typedef struct { uint16_t capabilitiesBits, dumpExtra; } GetCCDInfoResults4;
typedef struct { uint16_t version; char name[64]; uint16_t maxRequest; } GetDriverInfoResults0;
typedef struct { uint16_t deviceType, lptBaseAddress; uint32_t ipAddress; } OpenDeviceParams;
typedef struct { uint16_t enabled, ccdSetpoint, power, ccdThermistor, ambientThermistor; } QueryTemperatureStatusResults;
typedef struct { uint16_t regulation, ccdSetpoint; } SetTemperatureRegulationParams;
typedef struct { uint16_t ccd; uint32_t exposureTime; uint16_t abgState, openShutter, readoutMode, top, left, height, width; } StartExposureParams2;
typedef struct { uint16_t ccd, readoutMode, top, left, height, width; } StartReadoutParams;
typedef struct { uint16_t ccd, readoutMode, pixelStart, pixelLength; } ReadoutLineParams;
typedef struct { uint16_t ccd, readoutMode, lineLength; } DumpLinesParams;
typedef struct { uint16_t fanEnable, shutterCommand, ledState; } MiscellaneousControlParams;
typedef struct { uint16_t tXPlus, tXMinus, tYPlus, tYMinus; } ActivateRelayParams;
typedef struct { uint16_t xDeflection, yDeflection; } AOTipTiltParams;
typedef struct { uint16_t cfwModel, cfwCommand; uint32_t cfwParam1, cfwParam2; uint16_t outLength; void *outPtr; uint16_t inLength; void *inPtr; } CFWParams;
typedef struct { uint16_t cfwModel, cfwPosition, cfwStatus, cfwError; uint32_t cfwResult1, cfwResult2; } CFWResults;

/* The simulated camera: an STF-8300-class sensor whose lines end in overscan columns. */
#define CAMERA_TYPE   21
#define SENSOR_W      3552
#define SENSOR_H      2532
#define OVERSCAN      200         /* unbinned columns at the end of each line that no charge reaches */
#define READOUT_MODES 11
#define BIAS          1000.0      /* A/D units of a zero-length dark frame */
#define DARK_RATE     20.0        /* A/D units per second with the shutter closed */
#define AMBIENT_C     25.0
#define COOL_RATE     40.0        /* degrees C per second toward the target */
#define CFW_SLOT_TIME 0.02        /* seconds per slot moved */
#define MAX_AD        4096.0

static int driverOpen, deviceOpen, linked;
static int exposing, exposed, readingOut, shutterOpen, fanOn = 1;
static double exposureStart, exposureLength, integrated;
static StartExposureParams2 exposure;
static StartReadoutParams readout;
static int readoutLine;
static int regulation;
static uint16_t setpointAD;
static double ccdTemp = AMBIENT_C, lastTempTime;
static double relayEnd[4];
static uint16_t aoX = 2048, aoY = 2048;
static int cfwModel, cfwPosition = 1, cfwTarget = 1;
static double cfwMoveEnd;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* packed decimal with two decimals: 1.50 -> 0x0150 */
static uint32_t packed(double value)
{
    uint32_t v = (uint32_t)(value * 100.0 + 0.5), r = 0;
    for (int shift = 0; v > 0; shift += 4, v /= 10)
        r |= (v % 10) << shift;
    return r;
}

/* Binning of a readout mode: the low byte is the mode, the high byte the vertical factor of modes 3-5 and the
   factor of mode 10. */
static int binning(uint16_t readoutMode, int *hBin, int *vBin)
{
    int rm = readoutMode & 0xFF, n = readoutMode >> 8;
    if (n == 0) n = 1;
    if (rm < 3) *hBin = *vBin = rm + 1;
    else if (rm < 6) { *hBin = rm - 2; *vBin = n; }
    else if (rm < 9) *hBin = *vBin = rm - 5;
    else if (rm == 9) *hBin = *vBin = 9;
    else if (rm == 10) *hBin = *vBin = n;
    else return 0;
    return 1;
}

static double ccdADToC(double ad)
{
    double r = 10.0 / (MAX_AD / ad - 1.0);
    return 25.0 - 25.0 * log(r / 3.0) / log(2.57);
}

static uint16_t ccdCToAD(double t)
{
    double r = 3.0 * exp(log(2.57) * (25.0 - t) / 25.0);
    return (uint16_t)(MAX_AD / (10.0 / r + 1.0) + 0.5);
}

static uint16_t ambientCToAD(double t)
{
    double r = 3.0 * exp(log(7.791) * (25.0 - t) / 45.0);
    return (uint16_t)(MAX_AD / (3.0 / r + 1.0) + 0.5);
}

/* The CCD moves toward the setpoint while regulating and back to ambient otherwise. */
static void updateTemperature(void)
{
    double t = now(), step = (t - lastTempTime) * COOL_RATE;
    double target = regulation ? ccdADToC(setpointAD) : AMBIENT_C;
    lastTempTime = t;
    if (fabs(target - ccdTemp) <= step) ccdTemp = target;
    else ccdTemp += target > ccdTemp ? step : -step;
}

/* Light reaching an unbinned pixel, in A/D units per second: a checkerboard of 16-pixel squares over a ramp. */
static double flux(int x, int y)
{
    return 200.0 + 400.0 * (((x >> 4) + (y >> 4)) & 1) + x + y;
}

static double pixelValue(int col, int row, int hBin, int vBin)
{
    if (col >= SENSOR_W / hBin - OVERSCAN / hBin)
        return BIAS;
    double v = BIAS + DARK_RATE * integrated;
    if (exposure.openShutter == 1)
        v += flux(col * hBin, row * vBin) * hBin * vBin * integrated;
    return v > 65535.0 ? 65535.0 : v;
}

static void finishExposure(void)
{
    if (!exposing) return;
    double elapsed = now() - exposureStart;
    integrated = elapsed < exposureLength ? elapsed : exposureLength;
    exposing = 0;
    exposed = 1;
    shutterOpen = 0;
}

static short ccdInfo(uint16_t request, void *results)
{
    if (request == 0 || request == 1) {
        GetCCDInfoResults0 *r = results;
        int w = request == 0 ? SENSOR_W : 64, h = request == 0 ? SENSOR_H : 48;
        r->firmwareVersion = 0x0131;
        r->cameraType = CAMERA_TYPE;
        snprintf(r->name, sizeof r->name, request == 0 ? "SBIG STF-8300M" : "SBIG STF-8300M Tracking");
        r->readoutModes = request == 0 ? READOUT_MODES : 2;
        for (int m = 0; m < r->readoutModes; m++) {
            int hb, vb;
            binning((uint16_t)m, &hb, &vb);
            r->readoutInfo[m].mode = m;
            r->readoutInfo[m].width = w / hb;
            r->readoutInfo[m].height = h / vb;
            r->readoutInfo[m].gain = (uint16_t)packed(0.37);
            r->readoutInfo[m].pixelWidth = packed(5.4 * hb);
            r->readoutInfo[m].pixelHeight = packed(5.4 * vb);
        }
    } else if (request == 2) {
        GetCCDInfoResults2 *r = results;
        r->badColumns = 0;
        r->imagingABG = 1;
        memcpy(r->serialNumber, "SIM0001", 8);
    } else if (request == 3) {
        GetCCDInfoResults3 *r = results;
        r->adSize = 2;
        r->filterType = 0;
    } else if (request == 4 || request == 5) {
        GetCCDInfoResults4 *r = results;
        r->capabilitiesBits = request == 4 ? 0x0002 : 0x0004;
        r->dumpExtra = 0;
    } else
        return CE_BAD_PARAMETER;
    return CE_NO_ERROR;
}

static short readLine(const ReadoutLineParams *p, uint16_t *pixels, int subtract)
{
    int hb, vb;
    if (!readingOut) return CE_NO_EXPOSURE_IN_PROGRESS;
    if (p->ccd != 0 || !binning(p->readoutMode, &hb, &vb) || (p->pixelStart + p->pixelLength) * hb > SENSOR_W)
        return CE_BAD_PARAMETER;
    if (readoutLine >= readout.height) return CE_BAD_PARAMETER;
    int row = readout.top + readoutLine++;
    for (int i = 0; i < p->pixelLength; i++) {
        double v = pixelValue(p->pixelStart + i, row, hb, vb);
        /* subtract the dark line already in the buffer, keeping a pedestal of 100 */
        if (subtract) v = v - pixels[i] + 100.0;
        pixels[i] = (uint16_t)(v < 0 ? 0 : v > 65535.0 ? 65535.0 : v + 0.5);
    }
    return CE_NO_ERROR;
}

static short filterWheel(const CFWParams *p, CFWResults *r)
{
    double t = now();
    r->cfwModel = p->cfwModel;
    int slots = p->cfwModel == 8 ? 10 : 5;   /* CFW-10 has ten slots, the others five */
    if (p->cfwCommand == 4) {                /* OPEN_DEVICE */
        if (cfwModel) r->cfwError = 6;
        else if (p->cfwModel == 0) r->cfwError = 5;
        else { cfwModel = p->cfwModel; cfwPosition = cfwTarget = 1; cfwMoveEnd = t; }
    } else if (!cfwModel)
        r->cfwError = 7;                     /* DEVICE_NOT_OPEN */
    else if (p->cfwCommand == 5)             /* CLOSE_DEVICE */
        cfwModel = 0;
    else if (p->cfwCommand == 1) {           /* GOTO */
        if (p->cfwParam1 < 1 || p->cfwParam1 > (uint32_t)slots) r->cfwError = 2;
        else if (t < cfwMoveEnd) r->cfwError = 1;
        else {
            cfwMoveEnd = t + CFW_SLOT_TIME * fabs((double)p->cfwParam1 - cfwPosition);
            cfwTarget = p->cfwParam1;
        }
    } else if (p->cfwCommand == 0) {         /* QUERY */
        if (t >= cfwMoveEnd) cfwPosition = cfwTarget;
        r->cfwStatus = t < cfwMoveEnd ? 2 : 1;
        r->cfwPosition = t < cfwMoveEnd ? 0 : cfwPosition;
    } else if (p->cfwCommand == 3) {         /* GET_INFO */
        r->cfwResult1 = 0x0100;
        r->cfwResult2 = slots;
    } else
        r->cfwError = 2;                     /* BAD_COMMAND */
    return r->cfwError ? CE_CFW_ERROR : CE_NO_ERROR;
}

short SBIGUnivDrvCommand(short command, void *Params, void *Results)
{
    switch (command) {
    case CC_OPEN_DRIVER:
        if (driverOpen) return CE_DRIVER_NOT_CLOSED;
        driverOpen = 1;
        return CE_NO_ERROR;
    case CC_SET_DRIVER_HANDLE:
        if (!Params) return CE_BAD_PARAMETER;
        if (*(short *)Params == -1) { driverOpen = deviceOpen = linked = 0; return CE_NO_ERROR; }
        return *(short *)Params == 0 && driverOpen ? CE_NO_ERROR : CE_BAD_PARAMETER;
    case CC_GET_ERROR_STRING: {
        uint16_t n = *(uint16_t *)Params;
        if (n >= sizeof ERROR_NAMES / sizeof *ERROR_NAMES) return CE_BAD_PARAMETER;
        snprintf((char *)Results, 64, "%s", ERROR_NAMES[n]);
        return CE_NO_ERROR;
    }
    }

    if (!driverOpen) return CE_DRIVER_NOT_OPEN;
    switch (command) {
    case CC_GET_DRIVER_HANDLE:
        *(short *)Results = 0;
        return CE_NO_ERROR;
    case CC_CLOSE_DRIVER:
        driverOpen = deviceOpen = linked = 0;
        return CE_NO_ERROR;
    case CC_GET_DRIVER_INFO: {
        GetDriverInfoResults0 *r = Results;
        uint16_t request = *(uint16_t *)Params;
        if (request > 2) return CE_BAD_PARAMETER;
        r->version = 0x0475;
        snprintf(r->name, sizeof r->name, "SBIG driver stand-in");
        r->maxRequest = 2;
        return CE_NO_ERROR;
    }
    case CC_OPEN_DEVICE: {
        uint16_t type = ((OpenDeviceParams *)Params)->deviceType;
        if (deviceOpen) return CE_DEVICE_NOT_CLOSED;
        if (type < 0x7F00 || type == 0x7F01 || type > 0x7F05) return CE_DEVICE_NOT_FOUND;
        deviceOpen = 1;
        exposing = exposed = readingOut = 0;
        lastTempTime = now();
        return CE_NO_ERROR;
    }
    }

    if (!deviceOpen) return CE_DEVICE_NOT_OPEN;
    switch (command) {
    case CC_CLOSE_DEVICE:
        deviceOpen = linked = 0;
        return CE_NO_ERROR;
    case CC_ESTABLISH_LINK:
        linked = 1;
        *(uint16_t *)Results = CAMERA_TYPE;
        return CE_NO_ERROR;
    }

    if (!linked) return CE_CAMERA_NOT_FOUND;
    switch (command) {
    case CC_GET_CCD_INFO:
        return ccdInfo(*(uint16_t *)Params, Results);
    case CC_QUERY_TEMPERATURE_STATUS: {
        QueryTemperatureStatusResults *r = Results;
        updateTemperature();
        r->enabled = regulation;
        r->ccdSetpoint = setpointAD;
        r->ccdThermistor = ccdCToAD(ccdTemp);
        r->ambientThermistor = ambientCToAD(AMBIENT_C);
        double power = regulation ? (AMBIENT_C - ccdTemp) / 60.0 * 255.0 : 0.0;
        r->power = (uint16_t)(power < 0 ? 0 : power > 255 ? 255 : power + 0.5);
        return CE_NO_ERROR;
    }
    case CC_SET_TEMPERATURE_REGULATION: {
        SetTemperatureRegulationParams *p = Params;
        if (p->regulation > 1 || p->ccdSetpoint == 0 || p->ccdSetpoint >= MAX_AD) return CE_BAD_PARAMETER;
        updateTemperature();
        regulation = p->regulation;
        setpointAD = p->ccdSetpoint;
        return CE_NO_ERROR;
    }
    case CC_START_EXPOSURE2: {
        StartExposureParams2 *p = Params;
        int hb, vb;
        uint32_t t = p->exposureTime & 0x00FFFFFF;
        if (exposing) return CE_EXPOSURE_IN_PROGRESS;
        if (p->ccd != 0 || t == 0 || (p->openShutter != 1 && p->openShutter != 2) || !binning(p->readoutMode, &hb, &vb)
            || p->width == 0 || p->height == 0 || (p->left + p->width) * hb > SENSOR_W || (p->top + p->height) * vb > SENSOR_H)
            return CE_BAD_PARAMETER;
        exposure = *p;
        exposureLength = (p->exposureTime & 0x10000000) ? t / 1000.0 : t / 100.0;
        exposureStart = now();
        exposing = 1;
        exposed = readingOut = 0;
        shutterOpen = p->openShutter == 1;
        return CE_NO_ERROR;
    }
    case CC_END_EXPOSURE:
        finishExposure();
        return CE_NO_ERROR;
    case CC_QUERY_COMMAND_STATUS: {
        uint16_t which = *(uint16_t *)Params, *status = Results;
        double t = now();
        if (which == CC_START_EXPOSURE)
            *status = exposing ? (t - exposureStart < exposureLength ? 2 : 3) : 0;
        else if (which == CC_MISCELLANEOUS_CONTROL)
            *status = (fanOn ? 0x0100 : 0) | (shutterOpen ? 0 : 1 << 9);
        else if (which == CC_ACTIVATE_RELAY)
            *status = (t < relayEnd[0]) << 3 | (t < relayEnd[1]) << 2 | (t < relayEnd[2]) << 1 | (t < relayEnd[3]);
        else
            return CE_BAD_PARAMETER;
        return CE_NO_ERROR;
    }
    case CC_START_READOUT: {
        StartReadoutParams *p = Params;
        if (exposing) return CE_EXPOSURE_IN_PROGRESS;
        if (!exposed) return CE_NO_EXPOSURE_IN_PROGRESS;
        if (p->ccd != 0 || p->readoutMode != exposure.readoutMode || p->top + p->height > exposure.top + exposure.height)
            return CE_BAD_PARAMETER;
        readout = *p;
        readoutLine = 0;
        readingOut = 1;
        return CE_NO_ERROR;
    }
    case CC_READOUT_LINE:
    case CC_READ_SUBTRACT_LINE:
        return readLine(Params, Results, command == CC_READ_SUBTRACT_LINE);
    case CC_DUMP_LINES: {
        DumpLinesParams *p = Params;
        if (readingOut) readoutLine += p->lineLength;
        return CE_NO_ERROR;
    }
    case CC_END_READOUT:
        readingOut = 0;
        return CE_NO_ERROR;
    case CC_MISCELLANEOUS_CONTROL: {
        MiscellaneousControlParams *p = Params;
        if (p->shutterCommand > 3) return CE_BAD_PARAMETER;
        fanOn = p->fanEnable != 0;
        if (p->shutterCommand == 1) shutterOpen = 1;
        else if (p->shutterCommand >= 2) shutterOpen = 0;
        return CE_NO_ERROR;
    }
    case CC_ACTIVATE_RELAY: {
        ActivateRelayParams *p = Params;
        double t = now();
        relayEnd[0] = t + p->tXPlus / 100.0;
        relayEnd[1] = t + p->tXMinus / 100.0;
        relayEnd[2] = t + p->tYPlus / 100.0;
        relayEnd[3] = t + p->tYMinus / 100.0;
        return CE_NO_ERROR;
    }
    case CC_AO_TIP_TILT: {
        AOTipTiltParams *p = Params;
        if (p->xDeflection >= MAX_AD || p->yDeflection >= MAX_AD) return CE_AO_ERROR;
        aoX = p->xDeflection;
        aoY = p->yDeflection;
        return CE_NO_ERROR;
    }
    case CC_CFW:
        return filterWheel(Params, Results);
    }
    return CE_UNKNOWN_COMMAND;
}
