/*
 * Wraps an MPOST Acceptor behind IBillValidator, turning stacked-bill notifications into
 * BillInserted events and a few hardware conditions into DeviceAlert events. The constructor finds
 * a serial port and attaches the status handlers, and it throws when no port can be found. The
 * port comes from configuration first and from a plug-and-play device search otherwise. Start
 * subscribes the stacked-bill handler and opens the port; Stop unsubscribes it and closes the
 * port, so stacked bills are reported only between the two calls. EnableAcceptance needs a
 * connected unit and reapplies the allowed denominations each time it runs.
 */
using MPOST;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service.Device
{
    public class AE281U5M : DeviceAbstract, IBillValidator
    {
        /// <summary>
        /// Used only as the prefix of the stacked-bill log line.
        /// </summary>
        private const string deviceName = "MEI Bill Validator";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once in the constructor and used by every device operation; Status, EnableAcceptance
        /// and DisableAcceptance check it for null before use.
        /// </summary>
        private Acceptor validator;
        /// <summary>
        /// Port name later passed to Acceptor.Open: either the configured value or the Port entry
        /// of the first detected device that has one.
        /// </summary>
        private string serialPort;

        /// <summary>
        /// Raised for each stacked bill while started, and for each whole-number manual entry
        /// accepted by CashPayment.
        /// </summary>
        public event EventHandler<BillValidatorEventArgs> BillInserted;
        /// <summary>
        /// Raised only for jams, cheat events and cash box removal or attachment; every other
        /// acceptor condition is only logged.
        /// </summary>
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        private System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

        public AE281U5M(Configuration.IConfigurationService configurationService)
        {
            // A configured port takes precedence, and auto-detection runs only when this setting
            // is empty or missing.
            string port = configurationService.GetValue(Configuration.Enums.SettingNames.DEVICES_BILLVALIDATORPORT);

            if (!string.IsNullOrEmpty(port))
            {
                serialPort = port;
                logger.Info("MEI Bill Validator configured to use port: " + serialPort + ", awaiting Start");
            }
            else
            {
                // Searches plug-and-play devices by device ID; each result is a property
                // dictionary, and only its Port entry is used below.
                List<Dictionary<string, object>> devices = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_0BED&PID_1101");

                if (devices.Any())
                {
                    // Several matches only cause a warning; the first entry whose Port is
                    // non-empty is the one chosen.
                    if (devices.Count > 1)
                    {
                        logger.Warn("Multiple MEI Bill Validators detected, Selecting the first available device from the list");
                    }

                    var device = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();

                    if (device != null && device.TryGetValue("Port", out object value))
                    {
                        serialPort = value.ToString();
                        logger.Info("MEI Bill Validator detected on port: " + serialPort + ", awaiting Start");
                    }
                    else
                    {
                        // A matching device with no usable Port entry ends construction here;
                        // BillValidator.Factory catches this and returns MockBillValidator
                        // instead.
                        throw new Exception("MEI Bill Validator detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    // With no matching device at all, construction fails the same way and the
                    // factory falls back to the mock.
                    throw new Exception("No available MEI Bill Validator detected, please connect scanner");
                }
            }

            //Initializes handlers for MEI Acceptor
            if (!string.IsNullOrEmpty(serialPort))
            {
                // These handlers stay attached for the object's lifetime; only the stacked-bill
                // handler is attached by Start and detached by Stop.
                validator = new Acceptor();
                validator.OnConnected += Validator_OnConnected;
                validator.OnDisconnected += Validator_OnDisconnected;
                validator.OnCashBoxRemoved += Validator_OnCashBoxRemoved;
                validator.OnCashBoxAttached += Validator_OnCashBoxAttached;
                validator.OnCashBoxCleanlinessDetected += Validator_OnCashBoxCleanlinessDetected;
                validator.OnFailureDetected += Validator_OnFailureDetected;
                validator.OnFailureCleared += Validator_OnFailureCleared;
                validator.OnCheated += Validator_OnCheated;
                validator.OnJamDetected += Validator_OnJamDetected;
                validator.OnJamCleared += Validator_OnJamCleared;
                validator.OnStackerFull += Validator_OnStackerFull;
                validator.OnStackerFullCleared += Validator_OnStackerFullCleared;
                validator.OnRejected += Validator_OnRejected;
                validator.OnReturned += Validator_OnReturned;
            }
        }

        private void Validator_OnStackerFullCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has cleared the Bill Stacker full event");
        }

        private void Validator_OnStackerFull(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected the Bill Stacker is full");
        }

        private void Validator_OnJamCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected a Jammed Bill Cleared");
        }

        /// <summary>
        /// Only detection raises an alert, with subject JammedBillDetected; the matching cleared
        /// event above is only logged.
        /// </summary>
        private void Validator_OnJamDetected(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("JammedBillDetected"));
            logger.Error("MEI Bill Validator has detected a Jammed Bill");
        }

        private void Validator_OnFailureCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has cleared a detected failure");
        }

        private void Validator_OnFailureDetected(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected a failure");
        }

        private void Validator_OnCheated(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("Cheated"));
            logger.Error("MEI Bill Validator has detected a Cheated event");
        }

        private void Validator_OnCashBoxCleanlinessDetected(object sender, CashBoxCleanlinessEventArgs e)
        {
            logger.Info("MEI Bill Validator has detected a Cash Box Cleanliness issue");
        }

        private void Validator_OnCashBoxAttached(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("CashBoxAttached"));
            logger.Info("MEI Bill Validator has had its Cash Box Attached");
        }

        private void Validator_OnCashBoxRemoved(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("CashBoxRemoved"));
            logger.Info("MEI Bill Validator has had its Cash Box Removed");
        }

        private void Validator_OnDisconnected(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator has been disconnected");
        }

        /// <summary>
        /// AutoStack is turned on at every connection, including reconnects, so accepted bills are
        /// stacked without this class issuing a stack call.
        /// </summary>
        private void Validator_OnConnected(object sender, EventArgs e)
        {
            (sender as Acceptor).AutoStack = true;
            logger.Info("MEI Bill Validator (SN#: " + (sender as Acceptor).DeviceSerialNumber + ") connected, enabling AutoStack");
        }

        private void Validator_OnRejected(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator rejected a bill");
        }

        private void Validator_OnReturned(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator returned a bill");
        }

        /// <summary>
        /// The stacked-bill handler is subscribed before the port is opened. Open failures are
        /// logged rather than rethrown, so a caller only learns of them through Status returning
        /// false.
        /// </summary>
        public override void Start()
        {
            validator.OnStackedWithDocInfo += Validator_OnStackedWithDocInfo;

            if (!validator.Connected)
            {
                try
                {
                    validator.Open(serialPort);
                    logger.Info("MEI Bill Validator Started Successfully on port: " + serialPort);
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the MEI Bill Validator on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to start MEI Bill Validator");
                }
            }
        }

        /// <summary>
        /// DocType and Bill are read from the acceptor when the event fires; Bill.Value is a double
        /// cast to int, so 5.0 becomes 5 and any fraction is dropped.
        /// </summary>
        public void Validator_OnStackedWithDocInfo(object sender, EventArgs e)
        {
            BillInserted?.Invoke(this, new BillValidatorEventArgs()
            {
                DocumentType = validator.DocType.ToString(),
                Denomination = (int)validator.Bill.Value
            });

            logger.Info(string.Format("{0} {1} Inserted, Denomination: {2}", deviceName, validator.DocType.ToString(), (int)validator.Bill.Value));
        }

        /// <summary>
        /// Unsubscribing first means no further BillInserted events are raised even if Close then
        /// throws; Close runs only while the acceptor reports it is connected.
        /// </summary>
        public override void Stop()
        {
            validator.OnStackedWithDocInfo -= Validator_OnStackedWithDocInfo;

            if (validator.Connected)
            {
                try
                {
                    validator.Close();
                    logger.Info("MEI Bill Validator was successfully stopped");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to stop the MEI Bill Validator");
                }
            }
        }

        /// <summary>
        /// Reports false until the acceptor exists and reports a connection, so a failed Open or a
        /// disconnected unit both read as down.
        /// </summary>
        public override bool Status()
        {
            bool result = false;

            if (validator != null)
            {
                result = validator.Connected;
            }

            return result;
        }

        /// <summary>
        /// When the unit is not connected, this only logs an error. Otherwise it turns acceptance
        /// on and then narrows it to the allowed denominations.
        /// </summary>
        public void EnableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = true;

                //ensure correct values are enabled on each startup
                SetBillValueEnables();

                logger.Info("Enabled Bill Acceptance on MEI Bill Validator");
            }
            else
            {
                logger.Error("No instance of MEI Bill Validator has been initialized");
            }
        }

        /// <summary>
        /// Same connection check as EnableAcceptance; the bill value enables set earlier are left
        /// untouched.
        /// </summary>
        public void DisableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = false;

                logger.Info("Disabled Bill Acceptance on MEI Bill Validator");
            }
            else
            {
                logger.Error("No instance of MEI Bill Validator has been initialized");
            }
        }

        /// <summary>
        /// Builds one flag for each denomination slot the unit reports and sends the whole array
        /// back in the same order. For example, if the unit reported 1, 2, 5 and 100, the flags
        /// would be true, false, true, true and the log would read "$1:True $2:False $5:True
        /// $100:True". Values are matched as doubles by exact equality, and any exception is logged
        /// but not rethrown.
        /// </summary>
        public void SetBillValueEnables()
        {
            try
            {
                //acceptable bill values.  The denominations we accept, nothing else
                var acceptableValues = new List<double> { 1, 5, 10, 20, 50, 100 };
                var result = "Bill Values: ";

                var bills = validator.BillValues; // The denominations supported by the unit
                // Sized from BillValues, so flag i refers to slot i on the unit.
                var billsEnabled = new bool[validator.BillValues.Length]; //enable the corresponding indicies

                for (int i = 0; i < bills.Length; i++)
                {
                    // enable only on the accepted denominations
                    billsEnabled[i] = acceptableValues.Contains(bills[i].Value);
                }

                for (int i = 0; i < billsEnabled.Count(); i++)
                {
                    result += $"${bills[i]?.Value}:{billsEnabled[i].ToString()} ";
                }

                logger.Info("MEI Bill Validator Setting allowed bill values to: " + result);
                // Logging happens before this call, so the log shows the requested setting even
                // when the call throws.
                validator.SetBillValueEnables(ref billsEnabled);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Reports a manually entered amount exactly as if a bill had been stacked. Only
        /// whole-number text parses: "20" raises Denomination 20, while "20.00" or an empty string
        /// only logs an error. A negative value such as "-5" also parses and is raised unchanged.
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
