using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Prinetix.WPF.Framework.Patterns;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The image gallery's documents: the images open in the gallery and the active one, with saving and export.
    /// Images are saved as TIFF in the logged-in user's Images folder.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly ObservableCollection<ImageViewModel> _Documents = new ObservableCollection<ImageViewModel>();
        private ImageViewModel _ActiveDocument;
        private int _ImageCount;

        public MainWindowViewModel(GelManSystemViewModel owner)
        {
            Owner = owner;
        }

        public GelManSystemViewModel Owner { get; private set; }

        public event EventHandler<EventArgs> ActiveDocumentChanged;

        public ObservableCollection<ImageViewModel> Documents
        {
            get { return _Documents; }
        }

        public ImageViewModel ActiveDocument
        {
            get { return _ActiveDocument; }
            set
            {
                if (_ActiveDocument == value)
                    return;
                _ActiveDocument = value;
                OnPropertyChanged("ActiveDocument");
                if (ActiveDocumentChanged != null)
                    ActiveDocumentChanged(this, EventArgs.Empty);
            }
        }

        public int NumberOfDocuments
        {
            get { return _Documents.Count; }
        }

        public string ImagesFolder
        {
            get { return Owner.GetLoggedInUserConfigPath(Owner.UserSettings.CurrentUser.UserName) + "\\Images"; }
        }

        /// <summary>
        /// The document name: the image's file name, or a numbered one, after the prefix of a multi-frame series.
        /// </summary>
        private string DocumentName(IImage image, string prefix)
        {
            _ImageCount++;
            string name = string.IsNullOrEmpty(image.FileName) ? "Image" + _ImageCount : Path.GetFileNameWithoutExtension(image.FileName);
            return string.IsNullOrEmpty(prefix) ? name : prefix + "_" + name;
        }

        /// <summary>
        /// Opens the image as a new document and makes it the active one; for a logged-in user with auto-save the
        /// document is saved in the Images folder.
        /// </summary>
        public ImageViewModel NewFile(IImage image, string prefix)
        {
            ImageViewModel document = new ImageViewModel(this, image, DocumentName(image, prefix));
            _Documents.Add(document);
            OnPropertyChanged("NumberOfDocuments");
            ActiveDocument = document;
            if (Owner != null && Owner.UserSettings.CurrentUser.IsAutoSaveEnabled)
                SaveFile(document);
            return document;
        }

        /// <summary>
        /// Opens an image the given user captured.
        /// </summary>
        public ImageViewModel NewImage(string user, IImage image, string prefix)
        {
            ((ImageData)image.Data).Info.AcquireState.User = user;
            return NewFile(image, prefix);
        }

        /// <summary>
        /// Saves the image to the Images folder without opening it.
        /// </summary>
        public string SaveAndCloseFile(IImage image, string prefix)
        {
            return Utility.SaveImage(image, DocumentName(image, prefix), ImagesFolder, ".tif", true);
        }

        public string SaveFile(ImageViewModel document)
        {
            return Utility.SaveImage(document, document.Text, ImagesFolder, ".tif", true, false);
        }

        public void CloseFile(ImageViewModel document)
        {
            int index = _Documents.IndexOf(document);
            if (index < 0)
                return;
            _Documents.RemoveAt(index);
            OnPropertyChanged("NumberOfDocuments");
            if (_ActiveDocument == document)
                ActiveDocument = _Documents.Count == 0 ? null : _Documents[Math.Min(index, _Documents.Count - 1)];
        }

        /// <summary>
        /// Closes every document; with saveFiles, the images not yet saved are saved first.
        /// </summary>
        public void CloseAllFiles(bool saveFiles)
        {
            if (saveFiles)
            {
                foreach (ImageViewModel document in _Documents)
                {
                    if (string.IsNullOrEmpty(document.iImage.FileName) || !File.Exists(document.iImage.FileName))
                        SaveFile(document);
                }
            }
            _Documents.Clear();
            OnPropertyChanged("NumberOfDocuments");
            ActiveDocument = null;
        }

        /// <summary>Saves the active document in the Images folder.</summary>
        public ICommand SaveCommand
        {
            get { return new RelayCommand(param => SaveFile(ActiveDocument), param => ActiveDocument != null); }
        }

        /// <summary>Copies the Images folder to the first removable disk.</summary>
        public ICommand ExportCommand
        {
            get
            {
                return new RelayCommand(param => Utility.ExportFolder(ImagesFolder, Utility.GetFirstRemovableDisk()),
                    param => Utility.GetFirstRemovableDisk() != null && Directory.Exists(ImagesFolder));
            }
        }
    }
}
