using System.Linq;
using System.Threading;
using Prinetix.CommandLib;
using Prinetix.CameraLib;


namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Command to query the camera temperature regulation status.
    /// </summary>
    public class QueryTemperatureStatusCommand : BaseCommand
    {
        #region Constructors and Event handler

        /// <summary>
        /// Construct a query temperature status command passing in the camera.
        /// </summary>
        public QueryTemperatureStatusCommand(Camera camera)
        {
            _Camera = camera;
        }     

        #endregion

        #region Variables

        /// <summary>
        /// Represents the camera object being used.
        /// </summary>
        private Camera _Camera;

     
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
        /// Query the thermal electric cooler of the camera.
        /// </summary>
        protected override void DoTask()
        {
            // The four out values are overwritten together on each run; until the first run they
            // keep the field defaults of false and 0.
            _Camera.QueryTemperatureStatus(out _IsTempRegulationEnabled, out _MeasuredTempDegC, out _SetpointTempDegC, out _PercentPowerApplied);

            // The log line is skipped when there is no logger, but the query itself still runs.
            if (this._OwningMediator.Logger != null)
            {
                this._OwningMediator.Logger.LogMessage(string.Format("Query Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}", _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }

        }

        /// <summary>
        /// Simulate the query of the thermal electric cooler of the camera.
        /// </summary>
        protected override void SimulateDoTask()
        {
            // The simulation only waits 100 ms and logs the fields as they stand; it never changes
            // them.
            System.Threading.Thread.Sleep(100);
            if (this._OwningMediator.Logger != null)
            {
                this._OwningMediator.Logger.LogMessage(string.Format("<SIMULATE>Query Temperature Status:  Enabled = {0},  Measured CCD Temp = {1:F2} [C], Setpoint CCD Temp = {2:F2} [C], Percent TE Power = {3:F3}", _IsTempRegulationEnabled, _MeasuredTempDegC, _SetpointTempDegC, _PercentPowerApplied));
            }

        }

        #endregion
    }   //end class QueryTemperatureStatusCommand
}   //end namespace
