/*
 * Camera that never raises FrameChanged, while Status reports true through the base class.
 */
using System;
using System.Drawing;

namespace Service.Device
{
    public class MockCamera : DeviceAbstract, ICamera
    {
        public event EventHandler<Bitmap> FrameChanged;
    }
}
