/*
 * Chooses the IBillValidator from the bill validator reader setting. It falls back to
 * MockBillValidator when that setting is unrecognized or when building the real device throws, so
 * callers always receive an object.
 */
using NLog;
using Service.Configuration.Enums;
using System;

namespace Service.Device
{

    public static class BillValidator
    {
        private const string serviceName = "BillValidator";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static IBillValidator Factory(Configuration.IConfigurationService configurationService, IDeviceService deviceService)
        {
            IBillValidator result = null;

            // The raw setting text is read separately only so it can be logged and quoted in the
            // alert message.
            string config = configurationService.GetValue(SettingNames.DEVICES_BILLVALIDATORREADER);
            logger.Info($"{serviceName} loading config, selecting device {config}");
            try
            {
                // A missing setting yields the mock through the default value supplied here.
                switch (configurationService.GetValue<billValidatorTypes>(
                    SettingNames.DEVICES_BILLVALIDATORREADER,
                    billValidatorTypes.MockBillValidator))
                {
                    case billValidatorTypes.MockBillValidator:
                        result = new MockBillValidator();
                        break;
                    case billValidatorTypes.AE281U5M:
                        // This constructor throws when no port is configured or detected; the
                        // catch below turns that into a mock plus an alert.
                        result = new AE281U5M(configurationService);
                        break;
                    default:
                        result = new MockBillValidator();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} ConfigFailure - Configuration unrecognized " + config));
                        break;
                }
            }
            catch (Exception ex)
            {
                result = new MockBillValidator();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} Failure - Failed to initialize"));
            }

            return result;
        }
    }
}
