using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

using System.Xml.Serialization;
namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// This class contains delay time and live mode option settings.
    /// </summary>
    public class LiveModeSettings : ViewModelBase
    {
        /// <summary>
        /// Private field indicating if the live mode is enabled.
        /// </summary>
        private bool _enableLiveMode = true;
        /// <summary>
        /// Private field indicating time of sleeping in polling state when main camera is idling.
        /// </summary>
        int _pollingSleepTime = 500;
        /// <summary>
        /// Private field indicating camera exposure time.
        /// </summary>
        double _exposureTime = 0.09;
        /// <summary>
        /// Private field indicating total timeout time.
        /// </summary>
        int _timeOut = 300;
        /// <summary>
        /// Private field indicating frequency of Vertical Binning and Horizontal Binning for camera.
        /// </summary>
        int _vertAndHorzBins = 3;

        #region properties
        /// <summary>
        /// Gets and sets whether to enable live mode or not
        /// </summary>
        public bool EnableLiveMode
        {
            // These plain properties raise no PropertyChanged, so the UI is not notified when they
            // change.
            get { return _enableLiveMode; }
            set { _enableLiveMode = value; }
        }
        /// <summary>
        /// Gets and sets Time of sleeping in polling state when main camera is idling.
        /// </summary>
        public int PollingSleepTime
        {
            get { return _pollingSleepTime; }
            set { _pollingSleepTime = value; }
        }

        /// <summary>
        /// Gets and sets exposure time.
        /// </summary>
        public double ExposureTime
        {
            get { return _exposureTime; }
            set { _exposureTime = value; }
        }

        /// <summary>
        /// Gets and sets total timeout.
        /// </summary>
        public int TimeOut
        {
            get { return _timeOut; }
            set { _timeOut = value; }
        }

        /// <summary>
        /// Gets and sets the vertical and horizontal binning of the camera.
        /// </summary>
        public int VertAndHorzBins
        {
            get { return _vertAndHorzBins; }
            set { _vertAndHorzBins = value; }
        }
        #endregion
    }
}
