/*
 * Payload for bill events: the document type name and the denomination as a whole number.
 */
using System;

namespace Service.Device
{
    public class BillValidatorEventArgs : EventArgs
    {
        public string DocumentType { get; set; }
        public int Denomination { get; set; }
    }
}
