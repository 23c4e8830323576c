/*
 * Bill validator contract: switches acceptance on and off, reports bills through BillInserted, and
 * takes CashPayment amounts as strings.
 */
using System;

namespace Service.Device
{
    public interface IBillValidator : IDevice
    {
        event EventHandler<BillValidatorEventArgs> BillInserted;
        void EnableAcceptance();
        void DisableAcceptance();
        void CashPayment(string CashAmount);
    }
}
