/*
 * Contract for a payment terminal device: sale, info and cancel sessions, raw byte transmission
 * and a status check, with events for card reads, sale results, session start and soft reboot.
 */
using System;

namespace Service.Device
{
    public interface INayaxTerminal : IDevice
    {
        event EventHandler<bool> SaleTransactionCompleted;
        event EventHandler<string> CardRead;
        event EventHandler SessionBegin;
        event EventHandler SoftReboot;
        string GetSerialNumber();
        void SaleSession(decimal amount);
        void InfoSession();
        bool Status();
        void CancelSession();
        void OpenSocket();
        void Transmit(Byte[] data);
    }
}
