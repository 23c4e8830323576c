/*
 * Badge reader contract that raises BadgeScanned with the badge as a string.
 */
using System;

namespace Service.Device
{
    public interface IRfidReader : IDevice
    {
        event EventHandler<string> BadgeScanned;
    }
}
