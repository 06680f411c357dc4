using System.Xml.Serialization;

using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// This class represent the thermal electric camera settings.
    /// </summary>
    public class CameraSettings : ViewModelBase
    {
        #region Members
        /// <summary>
        /// Private variable that indicates if the temperature regulation is turned on.
        /// </summary>
        private bool _IsTempControlEnabled;
        /// <summary>
        /// Gets or sets if the temperature regulation is turned on.
        /// </summary>
        public bool IsTempControlEnabled
        {
            get { return _IsTempControlEnabled; }
            set
            {
                // Change notification is raised only when the value really changes.
                if (_IsTempControlEnabled != value)
                {
                    _IsTempControlEnabled = value;
                    OnPropertyChanged("IsTempControlEnabled");
                }
            }
        }

        /// <summary>
        /// Private variable for holding value for setpoint sellected by the operator for the temperature to accomplish by the regulator.
        /// </summary>
        private double _SetpointTempDegC = -10;
        /// <summary>
        /// Gets or sets the value for setpoint sellected by the operator for the temperature to accomplish by the regulator.
        /// </summary>
        public double SetpointTempDegC
        {
            get { return _SetpointTempDegC; }
            set
            {
                if (_SetpointTempDegC != value)
                {
                    _SetpointTempDegC = value;
                    OnPropertyChanged("SetpointTempDegC");
                }
            }
        }
        
        /// <summary>
        /// Private variable for storing the permissible minimal value for the temperature setpoint.
        /// </summary>
        private double _MinSetpointTempDegC = -50;
        /// <summary>
        /// Gets or sets the permissible minimal value for the temperature setpoint.
        /// </summary>
        public double MinSetpointTempDegC
        {
            get { return _MinSetpointTempDegC; }
            set
            {
                if (_MinSetpointTempDegC != value)
                {
                    _MinSetpointTempDegC = value;
                    OnPropertyChanged("MinSetpointTempDegC");
                }
            }
        }

        /// <summary>
        /// Private variable for storing the permissible maximal value for the temperature setpoint.
        /// </summary>
        private double _MaxSetpointTempDegC = 25;
        /// <summary>
        /// Gets or sets the permissible maximal value for the temperature setpoint.
        /// </summary>
        public double MaxSetpointTempDegC
        {
            get { return _MaxSetpointTempDegC; }
            set
            {
                if (_MaxSetpointTempDegC != value)
                {
                    _MaxSetpointTempDegC = value;
                    OnPropertyChanged("MaxSetpointTempDegC");
                }
            }
        }
        
        /// <summary>
        /// Private variable for storing the camera's measured temperature.
        /// </summary>
        private double _MeasuredTempDegC;
        /// <summary>
        /// Gets or sets the camera's measured temperature.
        /// </summary>
        public double MeasuredTempDegC
        {
            get { return _MeasuredTempDegC; }
            set
            {
                // Unlike the other setters, this one always raises PropertyChanged, even when the
                // value is the same, so every polled reading refreshes bindings.
                _MeasuredTempDegC = value;
                OnPropertyChanged("MeasuredTempDegC");
            }
        }
        
        /// <summary>
        /// Private variable for storing value indication of the amount of the power applied to the camera's TE cooler.
        /// </summary>
        private double _PercentAppliedPowerToTE;
        /// <summary>
        /// Gets or sets the value indication of the amount of the power applied to the camera's TE cooler.
        /// </summary>
        public double PercentAppliedPowerToTE
        {
            get { return _PercentAppliedPowerToTE; }
            set
            {
                if (_PercentAppliedPowerToTE != value)
                {
                    _PercentAppliedPowerToTE = value;
                    OnPropertyChanged("PercentAppliedPowerToTE");
                }
            }
        }
        #endregion
    }
}
