/*
 * Stands in for a badge reader when none is configured or creation fails. Start and Stop do
 * nothing, Status always reports true, and BadgeScanned is never raised.
 */
using NLog;
using System;

namespace Service.Device
{
    public class MockRfidReader : DeviceAbstract, IRfidReader
    {
        public event EventHandler<string> BadgeScanned;

        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        public override void Start()
        {

        }
        public override void Stop()
        {

        }

        public override bool Status()
        {
            return true;
        }
    }
}
