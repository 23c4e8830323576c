/*
 * Stand-in for MEI's MPOST library (the bill validator), which no package registry serves.
 * Its device side is text lines on the validator's serial port (see SerialLineDevice): setting
 * EnableAcceptance or AutoStack and calling SetBillValueEnables each write a line. A line holding
 * a whole number N is a bill of value N inserted: stacked when acceptance is on and N is enabled,
 * returned when not, rejected when the validator knows no such bill. A line naming another
 * Acceptor event without its "On" (JamDetected, Cheated, CashBoxRemoved, ...) raises that event.
 */
using System;
using System.Globalization;
using System.Linq;
using Stubs;

namespace MPOST
{
    public enum DocumentType
    {
        None,
        Bill,
    }

    public class Bill
    {
        public double Value { get; }

        public Bill(double value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class CashBoxCleanlinessEventArgs : EventArgs
    {
    }

    public class Acceptor
    {
        private readonly SerialLineDevice device;
        private bool autoStack;
        private bool enableAcceptance;
        private bool[] billValueEnables;

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler OnCashBoxRemoved;
        public event EventHandler OnCashBoxAttached;
        public event EventHandler<CashBoxCleanlinessEventArgs> OnCashBoxCleanlinessDetected;
        public event EventHandler OnFailureDetected;
        public event EventHandler OnFailureCleared;
        public event EventHandler OnCheated;
        public event EventHandler OnJamDetected;
        public event EventHandler OnJamCleared;
        public event EventHandler OnStackerFull;
        public event EventHandler OnStackerFullCleared;
        public event EventHandler OnRejected;
        public event EventHandler OnReturned;
        public event EventHandler OnStackedWithDocInfo;

        public Acceptor()
        {
            device = new SerialLineDevice(OnDeviceLine);
            // The bill table is fixed at seven values, each enabled; MPOST takes the table from
            // the validator once it connects.
            BillValues = new[] { 1, 2, 5, 10, 20, 50, 100 }.Select(v => new Bill(v)).ToArray();
            billValueEnables = BillValues.Select(b => true).ToArray();
        }

        public bool Connected { get; private set; }

        /// <summary>
        /// It is never set in this stub, so it stays empty; MPOST reports the connected validator's
        /// serial number here.
        /// </summary>
        public string DeviceSerialNumber { get; private set; } = string.Empty;

        public Bill[] BillValues { get; }

        public DocumentType DocType { get; private set; }

        public Bill Bill { get; private set; }

        public bool AutoStack
        {
            get { return autoStack; }
            set
            {
                autoStack = value;
                device.WriteLine("AutoStack " + value);
            }
        }

        public bool EnableAcceptance
        {
            get { return enableAcceptance; }
            set
            {
                enableAcceptance = value;
                device.WriteLine("EnableAcceptance " + value);
            }
        }

        public void SetBillValueEnables(ref bool[] enables)
        {
            billValueEnables = (bool[])enables.Clone();
            device.WriteLine("SetBillValueEnables " + string.Join(" ", BillValues.Where((b, i) => billValueEnables[i])));
        }

        public void Open(string portName)
        {
            device.Open(portName, 9600);
            Connected = true;
            OnConnected?.Invoke(this, EventArgs.Empty);
            device.Listen();
        }

        public void Close()
        {
            device.Close();
            Connected = false;
        }

        private void OnDeviceLine(string line)
        {
            if (int.TryParse(line, out int value))
            {
                int index = Array.FindIndex(BillValues, b => b.Value == value);
                if (index < 0)
                {
                    OnRejected?.Invoke(this, EventArgs.Empty);
                }
                else if (enableAcceptance && billValueEnables[index])
                {
                    DocType = DocumentType.Bill;
                    Bill = BillValues[index];
                    OnStackedWithDocInfo?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    OnReturned?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            switch (line)
            {
                case "JamDetected": OnJamDetected?.Invoke(this, EventArgs.Empty); break;
                case "JamCleared": OnJamCleared?.Invoke(this, EventArgs.Empty); break;
                case "Cheated": OnCheated?.Invoke(this, EventArgs.Empty); break;
                case "CashBoxRemoved": OnCashBoxRemoved?.Invoke(this, EventArgs.Empty); break;
                case "CashBoxAttached": OnCashBoxAttached?.Invoke(this, EventArgs.Empty); break;
                case "CashBoxCleanlinessDetected": OnCashBoxCleanlinessDetected?.Invoke(this, new CashBoxCleanlinessEventArgs()); break;
                case "FailureDetected": OnFailureDetected?.Invoke(this, EventArgs.Empty); break;
                case "FailureCleared": OnFailureCleared?.Invoke(this, EventArgs.Empty); break;
                case "StackerFull": OnStackerFull?.Invoke(this, EventArgs.Empty); break;
                case "StackerFullCleared": OnStackerFullCleared?.Invoke(this, EventArgs.Empty); break;
                case "Disconnected":
                    Connected = false;
                    OnDisconnected?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }
}
