/*
 * Holds the settings of one named capture frame, an exposure time and a GelManExposureType value,
 * as a bindable view model. Each setter stores a new value and raises a change notification only
 * when it differs from the current one, and Clone builds a new frame with the same three values.
 */
using System;

using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.ImagingSystem
{
    public class ImageCaptureFrame : ViewModelBase, ICloneable
    {
        #region Members

        private string _Name = "Undefined";

        public string Name
        {
            get { return _Name; }
            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        private double _ExposureTime = 0.120;

        public double ExposureTime
        {
            get { return _ExposureTime; }
            set
            {
                if ( value != _ExposureTime )
                {
                    _ExposureTime = value;
                    OnPropertyChanged("ExposureTime");
                }
            }
        }

        private GelManExposureType _GelManExposureType;
        #endregion

        #region Constructor/Destructor

        public ImageCaptureFrame()
        {
        }

        /// <summary>
        /// Passing the default "Undefined" leaves the name as it is and raises no notification.
        /// </summary>
        public ImageCaptureFrame( string name )
        {
            this.Name = name;
        }

        #endregion

        #region ViewModelBase

        public GelManExposureType GelManExposureType
        {
            get { return _GelManExposureType; }
            set
            {
                if (value != _GelManExposureType)
                {
                    _GelManExposureType = value;
                    OnPropertyChanged("GelManExposureType");
                }
            }
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // The copy is built through the setters of a fresh frame, so only values that differ
            // from its defaults raise notifications; callers must cast the returned object back to
            // ImageCaptureFrame.
            ImageCaptureFrame ic = new ImageCaptureFrame()
            {
                Name = this.Name,               
                ExposureTime = this.ExposureTime,
                GelManExposureType = this.GelManExposureType
            };
                return ic;
        }

        #endregion

    }
}
