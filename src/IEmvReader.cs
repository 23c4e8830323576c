/*
 * Chip reader contract started with a cart total, stopped, and queried for NFC.
 */
namespace Service.Device
{
    public interface IEmvReader : IDevice
    {
        bool IsNFCEnabled();
        void StartEmv(decimal cartTotal);
        void StopEmv();
    }
}
