/*
 * Lifecycle shared by all devices: Start, Stop, a Status flag and alerts.
 */
using System;

namespace Service.Device
{
    public interface IDevice
    {
        event EventHandler<DeviceAlertArgs> DeviceAlert;
        void Start();
        void Stop();
        bool Status();
    }
}
