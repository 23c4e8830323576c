/*
 * Device contract adding a BarcodeScanned string event and a ScanBarcode method.
 */
using System;

namespace Service.Device
{
    public interface IBarcodeScanner : IDevice
    {
        event EventHandler<string> BarcodeScanned;
        void ScanBarcode(string barcode);
    }
}
