/*
 * Builds the card reader chosen by configuration, and returns a mock reader whenever the setting
 * names no known type or setup throws. The setting is read twice: as raw text for log and alert
 * messages, and as an enum that defaults to MOCK. For the real reader it also works out a
 * stored-value name from the credit handler client. It then sets the swipe and checkout prompts
 * from language strings before returning.
 */
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;
using System;
using NLog;


namespace Service.Device
{
    public static class MagneticStripeReader
    {
        private const string serviceName = "MagneticStripeReader";
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static IMagneticStripeReader Factory(IConfigurationService configurationService, IDeviceService deviceService, ILanguageService languageService)
        {
            IMagneticStripeReader device = null;
            // The raw text serves only to show the configured value in the log line and in both
            // alert messages.
            string cardReader = configurationService.GetValue(SettingNames.DEVICES_MAGNETICSTRIPEREADER);
            logger.Info("MagneticStripeReader loading config, selecting device " + cardReader);
            try
            {
                switch (configurationService.GetValue<magneticStripeReaderTypes>(SettingNames.DEVICES_MAGNETICSTRIPEREADER, magneticStripeReaderTypes.MOCK))
                {
                    case magneticStripeReaderTypes.INGENICOUC285:
                        // The constructor throws when no matching device or COM port is detected;
                        // that exception lands in the catch below, which returns the mock instead.
                        device = new IngenicoUC285();

                        //default prompts
                        creditHandlerClientTypes creditHandlerClient = configurationService.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT, creditHandlerClientTypes.DEMO);
                        string svName = "Loyalty";
                        // Every branch overwrites svName: DEMO gives "Demo Loyalty", USAT and
                        // HEARTLAND take their configured stored-value names, and any other client
                        // uses its enum name.
                        switch (creditHandlerClient)
                        {
                            case creditHandlerClientTypes.DEMO:
                                svName = "Demo Loyalty";
                                break;
                            case creditHandlerClientTypes.USAT:
                                svName = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_STOREDVALUENAME);
                                break;
                            case creditHandlerClientTypes.HEARTLAND:
                                svName = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_STOREDVALUENAME);
                                break;
                            default:
                                svName = creditHandlerClient.ToString();
                                break;
                        }

                        (device as IngenicoUC285).CardSwipeText = string.Format(languageService.GetValue("INGENICO_SWIPE_STOREDVALUE"), svName);
                        (device as IngenicoUC285).CheckoutText = languageService.GetValue("INGENICO_CHECKOUT");
                        break;
                    case magneticStripeReaderTypes.MOCK:
                        device = new MockMagneticStripeReader();
                        break;
                    default:
                        device = new MockMagneticStripeReader();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "MagneticStripeReader ConfigFailure - Configuration unrecognized " + cardReader));
                        break;
                }
            }
            catch (Exception exception)
            {
                // An exception from the constructor or from the prompt setup discards what was
                // built and puts a mock in its place, so a reader is returned whenever this method
                // returns.
                device = new MockMagneticStripeReader();
                logger.Error(exception, deviceService.CreateDeviceServiceAlert("DeviceAlert", "MagneticStripeReader Failure - Failed to initialize " + cardReader));
            }
            return device;
        }
    }

}
