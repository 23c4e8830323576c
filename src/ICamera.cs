/*
 * Camera device contract that publishes frames as Bitmap through FrameChanged.
 */
using System;
using System.Drawing;

namespace Service.Device
{
    public interface ICamera : IDevice
    {
        event EventHandler<Bitmap> FrameChanged;
    }
}
