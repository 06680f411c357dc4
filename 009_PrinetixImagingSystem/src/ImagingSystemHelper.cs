using Prinetix.CameraLib;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Static helper that drives the control board over its serial port. Every command is a short
    /// ASCII frame ending in '#', and the board answers with a frame that also ends in '#'.
    /// </summary>
    public class ImagingSystemHelper
    {
        #region Constants

        private const int _ReadTimeout = 5000;
        private const int _FocusMaxTime = 12000;
        private const int _FilterWheelMaxTime = 12000;
        private const int _ApertureMaxTime = 5000;
        private static SerialPort serialPort;
        #endregion
        #region Serial Port MSP Commands

        #region Actions

        private const string _ErrorCode = "cerrox#";
        private const string _TurnOnUV = "d0020e#";
        private const string _TurnOnUVResp = "d1020e#";
        private const string _TurnOffUV = "d0021e#";
        private const string _TurnOffUVResp = "d1021e#";
        private const string _TurnOnWhiteLED = "d0030e#";
        private const string _TurnOnWhiteLEDResp = "d1030e#";
        private const string _TurnOffWhiteLED = "d0031e#";
        private const string _TurnOffWhiteLEDResp = "d1031e#";
        private const string _TurnOnBlueLED = "d0040e#";
        private const string _TurnOnBlueLEDResp = "d1040e#";
        private const string _TurnOffBlueLED = "d0041e#";
        private const string _TurnOffBlueLEDResp = "d1041e#";
        private const string _TurnOnEPIGreenLED = "d0070e#";
        private const string _TurnOnEPIGreenLEDResp = "d1070e#";
        private const string _TurnOffEPIGreenLED = "d0071e#";
        private const string _TurnOffEPIGreenLEDResp = "d1071e#";
        private const string _TurnOnEPIBlueLED = "d0080e#";
        private const string _TurnOnEPIBlueLEDResp = "d1080e#";
        private const string _TurnOffEPIBlueLED = "d0081e#";
        private const string _TurnOffEPIBlueLEDResp = "d1081e#";
        private const string _TurnOnEPIRedLED = "d0090e#";
        private const string _TurnOnEPIRedLEDResp = "d1090e#";
        private const string _TurnOffEPIRedLED = "d0091e#";
        private const string _TurnOffEPIRedLEDResp = "d1091e#";
        private const string _TurnOnFan = "d0050e#";
        private const string _TurnOnFanResp = "d1050e#";
        private const string _TurnOffFan = "d0051e#";
        private const string _TurnOffFanResp = "d1051e#";
        private const string _MoveFilterWheelCW = "a0000a#";
        private const string _MoveFilterWheelCCW = "a0000b#";

        private static DispatcherTimer uvLightTimer = new DispatcherTimer();
        private const string _GetFilterWheelPosition = "a0000c#";
        private const string _MoveFilterWheelHome = "a0000z#";
        private const string _MoveFilterWheelHomeResp = "a0006z";

        private const string _CheckDoorStatus = "d0010e#";

        private const string _FocusMoveHome = "b0000z#";
        private const string _FocusGetPosition = "b0000c#";
        private const string _FocusGetMaxPosition = "b0000d#";
        private const string _FocusSetHomePosition = "b0000e#";
        private const string _FocusGetSpeed = "b0000g#";
        private const string _FocusSetDefaultSpeed = "b0000h#";

        private const string _ApertureMoveHome = "c0000z#";
        private const string _ApertureGetPosition = "c0000c#";
        private const string _ApertureGetMaxPosition = "c0000d#";
        private const string _ApertureSetHomePosition = "c0000e#";
        private const string _ApertureGetSpeed = "c0000g#";
        private const string _ApertureSetDefaultSpeed = "c0000h#";

        private const int _MaxRetry = 3;

        #endregion



        #endregion
        #region Member Variables

        #endregion
        public static void SetCameraReadOutMode(ImageChannelSettings imageChannelSettings, Camera camera)
        {
            // Readout mode packs the vertical bin count into the high byte and keeps 0x0a in the
            // low byte. For example, 3 bins gives 0x30a (778). The 1-bin value is also the
            // default, used when no bin factor is selected or the count is outside 1 to 10.
            ushort readoutPort = 0x10a;//266
            if (imageChannelSettings.SelectedBinFactorType != null)
            {
                switch (imageChannelSettings.SelectedBinFactorType.VerticalBins)
                {
                    case 1:
                        readoutPort = 0x10a;//266
                        break;
                    case 2:
                        readoutPort = 0x20a;//522
                        break;
                    case 3:
                        readoutPort = 0x30a;//778
                        break;
                    case 4:
                        readoutPort = 0x40a;//1034
                        break;
                    case 5:
                        readoutPort = 0x50a;//1290
                        break;
                    case 6:
                        readoutPort = 0x60a;//1546
                        break;
                    case 7:
                        readoutPort = 0x70a;//1802
                        break;
                    case 8:
                        readoutPort = 0x80a;//2058
                        break;
                    case 9:
                        readoutPort = 0x90a;//2314
                        break;
                    case 10:
                        readoutPort = 0xa0a;//2570
                        break;
                }
            }
            // Set even when no case matched, so the camera always ends up in a defined mode.
            camera.ReadoutMode = readoutPort;
        }

        #region Private Method Calls
        /// <summary>
        /// Write a command to a Serial Port 
        /// </summary>
        public static string WriteSerialPort(string command, SerialPort serialPort, Dispatcher callingDispatcher = null)
        {
            // Sends one command and returns the reply up to, but not including, the '#'.
            // SerialPort.ReadTo removes the delimiter, which is why callers add "#" back before
            // comparing with the *Resp constants.
            string resp = "";
            string leftOver = "";
            // When the caller's dispatcher belongs to another thread, the whole exchange runs on
            // that thread through Invoke, so this call blocks until it has finished there.
            if (callingDispatcher != null && callingDispatcher.Thread != Thread.CurrentThread)
            {
                callingDispatcher.Invoke(new Action(() =>
                {
                    // The command is written once: a closed port, or a write or read that throws,
                    // ends the call with an empty reply, so a move is never sent twice.
                    while (serialPort.IsOpen)
                    {
                        try
                        {
                            if (serialPort.IsOpen)
                            {
                                // Both buffers are cleared first so that a late frame from an
                                // earlier command is not read as the reply to this one.
                                serialPort.DiscardInBuffer();
                                serialPort.DiscardOutBuffer();
                                serialPort.Write(command);
                                // A fixed 110 ms gap gives the board time to start answering
                                // before ReadTo begins waiting. ReadTo then waits up to the port's
                                // ReadTimeout.
                                Thread.Sleep(110);
                                resp = serialPort.ReadTo("#");
                                // Whatever arrived after the first '#' is drained and dropped, so
                                // the next command starts from an empty buffer.
                                leftOver = serialPort.ReadExisting();
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                }));
            }
            else
            {
                while (serialPort.IsOpen)
                {
                    try
                    {
                        if (serialPort.IsOpen)
                        {
                            serialPort.DiscardInBuffer();
                            serialPort.DiscardOutBuffer();
                            serialPort.Write(command);
                            Thread.Sleep(110);
                            resp = serialPort.ReadTo("#");
                            leftOver = serialPort.ReadExisting();
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Write a command to a Serial Port, but specify a delay before looking for a response
        /// </summary>
        public static string WriteSerialPort(string command, int iDelayTimeInMsec, SerialPort serialPort, Dispatcher callingDispatcher = null)
        {
            // Same exchange as the overload above, but it makes a single attempt and waits a
            // caller-chosen delay before reading. On a closed port or any exception it returns an
            // empty string.
            string resp = "";
            string leftOver = "";
            if (callingDispatcher != null && callingDispatcher.Thread != Thread.CurrentThread)
            {
                callingDispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (serialPort.IsOpen)
                        {
                            serialPort.DiscardInBuffer();
                            serialPort.DiscardOutBuffer();
                            serialPort.Write(command);
                            // The delay runs while the board carries out the command.
                            // TurnWhiteLEDOnOff relies on this to keep the LED lit for the blink
                            // duration.
                            Thread.Sleep(iDelayTimeInMsec);
                            resp = serialPort.ReadTo("#");
                            leftOver = serialPort.ReadExisting();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }));
            }
            else
            {

                try
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.DiscardInBuffer();
                        serialPort.DiscardOutBuffer();
                        serialPort.Write(command);
                        Thread.Sleep(iDelayTimeInMsec);
                        resp = serialPort.ReadTo("#");
                        leftOver = serialPort.ReadExisting();
                    }
                }
                catch (Exception)
                {

                }
            }
            return resp;
        }
        #endregion
        #region Public Method Calls

        #region Lighting

        /// <summary>
        /// Turn Off UV Light (Timer)
        /// </summary>
        private static void TurnOffUVLight(object sender, EventArgs e)
        {
            // Tick handler for the UV timer, so it runs on the dispatcher that owns uvLightTimer.
            // It uses the static serialPort that TurnOnSystemLighting stored.
            int iDelayTimeInMsec = 10;

            string resp = WriteSerialPort(ImagingSystemHelper._TurnOffUV, iDelayTimeInMsec, serialPort);
            // The timer stops only when the board confirms UV off. If it does not, the timer fires
            // again after another interval and retries.
            if (resp + "#" == ImagingSystemHelper._TurnOffUVResp)
            {
                uvLightTimer.Stop();
                // Each successful UV-on adds one Tick subscription, so each confirmed off removes
                // one to keep them balanced.
                uvLightTimer.Tick -= new EventHandler(TurnOffUVLight);
            }
            return;
        }

        /// <summary>
        /// Turn on system lighting 
        /// </summary>
        public static void TurnOnSystemLighting(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                // Stored for the UV auto-off callback, which has no settings object to read the
                // port from.
                serialPort = port;
                string lightingType = imageChannelSettings.SelectedLightType.DisplayName.ToLower();
                // Any light type whose name starts with "uv" is treated as the single UV source.
                // Matching is done on the lowercased display name.
                if (lightingType.StartsWith("uv"))
                {
                    lightingType = "uv";
                }
                // All lights are switched off first, so only the selected source is on afterwards.
                TurnOffAllSystemLighting(imageChannelSettings, callingDispatcher);

                string respS = "";
                int iDelayTimeInMsec = 10;
                switch (lightingType)
                {
                    case "uv":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnUV, iDelayTimeInMsec, port, callingDispatcher);
                        // The five-minute auto-off is armed only when the board confirms UV on. An
                        // unconfirmed on leaves no timer running.
                        if (respS + "#" == ImagingSystemHelper._TurnOnUVResp)
                        {
                            uvLightTimer.Tick += new EventHandler(TurnOffUVLight);
                            // DispatcherTimer.Start restarts the interval, so turning UV on again
                            // pushes the shutoff back to a full five minutes from now.
                            uvLightTimer.Interval = new TimeSpan(0, 5, 0);
                            uvLightTimer.Start();
                        }
                        // Blocks for the configured UV delay after the command, whether or not it
                        // was confirmed.
                        Thread.Sleep(imageChannelSettings.Owner.SysConfigSettings.UVLightDelayMs);
                        break;
                    case "white led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnWhiteLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "blue led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi red led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnEPIRedLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi green led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnEPIGreenLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi blue led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOnEPIBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    // Light names that match no case send nothing.
                    default:
                        break;

                }
            }
        }

        /// <summary>
        /// Turn off system lighting 
        /// </summary>
        public static void TurnOffSystemLighting(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Switches off only the currently selected source. The other sources keep their state.
            if (imageChannelSettings != null && imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                string lightingType = imageChannelSettings.SelectedLightType.DisplayName.ToLower();
                if (lightingType.StartsWith("uv"))
                {
                    lightingType = "uv";
                }
                string respS = "";
                int iDelayTimeInMsec = 10;
                switch (lightingType)
                {
                    case "uv":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffUV, iDelayTimeInMsec, port, callingDispatcher);
                        // The auto-off timer is cleared only on a confirmed off.
                        if (respS + "#" == ImagingSystemHelper._TurnOffUVResp)
                        {
                            uvLightTimer.Stop();
                            uvLightTimer.Tick -= new EventHandler(TurnOffUVLight);
                        }
                        break;
                    case "white led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffWhiteLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "blue led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi red led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIRedLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi green led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIGreenLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    case "epi blue led":
                        respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                        break;
                    default:
                        break;

                }
            }

        }

        /// <summary>
        /// Turn off all system imaging lighting 
        /// </summary>
        public static void TurnOffAllSystemLighting(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            string respS = "";
            // Sends every off command in turn. Only the UV reply is checked, because only UV has a
            // timer to clear.
            if (imageChannelSettings != null && imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                int iDelayTimeInMsec = 10;
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffUV, iDelayTimeInMsec, port, callingDispatcher);
                if (respS + "#" == ImagingSystemHelper._TurnOffUVResp)
                {
                    uvLightTimer.Stop();
                    uvLightTimer.Tick -= new EventHandler(TurnOffUVLight);
                }
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffWhiteLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIRedLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIGreenLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIBlueLED, iDelayTimeInMsec, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Turn off all system imaging lighting 
        /// </summary>
        public static void TurnOffAllSystemLighting(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            string respS = "";
            // Same sequence as the settings-based overload, taking the system view model directly.
            if (imagingSystem != null && imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                int iDelayTimeInMsec = 10;
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffUV, iDelayTimeInMsec, port, callingDispatcher);
                if (respS + "#" == ImagingSystemHelper._TurnOffUVResp)
                {
                    uvLightTimer.Stop();
                    uvLightTimer.Tick -= new EventHandler(TurnOffUVLight);
                }
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffWhiteLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffBlueLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIRedLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIGreenLED, iDelayTimeInMsec, port, callingDispatcher);
                respS = WriteSerialPort(ImagingSystemHelper._TurnOffEPIBlueLED, iDelayTimeInMsec, port, callingDispatcher);
            }
        }

        #endregion

        #region Fan

        /// <summary>
        /// Turn on system fan 
        /// </summary>
        public static void TurnOnSystemFan(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                // The reply is read and discarded.
                WriteSerialPort(ImagingSystemHelper._TurnOnFan, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Turn on off system fan 
        /// </summary>
        public static void TurnOffSystemFan(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                WriteSerialPort(ImagingSystemHelper._TurnOffFan, port, callingDispatcher);
            }
        }

        #endregion

        #region Filter Wheel

        /// <summary>
        /// Move filter wheel
        /// </summary>
        public static void MoveFilterWheel(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Moves the six-slot wheel to the selected emission filter by the shorter way round.
            // It steps one slot per command and allows 2 s per step.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                int iPosition = 0;
                int numOfMoves = 0;
                int currentPosition = 0;
                string msmCommand = "";
                bool setMoveExtraTime = false;
                //// Get Position
                currentPosition = ImagingSystemHelper.GetFilterWheelPosition(imageChannelSettings, callingDispatcher);
                // Filter positions are 1-based in settings, while the wheel reports a 0-based
                // slot.
                iPosition = imageChannelSettings.SelectedEmissionFilter.Position - 1;
                imageChannelSettings.Owner.LogMessage(string.Format("Filter Wheel Position: Current: {0} / Destination: {1}", currentPosition, iPosition));
                // Both distances are taken modulo 6, with 6 added first to keep the operand
                // non-negative. Example: current 5, destination 0 gives 1 one way and 5 the other,
                // so one CCW step is used.
                int iNegativeMoves = (iPosition - currentPosition + 6) % 6;
                int iPositiveMoves = (currentPosition - iPosition + 6) % 6;
                // On a tie, for example 3 and 3, the CW branch is taken. When the wheel is already
                // at the destination, both counts are 0 and nothing is sent.
                if (iPositiveMoves > iNegativeMoves)
                {
                    msmCommand = _MoveFilterWheelCCW;
                    numOfMoves = iNegativeMoves;
                }
                else
                {
                    msmCommand = _MoveFilterWheelCW;
                    numOfMoves = iPositiveMoves;
                }

                // Each command moves one slot. The 2 s sleep lets the slot finish before the next
                // command.
                for (int i = 0; i < numOfMoves; i++)
                {
                    ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
                    Thread.Sleep(2000);
                    setMoveExtraTime = true;
                }
                // The position is read again only if the wheel actually moved. Otherwise the first
                // reading is logged.
                if (setMoveExtraTime)
                {
                    currentPosition = ImagingSystemHelper.GetFilterWheelPosition(imageChannelSettings, callingDispatcher);
                }
                imageChannelSettings.Owner.LogMessage(string.Format("Filter Wheel Position: {0}", currentPosition));
            }
        }

        /// <summary>
        /// Move filter wheel clockwise
        /// </summary>
        public static void MoveFilterWheelClockwise(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._MoveFilterWheelCW, port, callingDispatcher);
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Move filter wheel counterclockwise
        /// </summary>
        public static void MoveFilterWheelCounterclockwise(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._MoveFilterWheelCCW, port, callingDispatcher);
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Gets Filter Wheel Position
        /// </summary>
        public static int GetFilterWheelPosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Returns -1 when there is no board, the reply is malformed, or parsing fails. Callers
            // can then tell "unknown" apart from slot 0.
            int iCurrPosition = -1;

            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string resp = "";

                try
                {
                    //// Get position of wheel
                    resp = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._GetFilterWheelPosition, serialPort, callingDispatcher);

                    // The expected reply is six characters with hex digits in positions 1 to 4.
                    // For example, a reply whose middle is "0003" gives 3. A non-hex middle throws
                    // a FormatException, which is caught and leaves -1.
                    if (!string.IsNullOrEmpty(resp) && resp.Contains('c') && resp.Length == 6)
                    {
                        string hexStr = resp.Substring(1, 4);
                        iCurrPosition = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception)
                {

                }
            }

            //// Return
            return iCurrPosition;
        }

        /// <summary>
        /// Gets Filter Wheel Position
        /// </summary>
        public static int GetFilterWheelPosition(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Same parsing and -1 default as the settings-based overload.
            int resp = -1;

            if (imagingSystem.HasControllerBoard)
            {
                SerialPort serialPort = imagingSystem.ControlBoardSerialPort;
                string respS = "";

                try
                {
                    //// Get position of wheel
                    respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._GetFilterWheelPosition, serialPort, callingDispatcher);

                    if (!string.IsNullOrEmpty(respS) && respS.Contains('c') && respS.Length == 6)
                    {
                        string hexStr = respS.Substring(1, 4);
                        resp = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception)
                {

                }
            }

            //// Return
            return resp;
        }

        /// <summary>
        /// Move filter wheel to home position
        /// </summary>
        public static void MoveFilterWheelToHomePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort port = imageChannelSettings.Owner.ControlBoardSerialPort;
                string respS = "";
                bool bLoop = true;
                // The timeout is raised to the wheel's maximum travel time, so each ReadTo can
                // wait out a full homing run.
                port.ReadTimeout = ImagingSystemHelper._FilterWheelMaxTime;
                try
                {
                    while (bLoop && port.IsOpen)
                    {
                        //// Send command to move filter wheel
                        respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._MoveFilterWheelHome, port, callingDispatcher);

                        // An empty reply, which is what the single-shot write returns after a
                        // failure, resends the home command. The outer loop repeats until some reply
                        // arrives, or the port is closed.
                        if (!string.IsNullOrEmpty(respS))
                        {
                            // Intermediate frames are read and ignored until the home-done reply
                            // appears. The comparison ignores case and has no '#' because ReadTo
                            // strips it. A ReadTo timeout inside this loop is not caught here.
                            while (true)
                            {
                                if (string.Equals(respS, ImagingSystemHelper._MoveFilterWheelHomeResp, StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                    respS = port.ReadTo("#");
                                }
                            }
                            bLoop = false;
                        }
                    }
                }
                finally
                {
                    // The normal 5 s timeout is restored, also after a read timeout, so later
                    // commands do not wait the long homing timeout.
                    port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
                }
            }
        }

        /// <summary>
        /// Move filter wheel to home position
        /// </summary>
        public static void MoveFilterWheelToHomePosition(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                // Here the long timeout covers only the first reply to the home command. No later
                // frames are awaited.
                port.ReadTimeout = ImagingSystemHelper._FilterWheelMaxTime;

                //// Send command to move filter wheel home
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._MoveFilterWheelHome, port, callingDispatcher);
                port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
            }
        }

        #endregion

        #region Door Status
        /// <summary>
        /// Checks the door status for the instrument system 
        /// </summary>
        public static bool IsDoorOpen(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Any reply other than the two door codes, including an empty one, reports the door as
            // closed.
            bool isDoorOpen = false;
            if (imagingSystem.HasControllerBoard)
            {
                var serialPort = imagingSystem.ControlBoardSerialPort;
                string resp = "";
                resp = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._CheckDoorStatus, serialPort, callingDispatcher);
                if (resp.Contains("d1010e"))
                {
                    isDoorOpen = true;
                }
                else if (resp.Contains("d1011e"))
                {
                    isDoorOpen = false;
                }
            }
            return isDoorOpen;
        }

        /// <summary>
        /// Checks the door status for the instrument system 
        /// </summary>
        public static bool IsDoorOpen(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Same reply mapping as the view-model overload: unknown or empty means closed.
            bool isDoorOpen = false;
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string resp = "";
                resp = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._CheckDoorStatus, serialPort, callingDispatcher);
                if (resp.Contains("d1010e"))
                {
                    isDoorOpen = true;
                }
                else if (resp.Contains("d1011e"))
                {
                    isDoorOpen = false;
                }
            }
            return isDoorOpen;
        }
        #endregion

        #region Focus Motor

        /// <summary>
        /// Move focus motor to home position
        /// </summary>
        public static void MoveFocusMotorToHomePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                //// Send command to move home
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusMoveHome, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Move focus motor clockwise.
        /// </summary>
        public static void MoveFocusMotorClockwise(int iNumOfSteps, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Sends a relative clockwise move and blocks until the estimated move time has passed.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;

                //// Determine max position of focus motor
                int iMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(imageChannelSettings, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                // Pads the step count to at least four hex digits. Example: 26 steps is "1A",
                // giving a width of 2 + (4 - 2) = 4, so "001A" and the command "b001Aa#". Counts
                // needing more than four digits keep their full length.
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("b{0}a#", fNumOfSteps);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be FocusMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._FocusMaxTime / iMaxPosition)) + 500 : ImagingSystemHelper._FocusMaxTime + 500;

                // Set Timeout to Prevent actions from being executed before the focus finishes     
                port.ReadTimeout = iMoveTime_ms;

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
                // The normal timeout is restored before sleeping. The sleep, not the reply, is
                // what holds callers until the move ends.
                port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Move focus motor clockwise
        /// </summary>
        public static void MoveFocusMotorClockwise(int iNumOfSteps, BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Same command format and timing as the settings-based clockwise overload.
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;

                //// Determine max position of focus motor
                int iMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(imagingSystem, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("b{0}a#", fNumOfSteps);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be FocusMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._FocusMaxTime / iMaxPosition)) + 500 : ImagingSystemHelper._FocusMaxTime + 500;

                // Set Timeout to Prevent actions from being executed before the focus finishes     
                port.ReadTimeout = iMoveTime_ms;

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
                port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Move focus motor counterclockwise
        /// </summary>
        public static void MoveFocusMotorCounterclockwise(int iNumOfSteps, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Identical to the clockwise move except for the trailing 'b' direction code.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;

                //// Determine max position of focus motor
                int iMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(imageChannelSettings, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("b{0}b#", fNumOfSteps);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be FocusMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._FocusMaxTime / iMaxPosition)) + 500 : ImagingSystemHelper._FocusMaxTime + 500;

                // Set Timeout to Prevent actions from being executed before the focus finishes     
                port.ReadTimeout = iMoveTime_ms;

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
                port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Move focus motor counterclockwise
        /// </summary>
        public static void MoveFocusMotorCounterclockwise(int iNumOfSteps, BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Identical to the clockwise move except for the trailing 'b' direction code.
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;

                //// Determine max position of focus motor
                int iMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(imagingSystem, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("b{0}b#", fNumOfSteps);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be FocusMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._FocusMaxTime / iMaxPosition)) + 500 : ImagingSystemHelper._FocusMaxTime + 500;

                // Set Timeout to Prevent actions from being executed before the focus finishes     
                port.ReadTimeout = iMoveTime_ms;

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
                port.ReadTimeout = ImagingSystemHelper._ReadTimeout;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Check the focus motor position
        /// in number of steps from home position.
        /// </summary>
        public static int GetFocusMotorPosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Returns 0 on a bad reply, so a failed query cannot be told apart from the home
            // position. A parse failure is shown to the user in a message box.
            int iCurrPosition = 0;

            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string resp = "";

                try
                {
                    //// Get position of motor
                    resp = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusGetPosition, serialPort, callingDispatcher);

                    if (!string.IsNullOrEmpty(resp) && resp.Contains('c') && resp.Length == 6)
                    {
                        string hexStr = resp.Substring(1, 4);
                        iCurrPosition = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Error in \"GetFocusMotorPosition\": {0}", ex.Message));
                }
            }
            return iCurrPosition;
        }

        /// <summary>
        /// Check the focus motor position
        /// in number of steps from home position.
        /// </summary>
        public static int GetFocusMotorPosition(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Same parsing and 0 default as the settings-based overload.
            int iCurrPosition = 0;

            if (imagingSystem.HasControllerBoard)
            {
                SerialPort serialPort = imagingSystem.ControlBoardSerialPort;
                string resp = "";

                try
                {
                    //// Get position of motor
                    resp = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusGetPosition, serialPort, callingDispatcher);

                    if (!string.IsNullOrEmpty(resp) && resp.Contains('c') && resp.Length == 6)
                    {
                        string hexStr = resp.Substring(1, 4);
                        iCurrPosition = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Error in \"GetFocusMotorPosition\": {0}", ex.Message));
                }
            }
            return iCurrPosition;
        }

        /// <summary>
        /// Gets the number of steps that it takes the focus motor
        /// to reach its max distance from home position.
        /// </summary>
        public static int GetFocusMotorMaxPosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // The max-position reply is recognised by a 'd' rather than a 'c'. A bad or missing
            // reply returns 0, and a move then waits the full travel time.
            int resp = 0;

            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string respS = "";

                try
                {
                    //// Get max position of focus motor
                    respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusGetMaxPosition, serialPort, callingDispatcher);

                    if (!string.IsNullOrEmpty(respS) && respS.Contains('d') && respS.Length == 6)
                    {
                        string hexStr = respS.Substring(1, 4);
                        resp = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception)
                {

                }
            }
            return resp;
        }

        /// <summary>
        /// Gets the number of steps that it takes the focus motor
        /// to reach its max distance from home position.
        /// </summary>
        public static int GetFocusMotorMaxPosition(BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            // Same parsing and 0 default as the settings-based overload.
            int resp = 0;

            if (imagingSystem.HasControllerBoard)
            {
                SerialPort serialPort = imagingSystem.ControlBoardSerialPort;
                string respS = "";

                try
                {
                    //// Get max position of focus motor
                    respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusGetMaxPosition, serialPort, callingDispatcher);

                    if (!string.IsNullOrEmpty(respS) && respS.Contains('d') && respS.Length == 6)
                    {
                        string hexStr = respS.Substring(1, 4);
                        resp = Convert.ToInt32(hexStr, 16);
                    }
                }
                catch (Exception)
                {

                }
            }
            return resp;
        }

        /// <summary>
        /// Sets focus motor home position at the current position
        /// </summary>
        public static void SetFocusMotorHomePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                //// Send command to set home
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._FocusSetHomePosition, serialPort, callingDispatcher);
            }
        }

        /// <summary>
        /// Moves the focus motor to the position indicated in param
        /// IPosition - is the destination position (based on a scale of 0 - 79 assuming the IFocusMaxPosition = 79)
        /// HomePosition is not set (0) - Home position is the very first intake of the focus motor and is the first position on the bottom left side
        /// </summary>
        public static void MoveFocusMotorToPosition(int iDestPosition, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Moving down overshoots by four steps and then comes back up, so the final approach
            // is always clockwise.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                int iNumOfSteps = 0;

                //// Check the current position
                int iCurrPosition = ImagingSystemHelper.GetFocusMotorPosition(imageChannelSettings, callingDispatcher);

                //// If dest pos = current pos, then do nothing
                if (iDestPosition == iCurrPosition)
                {
                    return;
                }

                //// Check if Dest pos > max position, if so, use max pos as dest pos 
                int iMaxPosition = ImagingSystemHelper.GetFocusMotorMaxPosition(imageChannelSettings, callingDispatcher);
                // Destinations above the reported maximum are clamped. Negative destinations are
                // not clamped here.
                if (iDestPosition > iMaxPosition)
                {
                    iDestPosition = iMaxPosition;
                }

                //// If dest pos > current pos, move positive direction
                if (iDestPosition > iCurrPosition)
                {
                    iNumOfSteps = iDestPosition - iCurrPosition;

                    //// Send command to move focus
                    MoveFocusMotorClockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);
                }
                else //// If dest pos < current pos, move negative direction
                {
                    bool bShortenedBeforeHome = false;
                    int iBacklash_Step = 4;

                    // Example: current 20, destination 10 gives 14 steps down to 6, then 4 steps
                    // up to 10.
                    iNumOfSteps = iCurrPosition - iDestPosition + iBacklash_Step;
                    // When the overshoot would pass home, the move is limited to reaching home and
                    // the backlash return is dropped. Example: current 10, destination 3 gives 11
                    // steps, which becomes 10.
                    if (iNumOfSteps - iCurrPosition > 0)
                    {
                        iNumOfSteps = iCurrPosition;
                        iBacklash_Step = 0;
                    }
                    // A move that would end exactly at home is shortened by one step. Example: the
                    // 10 above becomes 9, stopping at 1.
                    if (iCurrPosition - iNumOfSteps == 0)
                    {
                        iNumOfSteps--;
                        bShortenedBeforeHome = true;
                    }

                    //// Send command to move focus
                    MoveFocusMotorCounterclockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);

                    // The position is read back after the downward move. The backlash return below
                    // uses the fixed step count, not this reading.
                    iCurrPosition = ImagingSystemHelper.GetFocusMotorPosition(imageChannelSettings, callingDispatcher);

                    // Move motor clockwise to take up backlash steps
                    if (iBacklash_Step != 0)
                    {
                        iNumOfSteps = iBacklash_Step;
                        // Once the downward move was shortened by one, the return move is also
                        // shortened by one.
                        if (bShortenedBeforeHome)
                        {
                            iNumOfSteps--;
                            bShortenedBeforeHome = false;
                        }
                        MoveFocusMotorClockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);
                    }
                }
            }
        }
        #endregion

        #region Aperture Motor

        /// <summary>
        /// Move aperture motor to home position
        /// </summary>
        public static void MoveApertureToHomePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // The reply is read and not checked.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                string respS = "";

                //// Send command to move home
                respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._ApertureMoveHome, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Move aperture motor clockwise.
        /// </summary>
        public static void MoveApertureClockwise(int iNumOfSteps, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;

                //// Determine max position of aperture motor
                int iMaxPosition = ImagingSystemHelper.GetApertureMaxPosition(imageChannelSettings, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("c{0}a#", fNumOfSteps);

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be ApertureMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._ApertureMaxTime / iMaxPosition)) : ImagingSystemHelper._ApertureMaxTime;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Move aperture motor counterclockwise
        /// </summary>
        public static void MoveApertureCounterclockwise(int iNumOfSteps, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;

                //// Determine max position of aperture motor
                int iMaxPosition = ImagingSystemHelper.GetApertureMaxPosition(imageChannelSettings, callingDispatcher);

                //// Convert steps in Hex
                string iNumOfSteps_Hex = iNumOfSteps.ToString("X");
                int iNumOfStepsHexLength = iNumOfSteps.ToString("X").Length + (4 - iNumOfSteps_Hex.Length);

                //// Create function command       
                string fNumOfSteps = iNumOfSteps.ToString("X" + iNumOfStepsHexLength.ToString());
                string msmCommand = string.Format("c{0}b#", fNumOfSteps);

                //// Send command to control board
                ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);

                /// Determine time it will take to move to position 
                /// The total time it take the stepper motor to reach its 
                /// max position will be ApertureMaxTime milliseconds long
                int iMoveTime_ms = iMaxPosition > 0 ? (iNumOfSteps * (ImagingSystemHelper._ApertureMaxTime / iMaxPosition)) : ImagingSystemHelper._ApertureMaxTime;
                Thread.Sleep(iMoveTime_ms);
            }
        }

        /// <summary>
        /// Check the aperture motor position
        /// in number of steps from home position.
        /// </summary>
        public static int GetAperturePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // There is no try/catch here. A non-hex middle in a six-character reply throws to the
            // caller. A bad reply returns 0.
            int resp = 0;

            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string respS = "";

                //// Get position of motor
                respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._ApertureGetPosition, serialPort, callingDispatcher);

                if (!string.IsNullOrEmpty(respS) && respS.Contains('c') && respS.Length == 6)
                {
                    string hexStr = respS.Substring(1, 4);
                    resp = Convert.ToInt32(hexStr, 16);
                }
            }
            return resp;
        }

        /// <summary>
        /// Gets the number of steps that it takes the aperture motor
        /// to reach its max distance from home position.
        /// </summary>
        public static int GetApertureMaxPosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // There is no try/catch here. The reply is recognised by 'd'. Anything else returns 0.
            int resp = 0;

            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                SerialPort serialPort = imageChannelSettings.Owner.ControlBoardSerialPort;
                string respS = "";

                //// Get max position of aperture motor
                respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._ApertureGetMaxPosition, serialPort, callingDispatcher);

                if (!string.IsNullOrEmpty(respS) && respS.Contains('d') && respS.Length == 6)
                {
                    string hexStr = respS.Substring(1, 4);
                    resp = Convert.ToInt32(hexStr, 16);
                }
            }
            return resp;
        }

        /// <summary>
        /// Sets aperture motor home position at the current position
        /// </summary>
        public static void SetApertureMotorHomePosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                // The reply is read and not checked.
                string respS = "";

                //// Send command to set home
                respS = ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._ApertureSetHomePosition, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Moves the aperture motor to the position indicated in param
        /// IPosition - is the destination position (based on a scale of 0 - 79 assuming the IFocusMaxPosition = 79)
        /// HomePosition is not set (0) - Home position is the very first intake of the focus motor and is the first position on the bottom left side
        /// </summary>
        public static void MoveApertureMotorToPosition(int iDestPosition, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Unlike the focus move, there is no backlash step. The only special cases are the two
            // ends of travel.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                int iNumOfSteps = 0;

                //// Check the current position
                int iCurrPosition = ImagingSystemHelper.GetAperturePosition(imageChannelSettings, callingDispatcher);

                //// If dest pos = current pos, then do nothing
                if (iDestPosition == iCurrPosition)
                {
                    return;
                }

                //// Check if Dest pos > max position, if so, use max pos as dest pos 
                int iMaxPosition = ImagingSystemHelper.GetApertureMaxPosition(imageChannelSettings, callingDispatcher);
                if (iDestPosition > iMaxPosition)
                {
                    iDestPosition = iMaxPosition;
                }

                //// If dest pos > current pos, move positive direction
                if (iDestPosition > iCurrPosition)
                {
                    iNumOfSteps = iDestPosition - iCurrPosition;

                    //// Going Up normally
                    if (iCurrPosition + iNumOfSteps == iMaxPosition)
                    {
                        iNumOfSteps++;
                    }

                    //// Send command to move aperture
                    MoveApertureClockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);
                }
                else //// If dest pos < current pos, move negative direction
                {
                    iNumOfSteps = (iCurrPosition - iDestPosition);

                    //// Going down normally
                    if (iNumOfSteps - iCurrPosition > 0)
                    {
                        iNumOfSteps = iCurrPosition;
                    }
                    else if (iNumOfSteps - iCurrPosition == 0)
                    {
                        iNumOfSteps--;
                    }

                    //// Send command to move aperture
                    MoveApertureCounterclockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);
                }
            }
        }

        /// <summary>
        /// Moves the aperture motor up to the focus motor's max position
        /// </summary>
        public static void MoveApertureToChemiPosition(ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // The target is the value returned by the aperture max-position query. A reply of 0,
            // or one below the current position, moves nothing.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                int iNumOfSteps = 0;

                //// Check the current position
                int iCurrPosition = ImagingSystemHelper.GetAperturePosition(imageChannelSettings, callingDispatcher);

                //// Set position to max
                int iMaxPosition = ImagingSystemHelper.GetApertureMaxPosition(imageChannelSettings, callingDispatcher);

                //// If dest pos = current pos, then do nothing
                if (iCurrPosition >= iMaxPosition)
                {
                    return;
                }

                //// Move
                iNumOfSteps = iMaxPosition - iCurrPosition;
                MoveApertureClockwise(iNumOfSteps, imageChannelSettings, callingDispatcher);
            }
        }

        #endregion

        #region LED Luminance

        /// <summary>
        /// Changes LED Luminance accordingly  
        /// </summary>
        public static void SetLEDLuminance(string luminanceValue, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                string resp = "";
                // The luminance string is inserted into the frame exactly as given, with no
                // padding or checks. The caller must supply the digit form the board expects.
                string msmCommand = string.Format("g01{0}h#", luminanceValue);
                resp = ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Changes LED Luminance accordingly  
        /// </summary>
        public static void SetLEDLuminance(string luminanceValue, BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            if (imagingSystem.HasControllerBoard)
            {
                var port = imagingSystem.ControlBoardSerialPort;
                string resp = "";
                // Same frame format as the settings-based overload.
                string msmCommand = string.Format("g01{0}h#", luminanceValue);
                resp = ImagingSystemHelper.WriteSerialPort(msmCommand, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Tunr on and off white LED (using for leveling)
        /// </summary>
        public static void TurnWhiteLEDOnOff(int iBlinkDuration, ImageChannelSettings imageChannelSettings, Dispatcher callingDispatcher = null)
        {
            // Blinks the white LED. The blink duration is used as the wait after the on command,
            // so the LED stays lit at least that long before the off command is sent.
            if (imageChannelSettings.Owner.HasControllerBoard)
            {
                var port = imageChannelSettings.Owner.ControlBoardSerialPort;
                //// Note, iDelayTimeInMsecs is set to 0, just because we are not going to look for a resp
                //// Then write turn off
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._TurnOnWhiteLED, iBlinkDuration, port, callingDispatcher);
                // A delay of 0 means the off reply is read straight away.
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._TurnOffWhiteLED, 0, port, callingDispatcher);
            }
        }

        /// <summary>
        /// Tunr on and off white LED (using for leveling)
        /// </summary>
        public static void TurnWhiteLEDOnOff(int iBlinkDuration, BaseImagingSystemViewModel imageSystem, Dispatcher callingDispatcher = null)
        {
            if (imageSystem.HasControllerBoard)
            {
                var port = imageSystem.ControlBoardSerialPort;
                //// Note, iDelayTimeInMsecs is set to 0, just because we are not going to look for a resp
                //// Then write turn off
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._TurnOnWhiteLED, iBlinkDuration, port, callingDispatcher);
                // A delay of 0 means the off reply is read straight away.
                ImagingSystemHelper.WriteSerialPort(ImagingSystemHelper._TurnOffWhiteLED, 0, port, callingDispatcher);
            }
        }

        #endregion

        #endregion
    }
}
