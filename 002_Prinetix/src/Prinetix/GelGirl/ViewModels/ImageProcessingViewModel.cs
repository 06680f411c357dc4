/*
 * Each display toggle is stored in a field and then handed on by Apply, which picks its target
 * from GelManMode: the active document's AcquireState in the gallery, or the matching dark room
 * property in capture mode. ShowActiveDocument runs the other way, copying a newly active
 * document's flags into the fields without calling Apply. The channel properties keep no state of
 * their own and read and write the active document's DisplayChannel. Every change ends in a change
 * notification, so the bound controls always show the stored values.
 */
using Prinetix.WPF.Framework.Patterns;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The display toggles (saturation, negative, auto contrast) and the image information switch. In the
    /// gallery they apply to the active image, which is rendered again; in capture mode they go to the dark
    /// room, whose captures take them into their AcquireState.
    /// </summary>
    public class ImageProcessingViewModel : ViewModelBase
    {
        /// <summary>
        /// Read on every use for the active document, the mode and the dark room; nothing from it
        /// is cached here.
        /// </summary>
        private readonly GelManSystemViewModel _Owner;
        private bool _EnableSaturation;
        private bool _EnableNegativeImage;
        private bool _EnableAutoContrast;
        private bool _IsLiveEnabled;
        private bool _ShowImageInfo;

        public ImageProcessingViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        public bool EnableSaturation
        {
            get { return _EnableSaturation; }
            set
            {
                _EnableSaturation = value;
                // Apply raises the notification itself, after the value has reached the document
                // or dark room.
                Apply("EnableSaturation");
            }
        }

        public bool EnableNegativeImage
        {
            get { return _EnableNegativeImage; }
            set
            {
                _EnableNegativeImage = value;
                Apply("EnableNegativeImage");
            }
        }

        public bool EnableAutoContrast
        {
            get { return _EnableAutoContrast; }
            set
            {
                _EnableAutoContrast = value;
                Apply("EnableAutoContrast");
            }
        }

        /// <summary>True while the dark room shows live frames.</summary>
        public bool IsLiveEnabled
        {
            get { return _IsLiveEnabled; }
            set
            {
                // Only stores and notifies; nothing in this class acts on it.
                _IsLiveEnabled = value;
                OnPropertyChanged("IsLiveEnabled");
            }
        }

        /// <summary>
        /// The channel of the active RGB image shown alone ("Red", "Green" or "Blue"); null shows the composite.
        /// </summary>
        public string DisplayChannel
        {
            get
            {
                ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
                // With no active document this is null, so IsCompositeShown reads true.
                return document == null ? null : document.DisplayChannel;
            }
            set
            {
                ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
                // For a greyscale image or no document the choice is dropped and no notification
                // fires.
                if (document == null || !document.IsRGBImage)
                    return;
                document.DisplayChannel = value;
                // Clears the document's cached rendering so the next read renders with the new
                // channel.
                document.UpdateBitmap();
                // All four are raised because choosing one channel changes the other three answers
                // too.
                OnPropertyChanged("IsRedChannelShown");
                OnPropertyChanged("IsGreenChannelShown");
                OnPropertyChanged("IsBlueChannelShown");
                OnPropertyChanged("IsCompositeShown");
            }
        }

        public bool IsRedChannelShown
        {
            get { return DisplayChannel == "Red"; }
            // A false is ignored, so an unchecked radio button does not clear the choice. Picking
            // Green sends false to Red (ignored) and true to Green, which sets "Green".
            set { if (value) DisplayChannel = "Red"; }
        }

        public bool IsGreenChannelShown
        {
            get { return DisplayChannel == "Green"; }
            set { if (value) DisplayChannel = "Green"; }
        }

        public bool IsBlueChannelShown
        {
            get { return DisplayChannel == "Blue"; }
            set { if (value) DisplayChannel = "Blue"; }
        }

        public bool IsCompositeShown
        {
            get { return DisplayChannel == null; }
            set { if (value) DisplayChannel = null; }
        }

        /// <summary>Shows the active image's information.</summary>
        public bool ShowImageInfo
        {
            get { return _ShowImageInfo; }
            set
            {
                // The field keeps the switch even with no active document; only the document's own
                // flag needs one.
                _ShowImageInfo = value;
                ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
                if (document != null)
                    document.ShowImgTag = value;
                OnPropertyChanged("ShowImageInfo");
            }
        }

        /// <summary>
        /// Shows the active document's display toggles and channel, without rendering it again.
        /// </summary>
        public void ShowActiveDocument()
        {
            ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
            if (document != null)
            {
                // Assigned to the fields, not the properties, so Apply does not run: nothing is
                // re-rendered or written back.
                _EnableSaturation = document.AcquireState.SaturationEnabled;
                _EnableNegativeImage = document.AcquireState.NegativeDisplay;
                _EnableAutoContrast = document.AcquireState.AutoContrast;
            }
            // Raised even with no active document, so the view refreshes from whatever the fields
            // hold.
            foreach (string name in new[] { "EnableSaturation", "EnableNegativeImage", "EnableAutoContrast", "IsRedChannelShown", "IsGreenChannelShown", "IsBlueChannelShown", "IsCompositeShown" })
                OnPropertyChanged(name);
        }

        /// <summary>
        /// Hands the changed toggle to the active gallery image or to the dark room.
        /// </summary>
        private void Apply(string propertyName)
        {
            ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
            // The gallery branch needs both the mode and a document; capture mode does not look at
            // the active document.
            if (_Owner.GelManMode == GelManMode.ImageGallerySELVEZA && document != null)
            {
                AcquireState state = document.AcquireState;
                // The old flags, to tell whether this set changed anything.
                bool saturation = state.SaturationEnabled, negative = state.NegativeDisplay, autoContrast = state.AutoContrast;
                // Any name other than the first two lands on auto contrast, since the three toggle
                // setters are Apply's only callers.
                if (propertyName == "EnableSaturation")
                    state.SaturationEnabled = _EnableSaturation;
                else if (propertyName == "EnableNegativeImage")
                    state.NegativeDisplay = _EnableNegativeImage;
                else
                    state.AutoContrast = _EnableAutoContrast;
                // Renders again only on a real change: setting EnableNegativeImage to true when
                // NegativeDisplay is already true keeps the cached bitmap.
                if (saturation != state.SaturationEnabled || negative != state.NegativeDisplay || autoContrast != state.AutoContrast)
                    document.UpdateBitmap();
            }
            else if (_Owner.GelManMode == GelManMode.ImageCapture)
            {
                if (propertyName == "EnableSaturation")
                    _Owner.DarkRoom.IsSaturated = _EnableSaturation;
                else if (propertyName == "EnableNegativeImage")
                    _Owner.DarkRoom.IsNegative = _EnableNegativeImage;
                else
                    _Owner.DarkRoom.IsAutoContrast = _EnableAutoContrast;
            }
            // Raised in every branch, including a mode that is neither gallery nor capture, where
            // only the field changed.
            OnPropertyChanged(propertyName);
        }
    }
}
