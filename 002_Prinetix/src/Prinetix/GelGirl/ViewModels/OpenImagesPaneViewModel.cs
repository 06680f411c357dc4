using System.Collections.ObjectModel;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The pane that lists the gallery's open images; selecting one makes it the active document.
    /// </summary>
    public class OpenImagesPaneViewModel : AbstractPaneViewModel
    {
        private readonly MainWindowViewModel _MainWindowViewModel;

        public OpenImagesPaneViewModel(MainWindowViewModel mainWindowViewModel)
        {
            _MainWindowViewModel = mainWindowViewModel;
            _MainWindowViewModel.ActiveDocumentChanged += (sender, e) => OnPropertyChanged("ActiveDocument");
        }

        public ObservableCollection<ImageViewModel> Documents
        {
            get { return _MainWindowViewModel.Documents; }
        }

        public ImageViewModel ActiveDocument
        {
            get { return _MainWindowViewModel.ActiveDocument; }
            set { _MainWindowViewModel.ActiveDocument = value; }
        }

        /// <summary>Closes the selected (active) image.</summary>
        public void CloseSelected()
        {
            _MainWindowViewModel.CloseFile(_MainWindowViewModel.ActiveDocument);
        }

        /// <summary>Closes every image, saving those not yet saved.</summary>
        public void CloseAll()
        {
            _MainWindowViewModel.CloseAllFiles(true);
        }
    }
}
