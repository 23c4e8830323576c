/*
 * Registry contract that holds devices, finds one by interface type through GetDevice<T>, starts,
 * stops or removes them together, and raises service alerts.
 */
using System;

namespace Service.Device
{
    public interface IDeviceService
    {
        event EventHandler<DeviceAlertArgs> DeviceServiceAlert;
        event EventHandler ServiceStarted;
        void AddDevice(IDevice device);
        T GetDevice<T>() where T : IDevice;
        long GetTeamViewerId();
        string GetIpAddress();
        void StartAll();
        void StopAll();
        void RemoveAll();
        String CreateDeviceServiceAlert(String subject, String body = "");
    }
}
