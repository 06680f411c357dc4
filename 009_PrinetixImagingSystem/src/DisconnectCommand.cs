/*
 * Tears down the camera connection and, when a controller board is attached, closes its serial
 * port on the dispatcher's thread. The camera is closed and reinitialized on the calling thread
 * first, and the port is closed after that.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Controls;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using System.Windows.Threading;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command class to disconnect from the camera and controller.
    /// </summary>
    public class DisconnectCommand : BaseCommand
    {

        private Dispatcher _CallingDispatcher;
        private Camera _Camera;
        private SerialPort _ControllerPort;
        private bool _hasControllerBoard;

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="camera">Camera driver object.</param>
        /// <param name="controllerPort">Controller board serial port.</param>
        /// <param name="hasControllerBoard">True if controller board is attached.</param>
        public DisconnectCommand(Dispatcher callingDispatcher, Camera camera, SerialPort controllerPort, bool hasControllerBoard)
        {
            _CallingDispatcher = callingDispatcher;
            _Camera = camera;
            _ControllerPort = controllerPort;
            _hasControllerBoard = hasControllerBoard;
        }

        protected override void DoTask()
        {
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage("Disconnecting from camera...");
            }

            // Device first, then driver, then Initialize, the same sequence the capture commands
            // use before reopening a camera.
            _Camera.CloseDevice();
            _Camera.CloseDriver();
            _Camera.Initialize();

            // The serial port is touched only when the board was reported attached, so a null port
            // is acceptable when the flag is false.
            if (_hasControllerBoard)
            {
                if (_OwningMediator.Logger != null)
                {
                    _OwningMediator.Logger.LogMessage("Closing controller board serial port...");
                }

                //  This needs to be marshaled back into the windows dispatcher.
                //
                if (_CallingDispatcher != null && _CallingDispatcher.Thread != Thread.CurrentThread)
                {
                    // Invoke blocks until the close has run on the dispatcher thread, so DoTask
                    // returns only after the port is closed; with a null dispatcher or on its own
                    // thread, the close runs directly.
                    _CallingDispatcher.Invoke(new Action(() =>
                    {
                        _ControllerPort.Close();
                    }));
                }
                else
                {
                    _ControllerPort.Close();
                }
            }
        }

        /// <summary>
        /// Left empty, so a simulated disconnect returns at once without touching the camera or
        /// port.
        /// </summary>
        protected override void SimulateDoTask()
        {
            
        }
    }

}
