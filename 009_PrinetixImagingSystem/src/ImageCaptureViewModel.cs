using Prinetix.WPF.Framework.Patterns;
using System;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Capture parameters; the frame count is kept at 1 or more.
    /// </summary>
    public class ImageCaptureViewModel : ViewModelBase
    {
        protected int _NumCaptureFrames = 1;

        protected double _FrameCaptureDelay;

        /// <summary>
        /// Number of frames to capture with the camera.
        /// </summary>
        public int NumCaptureFrames
        {
            get
            {
                return _NumCaptureFrames;
            }
            set
            {
                // Clamped so a capture always takes at least one frame; 0 or negative input
                // becomes 1.
                _NumCaptureFrames = Math.Max(1, value);
                OnPropertyChanged("NumCaptureFrames");
            }
        }

        /// <summary>
        /// Time delay between capture frames in milliseconds.
        /// </summary>
        public double FrameCaptureDelay
        {
            get
            {
                return _FrameCaptureDelay;
            }
            set
            {
                _FrameCaptureDelay = value;
                OnPropertyChanged("FrameCaptureDelay");
            }
        }

    }
}
