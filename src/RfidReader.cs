/*
 * Chooses the badge reader implementation from the DEVICES_RFIDREADER setting and always returns a
 * reader. It returns PcProxPlus or MockRfidReader when the setting names one of them. An
 * unrecognized value falls back to MockRfidReader and raises a device-service alert. An exception
 * during creation also falls back to MockRfidReader but is only logged.
 */
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using System;

namespace Service.Device
{
    /// <summary>
    /// This is a Factory implementation for the Scanner Service. A configuration is the defining factor in determining 
    /// different types of badgeReaders which are initiated and will be attached to the Device Service.
    /// </summary>
    public static class RfidReader
    {
        private const string serviceName = "RfidReader";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static IRfidReader Factory(IConfigurationService configurationService, IDeviceService deviceService)
        {
            IRfidReader rfidReader = null;

            // The raw setting string is read only for log and alert text. The typed read below,
            // which passes MockRfidReader as its default, decides which reader is built.
            string deviceType = configurationService.GetValue(SettingNames.DEVICES_RFIDREADER);
            logger.Info($"RfidReader loading config, selecting device {deviceType}");
            try
            {
                var type = configurationService.GetValue(SettingNames.DEVICES_RFIDREADER, RfidReaderTypes.MockRfidReader);

                switch (type)
                {
                    case RfidReaderTypes.PcProxPlus:
                        rfidReader = new PcProxPlus();
                        break;
                    case RfidReaderTypes.MockRfidReader:
                        rfidReader = new MockRfidReader();
                        break;
                    default:
                        // The text returned by CreateDeviceServiceAlert is what gets logged. The
                        // mock is still assigned, so callers never receive null.
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"RfidReader ConfigFailure - Configuration unrecognized {deviceType}"));
                        rfidReader = new MockRfidReader();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Unlike the unrecognized-value branch, this path only logs and raises no device
                // alert.
                logger.Error(ex, $"RfidReader Failure - failed to initialize {deviceType}");
                rfidReader = new MockRfidReader();
            }

            return rfidReader;
        }
    }
}
