using System;

namespace Service.Device
{
    public interface IFingerprintScanner : IDevice
    {
        event EventHandler<FingerprintData> FingerprintScanned;
    }
}
