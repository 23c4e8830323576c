using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using NLog;
using RBA_SDK;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Ports;


namespace Service.Device
{
    public class IngenicoUC285 : DeviceAbstract, IMagneticStripeReader, IEmvReader
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private string serialPort = null;

        private const string deviceName = "Ingenico iUC285";
        //Message 40 - Set Communication Parameter
        private const int DefaultBaudRate = 115200;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        public event EventHandler<CardData> CardRead;
        public event EventHandler<CardReadErrorTypes> CardReadError;

        //Fallback requires that we track some state
        public FallBackStatus FallBack = FallBackStatus.NONE;
        private bool chipInsert = false;
        public bool MsrFallbackEnabled = false;
        private CardData chipData = null;
        //Device status monitor
        private CancellationTokenSource cts = null;
        private Task StatusMonitor = null;

        private SETTINGS_COMMUNICATION CommSet;

        public IngenicoUC285()
        {
            try
            {
                // detect the port via pnpdevice
                List<Dictionary<string, object>> deviceList = DeviceService.FindPnPDevice("DeviceID", "USBVCOM\\VID_0B00&PID_0057");

                if (deviceList.Any())
                {
                    if (deviceList.Count > 1)
                    {
                        logger.Warn("Multiple Ingenico iUC285s detected, Selecting the first available device from the list");
                    }

                    Dictionary<string, object> device = deviceList
                        .Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString()))
                        .FirstOrDefault();

                    if (device != null && device.TryGetValue("Port", out object port))
                    {
                        serialPort = port.ToString();

                        logger.Info("Ingenico iUC285 detected on port: " + serialPort + ", awaiting Start");

                        RBA_API.Initialize();
                        RBA_API.pinpadHandler = new PinPadMessageHandler(dataHandler);

                        CommSet = default(RBA_SDK.SETTINGS_COMMUNICATION);
                        SETTINGS_COMM_TIMEOUTS Timeouts;
                        Timeouts.ConnectTimeout = 5000;
                        Timeouts.ReceiveTimeout = 5000;
                        Timeouts.SendTimeout = 5000;
                        RBA_API.SetCommTimeouts(Timeouts);
                        CommSet.interface_id = 0x1;
                        CommSet.rs232_config.ComPort = serialPort;
                        CommSet.rs232_config.BaudRate = DefaultBaudRate;
                        CommSet.rs232_config.DataBits = DefaultDataBits;
                        CommSet.rs232_config.Parity = (uint)DefaultParity;
                        CommSet.rs232_config.StopBits = (uint)DefaultStopBits;
                        CommSet.rs232_config.FlowControl = 0;//No FlowControl
                    }
                    else
                    {
                        throw new Exception("Ingenico iUC285 detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    throw new Exception("No available Ingenico iUC285 detected, please connect scanner");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to setup Ingenico iUC285");
                throw;
            }
        }

        public string GetManufacturer()
        {
            return manufacturer;
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            return mfgSerialNumber;
        }

        private string manufacturer = "Ingenico";
        private string serialNumber = "0000000UN000000";
        private string mfgSerialNumber = "00000000";

        private List<string> chipServiceCodes = new List<string>()
        {
            //Service Code first digit == 2 or 6 Including fallback Service Code Per ICC Specifications For Payment Systems (EMV) Book 3
            "201",
            "601"
        };

        //Mapping from AID or PAN to brands.
        private Dictionary<string, string> cardBrandLookup = new Dictionary<string, string>()
        {
            {"A0000000031010","VISA"},//VISA Debit/Credit, First Choice VCAP
            {"A0000000041010","MASTERCARD"},//MASTERCARD Credit
            {"A0000001523010","DISCOVER"},//DISCOVER Credit
            {"A00000002501","AMERICAN EXPRESS"},
            {"6011","DISCOVER"},//DISCOVER/BCGLOBALr Credit
            {"622","DISCOVER"},//unionpay
            {"64","DISCOVER"},//unionpay
            {"65","DISCOVER"},//unionpay Debit
            {"5","MASTERCARD"},//MASTERCARD
            {"2","MASTERCARD"},//MASTERCARD 2 Series
            {"4","VISA"},//VISA
            {"34","AMERICAN EXPRESS"},//Amex
            {"37","AMERICAN EXPRESS"},//Amex
         };

        private string cardSwipeText = "Swipe Loyalty Card";
        public string CardSwipeText
        {
            get
            {
                return cardSwipeText;
            }
            set
            {
                cardSwipeText = value;
                EnableCardSwipes();
            }
        }

        private string checkoutText = "Insert, Swipe, Tap Card, or Phone";
        public string CheckoutText
        {
            get
            {
                return checkoutText;
            }
            set
            {
                checkoutText = value;
                EnableCardSwipes();
            }
        }


        public void SetOffline()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.M00_STATUS);
        }
        /*
         * Setup card swipe and start the read process
        */
        public void EnableCardSwipes()
        {
            //Should come in with credit/debit offline
            RBA_API.ProcessMessage(MESSAGE_ID.M00_STATUS);

            // set card read parameters
            RBA_API.SetParam(PARAMETER_ID.P40_DISPLAY, CardSwipeText);
            RBA_API.SetParam(PARAMETER_ID.P40_DEVICES, "M");

            // execute card read
            RBA_API.ProcessMessage(MESSAGE_ID.M23_CUST_SELECT_SALE);

            chipInsert = false;
            chipData = null;
        }

        /*
         * Query status for operations
         * This is not a big state machine, it is more inline actions per use case
         */
        private string GetStatus()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.M11_STATUS);
            return RBA_API.GetParam(PARAMETER_ID.P01_PINPADSTATUS);
        }

        private void RunStatusMonitor()
        {
            //Analysis to determine why terminal temporarily goes offline has yet to dereify the problem. Single threaded explaination is not present.
            //The loop keeps the token it started with: after the restart below, only the new monitor runs.
            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                // Check to see if communication went away. throws an (un-identified) Exception and status = blank.
                string status = GetStatus();
                if (string.IsNullOrEmpty(status))
                {
                    logger.Info("Ingenico iUC285 - Connnection went away, restarting");
                    Stop();
                    Start();
                }
                else if (status == "00")
                {
                    logger.Info("Ingenico iUC285 - Status is Offline, re-enable card swipes");
                    EnableCardSwipes();
                }
                token.WaitHandle.WaitOne(new TimeSpan(0, 5, 0));
            }
        }

        public override void Start()
        {
            //Initial Startup
            try
            {

                RBA_API.Connect(CommSet);
                GetSerial();

                //EnableCardSwipes would be the primary call for the non-harverster terminals, Devices.>.CardReader = Ingenico
                EnableCardSwipes();

                //Status Polling
                cts = new CancellationTokenSource();
                StatusMonitor = new Task(() => { RunStatusMonitor(); }, cts.Token);
                StatusMonitor.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to Start Ingenico iUC285");
            }

        }

        public override void Stop()
        {
            try
            {
                cts?.Cancel();
                RBA_API.ProcessMessage(MESSAGE_ID.M00_STATUS);
                RBA_API.Disconnect();
                logger.Info("The Ingenico iUC285 was successfully stopped");
            }
            catch (Exception exception)
            {
                logger.Error(exception, "An unhandled exception has occurred while attempting to Stop the Ingenico iUC285");
            }
        }

        /* 
         * Used to retrieve serial numbers from the pinpad
         */
        private void GetSerial()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.M07_GET_VERSION);

            //This is the physical serial number, used to identify the device
            mfgSerialNumber = RBA_API.GetParam(PARAMETER_ID.P07_DEVICE_SERIAL_NO_TERM);

            //apparently this is EMV only, and always blank
            serialNumber = RBA_API.GetParam(PARAMETER_ID.P07_KEY_SERIAL_NO);

            logger.Info("GetSerial - Serial Number:" + serialNumber + " Mfg Serial Number:" + mfgSerialNumber);

        }

        public void RebootTerminal()
        {
            //Reboot terminal
            RBA_API.ProcessMessage(MESSAGE_ID.M97_REBOOT);
            logger.Info("RebootTerminal (M97_REBOOT) called");
        }

        public override bool Status()
        {
            //No direct way to determine connectivity, but if it is not null we connected successfully, and will likely continue to work.
            if (string.IsNullOrEmpty(serialPort))
            {
                return false;
            }
            return true;
        }

        /* This handles messages coming from the terminal.*/
        private void dataHandler(MESSAGE_ID msgID)
        {
            switch (msgID)
            {
                //We retrieve the mag strip directly from the response. All retrieved data is masked.
                case MESSAGE_ID.M23_CUST_SELECT_SALE:
                    string returnCode = RBA_API.GetParam(PARAMETER_ID.P23_RETURN_CODE); // operation status
                    string bitmap = RBA_API.GetParam(PARAMETER_ID.P23_BITMAP);
                    logger.Info("Ingenico iUC285 - Card Read (" + bitmap + ":" + ((returnCode == "0") ? "Success" : "Fail") + ")");
                    if (returnCode == "0")
                    {
                        if (bitmap.Equals("M") || (msd && bitmap.Equals("C")))
                        {
                            CardData cd = new CardData
                            {
                                Track1Masked = RBA_API.GetParam(PARAMETER_ID.P23_MAG_T1_SALE),
                                Track2Masked = RBA_API.GetParam(PARAMETER_ID.P23_MAG_T2_SALE),
                                Fallback = FallBackStatus.NONE,
                                Contactless = bitmap.Equals("C")
                            };

                            string encTracks = RBA_API.GetParam(PARAMETER_ID.P23_ENC_DATA_SALE); // encrypted track data
                            if (!string.IsNullOrEmpty(encTracks))
                            {
                                string[] trackSplit = encTracks.Split(':');

                                cd.KeySerialNumber = trackSplit[0];

                                if (trackSplit[1] == "1")
                                {
                                    cd.Track1 = trackSplit[3];
                                }
                                else if (trackSplit[1] == "2")
                                {
                                    cd.Track2 = trackSplit[3];
                                }
                                else if (trackSplit[1] == "4")
                                {
                                    cd.Track1 = trackSplit[3].Substring(0, 16);
                                    cd.Track2 = trackSplit[3].Substring(16);
                                }
                                CardRead?.Invoke(this, cd);
                            }
                            else
                            {
                                // Perform M61_GET_PARAM to retrieve Key Block for EMV
                                // we need to verify the cards NFC is disabled if so we need to do the following
                                RBA_API.SetParam(PARAMETER_ID.P61_SECTION, "91"); // section 91
                                RBA_API.SetParam(PARAMETER_ID.P61_ELEMENT, "1"); // element 1
                                RBA_API.ProcessMessage(MESSAGE_ID.M61_GET_PARAM);
                                string emvEnabledResult = RBA_API.GetParam(PARAMETER_ID.P61_ELEMENT_VALUE);
                                if(emvEnabledResult == "4" || emvEnabledResult == "5" || emvEnabledResult == "6") // check for EMV enabled
                                {
                                    // this field is a challenge, because it is only available if we have some, 
                                    // has some available data for field 23 (which can be a very very large transaction give or take
                                    // 38 bytes and it is cut off) we need to call field 90 then query it.
                                    // when setting P90 we need to for that field modifier to ensure we get back a full key
                                    RBA_API.SetParam(PARAMETER_ID.P90_REQUEST_TYPE, "1"); // full key from the magstripe finger prints;
                                    RBA_API.ProcessMessage(MESSAGE_ID.M90_DUKPT_KEY);
                                    var returnDukptResult = RBA_API.GetParam(PARAMETER_ID.P90_RETURN_CODE);
                                    if (returnDukptResult == "0") // successfully returned a key block we need
                                    {
                                        cd.Track2 = cd.Track2Masked; // at some point we have successfully proven we can use same value as masked. 
                                        cd.KeyTransmissionBlock = RBA_API.GetParam(PARAMETER_ID.P90_KEY);
                                    }
                                }
                                //EMV without encrypted track data, need to process the unencrypted, specifically for credit cards.
                                //ParameterSet 23 elements P23_UNENC_DATA_SALE (Track 1), P23_MAG_T2_SALE (Track 2), P23_MAG_T3_SALE (Track 3)
                                cd.Track2 ??= cd.Track2Masked;

                                int eqpos = cd.Track2.IndexOf("=");
                                if (eqpos > -1)
                                {
                                    //Exception handling due to traffic accident sv.
                                    if (cd.Track2.Length >= eqpos + 8)
                                    {
                                        //Result is ';'+MaskedPAN+'='+2-byteExpiration+3-byteServicseCode+'?'
                                        cd.Brand = cardBrandLookup.Where(x => cd.Track2.StartsWith(x.Key)).Select(x => x.Value).FirstOrDefault() ?? "UNKNOWN";
                                        string serviceCode = cd.Track2.Substring(eqpos + 5, 3);
                                        cd.Track2Masked = ";" + cd.Track2Masked + "?";

                                        //Service Code first digit == 2 or 6 Including fallback Service Code Per ICC Specifications For Payment Systems (EMV) Book 3
                                        //Shit changes all the time, no clean way to determine fall back event. We will run with well tested fall back, and live with the status quo of allowing a bypass.
                                        if (FallBack == FallBackStatus.NONE && chipServiceCodes.Contains(serviceCode))
                                        {
                                            if (MsrFallbackEnabled)
                                            {
                                                CardRead?.Invoke(this, cd); //Or CardReadError with option to send a message, but a cancellation would be best
                                            }
                                            else
                                            {
                                                CardReadError?.Invoke(this, CardReadErrorTypes.MSR_USE_CHIP);
                                                logger.Error("CardReadError - MSR use CHIP for transaction");
                                            }
                                        }
                                        else if (chipServiceCodes.Contains(serviceCode))
                                        {
                                            cd.Fallback = FallBack;
                                            logger.Error("CardRead - MSR fallback selected for transaction");
                                            //Fall Back force into MSR Transaction
                                            CardRead?.Invoke(this, cd);
                                        }
                                        else//Normal MSR
                                        {
                                            CardRead?.Invoke(this, cd);
                                        }
                                    }
                                    else
                                    {
                                        //Read Failure - short track2
                                        CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                                        logger.Warn($"CardReadError - Track2 length too small - Length:{eqpos + 7}");
                                    }
                                }
                                else
                                {
                                    //This should happen only on SV release trans accident card. This is a class of card treated as POS-SC bypass EMV processing.
                                    cd.Track2Masked = ";" + cd.Track2Masked + "?";  //Do not remove this line. Otherwise, a decryption error will occur on the server.
                                    CardRead?.Invoke(this, cd); 
                                    logger.Error("MSR missing '=' separator in Track2 - possibly SV");
                                }
                            }

                            //Reset for next token
                            EnableCardSwipes();
                        }
                        else
                        {
                            contactless = bitmap.Equals("q") || bitmap.Equals("C"); //Semi/Contactless

                            //Fallback resets on successful chip read only
                            if (bitmap.Equals("Q"))
                            {
                                FallBack = FallBackStatus.NONE;
                            }

                            if (!msd && bitmap.Equals("C"))
                            {
                                //Contactless must be a MSD Card by bitmap
                                CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                                logger.Error("Card Read Error - MSD Disabled - please use chip/swipe");
                                return;
                            }

                            //Everything else is processed under Message 117, M9_CARD_STATUS drives the first part of chip profile, once removed M117 fires.  
                        }
                    }
                    else
                    {
                        EnableCardSwipes();//Reset buffer, need to restart the terminal, so needs to go first
                        if (bitmap.Equals("Q") || bitmap.Equals("S"))
                        {
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMV_READ_FAILURE);
                            logger.Error("CardReadError - EMV READ FAILURE - Addressing fallback");

                            //This is primary EMV fallback. The chip is failing, or time limit expired, 
                            if (FallBack == FallBackStatus.NONE)
                            {
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_SUCCESS;
                            }
                            else if (FallBack == FallBackStatus.CHIP_FAILED_PREV_SUCCESS)
                            {
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_FAILED;
                            }
                        }
                        else if (bitmap.Equals("q"))
                        {
                            //Contactless Failure
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_READ_FAILURE);
                            logger.Error("CardReadError - EMVCL READ FAILURE");
                        }
                        else if (bitmap.Equals("M"))
                        {
                            //Failed Swipe
                            CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                            logger.Error("CardReadError - MSR READ FAILURE");
                        }
                    }
                    break;
                case MESSAGE_ID.M117_GET_TAG_EMV:
                    //Tap/Chip Read Finish. All retrieved data from the chip profile.
                    byte[] data = new byte[1];
                    string contactlessReadOutComeCode = String.Empty;
                    string contactlessConfirmationResponseCode = String.Empty;
                    string contactlessErrorIndication = String.Empty;
                    CardData emvCardData = new CardData
                    {
                        Contactless = contactless
                    };
                    int len;
                    while ((len = RBA_API.GetTagParamLen(msgID)) > 0)
                    {
                        int tag = RBA_API.GetTagParam(msgID, out data);
                        string hex = ByteArrayToString(data);

                        //Do not send magstripe data. Rules applied.
                        //Adds contact tags
                        List<string> tags = new List<string>()
                        {
                            //Non-sensitive tags from the chip. With restricted usage.
                            "9F40","9F02","9F03","9F26","82","50","9F12","5F34","9F36","9F07","9F08","9F09","8A","9F34","9F27","9F1E","9F0D","9F0E","9F0F","5F28","9F39",
                            //Contactless Tags
                            "FFC6","FFC7","FFC8","9F33","9F1A","9F35","95","5F2A","9A","9B","9F21","9C","9F37","4F","9F06",
                            //Non-Restricted tags
                            "9F7C","84","9F6E","9F4C","9F10","9F5B","9F41"
                        };

                        if(tag.ToString("X2") == "57")
                        {
                            emvCardData.Track2Masked = ByteArrayToString(data);
                            emvCardData.Track2Masked = ";" + emvCardData.Track2Masked.Replace("D", "=").Replace("F", "?");
                            emvCardData.Track2Masked = emvCardData.Track2Masked.EndsWith("?") ? emvCardData.Track2Masked : emvCardData.Track2Masked + "?"; //Conditional insert of Terminator
                        }

                        //Send Session encrypted Track Data, make connection through atlas to decrypt the data.
                        if (tag.ToString("X2") == "FF1F") //encrypted data
                        {
                            emvCardData.Track2 = Encoding.ASCII.GetString(data);
                        }

                        if (tag.ToString("X2") == "FF20") // key block
                        {
                            emvCardData.KeyTransmissionBlock = Encoding.ASCII.GetString(data);
                        }

                        if(tag.ToString("X2") == "FF21") // serial number
                        {
                            emvCardData.KeySerialNumber = Encoding.ASCII.GetString(data);
                        }

                        if(tag.ToString("X2") == "1003") 
                        {
                            contactlessConfirmationResponseCode = Encoding.ASCII.GetString(data);
                        }

                        if (tag.ToString("X2") == "1010")
                        {
                            contactlessErrorIndication = Encoding.ASCII.GetString(data);
                        }

                        if(tag.ToString("X2") == "1012")
                        {
                            contactlessReadOutComeCode = Encoding.ASCII.GetString(data);
                        }

                        if (tags.Contains(tag.ToString("X2")))
                        {
                            if(tag.ToString("X2") == "50")
                            {
                                emvCardData.Application = Encoding.ASCII.GetString(data);
                            }
                            
                            if(tag.ToString("X2") == "9F06")
                            {
                                emvCardData.Aid = ByteArrayToString(data);
                                emvCardData.Brand = cardBrandLookup.Where(x => emvCardData.Aid.StartsWith(x.Key)).Select(x => x.Value).FirstOrDefault() ?? "UNKNOWN";
                            }
                            emvCardData.EmvTags += tag.ToString("X2") + len.ToString("X2") + hex;
                        }
                        else
                        {
                            logger.Debug(tag.ToString("X2") + " Excluded");
                        }
                        logger.Debug("Tag " + tag.ToString("X2") + " Length = " + len.ToString() + " TagData = " + hex);
                    }

                    // Read
                    if(contactlessReadOutComeCode.Equals("04"))
                    {
                        logger.Error("Chip Read: Contactless Outcome Decline");
                        CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_NORMAL_DECLINE);
                        EnableCardSwipes();
                    }
                    else if(contactlessConfirmationResponseCode.Equals("E"))
                    {
                        logger.Error("Chip Read: Confirmation Response Error: " + contactlessErrorIndication);
                        //Card Not Supported
                        if(contactlessErrorIndication.Equals("CNSUP"))
                        {
                            //MSR Fallback
                            logger.Error("Chip Read: CARD Not Supported (CNSUP) - msr fallback");
                            CardReadError?.Invoke(this, CardReadErrorTypes.CHIP_FALLBACK_MSR);
                            if (FallBack == FallBackStatus.NONE)
                            {
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_SUCCESS;
                            }
                            else if (FallBack == FallBackStatus.CHIP_FAILED_PREV_SUCCESS)
                            {
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_FAILED;
                            }
                        }
                        else
                        {
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_READ_FAILURE);
                        }
                        EnableCardSwipes();
                    }
                    //transaction fully complete, only trigger reset transaction on contactless transaction
                    else if(chipInsert == false)
                    {
                        logger.Info("Tap Payment - Sending CardRead");
                        CardRead?.Invoke(this, emvCardData);
                        EnableCardSwipes();
                    }
                    else
                    {
                        //for chip transactions, save data for removal of chip 
                        chipData = emvCardData;
                    }
                    break;
                case MESSAGE_ID.M09_CARD_STATUS:
                    //Should only trigger this in the event of a chip card insert or removal.
                    string chipStatus = GetStatus();
                    if (chipInsert == false)
                    {
                        if(chipStatus == "18")
                        {
                            logger.Info("Chip Insert EMV detected");
                            //Chip Insert
                            chipInsert = true;
                            chipData = null;
                        }
                        else
                        {
                            //Should not have a chip removal outside of EMV unless the reader is not resetting correctly or a fall back has occurred.
                            logger.Error("Chip removal outside of EMV - reset reader");
                            EnableCardSwipes();
                        }
                    }
                    if (chipData != null)
                    {
                        //All non contactless chip transactions send the final data upon removal.
                        logger.Info("Chip Removal with pending transaction detected - sending cardread event");
                        CardRead?.Invoke(this, chipData);
                        EnableCardSwipes();
                    }
                    break;
                default:
                    //Informational messages we discard for now.
                    logger.Info("Ingenico sent message ID: " + msgID.ToString());
                    break;
            }
        }

        /*
         * Helper method for converting the returned values from the reader into something meaningful. 
         */
        private String ByteArrayToString(byte[] data)
        {
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                hex.AppendFormat("{0:X2}", b);
            return hex.ToString();
        }

        public bool IsNFCEnabled()
        {
            //Check to see if NFC is enabled
            RBA_API.SetParam(PARAMETER_ID.P61_SECTION, "8"); // section 08
            RBA_API.SetParam(PARAMETER_ID.P61_ELEMENT, "1"); // element 1
            RBA_API.ProcessMessage(MESSAGE_ID.M61_GET_PARAM);
            string emvNFCEnabledResult = RBA_API.GetParam(PARAMETER_ID.P61_ELEMENT_VALUE);

            //value "9" = non-nfc mode.  
            return emvNFCEnabledResult != "9";
        }

        public void StartEmv(decimal amount)
        {
            //Set the active transaction amount
            this.SetAmount(amount);
            
            //Modify our input prompts for checkout
            RBA_API.SetParam(PARAMETER_ID.P40_DISPLAY, CheckoutText);

            // Alter command devices and start transaction.
            RBA_API.SetParam(PARAMETER_ID.P40_DEVICES, "MSC");
            RBA_API.ProcessMessage(MESSAGE_ID.M23_CUST_SELECT_SALE);
        }

        public void SetAmount(decimal amount)
        {
            //Convert to integer pennies
            amount *= 100;

            //This should select the default currency which is USD
            RBA_API.SetParam(PARAMETER_ID.P14_CURRENCY_LIST_INDEX, "01");
            RBA_API.ProcessMessage(MESSAGE_ID.M14_SET_CURRENCY);

            RBA_API.SetParam(PARAMETER_ID.P13_AMOUNT, ((int)amount).ToString());
            RBA_API.ProcessMessage(MESSAGE_ID.M13_AMOUNT);
        }

        //Abstract from the polling requirements of the specific device.
        public void StopEmv()
        {
            EnableCardSwipes();
        }

        public bool SetMSD(bool msd)
        {
            this.msd = msd;
            return this.msd;
        }

        public void ManualCreditPayment(CardData cardData)
        {
            logger.Info($"Manual Credit Entry: {cardData}");
            CardRead?.Invoke(this, cardData);
        }

        private bool contactless = false;
        private bool msd = false;
    }
}
