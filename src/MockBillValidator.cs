/*
 * Bill validator without hardware: the acceptance calls do nothing, Start, Stop and Status come
 * from the base class, and bills appear only through OnBillInserted or CashPayment.
 */
using MPOST;
using NLog;
using System;

namespace Service.Device
{
    public class MockBillValidator : DeviceAbstract, IBillValidator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<BillValidatorEventArgs> BillInserted;
        /// <summary>
        /// Raises a stacked-bill event on demand; with no arguments it reports document type "Bill"
        /// with denomination 1.
        /// </summary>
        public void OnBillInserted(string docType = "Bill", int denomination = 1)
        {
            BillInserted?.Invoke(this, new BillValidatorEventArgs()
            {
                DocumentType = docType,
                Denomination = denomination
            });
        }

        public void EnableAcceptance()
        {

        }

        public void DisableAcceptance()
        {

        }

        /// <summary>
        /// Parses like the hardware class: only whole-number text raises an event, and any other
        /// text just logs an error.
        /// </summary>
        public void CashPayment(string CashAmount)
        {
            if (!String.IsNullOrEmpty(CashAmount) && Int32.TryParse(CashAmount, out int denomination))
            {
                logger.Info("Manual Cash Entry: " + CashAmount);

                BillInserted?.Invoke(this,
                new BillValidatorEventArgs()
                {
                    DocumentType = DocumentType.Bill.ToString(),
                    Denomination = denomination
                });
            }
            else
            {
                logger.Info("Error - Manual Cash Entry");
            }
        }

    }
}
