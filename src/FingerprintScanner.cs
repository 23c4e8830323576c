/*
 * Chooses a fingerprint scanner implementation from configuration and never hands back null. The
 * DP4500 setting builds the hardware driver, while NONE or an unrecognised value yields the mock.
 * A failure during construction also falls back to the mock and raises a device alert, as does an
 * unrecognised value.
 */
using Service.Configuration;
using Service.Configuration.Enums;
using System;

namespace Service.Device
{
    public static class FingerprintScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string serviceName = "FingerprintScanner";

        public static IFingerprintScanner Factory(IConfigurationService configurationService, IDeviceService deviceService) 
        {
            IFingerprintScanner device = null;
            // The raw setting is read only for log and alert text; the switch below reads it again
            // as the enum, defaulting to NONE.
            var type = configurationService.GetValue(SettingNames.DEVICES_FINGERPRINTSCANNER);
            logger.Info($"{serviceName} loading config, selecting device {type}");
            try 
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.NONE))
                {
                    case fingerprintScannerTypes.NONE:
                        device = new MockFingerprintScanner();
                        break;
                    case fingerprintScannerTypes.DP4500:
                        // This constructor throws when no reader is attached, which lands in the
                        // catch below.
                        device = new DP4500(configurationService);
                        break;
                    default:
                        device = new MockFingerprintScanner();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} ConfigFailure - Configuration unrecognized {type}"));
                        break;
                }
            }
            catch (Exception ex) 
            {
                device = new MockFingerprintScanner();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} Failure - Failed to initialize {type}"));
            }

            return device;
        }
    }
}
