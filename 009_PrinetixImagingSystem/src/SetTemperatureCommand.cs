using System.Linq;
using System.Threading;
using Prinetix.CommandLib;
using Prinetix.CameraLib;


namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command to set the camera temperature regulation.
    /// </summary>
    public class SetTemperatureCommand : BaseCommand
    {
        #region Constructors and Event handler

        /// <summary>
        /// Construct a set temperature command passing in the camera and the desired regulation settings.
        /// </summary>
        public SetTemperatureCommand(Camera camera, bool enableTempRegulation, double setpointTempDegC)
        {
            _Camera = camera;
            
            _bEnableTempRegulation	= enableTempRegulation;
            _SetpointTempDegC       = setpointTempDegC;
        }     

        #endregion

        #region Variables

        /// <summary>
        /// Represents the camera object being used.
        /// </summary>
        private Camera _Camera;

        /// <summary>
        /// Enable or disable temperature regulation.
        /// </summary>
        bool _bEnableTempRegulation;
     
        #endregion

        #region Properties

        /// <summary>
        /// Query if temperature control has been enabled within the camera.
        /// </summary>
        private bool _IsTempRegulationEnabled;
        public bool IsTempRegulationEnabled { get { return _IsTempRegulationEnabled; } }

        /// <summary>
        /// Query temperature setpoint for the camera.  Only valid if regulation is enabled.
        /// </summary>
        private double _SetpointTempDegC;
        public double SetpointTempDegC { get { return _SetpointTempDegC; } }

        /// <summary>
        /// Query temperature of the CCD sensor.
        /// </summary>
        private double _MeasuredTempDegC;
        public double MeasuredTempDegC { get { return _MeasuredTempDegC; } }

        /// <summary>
        /// Query the percent of power being applied to the TE (thermal electric) cooler.  Value range from 0.0 to 100.0.
        /// </summary>
        private double _PercentPowerApplied;
        public double PercentPowerApplied { get { return _PercentPowerApplied; } }
        #endregion


        #region Implementation

        /// <summary>
        /// Send a message to the camera to set the CCD temperature regulation.
        /// </summary>
        protected override void DoTask()
        {
            // The regulation is set first, and then the camera is read back.
            _Camera.SetTemperatureRegulation(_bEnableTempRegulation, _SetpointTempDegC);

            if (this._OwningMediator.Logger != null)
            {
                if (_bEnableTempRegulation)
                {
                    this._OwningMediator.Logger.LogMessage(string.Format("Enabled camera CCD temperature control; Setpoint = {0:F2} [C]", _SetpointTempDegC));
                }
                else
                {
                    this._OwningMediator.Logger.LogMessage("Disabled camera CCD temperature control.");
                }
            }

            // The read-back overwrites _SetpointTempDegC, so after DoTask SetpointTempDegC holds
            // the value the camera reports, not the value requested.
            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);

            if (this._OwningMediator.Logger != null)
            {
                this._OwningMediator.Logger.LogMessage(string.Format("Query Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}", _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }
        }

        /// <summary>
        /// Simulate a message to the camera to set the CCD temperature regulation.
        /// </summary>
        protected override void SimulateDoTask()
        {
            // The simulation waits 500 ms and does not update the status fields, which stay at
            // false and 0 apart from the requested setpoint.
            System.Threading.Thread.Sleep(500);

            if (this._OwningMediator.Logger != null)
            {
                if (_bEnableTempRegulation)
                {
                    this._OwningMediator.Logger.LogMessage(string.Format("<SIMULATE>Enabled camera CCD temperature control; Setpoint = {0:F2} [C]", _SetpointTempDegC));
                }
                else
                {
                    this._OwningMediator.Logger.LogMessage("<SIMULATE>Disabled camera CCD temperature control.");
                }
            }

            
        }

        #endregion
    }   //end class SetTemperatureCommand
}   //end namespace
