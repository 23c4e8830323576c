/*
 * Creates the UCB device object and defines the request/reply command objects used to talk to it.
 * UCB.Factory returns a VEUcb when a COM port is configured, and a MockUcb otherwise. Each command
 * derives from UcbCommand: GetCommand builds an STX-prefixed, CR LF-terminated request text,
 * SetResponse stores the reply bytes and signals an AutoResetEvent, and GetResult blocks on that
 * event for up to Timeout milliseconds. GetResult then cuts fixed framing bytes off the reply and
 * parses the ASCII text into an IUcbResponse. It returns null on timeout or when parsing throws,
 * so callers must null-check every result.
 */
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Service.Device
{
    /// <summary>
    /// Static entry point that chooses which IUcb implementation the service uses.
    /// </summary>
    public static class UCB
    {
        private const string serviceName = "UCB";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a VEUcb bound to the configured port, or a MockUcb when no port is set or the
        /// VEUcb constructor throws. The method only returns null if MockUcb's own constructor
        /// throws inside the catch, in which case that exception propagates instead.
        /// </summary>
        public static IUcb Factory(IConfigurationService configurationService, IDeviceService deviceService)
        {
            IUcb ucb = null;

            string comPort = configurationService.GetValue(SettingNames.DEVICES_UCBPORT);
            logger.Info($"UCB loading config, checking COM Port {comPort}");

            try
            {
                // A null or empty setting counts as no device, so the mock is used without raising
                // an alert.
                if (!string.IsNullOrEmpty(comPort))
                {
                    ucb = new VEUcb(comPort);
                }
                else
                {
                    ucb = new MockUcb();
                }
            }
            catch (Exception ex)
            {
                // The alert text comes from deviceService and is written as the log message.
                // Execution then falls through to the mock, so startup continues without the real
                // device.
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"UCB failed to initialize"));
                ucb = new MockUcb();
            }

            return ucb;
        }
    }

    /// <summary>
    /// Reads the DEX data block. It and Read are the only commands with Etx set and a 20-second
    /// wait, and both strip just one byte from each end of the reply.
    /// </summary>
    public class Dex : UcbCommand, IUcbCommand
    {
        public Dex()
        {
            Completed = false;
            Etx = true;
            Name = "Read DEX";
            Timeout = 20000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002DEX?\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            // The AutoResetEvent may already be signalled if SetResponse ran before this call; in
            // that case WaitOne returns at once. Otherwise it waits up to Timeout milliseconds.
            commandTimeout.WaitOne(Timeout);
            // Completed, not the WaitOne return value, decides success. A reply that arrives after
            // the wait has ended still leaves this null.
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Drops the first and last byte. A 102-byte reply yields 100 characters from
                    // offsets 1 through 100. A reply shorter than 2 bytes makes the size negative,
                    // which throws; the catch logs it and null is returned.
                    byte[] newResponse = new byte[this.response.Length - 2];
                    Buffer.BlockCopy(this.response, 1, newResponse, 0, this.response.Length - 2);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Queries the list of disabled selections and returns the payload text unparsed.
    /// </summary>
    public class Disabled : UcbCommand, IUcbCommand
    {
        public Disabled()
        {
            Completed = false;
            Etx = false;
            Name = "Read Disabled Selections List";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002disabled?\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 10 leading bytes and 2 trailing bytes. For example, a 16-byte reply
                    // leaves bytes 10 to 13, which is 4 characters. Replies under 12 bytes throw
                    // here and end as null.
                    byte[] newResponse = new byte[this.response.Length - 12];
                    Buffer.BlockCopy(this.response, 10, newResponse, 0, this.response.Length - 12);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Queries discount information and returns the payload text unparsed. It uses the same 10-byte
    /// prefix and 2-byte suffix trim as Disabled.
    /// </summary>
    public class Discount : UcbCommand, IUcbCommand
    {
        public Discount()
        {
            Completed = false;
            Etx = false;
            Name = "Discount";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002discount?\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Trims the same as Disabled: 10 bytes from the front, 2 from the back, and
                    // null for replies shorter than 12 bytes.
                    byte[] newResponse = new byte[this.response.Length - 12];
                    Buffer.BlockCopy(this.response, 10, newResponse, 0, this.response.Length - 12);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Sends the escrow request. The reply carries no data, only an acknowledgement.
    /// </summary>
    public class Escrow : UcbCommand, IUcbCommand
    {
        public Escrow()
        {
            Completed = false;
            Etx = false;
            Name = "Escrow";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002escrow\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // The whole reply is compared, not trimmed. Only the exact three bytes STX,
                    // CR, LF give "OK"; any other content, including extra characters, gives
                    // "Error".
                    string resp = Encoding.ASCII.GetString(this.response);
                    response = new UcbResponse
                    {
                        Response = resp == "\u0002\r\n" ? "OK" : "Error"
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads the event list. The result carries only the raw payload text; the Events list on
    /// EventsResult is not filled here.
    /// </summary>
    public class Events : UcbCommand, IUcbCommand
    {
        public Events()
        {
            Completed = false;
            Etx = false;
            Name = "Events List";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002events?\r\n";
        }
        public IUcbResponse GetResult()
        {
            EventsResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 8 leading and 2 trailing bytes. The same trim is used by Funds, Sell,
                    // UcbSetting, Slaves and Status.
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new EventsResult
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Result for the Events command. Only Response is assigned in this code.
    /// </summary>
    public class EventsResult : IUcbResponse
    {
        List<UCBEvent> Events { get; set; }
        public string Response { get; set; }
    }

    /// <summary>
    /// One event entry: its type plus an optional text parameter.
    /// </summary>
    public class UCBEvent
    {
        public UCBEventTypes Event { get; set; }
        public string Parameter { get; set; }
    }

    /// <summary>
    /// Reads the cash and cashless funds held by the machine. Its 15-second wait is longer than
    /// most queries.
    /// </summary>
    public class Funds : UcbCommand, IUcbCommand
    {
        public Funds()
        {
            Completed = false;
            Etx = false;
            Name = "Get Funds";
            Timeout = 15000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002Funds?\r\n";
        }
        public IUcbResponse GetResult()
        {
            FundsResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 8 leading and 2 trailing bytes, leaving text such as "1250;300".
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Field 0 is cash and field 1 is cashless, both in cents. A payload with no
                    // ';' has no arr[1], which throws, so the result is null.
                    string[] arr = resp.Split(';');
                    // An empty or non-numeric field counts as 0 instead of failing the whole
                    // result.
                    if (string.IsNullOrEmpty(arr[0]) || !Int32.TryParse(arr[0], out Int32 cash))
                    {
                        cash = 0;
                    }
                    if (string.IsNullOrEmpty(arr[1]) || !Int32.TryParse(arr[1], out Int32 cashless))
                    {
                        cashless = 0;
                    }
                    // Cents become currency units by dividing as decimal. "1250;300" gives Cash
                    // 12.50 and Cashless 3.00.
                    response = new FundsResult
                    {
                        Response = resp,
                        Cash = Convert.ToDecimal(cash) / 100,
                        Cashless = Convert.ToDecimal(cashless) / 100
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Parsed Funds reply. Cash and Cashless are already divided by 100; Response keeps the trimmed
    /// raw text.
    /// </summary>
    public class FundsResult : IUcbResponse
    {
        public string Response { get; set; }
        public decimal Cash { get; set; }
        public decimal Cashless { get; set; }
    }

    /// <summary>
    /// Sends a key press. The key value is the first element of the constructor array.
    /// </summary>
    public class Key : UcbCommand, IUcbCommand
    {
        public Key(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Key";
            Timeout = 3000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            // The object[] is passed as string.Format's params array, so {0} is objParams[0] and
            // any further elements are ignored. An empty array throws FormatException.
            return string.Format("\u0002key;{0}\r\n", objParams);
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 9 leading and 2 trailing bytes. Replies shorter than 11 bytes end as
                    // null.
                    byte[] newResponse = new byte[this.response.Length - 11];
                    Buffer.BlockCopy(this.response, 9, newResponse, 0, this.response.Length - 11);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Sets the LED. Like Key, only objParams[0] is put into the request.
    /// </summary>
    public class Led : UcbCommand, IUcbCommand
    {
        public Led(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "LED";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            // As in Key, {0} binds to the first array element; an empty array throws
            // FormatException.
            return string.Format("\u0002LED;{0}\r\n", objParams);
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Success is judged only by an exact STX, CR, LF reply. Anything else is
                    // reported as "Error", not as null.
                    string resp = Encoding.ASCII.GetString(this.response);
                    response = new UcbResponse
                    {
                        Response = resp == "\u0002\r\n" ? "OK" : "Error"
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Sets the two credit limits carried in the MAXCREDIT request.
    /// </summary>
    public class MaxCredit : UcbCommand, IUcbCommand
    {
        public MaxCredit(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "MaxCredit";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            // Missing values default to 0. [500] gives "MAXCREDIT;500;0", and an empty array gives
            // "MAXCREDIT;0;0". Arrays longer than two also fall to the 0;0 branch.
            if (objParams.Length == 2)
            {
                return $"\u0002MAXCREDIT;{objParams[0]};{objParams[1]}\r\n";
            }
            else if (objParams.Length == 1)
            {
                return $"\u0002MAXCREDIT;{objParams[0]};0\r\n";
            }
            else
            {
                return $"\u0002MAXCREDIT;0;0\r\n";
            }
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Same acknowledgement check as Escrow and Led: only STX, CR, LF counts as
                    // "OK".
                    string resp = Encoding.ASCII.GetString(this.response);
                    response = new UcbResponse
                    {
                        Response = resp == "\u0002\r\n" ? "OK" : "Error"
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Parsed Price reply. Amount, Discounted and Credit are in currency units after dividing cents
    /// by 100.
    /// </summary>
    public class PriceResult : IUcbResponse
    {
        public string Response { get; set; }
        public decimal Amount { get; set; }
        public decimal Discounted { get; set; }
        public UcbMachineStatus Status { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// Parsed Revision reply: the two parts of a dash-separated revision string.
    /// </summary>
    public class RevisionResult : IUcbResponse
    {
        public string Response { get; set; }
        public string MachineId { get; set; }
        public string FirmwareRelease { get; set; }
    }

    /// <summary>
    /// Parsed Sell reply. SecondaryStatus keeps its default unless the third field contains "S".
    /// </summary>
    public class SellResult : IUcbResponse
    {
        public string Response { get; set; }
        public UcbMachineStatus Status { get; set; }
        public decimal Credit { get; set; }
        public UcbMachineStatus SecondaryStatus { get; set; }
    }

    /// <summary>
    /// Parsed Slaves reply: one flag per position of the slave string, with at most three machines.
    /// </summary>
    public class SlaveResult : IUcbResponse
    {
        public bool SlaveMachine1 { get; set; }
        public bool SlaveMachine2 { get; set; }
        public bool SlaveMachine3 { get; set; }
        public string Response { get; set; }
    }

    /// <summary>
    /// Parsed Status reply. Fields beyond Status, DoorOpen and Credit are set only when the
    /// matching tagged field is present in the reply.
    /// </summary>
    public class StatusResult : IUcbResponse
    {
        public string Response { get; set; }
        public UcbMachineStatus Status { get; set; }
        public bool DoorOpen { get; set; }
        public decimal Credit { get; set; }
        public UcbMachineStatus MotionSensorStatus { get; set; }
        public UcbMachineStatus CashlessStatus { get; set; }
        public string CashlessPendingSelection { get; set; }
        public string Temperature { get; set; }
        public UcbMachineStatus HealthStatus { get; set; }
        public bool HotForcedProgrammingMode { get; set; }
    }

    /// <summary>
    /// Queries the price of the selection given as objParams[0].
    /// </summary>
    public class Price : UcbCommand, IUcbCommand
    {
        public Price(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Read Selection Price";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            // The selection follows "price?" directly, with no ';'. As with Key, only the first
            // array element is used.
            return string.Format("\u0002price?{0}\r\n", objParams);
        }
        public IUcbResponse GetResult()
        {
            PriceResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 7 leading and 2 trailing bytes, leaving semicolon-separated fields.
                    byte[] newResponse = new byte[this.response.Length - 9];
                    Buffer.BlockCopy(this.response, 7, newResponse, 0, this.response.Length - 9);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Field order is price;discount;status;credit, with money in cents. Fewer than
                    // four fields throws on arr[3], so the result is null.
                    string[] arr = resp.Split(';');
                    if (string.IsNullOrEmpty(arr[0]) || !Int32.TryParse(arr[0], out Int32 price))
                    {
                        price = 0;
                    }
                    if (string.IsNullOrEmpty(arr[1]) || !Int32.TryParse(arr[1], out Int32 discount))
                    {
                        discount = 0;
                    }
                    // Credit is field 3; field 2 holds the status and is handled separately below.
                    if (string.IsNullOrEmpty(arr[3]) || !Int32.TryParse(arr[3], out Int32 credit))
                    {
                        credit = 0;
                    }
                    response = new PriceResult
                    {
                        Response = resp,
                        Amount = Convert.ToDecimal(price) / 100,
                        Discounted = Convert.ToDecimal(discount) / 100,
                        Credit = Convert.ToDecimal(credit) / 100
                    };
                    // The status code is the second character of field 2. For example,
                    // "150;120;x3;200" gives Amount 1.50, Discounted 1.20, Credit 2.00, and "3" is
                    // passed to ParseMachineStatus. A field 2 shorter than 2 characters throws and
                    // discards the whole result.
                    response.Status = VEUcb.ParseMachineStatus(arr[2] != null ? arr[2].Substring(1, 1) : null);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads the device settings block. It has a 20-second wait and one-byte trims at both ends,
    /// like Dex.
    /// </summary>
    public class Read : UcbCommand, IUcbCommand
    {
        public Read()
        {
            Completed = false;
            Etx = true;
            Name = "Read Settings";
            Timeout = 20000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002read?\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Drops the first and last byte of the whole reply.
                    byte[] newResponse = new byte[this.response.Length - 2];
                    Buffer.BlockCopy(this.response, 1, newResponse, 0, this.response.Length - 2);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Removes any STX bytes left inside the text, so a reply made of several
                    // STX-prefixed pieces becomes one continuous string.
                    response = new UcbResponse
                    {
                        Response = resp.Replace("\u0002", string.Empty)
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads the software revision as a fixed-width 10-character field.
    /// </summary>
    public class Revision : UcbCommand, IUcbCommand
    {
        public Revision()
        {
            Completed = false;
            Etx = false;
            Name = "Read Software Revision";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002REV?\r\n";
        }
        public IUcbResponse GetResult()
        {
            RevisionResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Takes exactly bytes 5 to 14 whatever the reply length. A reply shorter than
                    // 15 bytes makes BlockCopy throw, which gives null.
                    byte[] newResponse = new byte[10];
                    Buffer.BlockCopy(this.response, 5, newResponse, 0, 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Splits on '-'. If the 10 bytes read "0123-45678", MachineId is "0123" and
                    // FirmwareRelease is "45678". With no '-', arr[1] throws and the result is
                    // null.
                    string[] arr = resp.Split('-');
                    response = new RevisionResult
                    {
                        Response = resp,
                        MachineId = arr[0] ?? string.Empty,
                        FirmwareRelease = arr[1] ?? string.Empty
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Vends a selection. Unlike the other commands, it may receive several replies before it
    /// completes.
    /// </summary>
    public class Sell : UcbCommand, IUcbCommand
    {
        /// <summary>
        /// Raised from SetResponse for every reply, including intermediate ones, on whatever thread
        /// calls SetResponse.
        /// </summary>
        public event EventHandler<UcbMachineStatus> SellStatusChanged;

        public Sell(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Sell";
            // Allows 45 seconds for the vend to reach a final status.
            Timeout = 45000;
            commandTimeout = new AutoResetEvent(false);
        }
        /// <summary>
        /// objParams[0] is the selection and the optional objParams[1] the price. An empty array
        /// throws IndexOutOfRangeException.
        /// </summary>
        public override string GetCommand()
        {
            // optional 2nd param for sell price
            return (objParams.Length > 1) ? $"\u0002sell;{objParams[0]};{objParams[1]}\r\n" : $"\u0002sell;{objParams[0]}\r\n";
        }
        /// <summary>
        /// Each reply overwrites the stored bytes and raises SellStatusChanged. Only a status in
        /// the terminal set completes the command and releases GetResult. Other statuses return
        /// false and keep the wait going, so GetResult later parses the last stored reply.
        /// </summary>
        public override bool SetResponse(byte[] response)
        {
            bool result = false;
            // The terminal statuses; UNKNOWN is included so an unparseable status also ends the
            // wait.
            UcbMachineStatus[] ucbResults = new UcbMachineStatus[] { UcbMachineStatus.SELECTION_OK, UcbMachineStatus.SELECTION_FAILED, UcbMachineStatus.SELECTION_LOCKED, UcbMachineStatus.SELECTION_NOT_AVAILABLE, UcbMachineStatus.SELECTION_ISUFFICIENT_FUNDS, UcbMachineStatus.UNKNOWN };
            this.response = response;
            string respStr = Encoding.ASCII.GetString(response);
            string selParams = (objParams.Length == 2) ? $"Selection:{objParams[0]} Price:{objParams[1]}" : $"Selection: {objParams[0]} Price: Default";
            // The status is the single character at offset 9. A reply shorter than 10 characters
            // throws out of SetResponse, because there is no catch here.
            UcbMachineStatus status = VEUcb.ParseMachineStatus(respStr.Substring(9,1));
            logger.Info($"{status.ToString()} - {selParams}");
            // The event fires before the completion check, so subscribers also see the final
            // status before GetResult returns.
            SellStatusChanged?.Invoke(this, status);
            // Completed must be set before Set so the thread waiting in GetResult sees true once
            // it wakes.
            if (Array.Exists(ucbResults, e => e == status))
            {
                Completed = true;
                commandTimeout.Set();
                result = true;
            }
            return result;
        }
        public IUcbResponse GetResult()
        {
            SellResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Skips 8 leading and 2 trailing bytes of the final reply. Fields are
                    // status;credit, plus an optional third field.
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    string[] arr = resp.Split(';');
                    // Field 1 is credit in cents, and a non-numeric value counts as 0. A payload
                    // without ';' throws and the result is null.
                    if (string.IsNullOrEmpty(arr[1]) || !Int32.TryParse(arr[1], out Int32 credit))
                    {
                        credit = 0;
                    }
                    response = new SellResult
                    {
                        Status = VEUcb.ParseMachineStatus(arr[0] != null ? arr[0].Substring(1, 1) : null),
                        Credit = Convert.ToDecimal(credit) / 100
                    };
                    // A third field that contains "S" anywhere supplies a secondary status from
                    // its second character.
                    if (arr.Length > 2 && arr[2] != null &&  arr[2].Contains("S"))
                    {
                        response.SecondaryStatus = VEUcb.ParseMachineStatus(arr[2] != null ? arr[2].Substring(1, 1) : null);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads the selections list and returns the text unparsed, after dropping 6 leading and 2
    /// trailing bytes.
    /// </summary>
    public class Sels : UcbCommand, IUcbCommand
    {
        public Sels()
        {
            Completed = false;
            Etx = false;
            Name = "Read Selections List";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002sels?\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Replies shorter than 8 bytes make the size negative and end as null.
                    byte[] newResponse = new byte[this.response.Length - 8];
                    Buffer.BlockCopy(this.response, 6, newResponse, 0, this.response.Length - 8);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Sends an arbitrary setting: objParams[0] is the keyword and objParams[1] its value. Both
    /// must be present.
    /// </summary>
    public class UcbSetting : UcbCommand, IUcbCommand
    {
        public UcbSetting(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Read Selection Price";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            // Builds "STX keyword;value CR LF" with no fixed command text, so the caller supplies
            // the whole request word.
            return $"\u0002{objParams[0]};{objParams[1]}\r\n";
        }
        public IUcbResponse GetResult()
        {
            UcbResponse response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    response = new UcbResponse
                    {
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads which slave machines are present and returns them as three flags.
    /// </summary>
    public class Slaves : UcbCommand, IUcbCommand
    {
        public Slaves()
        {
            Completed = false;
            Etx = false;
            Name = "Read Slave Machine List";
            Timeout = 1000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002slaves?\r\n";
        }
        public IUcbResponse GetResult()
        {
            SlaveResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    bool[] slaveList = new bool[3];
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Trim removes surrounding whitespace so only flag characters are indexed.
                    resp = resp.Trim();
                    // Each '1' becomes true, and any other character becomes false. "101" gives
                    // machines 1 and 3. A shorter string leaves the remaining flags false, and a
                    // string longer than 3 throws, giving null.
                    for (int i = 0; i < resp.Length; i++)
                    {
                        slaveList[i] = resp[i] == '1';
                    }
                    response = new SlaveResult
                    {
                        SlaveMachine1 = slaveList[0],
                        SlaveMachine2 = slaveList[1],
                        SlaveMachine3 = slaveList[2],
                        Response = resp
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Reads machine status, door state, credit and optional tagged fields.
    /// </summary>
    public class Status : UcbCommand, IUcbCommand
    {
        public Status()
        {
            Completed = false;
            Etx = false;
            Name = "Status";
            Timeout = 3000;
            commandTimeout = new AutoResetEvent(false);
        }
        public override string GetCommand()
        {
            return "\u0002status?\r\n";
        }
        public IUcbResponse GetResult()
        {
            StatusResult response = null;
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    byte[] newResponse = new byte[this.response.Length - 10];
                    Buffer.BlockCopy(this.response, 8, newResponse, 0, this.response.Length - 10);
                    string resp = Encoding.ASCII.GetString(newResponse);
                    // Field 0 holds the door flag and the status code, field 1 the credit in
                    // cents, and fields 2 onward are tagged by letter.
                    string[] arr = resp.Split(';');
                    if (string.IsNullOrEmpty(arr[1]) || !Int32.TryParse(arr[1], out Int32 credit))
                    {
                        credit = 0;
                    }
                    response = new StatusResult
                    {
                        Response = resp,
                        Status = VEUcb.ParseMachineStatus(arr[0] != null ? arr[0].Substring(1, 1) : null),
                        DoorOpen = arr[0] != null && arr[0].Substring(0, 1) == "1",
                        Credit = Convert.ToDecimal(credit) / 100
                    };
                    // Tagged fields can come in any order and any may be absent. Each is matched
                    // by whether it contains a letter, tested in the order F, H, S, R, so a field
                    // containing both F and H is read as temperature.
                    for (int i = 2; i < arr.Length; i++)
                    {
                        // Temperature keeps everything after the first character: "F72" gives
                        // "72".
                        if (arr[i].Contains("F"))
                        {
                            response.Temperature = arr[i] != null ? arr[i].Substring(1, (arr[i].Length - 1)) : null;
                        }
                        else if (arr[i].Contains("H"))
                        {
                            response.HealthStatus = VEUcb.ParseMachineStatus(arr[i] != null ? arr[i].Substring(1, 1) : null);
                        }
                        else if (arr[i].Contains("S"))
                        {
                            response.MotionSensorStatus = VEUcb.ParseMachineStatus(arr[i] != null ? arr[i].Substring(1, 1) : null);
                        }
                        else if (arr[i].Contains("R"))
                        {
                            // An R field of exactly 2 characters is a cashless status code. A
                            // longer one is a pending selection, so "R5" sets CashlessStatus from
                            // "5" and "R12" sets CashlessPendingSelection to "12".
                            if (arr[i].Length == 2)
                            {
                                response.CashlessStatus = VEUcb.ParseMachineStatus(arr[i] != null ? arr[i].Substring(1, 1) : null);
                            }
                            else
                            {
                                response.CashlessPendingSelection = arr[i] != null ? arr[i].Substring(1, (arr[i].Length - 1)) : null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Shared request/reply state. The expected order is: create, send GetCommand, call SetResponse
    /// when a reply arrives, and call GetResult, which blocks until SetResponse signals or Timeout
    /// expires. Each subclass constructor must create commandTimeout, or SetResponse and GetResult
    /// throw.
    /// </summary>
    public abstract class UcbCommand
    {
        protected readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raw reply bytes, including framing. They are set only by SetResponse and read by each
        /// subclass's GetResult.
        /// </summary>
        protected byte[] response;
        /// <summary>
        /// Request arguments used by GetCommand. They can be replaced through SetParams before the
        /// command is sent.
        /// </summary>
        protected object[] objParams;
        /// <summary>
        /// Auto-reset, so one Set releases one WaitOne. A Set before the wait is remembered until
        /// then.
        /// </summary>
        protected AutoResetEvent commandTimeout;

        /// <summary>
        /// Wait time in milliseconds used by GetResult.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Set to true by GetResult when Completed was still false after the wait.
        /// </summary>
        public bool TimedOut { get; set; }
        public bool Completed { get; set; }
        public string Name { get; set; }
        public bool Etx { get; set; }

        public abstract string GetCommand();

        public int GetTimeout()
        {
            return Timeout;
        }
        /// <summary>
        /// Replaces the arguments and always reports true. It only affects commands that have not
        /// yet been sent.
        /// </summary>
        public bool SetParams(object[] objParams)
        {
            this.objParams = objParams;
            return true;
        }
        /// <summary>
        /// Default single-reply behaviour: the first reply completes the command. Sell overrides
        /// this to wait for a terminal status.
        /// </summary>
        public virtual bool SetResponse(byte[] response)
        {
            this.response = response;
            // Completed is set before the event is signalled so the woken GetResult never sees
            // false for a reply that did arrive.
            Completed = true;
            commandTimeout.Set();
            return true;
        }
    }

    /// <summary>
    /// Plain result holding only the trimmed reply text, or "OK"/"Error" for acknowledgement
    /// commands.
    /// </summary>
    public class UcbResponse : IUcbResponse
    {
        public string Response { get; set; }
    }
}
