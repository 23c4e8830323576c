/*
 * Stands in for a scanner when none is configured or a hardware scanner fails to build, raising
 * BarcodeScanned only on request.
 */
using NLog;
using System;

namespace Service.Device
{
    // Used for unit testing - tests are based around the event firing
    public class MockBarcodeScanner : DeviceAbstract, IBarcodeScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region IBarcodeScanner

        public event EventHandler<string> BarcodeScanned;

        #endregion IBarcodeScanner

        /// <summary>
        /// Raises the event with no empty check and no debounce. Called with no argument, it sends
        /// the fixed sample code.
        /// </summary>
        public void OnBarcodeScanned(string barcode = "0123456789101")
        {
            // Raise the event
            BarcodeScanned?.Invoke(this, barcode);
        }

        /// <summary>
        /// Same contract as the hardware classes' ScanBarcode: null or empty input is logged and no
        /// event is raised.
        /// </summary>
        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");
                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info("Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }
}
