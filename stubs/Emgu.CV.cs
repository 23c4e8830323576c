/*
 * Stand-in for Emgu.CV's camera capture, which no package registry serves. Not reached off
 * Windows: Camera.GetWebCameras asks Windows' DirectShow through COM and finds no camera. Between
 * Start and Stop, VideoCapture raises ImageGrabbed at a steady rate; Retrieve gives a blank frame
 * of the size set.
 */
using System;
using System.Drawing;
using System.Timers;

namespace Emgu.CV.CvEnum
{
    public enum CapProp
    {
        FrameWidth = 3,
        FrameHeight = 4,
    }
}

namespace Emgu.CV
{
    public class Mat
    {
        public Bitmap Bitmap { get; internal set; }
    }

    public class VideoCapture : IDisposable
    {
        private readonly Timer timer = new Timer(1000.0 / 30);
        private int width = 640;
        private int height = 480;

        public event EventHandler ImageGrabbed;

        public VideoCapture(int camIndex)
        {
            timer.Elapsed += (sender, e) => ImageGrabbed?.Invoke(this, EventArgs.Empty);
        }

        public bool SetCaptureProperty(CvEnum.CapProp property, double value)
        {
            if (property == CvEnum.CapProp.FrameWidth)
            {
                width = (int)value;
            }
            else if (property == CvEnum.CapProp.FrameHeight)
            {
                height = (int)value;
            }
            return true;
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        public bool Retrieve(Mat image)
        {
            image.Bitmap = new Bitmap(width, height);
            return true;
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
