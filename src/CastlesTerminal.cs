/*
 * Picks the ICastlesTerminal implementation from configuration. The UPT1000 serial terminal is
 * built when it is selected and a COM port is set. MockCastlesTerminal is returned when the mock
 * is chosen, the setting is missing or unrecognized, the port setting is empty, or construction
 * throws. Configuration problems become device service alerts that are also logged, and the caller
 * always receives an object.
 */
using NLog;
using Service.Configuration.Enums;
using System;

namespace Service.Device
{
    public static class CastlesTerminal
    {
        private const string serviceName = "CastlesTerminal";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        public static ICastlesTerminal Factory(Configuration.IConfigurationService configurationService, IDeviceService deviceService)
        {
            ICastlesTerminal result = null;

            // The raw text is read only for the log line and the alert messages.
            string config = configurationService.GetValue(SettingNames.DEVICES_CASTLESTERMINAL);
            logger.Info($"{serviceName} loading config, selecting device {config}");

            try
            {
                switch (configurationService.GetValue<castlesTerminalTypes>(
                    SettingNames.DEVICES_CASTLESTERMINAL,
                    castlesTerminalTypes.MockCastlesTerminal))
                {
                    case castlesTerminalTypes.MockCastlesTerminal:
                        result = new MockCastlesTerminal();
                        break;
                    case castlesTerminalTypes.UPT1000:

                        // The port is read only in this case; an empty value yields the mock and a
                        // config-failure alert instead of an exception.
                        string comPort = configurationService.GetValue(SettingNames.DEVICES_UPT1000PORT);

                        if (!String.IsNullOrEmpty(comPort))
                        {
                            // This constructor throws when the port is not among the machine's
                            // serial ports, and the catch below handles that.
                            result = new UPT1000(comPort);
                        }
                        else
                        {
                            result = new MockCastlesTerminal();
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} ConfigFailure - Missing COM Port " + config));
                        }
                        break;
                    default:
                        result = new MockCastlesTerminal();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} ConfigFailure - Configuration unrecognized " + config));
                        break;
                }
            }
            catch (Exception ex)
            {
                result = new MockCastlesTerminal();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} Failure - Failed to initialize  " + config));
            }

            return result;
        }
    }
}
