using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prinetix.Imaging.Processing;
using Prinetix.WPF.Framework.Patterns;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Lays a marker image of the gallery over the active image: their sum opens as a new image, marked as
    /// having markers applied.
    /// </summary>
    public class ApplyMarkerViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private IImage _SelectedMarkerImage;
        private ICommand _ApplyMarkerCommand;

        public ApplyMarkerViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
            _Owner.ImageGallerySELVEZA.ActiveDocumentChanged += (sender, e) => OnPropertyChanged("MarkerImages");
        }

        /// <summary>The gallery's marker images, kept in the owner's MarkerImageList.</summary>
        public List<IImage> MarkerImages
        {
            get
            {
                _Owner.MarkerImageList = _Owner.ImageGallerySELVEZA.Documents.Select(d => d.iImage).Where(i => i.IsMarkerImage).ToList();
                return _Owner.MarkerImageList;
            }
        }

        public IImage SelectedMarkerImage
        {
            get { return _SelectedMarkerImage; }
            set
            {
                _SelectedMarkerImage = value;
                OnPropertyChanged("SelectedMarkerImage");
            }
        }

        /// <summary>
        /// Adds the marker image to the active image (both of one size and depth) and opens the result.
        /// </summary>
        public ImageViewModel ApplyMarker()
        {
            ImageViewModel document = _Owner.ImageGallerySELVEZA.ActiveDocument;
            IImage image = document.iImage, marker = _SelectedMarkerImage;
            IImage result = new ImageArithmetic().AddImage(ref image, ref marker);
            result.ImageMetadata = image.ImageMetadata;
            ((ImageData)result.Data).Info.AcquireState = document.AcquireState;
            ImageViewModel applied = _Owner.ImageGallerySELVEZA.NewFile(result, "Marker");
            applied.IsMarkerApplied = true;
            _Owner.ImageGallery.IsMarkerApplied = true;
            return applied;
        }

        public ICommand ApplyMarkerCommand
        {
            get
            {
                if (_ApplyMarkerCommand == null)
                {
                    _ApplyMarkerCommand = new RelayCommand(param => ApplyMarker(),
                        param => _SelectedMarkerImage != null && _Owner.ImageGallerySELVEZA.ActiveDocument != null && !_Owner.ImageGallerySELVEZA.ActiveDocument.iImage.IsMarkerImage);
                }
                return _ApplyMarkerCommand;
            }
        }
    }
}
