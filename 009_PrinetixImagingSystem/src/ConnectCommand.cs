/*
 * Connects to the hardware. If a controller board is present, it first reopens the controller
 * serial port, doing so on the calling dispatcher's thread when DoTask runs elsewhere. It then
 * opens the USB camera driver, links to the camera, reads its CCD info into the log, and records
 * one temperature reading for the properties to expose. A failure to open the port is only logged,
 * while any exception from the camera calls leaves DoTask. The simulated path only logs and waits.
 */
using System;
using System.Linq;
using System.IO.Ports;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using System.Windows.Threading;
using System.Threading;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;
using Prinetix.Imaging.Processing;

namespace Prinetix.ImagingSystem
{
    public class ConnectCommand : BaseCommand
    {
        private Dispatcher _CallingDispatcher;
        private Camera _Camera;
        private SerialPort _ControllerPort;
        /// <summary>
        /// Settable until DoTask runs; when false, the serial port is never touched.
        /// </summary>
        private bool _hasControllerBoard;

        /// <summary>
        /// Filled from a single query at the end of DoTask; until then they hold their defaults of
        /// false and 0.
        /// </summary>
        private bool _IsTempRegulationEnabled;
        private double _SetpointTempDegC;
        private double _MeasuredTempDegC;
        private double _PercentPowerApplied;

        public bool HasControllerBoard
        {
            get { return (_hasControllerBoard);}
            set { _hasControllerBoard = value; }
        }

        public bool IsTempRegulationEnabled
        {
            get { return (_IsTempRegulationEnabled); }
        }

        public double SetpointTempDegC
        {
            get { return (_SetpointTempDegC); }
        }

        public double MeasuredTempDegC
        {
            get { return (_MeasuredTempDegC); }            
        }

        public double PercentPowerApplied
        {
            get { return (_PercentPowerApplied); }
        }

        public ConnectCommand(Dispatcher callingDispatcher, Camera camera, SerialPort controllerPort, bool hasControllerBoard)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ControllerPort = controllerPort;
            _hasControllerBoard = hasControllerBoard;

            // Sets the inherited TimeOut for this command to 10000.
            TimeOut = 10000;
        }

        protected override void DoTask()
        {
            if (_hasControllerBoard)
            {
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Opening controller board USB serial port...");
                }

                // The port is closed and reopened through the dispatcher, so Open runs on the
                // dispatcher's thread whenever the command runs on another one.
                if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                {
                    _CallingDispatcher.Invoke((Action)(delegate()
                    {
                        // A port that is already open is closed first, so every connect starts
                        // from a fresh Open.
                        if (_ControllerPort.IsOpen)
                            _ControllerPort.Close();

                        try
                        {
                            // Errors from Open are caught and logged, so the camera connection
                            // below still runs.
                            _ControllerPort.Open();
                        }
                        catch
                        {
                            if (_OwningMediator.Logger != null)
                                _OwningMediator.Logger.LogMessage("Error open controller board USB serial port...");
                        }
                    }));
                }
                else
                {
                    if (_ControllerPort.IsOpen)
                        _ControllerPort.Close();

                    try
                    {
                        _ControllerPort.Open();
                    }
                    catch
                    {
                        if (_OwningMediator.Logger != null)
                            _OwningMediator.Logger.LogMessage("Error open controller board USB serial port...");
                    }
                }

                // Checks the outcome of the Open attempt. Buffers are discarded only on a port
                // that actually opened, which drops any bytes left over from before the reconnect.
                if (_ControllerPort.IsOpen)
                {
                    if (_OwningMediator.Logger != null)
                        _OwningMediator.Logger.LogMessage("Successfully opened controller board USB serial port.");

                    _ControllerPort.DiscardOutBuffer();
                    _ControllerPort.DiscardInBuffer();
                }
                else
                {
                    if (_OwningMediator.Logger != null)
                        _OwningMediator.Logger.LogMessage("Error open controller board USB serial port.");
                }
            }

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Opening driver...");
            }
            // The camera steps run in this order: driver, link, then CCD info. Exceptions here are
            // not caught, so a failure stops DoTask before the temperature query.
            _Camera.OpenDriver(SBIG_DEVICE_TYPE.DEV_USB);

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Establishing link to camera...");
            }
            _Camera.EstablishLink();

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Getting CCD Info from camera...");
            }
            _Camera.GetCCDInfo();

            // display info to log
            string camInfo;
            _Camera.GetFormattedCameraInfo(out camInfo);

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("==============================================================================================================");
                _OwningMediator.Logger.LogMessage(" Successfully connected to camera.");
                _OwningMediator.Logger.LogMessage(camInfo);
                _OwningMediator.Logger.LogMessage("==============================================================================================================");
            }

            // The one reading stored for the temperature properties.
            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);

            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(String.Format("Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                    _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }
        }

        /// <summary>
        /// Touches neither the port nor the camera, so the temperature properties keep their
        /// defaults after a simulated connect.
        /// </summary>
        protected override void SimulateDoTask()
        {
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("SIMULATION: Connecting to imaging system...");
            }

            // The one-second sleep stands in for the time a real connect takes.
            Thread.Sleep(1000);

            if (_OwningMediator.Logger != null)
            {           
                _OwningMediator.Logger.LogMessage("SIMULATION: Successfully connected to system.");
            }
        }
    }
}
