/*
 * Picks the barcode scanner implementation named by configuration and builds it, so callers get an
 * IBarcodeScanner without knowing which hardware is behind it. The setting is read twice: once as
 * raw text for logging, and once as a barcodeScannerTypes value that falls back to None. Every
 * path returns a device. None, an unrecognized value, and any exception thrown while building a
 * scanner all yield a MockBarcodeScanner, and the last two also log a device alert.
 */
using NLog;
using Service.Configuration.Enums;
using Service.Device.Enums;
using System;

namespace Service.Device
{
    public static class BarcodeScanner
    {
        #region Private Properties

        private const string serviceName = "BarcodeScanner";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Factory

        public static IBarcodeScanner Factory(Service.Configuration.IConfigurationService configurationService, IDeviceService deviceService)
        {
            IBarcodeScanner device = null;
            var deviceName = configurationService.GetValue(SettingNames.DEVICES_BARCODESCANNER);
            logger.Info($"BarcodeScannerService loading config, selecting device {deviceName}");
            try
            {
                switch (configurationService.GetValue<barcodeScannerTypes>(SettingNames.DEVICES_BARCODESCANNER, barcodeScannerTypes.None))
                {
                    case barcodeScannerTypes.NewlandFM430:
                        device = new NewlandFM430();
                        break;
                    case barcodeScannerTypes.MotorolaSymbol:
                        device = new Motorola();
                        break;
                    case barcodeScannerTypes.Jadak:
                        device = new Jadak();
                        break;
                    case barcodeScannerTypes.None:
                        device = new MockBarcodeScanner();
                        break;
                    default:
                        device = new MockBarcodeScanner();
                        logger.Error(deviceService.CreateDeviceServiceAlert(nameof(IDevice.DeviceAlert), $"{nameof(BarcodeScanner)} ConfigFailure - Configuration unrecognized {deviceName}"));
                        break;
                }
            }
            catch (Exception e)
            {
                // Reached when a hardware constructor throws, for example when no matching scanner
                // or COM port is found. Startup continues with a scanner that only raises events
                // when asked to in code.
                device = new MockBarcodeScanner();
                logger.Error(e, deviceService.CreateDeviceServiceAlert(nameof(IDevice.DeviceAlert), $"{nameof(BarcodeScanner)} Failure - Failed to initialize"));
            }

            return device;
        }

        #endregion
    }
}
