/*
 * Defines the scanner contract and its event payload, plus a mock implementation that declares the
 * event but never raises it.
 */
using System;

namespace Service.Device
{
    public class FingerprintData 
    {
        public object Fmd { get; set; }
        public object Fid { get; set; }
    }

    public interface IFingerprintScanner: IDevice
    {
        event EventHandler<FingerprintData> FingerprintScanned;
    }

    public class MockFingerprintScanner: DeviceAbstract, IFingerprintScanner, IDevice
    {
        public event EventHandler<FingerprintData> FingerprintScanned;
    }
}
