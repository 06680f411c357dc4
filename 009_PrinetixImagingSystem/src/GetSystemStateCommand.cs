/*
 * Reads the camera's temperature-regulation status and, when an imaging system is given, the
 * filter wheel position. It stores them in fields that callers read through the properties after
 * the command runs. The simulated run makes no hardware calls and only logs the stored values
 * after a short wait.
 */
using System.Threading;
using System.Windows.Threading;
using Prinetix.CameraLib;
using Prinetix.CommandLib;

namespace Prinetix.ImagingSystem
{
    public class GetSystemStateCommand : BaseCommand
    {
        Camera _Camera;
        BaseImagingSystemViewModel _ImagingSystem;
        Dispatcher _CallingDispatcher;
        bool _IsTempRegulationEnabled;
        double _SetpointTempDegC;
        double _MeasuredTempDegC;
        double _PercentPowerApplied;
        /// <summary>
        /// -1 means no position was read. It stays -1 when no imaging system was passed, or before
        /// DoTask runs.
        /// </summary>
        int _FilterWheelPosition = -1;

        #region ================================= Public Members ==============================

        public bool IsTempRegulationEnabled
        {
            get { return _IsTempRegulationEnabled; }
        }

        public double SetpointTempDegC
        {
            get { return _SetpointTempDegC; }
        }

        public double MeasuredTempDegC
        {
            get { return _MeasuredTempDegC; }
        }

        public double PercentPowerApplied
        {
            get { return _PercentPowerApplied; }
        }

        public int FilterWheelPosition
        {
            get { return _FilterWheelPosition; }
        }

        #endregion


        #region ================================= Constructor =================================

        /// <summary>
        /// Constructor
        /// </summary>
        public GetSystemStateCommand(Camera camera, BaseImagingSystemViewModel imagingSystem, Dispatcher callingDispatcher = null)
        {
            _Camera = camera;
            _ImagingSystem = imagingSystem;
            // May be null, since the parameter defaults to null. It is passed unchanged to the
            // filter wheel query.
            _CallingDispatcher = callingDispatcher;
        }

        #endregion


        #region ================================= Protected Members ===========================

        // Return the current status of the imaging system.
        protected override void DoTask()
        {
            // Fills the four temperature fields through out parameters. If this call throws, the
            // filter wheel is not read.
            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, 
                out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);

            if (_ImagingSystem != null)
            {
                _FilterWheelPosition = ImagingSystemHelper.GetFilterWheelPosition(_ImagingSystem, _CallingDispatcher);
            }

            if (_OwningMediator.Logger != null)
	        {
                _OwningMediator.Logger.LogMessage(string.Format("Query Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                    _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }
        }

       
        protected override void SimulateDoTask()
        {
            // Waits 100 ms. The logged values are whatever the fields hold: false and 0.0 unless
            // DoTask already ran on this instance.
            System.Threading.Thread.Sleep(100);
            // This returns virtual values, not actual values.
            if (_OwningMediator.Logger != null)
            {
                _OwningMediator.Logger.LogMessage(string.Format("<SIMULATE>Get system state:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}",
                    _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }
        }

        #endregion
    }
}
