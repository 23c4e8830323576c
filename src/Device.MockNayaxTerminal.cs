/*
 * Implements the terminal contract with no behaviour: Start, Stop and the session and transmit
 * methods do nothing, and none of the methods raises an event. Status always reports true and the
 * serial number is empty.
 */
using System;

namespace Service.Device
{
    public class MockNayaxTerminal : DeviceAbstract, INayaxTerminal
    {
        public event EventHandler<bool> SaleTransactionCompleted;
        public event EventHandler<string> CardRead;
        public event EventHandler SessionBegin;
        public event EventHandler SoftReboot;

        public string GetSerialNumber()
        {
            return string.Empty;
        }

        public override void Start()
        {
        }

        public void SaleSession(decimal amount)
        {
        }

        public void InfoSession()
        {
        }

        public override bool Status()
        {
            return true;
        }

        public override void Stop()
        {
        }

        public void CancelSession()
        {
        }

        public void OpenSocket()
        {
        }

        public void Transmit(Byte[] data)
        {
        }
    }
}
