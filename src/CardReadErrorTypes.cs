/*
 * Enumerates the kinds of card read failure carried by IMagneticStripeReader's CardReadError
 * event.
 */
namespace Service.Device
{
    public enum CardReadErrorTypes
    {
        CHIP_FALLBACK_MSR = 0,
        MSR_USE_CHIP = 1,
        MSR_READ_FAILURE = 2,
        EMV_READ_FAILURE = 3,
        EMVCL_READ_FAILURE = 4,
        EMVCL_NORMAL_DECLINE = 5,
    }
}
