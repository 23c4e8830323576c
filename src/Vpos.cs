/*
 * Drives a card payment terminal through the vmc_framework singleton and turns its callbacks into
 * events. The constructor configures the serial link and registers this object and helper callback
 * objects. Start launches the framework and waits up to a minute for onReady. A sale runs
 * SaleSession, then onSessionBegin sends the stored amount as a vend request, then onVendApproved
 * or onVendDenied raises SaleTransactionCompleted. Card data arrives in onTransactionInfo and is
 * raised as CardRead.
 */
using com.bitmick.marshall.models;
using com.bitmick.marshall.protocol;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Device
{
    public class VPOS : vmc_vend_t.vend_callbacks_t, INayaxTerminal
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private string serialPort;

        private vmc_framework vmc_instance;

        private vmc_vend_t.vend_session_t session;

        private socket_callbacks_t socket;

        public string SerialNumber { get; set; }

        public event EventHandler<bool> SaleTransactionCompleted;

        public event EventHandler<DeviceAlertArgs> DeviceAlert;

        public event EventHandler<string> CardRead;

        public event EventHandler SessionBegin;

        public event EventHandler SoftReboot;

        /// <summary>
        /// Signalled by onReady to release the wait inside Start; it is created unsignalled and
        /// reset again by each Start.
        /// </summary>
        private AutoResetEvent nayaxOnReady;

        /// <summary>
        /// Stays true from the moment Start runs until the first onReady arrives. Status reports
        /// its inverse, and the start task treats it still being true after the wait as a failed
        /// start.
        /// </summary>
        private bool timedOut;

        /// <summary>
        /// Set by SaleSession and read later in onSessionBegin, so a sale has to go through
        /// SaleSession for the right price to reach the terminal.
        /// </summary>
        private decimal amount;

        public VPOS(string serialPort, string machineName)
        {
            this.serialPort = serialPort;

            nayaxOnReady = new AutoResetEvent(false);

            vmc_instance = vmc_framework.getInstance();

            vmc_configuration config = new()
            {
                port_vpos = serialPort,
                port_vpos_baud = 115200,
                model = "VE Kiosk",
                serial = machineName,
                sw_ver = "2.0",
                multi_session_support = false,
                price_not_final_support = false,
                reader_always_on = false,
                always_idle = false,
                vend_denied_policy = 0,
                mag_card_approved_by_vmc_support = false,
                mifare_approved_by_vmc_support = false,
                debug = true,
                dump_packets_level = 2
            };

            // The serial transport is set before configure is called. The registrations below
            // route link, vend, socket and general events back into this instance or its helper
            // objects.
            vmc_instance.link.set_lowlevel(new lowlevel_serial());

            vmc_instance.configure(config);

            vmc_instance.link.events = new vmc_link_callback(this);

            vmc_instance.vend.register_callbacks(this);

            vmc_instance.socket.register_callbacks(new socket_callbacks_t(this));

            vmc_instance.general.register_callbacks(new time_update_callback());
        }

        public void CreateDeviceAlert(string subject, string body)
        {
            this.DeviceAlert?.Invoke(this, new(subject, body));
        }

        public string GetSerialNumber()
        {
            return SerialNumber;
        }

        public override void onReady(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onReady");

            // Only the first onReady after a Start releases the waiting task. Later ready
            // notifications find timedOut already false and are only logged.
            if (timedOut)
            {
                timedOut = false;
                nayaxOnReady.Set();
            }
        }

        public override void onSessionBegin(int funds_avail)
        {
            logger.Info($"Nayax VPOS onSessionBegin");

            // Converts the stored decimal to integer hundredths, so 4.99 is sent as 499.
            var amount = ToIntegerCurrency(this.amount);
            
            // Builds a one-item session with Item_Price_Final 0 and the converted price, then
            // sends it as the vend request. The result comes back in onVendApproved or
            // onVendDenied.
            session = new(
                App_ID: 1,
                Item_Code: 1,
                Item_Price_Final: 0,
                Item_Price: amount);

            vmc_instance.vend.vend_request(session);

            this.SessionBegin?.Invoke(this, EventArgs.Empty);
        }

        public override void onSettlement(bool success)
        {
            logger.Info($"Nayax VPOS onSettlement");
        }

        public override bool onVendApproved(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onVendApproved");

            // Raises SaleTransactionCompleted with true and returns true to the framework.
            // onVendDenied raises the same event with false, so subscribers handle both outcomes
            // in one handler.
            this.SaleTransactionCompleted?.Invoke(this, true);

            return true;
        }

        public override void onVendDenied(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onVendDenied");

            this.SaleTransactionCompleted?.Invoke(this, false);
        }

        public void Start()
        {
            // timedOut is set and the event is reset before the task starts. This way a stale
            // signal cannot end the wait, and onReady knows that a start is pending.
            timedOut = true;

            nayaxOnReady.Reset();

            Task.Factory.StartNew(() =>
            {
                vmc_instance.start();

                // The wait runs on a pool task, so Start returns at once. If onReady has not
                // cleared timedOut within one minute, an alert and SoftReboot are raised.
                nayaxOnReady.WaitOne(new TimeSpan(hours: 0, minutes: 1, seconds: 0));

                if (timedOut)
                {
                    string msg = $"Timeout starting Nayax VPOS on {serialPort} exiting";

                    logger.Error(msg);

                    DeviceAlert?.Invoke(this, new("DeviceAlert", msg));

                    SoftReboot?.Invoke(this, EventArgs.Empty);
                }

            });
        }

        public void SaleSession(decimal amount)
        {
            logger.Info($"Nayax VPOS SaleTransaction {amount:c}");

            this.amount = amount;

            // The amount must be stored before this call, because onSessionBegin, raised for this
            // session, reads this.amount to price the vend.
            vmc_instance.vend.session_start(0);
        }

        public void InfoSession()
        {
            logger.Info($"Nayax VPOS InfoTransaction");

            // Passes 1 where SaleSession passes 0, and stores no amount.
            vmc_instance.vend.session_start(1);
        }

        public void CancelSession()
        {
            logger.Info($"Nayax VPOS CancelSaleTransaction");

            vmc_instance.vend.session_cancel();
        }

        public void OpenSocket()
        {
            // Opens socket 0 to a fixed host and port. Socket events go to socket_callbacks_t,
            // which closes the socket once a transmit finishes.
            vmc_instance.socket.open_socket(socket_id: 0, host: "203.0.113.10", port: 11000);
        }

        public void Transmit(byte[] data)
        {
            if (data?.Length > 0)
            {
                vmc_instance.socket.transmit(data, 0, data.Length);
            }
        }

        public void CloseSocket()
        {
            vmc_instance.socket.close_socket();
        }

        public bool Status()
        {
            return !timedOut;
        }

        public void Stop()
        {
            // vmc_link_callback.onCommError calls this and then Start, which restarts the
            // framework and re-arms the one-minute ready wait.
            vmc_instance.stop();
        }

        public static int ToIntegerCurrency(decimal value)
        {
            // Multiplies by 100 and rounds halves away from zero: 12.345 becomes 1234.5 and then
            // 1235, and -0.005 becomes -1. Results outside the int range make the decimal-to-int
            // cast throw OverflowException.
            return (int)Math.Round(100 * value, MidpointRounding.AwayFromZero);
        }

        public override void onTransactionInfo(vmc_vend_t.vend_session_data_t data)
        {
            logger.Info($"Nayax VPOS onTransactionInfo");

            // Only a non-empty card UID is decoded and raised as CardRead; otherwise the callback
            // only logs.
            if (data.prop_card_uid != null && !string.IsNullOrEmpty(data.prop_card_uid))
            {
                var cardId = ConvertHexNumeric(data.prop_card_uid);
                logger.Info($"Transaction Info Card UID: {cardId}");
                this.CardRead?.Invoke(this, cardId);
            }
        }

        /// <summary>
        /// Reads the string as hex byte pairs and keeps only the characters that are letters or
        /// digits. For example, "41422D31" yields 'A', 'B', '-', '1' and returns "AB1". An
        /// odd-length string makes Substring throw on the last pair. That exception, or any parse
        /// failure, is caught, and an empty string is returned.
        /// </summary>
        private string ConvertHexNumeric(string hexString)
        {
            try
            {
                string word = string.Empty;
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hexValue = hexString.Substring(i, 2);
                    char character = Convert.ToChar(Convert.ToInt64(hexValue, 16));
                    if (Char.IsLetterOrDigit(character))
                    {
                        word += character.ToString();
                    }
                }

                return word;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return string.Empty;
        }
    }
}
