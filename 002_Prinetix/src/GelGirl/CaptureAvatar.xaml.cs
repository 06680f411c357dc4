/*
 * Shows a live webcam preview in a window, lets the user freeze one frame and saves that frame to
 * the path given to the constructor. The webcam's FrameCaptured event pushes each frame into a
 * blocking queue, and a background thread takes the frames one by one and sets them on the preview
 * image through the UI dispatcher. Capture copies the current preview source into the capture
 * image and enables saving. Save writes that image with Helper.SaveCapturedImage and closes the
 * window, and closing stops the webcam and the display thread.
 */
using System;
using System.Linq;
using System.Threading;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Drawing;
using System.Collections.Concurrent;
using Prinetix.GelGirl.ViewModels;

namespace GelGirl
{
    /// <summary>
    /// Interaction logic for CaptureAvatar.xaml
    /// </summary>
    public partial class CaptureAvatar : Window
    {
        #region Private Variables
        private string _imagepath;
        private Thread _imgThread;
        /// <summary>
        /// Producer-consumer queue: the webcam event adds frames and UpdateScreen removes them.
        /// </summary>
        private BlockingCollection<System.Drawing.Bitmap> pictures = new BlockingCollection<System.Drawing.Bitmap>();
        private static System.Drawing.Bitmap _latestFrame;
        private WebCam.WebCamFrameSource _webCam = new WebCam.WebCamFrameSource(320, 240);


        #endregion
        #region Constructors
        public CaptureAvatar()
        {
            InitializeComponent();
            InitializeWebCam();
        }

        private void UpdateScreen()
        {
            while (true)
            {
                // Take blocks until a frame is queued, so the loop waits instead of spinning.
                // Dispatcher.Invoke is synchronous, so each frame is shown on the UI thread before
                // the next one is taken.
                System.Drawing.Bitmap bitmap = pictures.Take();

                imgVideo.Dispatcher.Invoke(new Action(() =>
                {
                    imgVideo.Source = Helper.LoadBitmap(bitmap);
                }));
            }
        }
        private void InitializeWebCam()
        {
            // The handler is attached and the consumer thread is started before the webcam starts,
            // so early frames are not lost.
            _webCam.FrameCaptured += frame => pictures.Add(frame);
            // As a background thread, it does not keep the process alive after the window closes.
            _imgThread = new Thread(UpdateScreen) { IsBackground = true };
            _imgThread.Start();
            _webCam.Start();
        }

        /// <summary>
        /// Saving stays disabled until a frame has been captured, since btnSaveImage_Click casts
        /// imgCapture.Source.
        /// </summary>
        public CaptureAvatar(string _imagepath):this()
        {

            this._imagepath = _imagepath;
            btnSaveImage.IsEnabled = false;
        }
        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _webCam.Stop();
            if (_imgThread != null)
            {
                _imgThread.Abort();
            }
        }

        private void btnCapture_Click(object sender, RoutedEventArgs e)
        {
            // Takes whatever image the preview shows at this moment. Later frames replace
            // imgVideo.Source, not this copy.
            imgCapture.Source = imgVideo.Source;
            btnSaveImage.IsEnabled = true;
        }

        private void btnSaveImage_Click(object sender, RoutedEventArgs e)
        {
            Helper.SaveCapturedImage((System.Windows.Media.Imaging.BitmapSource)imgCapture.Source, _imagepath);
            this.Close();
        }

        public string ImagePath
        {
            // Returns the path passed to the constructor, or null if the parameterless constructor
            // was used.
            get { return _imagepath; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
