/*
 * Two card categories, numbered from one, so the default value zero matches neither.
 */
namespace Service.Device
{
    public enum CardType
    {
        CREDIT = 1,
        STORED_VALUE = 2,
    }
}
