/*
 * Wraps a gallery image with a bitmap rendered lazily from the AcquireState held in the image's
 * data and from DisplayChannel. Whoever changes either must call UpdateBitmap, which drops the
 * cache and notifies both views. Size, names and metadata are read straight from the image on each
 * access. The commands print that rendering or close the information panel.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Input;
using Prinetix.WPF.Framework.Patterns;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// An image open in the gallery: the image, its display rendering and its metadata.
    /// </summary>
    public class ImageViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only to reach the processing toggles when the information panel closes.
        /// </summary>
        private readonly MainWindowViewModel _Owner;
        /// <summary>
        /// Null means the next read of BitmapImage renders again.
        /// </summary>
        private Bitmap _BitmapImage;
        private bool _ShowImgTag;

        public ImageViewModel(MainWindowViewModel owner, IImage image, string text)
        {
            _Owner = owner;
            iImage = image;
            Text = text;
        }

        public IImage iImage { get; private set; }

        /// <summary>The document's name in the gallery.</summary>
        public string Text { get; private set; }

        public AcquireState AcquireState
        {
            // Read from the image's data on each call; the cast expects the data to be ImageData.
            get { return ((ImageData)iImage.Data).Info.AcquireState; }
        }

        /// <summary>The image rendered with its AcquireState; rendered again after UpdateBitmap.</summary>
        public Bitmap BitmapImage
        {
            get
            {
                // Renders with the current AcquireState and DisplayChannel.
                if (_BitmapImage == null)
                    _BitmapImage = new UpdateImage().UpdateDisplayImage(iImage, AcquireState, DisplayChannel);
                return _BitmapImage;
            }
        }

        /// <summary>The rendered image for the gallery's image view.</summary>
        public System.Windows.Media.Imaging.BitmapSource ImageSource
        {
            // Converts the cached rendering on each read; UpdateBitmap's notification makes the
            // view read it again.
            get { return Utility.Bitmap2BitmapImage(BitmapImage); }
        }

        public void UpdateBitmap()
        {
            // Cleared before notifying, so readers woken by the notifications get a fresh
            // rendering.
            _BitmapImage = null;
            OnPropertyChanged("BitmapImage");
            OnPropertyChanged("ImageSource");
        }

        /// <summary>The channel of an RGB image shown alone ("Red", "Green" or "Blue"); null shows all.</summary>
        public string DisplayChannel { get; set; }

        public int Width { get { return iImage.Width; } }

        public int Height { get { return iImage.Height; } }

        public bool ShowImgTag
        {
            get { return _ShowImgTag; }
            set
            {
                _ShowImgTag = value;
                OnPropertyChanged("ShowImgTag");
            }
        }

        public bool IsMarkerApplied { get; set; }

        public bool IsRGBImage
        {
            // 24 and 48 bits per pixel are three channels of 8 or 16 bits; other depths get no
            // channel choice in ImageProcessingViewModel.
            get { return iImage.BitsPerPixel == 24 || iImage.BitsPerPixel == 48; }
        }

        public string FileName
        {
            // An image with no file name yet shows its document name; one loaded from a file
            // gel.tif shows "gel.tif".
            get { return string.IsNullOrEmpty(iImage.FileName) ? Text : Path.GetFileName(iImage.FileName); }
        }

        public string DirectoryPath
        {
            get { return string.IsNullOrEmpty(iImage.FileName) ? string.Empty : Path.GetDirectoryName(iImage.FileName); }
        }

        private SELVEZAImageMetadata Metadata
        {
            // An empty metadata object stands in when the image has none, so the getters below
            // return its values.
            get { return iImage.ImageMetadata ?? new SELVEZAImageMetadata(); }
        }

        public string Author { get { return Metadata.Author; } }

        public string Application { get { return Metadata.Application; } }

        public string Calibration { get { return Metadata.Calibration; } }

        public string CapturedDateTime { get { return Metadata.CapturedDateTime; } }

        public string LightSource { get { return Metadata.LightSource; } }

        public string FilterWheel { get { return Metadata.FilterWheel; } }

        public string ExposureType { get { return Metadata.ExposureType; } }

        public string Binning { get { return Metadata.Binning; } }

        /// <summary>Hides the image information of this document.</summary>
        public ICommand CloseImageInfoCmd
        {
            get
            {
                // A new command on each read; it always runs.
                return new RelayCommand(param =>
                {
                    ShowImgTag = false;
                    // Also clears the processing switch, whose setter clears ShowImgTag on
                    // whichever document is active.
                    _Owner.Owner.ImageProcessing.ShowImageInfo = false;
                });
            }
        }

        /// <summary>Prints the displayed image on the default printer, fitted to the page.</summary>
        public ICommand PrintImageCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    using (PrintDocument document = new PrintDocument())
                    {
                        document.DocumentName = Text;
                        document.PrintPage += (sender, e) =>
                        {
                            Rectangle page = e.MarginBounds;
                            // The smaller ratio keeps the aspect: margins of 650×900 and an image
                            // of 1300×1000 give min(0.5, 0.9) = 0.5, drawn at 650×500.
                            double scale = System.Math.Min((double)page.Width / Width, (double)page.Height / Height);
                            // Drawn at the margins' top left on one page, as HasMorePages stays
                            // false.
                            e.Graphics.DrawImage(BitmapImage, page.X, page.Y, (int)(Width * scale), (int)(Height * scale));
                        };
                        document.Print();
                    }
                });
            }
        }
    }
}
