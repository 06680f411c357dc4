/*
 * Shows the active image document's details and commands in the main window's information pane.
 * While no document is active, it returns empty text, zero or a null command instead. The
 * constructor stores the main window view model and subscribes to two events: its active-document
 * change and the image processing object's property changes. On a document switch, the handler
 * copies the new document's info tag into ShowImageInfo and updates the gallery's mail control and
 * marker flag. When ShowImageInfo is reported as true, the pane raises change notifications for
 * each of its public properties, so bindings re-read them from the current document.
 */
namespace Prinetix.GelGirl.ViewModels
{
	using System;
	using System.ComponentModel;
	using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media.Effects;
    using System.Windows;
using SELVEZA.Image;


    /// <summary>
    /// Holds no copy of the document's data: every binding property reads straight through
    /// MainWindowViewModel.ActiveDocument at the moment the view asks for it.
    /// </summary>
    public class ImageOverviewPaneViewModel : AbstractPaneViewModel
	{
		#region Constructor

		public ImageOverviewPaneViewModel(MainWindowViewModel mainWindowViewModel)
		{
			if (mainWindowViewModel == null) { throw new ArgumentNullException("mainWindowViewModel"); }

			// The property must be assigned before either subscription, because both handlers read
			// it as soon as an event fires.
			this.MainWindowViewModel = mainWindowViewModel;
			this.MainWindowViewModel.ActiveDocumentChanged += MainWindowViewModel_ActiveDocumentChanged;
			// Turning the image information on, by the Info toggle or a document whose tag is set, shows it.
			this.MainWindowViewModel.Owner.ImageProcessing.PropertyChanged += ImageProcessing_PropertyChanged;
		} // ImageOverviewPaneViewModel()

		#endregion

        #region Binding Properties
        /// <summary>
        /// A null command leaves any control bound to it with no command to run while no image is
        /// open.
        /// </summary>
        public ICommand CloseImageInfoCmd
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return null;
                else
                    return MainWindowViewModel.ActiveDocument.CloseImageInfoCmd;
            }
        }
        public ICommand PrintImageCommand
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return null;
                else
                    return this.MainWindowViewModel.ActiveDocument.PrintImageCommand;
            }
        }
        /// <summary>
        /// This and the other text properties pass the document's value through unchanged and fall
        /// back to an empty string, so the pane shows blanks rather than failing when no document
        /// is active.
        /// </summary>
        public string Author
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.Author;
            }
        }
        public string Application
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.Application;
            }
        }
        public string Calibration
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.Calibration;
            }
        }
        public string CapturedDateTime
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.CapturedDateTime;
            }
        }
        public string LightSource
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.LightSource;
            }
        }
        public string FilterWheel
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.FilterWheel;
            }
        }
        public string ExposureType
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.ExposureType;
            }
        }
        public string Binning
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.Binning;
            }
        }
        /// <summary>
        /// The format depends on the image type: RGB images get one formatted time per channel in
        /// red, green, blue order, and other images get the single ExposureTime. For example, red
        /// 2.5, green 0.04 and blue 0 give "2s:500ms / 40 msec / --".
        /// </summary>
        public string ExposureTime
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;

                string strExpTime = string.Empty;

                SELVEZA.Image.SELVEZAImageMetadata imgdata = this.MainWindowViewModel.ActiveDocument.iImage.ImageMetadata;
                if (this.MainWindowViewModel.ActiveDocument.IsRGBImage)
                {
                    strExpTime = string.Format("{0} / {1} / {2}", GetFormattedExposureTime(imgdata.RedChannelExposureTime), GetFormattedExposureTime(imgdata.GreenChannelExposureTime), GetFormattedExposureTime(imgdata.BlueChannelExposureTime));
                }
                else
                {
                    strExpTime = GetFormattedExposureTime(imgdata.ExposureTime);
                }

                return strExpTime;
            }
        }
        public string FileName
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.FileName;
            }
        }
        public string DirectoryPath
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return string.Empty;
                else
                    return this.MainWindowViewModel.ActiveDocument.DirectoryPath;
            }
        }
        /// <summary>
        /// Height and Width report 0 while no document is active, so bound size fields show zero
        /// instead of the last image's size.
        /// </summary>
        public int Height
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return 0;
                else
                    return this.MainWindowViewModel.ActiveDocument.Height;
            }
        }
        public int Width
        {
            get
            {
                if (this.MainWindowViewModel.ActiveDocument == null)
                    return 0;
                else
                    return this.MainWindowViewModel.ActiveDocument.Width;
            }
        }

        #endregion

		#region Public Properties

		/// <summary>
		/// Set only in the constructor and never replaced, so both subscriptions stay tied to this
		/// one main window view model.
		/// </summary>
		private MainWindowViewModel MainWindowViewModel
		{
			get;
			set;
		} // MainWindowViewModel

		#endregion

		#region Event Handlers

        void MainWindowViewModel_ActiveDocumentChanged(object sender, EventArgs e)
        {
            // Closing the last image leaves no active document.
            if (MainWindowViewModel.ActiveDocument == null)
                return;

            // The new document's tag decides whether its details are shown (ImageProcessing_PropertyChanged).
            MainWindowViewModel.Owner.ImageProcessing.ShowImageInfo = MainWindowViewModel.Owner.ImageGallerySELVEZA.ActiveDocument.ShowImgTag;

            //To enable save as and produce image command.
            MainWindowViewModel.Owner.ImageGallery.UpdateSendMailControl();

            //To disable the save as and produce image command for the marked images
            MainWindowViewModel.Owner.ImageGallery.IsMarkerApplied = MainWindowViewModel.Owner.ImageGallerySELVEZA.ActiveDocument.IsMarkerApplied;
        }

        /// <summary>
        /// Only a ShowImageInfo change whose current value is true triggers a refresh; turning the
        /// information off, or a change to any other property, raises nothing.
        /// </summary>
        void ImageProcessing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            #region Binding to Property Values

            //Display Image Information in the Right side Information area of the Cockpit
            if (e.PropertyName == "ShowImageInfo" && MainWindowViewModel.Owner.ImageProcessing.ShowImageInfo)
            {
                // These notifications are raised only when image info is shown, so a hidden pane
                // keeps its old values until the information is shown again.
                OnPropertyChanged("CloseImageInfoCmd");
                OnPropertyChanged("PrintImageCommand");
                OnPropertyChanged("FileName");
                OnPropertyChanged("DirectoryPath");
                OnPropertyChanged("Width");
                OnPropertyChanged("Height");
                OnPropertyChanged("Author");
                OnPropertyChanged("Application");
                OnPropertyChanged("LightSource");
                OnPropertyChanged("FilterWheel");
                OnPropertyChanged("ExposureType");
                OnPropertyChanged("Binning");
                OnPropertyChanged("ExposureTime");
                OnPropertyChanged("CapturedDateTime");
                OnPropertyChanged("Calibration");
            }

            #endregion
        }

		private void ComputeWordAndLineCount()
		{
			if (this.MainWindowViewModel.ActiveDocument == null) { return; }

			string text = this.MainWindowViewModel.ActiveDocument.Text;
			
			bool inWord = false;

			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				if (char.IsWhiteSpace(c)) {
					if (inWord) { inWord = false; }
				} else {
					if (!inWord) {
						inWord = true;
					}
				}
			}
		} // ComputeWordAndLineCount()

		#endregion

        #region private methods

        /// <summary>
        /// Chooses a unit by size. Values of 60 or more show minutes, seconds and milliseconds;
        /// 75.25 becomes 1 minute, 15 seconds and 250 ms, so "1m:15s:250ms". From 1 up to 60, only
        /// seconds and milliseconds show; 2.5 gives "2s:500ms".
        /// </summary>
        private string GetFormattedExposureTime(double dExposureTime)
        {
            string strExpTime = string.Empty;
            // The TimeSpan splits the double seconds into whole components, so each format below
            // reads its parts from it rather than doing the arithmetic by hand. Passing NaN here
            // throws an ArgumentException.
            TimeSpan timespan = TimeSpan.FromSeconds(dExposureTime);
            if (dExposureTime >= 60)
            {
                strExpTime = string.Format("{0}m:{1}s:{2}ms", timespan.Minutes, timespan.Seconds, timespan.Milliseconds);
            }
            else if (dExposureTime >= 1)
            {
                strExpTime = string.Format("{0}s:{1}ms", timespan.Seconds, timespan.Milliseconds);
            }
            else if (dExposureTime>0)
            {
                strExpTime = string.Format("{0} msec", timespan.Milliseconds);
            }
            else
            {
                // Zero and negative times are both shown as "--", marking a missing exposure
                // rather than an instant one.
                strExpTime = "--";
            }

            return strExpTime;
        }

        #endregion methods
    } // ImageOverviewPaneViewModel
}
