/*
 * Chooses the payment terminal implementation from configuration. It returns a mock terminal when
 * the type is MOCK or unrecognized, when the COM port setting is missing, or when construction
 * throws. Only the VPOS type builds a real device. The failure paths also create a device service
 * alert, and the text it returns is logged.
 */
using System;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;
using NLog;

namespace Service.Device
{
    public static class NayaxTerminal
    {
        private const string serviceName = "NayaxTerminal";
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static INayaxTerminal Factory(IConfigurationService configurationService, IDeviceService deviceService)
        {
            INayaxTerminal device = null;
            string nayaxTerminal = configurationService.GetValue(SettingNames.DEVICES_NAYAXTERMINAL);
            logger.Info("NayaxTerminal loading config, selecting device " + nayaxTerminal);
            try
            {
                switch (configurationService.GetValue<nayaxTerminalTypes>(SettingNames.DEVICES_NAYAXTERMINAL, nayaxTerminalTypes.MOCK))
                {
                    case nayaxTerminalTypes.VPOS:
                        // An empty or missing port setting is not passed on; the mock is used
                        // instead, and the alert names the configured type.
                        string comPort = configurationService.GetValue(SettingNames.DEVICES_NAYAXTERMINALPORT);
                        if (!string.IsNullOrEmpty(comPort))
                        {
                            // VPOS receives the port string, with the configured NAME setting as
                            // its second argument.
                            device = new VPOS(comPort, configurationService.GetValue(SettingNames.NAME));
                        }
                        else
                        {
                            device = new MockNayaxTerminal();
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal ConfigFailure - Missing COM Port " + nayaxTerminal));
                        }
                        break;
                    case nayaxTerminalTypes.MOCK:
                        device = new MockNayaxTerminal();
                        break;
                    default:
                        device = new MockNayaxTerminal();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal ConfigFailure - Configuration unrecognized " + nayaxTerminal));
                        break;
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the enum read or the VPOS constructor end here, so the method
                // returns a terminal whenever it returns.
                device = new MockNayaxTerminal();
                logger.Error(exception, deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal Failure - Failed to initialize VPOS " + nayaxTerminal));
            }
            return device;
        }
    }
}
