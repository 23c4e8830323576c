using System;

namespace Service.Device
{
    public interface INayaxTerminal : IDevice
    {
        event EventHandler SessionBegin;
        event EventHandler<Boolean> SaleTransactionCompleted;
        event EventHandler SoftReboot;

        string GetSerialNumber();
        event EventHandler<String> CardRead;
        void SaleSession(decimal amount);
        void InfoSession();
        void CancelSession();
        void OpenSocket();
        void Transmit(byte[] data);
    }
}
