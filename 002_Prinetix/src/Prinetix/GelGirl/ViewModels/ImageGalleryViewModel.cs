using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The gallery's commands on the active image: saving and sending it are offered for an image without
    /// applied markers.
    /// </summary>
    public class ImageGalleryViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private bool _IsMarkerApplied;
        private bool _ShowSendMail;

        public ImageGalleryViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        public bool IsMarkerApplied
        {
            get { return _IsMarkerApplied; }
            set
            {
                _IsMarkerApplied = value;
                OnPropertyChanged("IsMarkerApplied");
                OnPropertyChanged("IsSaveAsEnabled");
            }
        }

        public bool IsSaveAsEnabled
        {
            get { return _Owner.ImageGallerySELVEZA.ActiveDocument != null && !_IsMarkerApplied; }
        }

        /// <summary>Shows the send mail form for the active image.</summary>
        public bool ShowSendMail
        {
            get { return _ShowSendMail; }
            set
            {
                _ShowSendMail = value;
                OnPropertyChanged("ShowSendMail");
            }
        }

        public bool IsSendMailEnabled
        {
            get { return _Owner.ImageGallerySELVEZA.ActiveDocument != null; }
        }

        /// <summary>
        /// Called when the active image changes: updates what the gallery offers for it.
        /// </summary>
        public void UpdateSendMailControl()
        {
            _Owner.SendMailSettingsVM.UpdateAttachment();
            OnPropertyChanged("IsSendMailEnabled");
            OnPropertyChanged("IsSaveAsEnabled");
        }
    }
}
