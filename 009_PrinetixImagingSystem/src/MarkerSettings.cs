using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

using System.Xml.Serialization;

using Prinetix.ImagingSystem;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// This class represents settings for various positions for filter wheel, light etc.
    /// </summary>        
    public class MarkerSettings : ViewModelBase
    {
        #region members
        /// <summary>
        /// Private variable for storing filter wheel type.
        /// </summary>
        private FilterWheelType _FilterWheelType = new FilterWheelType();
        /// <summary>
        /// Gets and sets filter wheel type.
        /// </summary>
        public FilterWheelType FilterWheelType
        {
            get { return _FilterWheelType; }
            // The setter replaces the instance without any change notification.
            set { _FilterWheelType = value; }
        }

        /// <summary>
        /// Private variable for storing light type.
        /// </summary>
        private LightingType _LightingType = new LightingType();
        /// <summary>
        /// Gets and sets light type.
        /// </summary>
        public LightingType LightingType
        {
            get { return _LightingType; }
            set { _LightingType = value; }
        }

        /// <summary>
        /// Private variable for storing tray type.
        /// </summary>
        private TrayType _TrayType = new TrayType();
        /// <summary>
        /// Gets and sets tray type.
        /// </summary>
        public TrayType TrayType
        {
            get { return _TrayType; }
            set { _TrayType = value; }
        }

        /// <summary>
        /// Private variable for storing aperture type.
        /// </summary>
        private ApertureType _ApertureType = new ApertureType();
        /// <summary>
        /// Gets and sets aperture type.
        /// </summary>
        public ApertureType ApertureType
        {
            get { return _ApertureType; }
            set { _ApertureType = value; }
        }

        /// <summary>
        /// Private variable for storing bin factor type.
        /// </summary>
        private BinFactorType _BinFactorType = new BinFactorType();
        /// <summary>
        /// Gets and sets bin factor type.
        /// </summary>
        public BinFactorType BinFactorType
        {
            get { return _BinFactorType; }
            set { _BinFactorType = value; }
        }
         #endregion

    }
}
