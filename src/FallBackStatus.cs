/*
 * Three chip fallback states; zero, the default value, is NONE.
 */
namespace Service.Device
{
    public enum FallBackStatus
    {
        NONE = 0,
        CHIP_FAILED_PREV_SUCCESS = 1,
        CHIP_FAILED_PREV_FAILED = 2,
    }
}
