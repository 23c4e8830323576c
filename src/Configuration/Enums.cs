/*
 * Declares the names of the settings the configuration service answers and, for several device
 * kinds, the model names that a setting's value can select.
 */
namespace Service.Configuration.Enums
{
    /// <summary>
    /// Arguments match these names ignoring case, and numbers map by declaration order (NAME is 0,
    /// CREDITHANDLER_CLIENT is 1), so inserting or reordering members changes which setting a
    /// numeric name selects.
    /// </summary>
    public enum SettingNames
    {
        NAME,
        CREDITHANDLER_CLIENT,
        CREDITHANDLER_USAT_STOREDVALUENAME,
        CREDITHANDLER_HEARTLAND_STOREDVALUENAME,
        DEVICES_BARCODESCANNER,
        DEVICES_BILLVALIDATORREADER,
        DEVICES_BILLVALIDATORPORT,
        DEVICES_CAMERAWIDTH,
        DEVICES_CAMERAHEIGHT,
        DEVICES_CASTLESTERMINAL,
        DEVICES_UPT1000PORT,
        DEVICES_FINGERPRINTSCANNER,
        DEVICES_DP4500COMPARISONTHRESHOLD,
        DEVICES_MAGNETICSTRIPEREADER,
        DEVICES_NAYAXTERMINAL,
        DEVICES_NAYAXTERMINALPORT,
        DEVICES_RFIDREADER,
        DEVICES_SENSORBOARD,
        DEVICES_UCBPORT,
    }

    public enum billValidatorTypes
    {
        MockBillValidator,
        AE281U5M,
    }

    public enum castlesTerminalTypes
    {
        MockCastlesTerminal,
        UPT1000,
    }

    public enum magneticStripeReaderTypes
    {
        MOCK,
        INGENICOUC285,
    }

    public enum creditHandlerClientTypes
    {
        DEMO,
        USAT,
        HEARTLAND,
    }

    public enum nayaxTerminalTypes
    {
        MOCK,
        VPOS,
    }

    public enum fingerprintScannerTypes
    {
        NONE,
        DP4500,
    }

    public enum RfidReaderTypes
    {
        MockRfidReader,
        PcProxPlus,
    }

    public enum sensorBoardTypes
    {
        MockSensorBoard,
        VE1015234,
    }
}
