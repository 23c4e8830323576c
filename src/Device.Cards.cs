namespace Service.Device
{
    /// <summary>
    /// Generic card data structure
    /// </summary>
    public class CardData
    {
        /// <summary>
        /// Whether the card is Magstripe, EMV, or NFC / Contactless
        /// </summary>       
        public bool Contactless { get; set; }

        /// <summary>
        /// Content should not be used on customer screen, logs, or outbound communications.
        /// The content is unmasked and contains the cards account number.
        /// </summary>
        public string Track1 { get; set; }

        /// <summary>
        /// Track1 Masked
        /// </summary>
        public string Track1Masked { get; set; }

        /// <summary>
        /// Content should not be used on customer screen, logs, or outbound communications.
        /// The content is unmasked and contains the cards account number.
        /// </summary>
        public string Track2 { get; set; }

        /// <summary>
        /// Track2 Masked
        /// </summary>
        public string Track2Masked { get; set; }

        /// <summary>
        /// Content should not be used on customer screen, logs, or outbound communications.
        /// The content is unmasked and contains the cards account number.
        /// </summary>
        public string Track3 { get; set; }

        /// <summary>
        /// Track3 Masked
        /// </summary>
        public string Track3Masked { get; set; }

        /// <summary>
        /// Serial number of the reader
        /// </summary>
        public string KeySerialNumber { get; set; }

        /// <summary>
        ///  an encrypted string containing the data we need to send to Vault in order to decrypt the data we received.
        /// we need to set this for any EMV compliant transaction that we do
        /// </summary>
        public string KeyTransmissionBlock { get; set; }

        public string Aid { get; set; }
        public string Application { get; set;}
        public string Brand { get; set; }
        public string EmvTags { get; set; }

        /// <summary>
        /// Fallback indicates what step of magnetic stripe fallback we are in for credit cards that have fallback disabled
        /// visa documentation indicates we can receive up to 2 fallback swipe
        /// </summary>
        public FallBackStatus Fallback { get; set; }

        /// <summary>
        /// CardType enumeration defined credit, prepaid, ect. based on details such as the service codes.
        /// </summary>
        public CardType CardType { get; set; }
    }


}
