using System;
using System.Collections.Generic;
using Prinetix.CameraLib;
using Prinetix.WPF.Framework;
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// One capture preset. It holds the capture options plus mono and red/green/blue channel
    /// settings, and only the channels for the current mode sit in ImageChannels.
    /// </summary>
    public class GelManApplication : ViewModelBase, IComparable, ICloneable
    {
        #region Fields
        private BaseImagingSystemViewModel _Owner;
        private string _Name = "Undefined";
        private BinFactorType _BinningFactor = new BinFactorType();
        private double _ExposureTime = 0.090;
        private GelManExposureType _DefaultExposureType;
        private bool _MarkersAllowed;
        private bool _ShowMarkers;
        private bool _NegateImage;
        private bool _AutoContrastImage;
        private bool _ShowSaturation;
        private bool _IsCaptureModeRGB = false;
        private bool _IsCaptureRedChannel = false;
        private bool _IsCaptureGreenChannel = false;
        private bool _IsCaptureBlueChannel = false;
        private List<ImageChannelSettings> _ImageChannels = new List<ImageChannelSettings>();
        private ImageChannelSettings _MonoImageChannel = null;
        private ImageChannelSettings _RedImageChannel = null;
        private ImageChannelSettings _GreenImageChannel = null;
        private ImageChannelSettings _BlueImageChannel = null;
        private ImageChannelSettings _SelectedImageChannel = null;

        
        #endregion Fields

        #region Constructor
        public GelManApplication(BaseImagingSystemViewModel owner)
        {
            _Owner = owner;
            // All four channels always exist. Mono starts as the only active channel and is
            // selected along with its first capture frame.
            _MonoImageChannel = new ImageChannelSettings("Mono", owner);
            _RedImageChannel = new ImageChannelSettings("Red", owner);
            _GreenImageChannel = new ImageChannelSettings("Green", owner);
            _BlueImageChannel = new ImageChannelSettings("Blue", owner);
            _ImageChannels.Add(_MonoImageChannel);
            _SelectedImageChannel = _ImageChannels[0];
            _SelectedImageChannel.SelectedCaptureFrame = _SelectedImageChannel.CaptureFrames[0];
        }
        #endregion Constructor

        #region IComparable Members

        /// <summary>
        /// Sorts by Name. A null or non-GelManApplication argument throws instead of sorting.
        /// </summary>
        public int CompareTo(object obj)
        {
            GelManApplication app = obj as GelManApplication;
            return Name.CompareTo(app.Name);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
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

        /// <summary>
        /// Gets or sets the binning factor.
        /// </summary>
        public BinFactorType BinningFactor
        {
            get
            {
                return _BinningFactor;
            }

            set
            {
                if (value != _BinningFactor)
                {
                    _BinningFactor = value;

                    OnPropertyChanged("BinningFactor");
                }
            }
        }

        /// <summary>
        /// Gets or sets the exposure time.
        /// </summary>
        public double ExposureTime
        {
            get
            {
                return _ExposureTime;
            }

            set
            {
                if (value != _ExposureTime)
                {
                    _ExposureTime = value;

                    OnPropertyChanged("ExposureTime");
                }
            }
        }

        /// <summary>
        /// Gets or sets the default exposure type.
        /// </summary>
        public GelManExposureType DefaultExposureType
        {
            get
            {
                return _DefaultExposureType;
            }

            set
            {
                if (value != _DefaultExposureType)
                {
                    _DefaultExposureType = value;

                    OnPropertyChanged("DefaultExposureType");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether markers are allowed in the image.
        /// </summary>
        public bool MarkersAllowed
        {
            get
            {
                return _MarkersAllowed;
            }

            set
            {
                if (value != _MarkersAllowed)
                {
                    _MarkersAllowed = value;

                    OnPropertyChanged("MarkersAllowed");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether to show the markers in the image.
        /// </summary>
        public bool ShowMarkers
        {
            get
            {
                return _ShowMarkers;
            }

            set
            {
                if (value != _ShowMarkers)
                {
                    _ShowMarkers = value;

                    OnPropertyChanged("ShowMarkers");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether to negate the image.
        /// </summary>
        public bool NegateImage
        {
            get
            {
                return _NegateImage;
            }

            set
            {
                if (value != _NegateImage)
                {
                    _NegateImage = value;

                    OnPropertyChanged("NegateImage");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether to autocontrast the image.
        /// </summary>
        public bool AutoContrastImage
        {
            get
            {
                return _AutoContrastImage;
            }

            set
            {
                if (value != _AutoContrastImage)
                {
                    _AutoContrastImage = value;

                    OnPropertyChanged("AutoContrastImage");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether to show the saturated pixels of the image.
        /// </summary>
        public bool ShowSaturation
        {
            get
            {
                return _ShowSaturation;
            }

            set
            {
                if (value != _ShowSaturation)
                {
                    _ShowSaturation = value;

                    OnPropertyChanged("ShowSaturation");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether capturing RGB images or not.
        /// </summary>
        public bool IsCaptureModeRGB
        {
            get
            {
                return _IsCaptureModeRGB;
            }

            set
            {
                if (_IsCaptureModeRGB != value)
                {
                    _IsCaptureModeRGB = value;
                    // Switching mode rebuilds the active list (R, G, B or Mono alone) and moves
                    // the selection to the first entry.
                    _ImageChannels.Clear();
                    if (_IsCaptureModeRGB)
                    {
                        _ImageChannels.Add(_RedImageChannel);
                        _ImageChannels.Add(_GreenImageChannel);
                        _ImageChannels.Add(_BlueImageChannel);
                    }
                    else
                    {
                        _ImageChannels.Add(_MonoImageChannel);
                    }
                    _SelectedImageChannel = _ImageChannels[0];

                    OnPropertyChanged("IsCaptureModeRGB");
                    OnPropertyChanged("ImageChannels");
                    OnPropertyChanged("SelectedImageChannel");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether capturing the red channel or not.
        /// </summary>
        public bool IsCaptureRedChannel
        {
            get
            {
                return _IsCaptureRedChannel;
            }

            set
            {
                if (_IsCaptureRedChannel != value)
                {
                    _IsCaptureRedChannel = value;

                    OnPropertyChanged("IsCaptureRedChannel");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether capturing the green channel or not.
        /// </summary>
        public bool IsCaptureGreenChannel
        {
            get
            {
                return _IsCaptureGreenChannel;
            }

            set
            {
                if (_IsCaptureGreenChannel != value)
                {
                    _IsCaptureGreenChannel = value;

                    OnPropertyChanged("IsCaptureGreenChannel");
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether capturing the blue channel or not.
        /// </summary>
        public bool IsCaptureBlueChannel
        {
            get
            {
                return _IsCaptureBlueChannel;
            }

            set
            {
                if (_IsCaptureBlueChannel != value)
                {
                    _IsCaptureBlueChannel = value;

                    OnPropertyChanged("IsCaptureBlueChannel");
                }
            }
        }

        /// <summary>
        /// Gets or sets the Red Image Channel Settings.
        /// </summary>
        public ImageChannelSettings RedImageChannelViewModel
        {
            get
            {
                return _RedImageChannel;
            }

            // These setters replace the stored channel but not an entry already in ImageChannels,
            // and they raise no notification. The replacement takes effect only on the next mode
            // switch or construction.
            set
            {
                if (_RedImageChannel != value)
                {
                    _RedImageChannel = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Green Image Channel Settings.
        /// </summary>
        public ImageChannelSettings GreenImageChannelViewModel
        {
            get
            {
                return _GreenImageChannel;
            }

            set
            {
                if (_GreenImageChannel != value)
                {
                    _GreenImageChannel = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Blue Image Channel Settings.
        /// </summary>
        public ImageChannelSettings BlueImageChannelViewModel
        {
            get
            {
                return _BlueImageChannel;
            }

            set
            {
                if (_BlueImageChannel != value)
                {
                    _BlueImageChannel = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Mono Image Channel Settings.
        /// </summary>
        public ImageChannelSettings MonoImageChannelViewModel
        {
            get
            {
                return _MonoImageChannel;
            }

            set
            {
                if (_MonoImageChannel != value)
                {
                    _MonoImageChannel = value;
                }
            }
        }

        /// <summary>
        /// Store all Image Channel Settings.
        /// </summary>
        public List<ImageChannelSettings> ImageChannels
        {
            get
            {
                return _ImageChannels;
            }

            set
            {
                if (_ImageChannels != value)
                {
                    _ImageChannels = value;
                }
            }
        }

        /// <summary>
        /// Get or Set the selected Image Channel Settings from all ImageChannelSettings.
        /// </summary>
        public ImageChannelSettings SelectedImageChannel
        {
            get
            {
                return _SelectedImageChannel;
            }

            set
            {
                if (_SelectedImageChannel != value)
                {
                    _SelectedImageChannel = value;

                    OnPropertyChanged("SelectedImageChannel");
                }
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Returns a shallow copy of this application.
        /// </summary>
        /// <returns>A GelManApplication with members populated from another GelManApplication object.</returns>
        public GelManApplication ShallowCopy()
        {
            return (GelManApplication)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns a loosely typed copy of this application.
        /// </summary>
        /// <returns>An object with members populated from another GelManApplication object.</returns>
        public object Clone()
        {
            GelManApplication clone = new GelManApplication(_Owner);
            clone.BinningFactor = new BinFactorType(_BinningFactor);
            clone.Name = this.Name;
            clone.ExposureTime = this.ExposureTime;
            clone.MarkersAllowed = this._MarkersAllowed;
            clone.ShowMarkers = this._ShowMarkers;
            clone.NegateImage = this._NegateImage;
            clone.AutoContrastImage = this._AutoContrastImage;
            clone.ShowSaturation = this._ShowSaturation;
            clone.DefaultExposureType = this.DefaultExposureType;
            // The mode is set before ImageChannels is replaced, so the clone's own channel rebuild
            // is discarded; its active channels are copies of this application's.
            clone.IsCaptureModeRGB = this.IsCaptureModeRGB;
            clone.IsCaptureRedChannel = this.IsCaptureRedChannel;
            clone.IsCaptureGreenChannel = this.IsCaptureGreenChannel;
            clone.IsCaptureBlueChannel = this.IsCaptureBlueChannel;
            clone.ImageChannels.Clear();
            clone.ImageChannels = this.ImageChannels.ConvertAll(channel => (ImageChannelSettings)channel.Clone());
            clone.SelectedImageChannel = clone.ImageChannels[0];
            return clone;
        }

        /// <summary>
        /// Writes the fields directly, so no change notifications are raised for ExposureTime or
        /// ShowMarkers. Only the selected channel is reset to one frame and the camera's minimum
        /// exposure.
        /// </summary>
        public void Reset()
        {
            _ExposureTime = _Owner.Camera.MinExposureTime;
            _SelectedImageChannel.NumCaptureFrames = 1;
            _SelectedImageChannel.ExposureTime = _Owner.Camera.MinExposureTime;
            _ShowMarkers = false;
        }
        #endregion Public Methods

    }


}
