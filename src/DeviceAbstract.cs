/*
 * Gives devices a no-op Start and Stop, a Status that reports true, and a virtual DeviceAlert
 * event that subclasses override. DeviceAlertArgs carries an alert subject and a body that
 * defaults to an empty string.
 */
using System;

namespace Service.Device
{
    public abstract class DeviceAbstract : IDevice
    {
        public virtual event EventHandler<DeviceAlertArgs> DeviceAlert;

        public virtual void Start()
        {

        }

        public virtual bool Status()
        {
            return true;
        }

        public virtual void Stop()
        {

        }
    }

    public class DeviceAlertArgs : EventArgs
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public DeviceAlertArgs(string subject, string body = "")
        {
            Subject = subject;
            Body = body;
        }
    }
}
