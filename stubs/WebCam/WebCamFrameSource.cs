// Stand-in for a webcam (a device, not rebuilt): it delivers a frame ten times a second, drawn here as a test
// card with the time it was taken, so CaptureAvatar's preview, capture and save run without a camera.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

namespace WebCam
{
    public class WebCamFrameSource
    {
        private readonly int _Width;
        private readonly int _Height;
        private Timer _Timer;

        public WebCamFrameSource(int width, int height)
        {
            _Width = width;
            _Height = height;
        }

        /// <summary>Raised on a worker thread with each new frame, which the handler owns.</summary>
        public event Action<Bitmap> FrameCaptured;

        public void Start()
        {
            _Timer = new Timer(state => Capture(), null, 0, 100);
        }

        public void Stop()
        {
            if (_Timer != null)
                _Timer.Dispose();
            _Timer = null;
        }

        private void Capture()
        {
            Bitmap frame = new Bitmap(_Width, _Height);
            using (Graphics graphics = Graphics.FromImage(frame))
            using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, _Width, _Height), Color.SteelBlue, Color.White, LinearGradientMode.ForwardDiagonal))
            {
                graphics.FillRectangle(brush, 0, 0, _Width, _Height);
                graphics.DrawString(DateTime.Now.ToString("HH:mm:ss.f"), SystemFonts.DefaultFont, Brushes.Black, 4, 4);
            }
            Action<Bitmap> handler = FrameCaptured;
            if (handler != null)
                handler(frame);
        }
    }
}
