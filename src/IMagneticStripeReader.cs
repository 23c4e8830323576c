using System;

namespace Service.Device
{
    /// <summary>
    /// Card reader contract raising CardRead with CardData or CardReadError with a
    /// CardReadErrorTypes value, plus serial and manufacturer strings.
    /// </summary>
    public interface IMagneticStripeReader : IDevice
    {
        event EventHandler<CardData> CardRead;
        event EventHandler<CardReadErrorTypes> CardReadError;

        string GetSerialNumber();
        string GetMfgSerialNumber();
        string GetManufacturer();
        void ManualCreditPayment(CardData cardData);
    }
}
