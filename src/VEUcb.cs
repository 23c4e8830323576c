/*
 * Drives a control board over a 9600-baud 8N1 serial port, sending text commands one at a time
 * from a queue and matching framed replies to the command in flight. SubmitCommand queues;
 * CommandRunner, a background loop, calls ExecuteCommand, which writes the command as ASCII and
 * waits up to 45 seconds for a signal. SerialPort_DataReceived gathers incoming chunks through
 * responseComplete, which assembles frames that open with STX and close with ETX or CR LF, passes
 * each frame to the command's SetResponse and signals the runner when it is accepted. The
 * constructor checks the port name; Start opens the port and starts the runner.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Device
{
    public class VEUcb : DeviceAbstract, IUcb
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created closed by the constructor; Start opens it and Stop closes it.
        /// </summary>
        private SerialPort sp;
        private string serialPort;
        private const string deviceName = "VE Universal Control Board";
        public const int DefaultBaudRate = 9600;
        public const int DefaultDataBits = 8;
        public const Parity DefaultParity = Parity.None;
        public const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// The command being sent or awaiting a reply; written on the runner thread and read on the
        /// serial event thread. Data arriving while it is null is logged as unsolicited and not
        /// buffered.
        /// </summary>
        public IUcbCommand CurrentCommand;

        /// <summary>
        /// ASCII control bytes framing replies: STX opens a frame, ETX or CR LF closes it.
        /// </summary>
        public const byte STX = 2;
        public const byte ETX = 3;
        public const byte CR = 13;
        public const byte LF = 10;

        /// <summary>
        /// Frame being assembled across chunks; cleared when a command starts and after each
        /// complete frame is handed over.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Bytes from an STX that began a second frame inside one chunk; moved into buffer at the
        /// next responseComplete call.
        /// </summary>
        private byte[] nextResponse;
        private ConcurrentQueue<IUcbCommand> commandQueue;
        private bool commandComplete;
        /// <summary>
        /// Signaled when the current command accepts its reply; ExecuteCommand waits on it.
        /// </summary>
        private AutoResetEvent commandTimeout;
        private CancellationTokenSource cts;
        private Task commandRunner;

        public VEUcb(string serialPort)
        {
            this.cts = new CancellationTokenSource();
            this.commandQueue = new ConcurrentQueue<IUcbCommand>();
            this.commandTimeout = new AutoResetEvent(false);

            // The name is checked upper-cased, but the string as given opens the port. Null, empty
            // or unlisted names throw, so no instance exists without a listed port.
            if (!String.IsNullOrEmpty(serialPort) && SerialPort.GetPortNames().Contains(serialPort.ToUpper()))
            {
                logger.Info("VE Universal Control Board detected on port: " + serialPort + ", awaiting Start");
                this.serialPort = serialPort;
                sp = new SerialPort(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
            }
            else
            {
                throw new Exception("UCB - Port not recognized as valid system COM port");
            }
        }

        public override void Start()
        {
            sp.DataReceived += SerialPort_DataReceived;

            if (!sp.IsOpen)
            {
                // If opening fails, the error is only logged, no runner starts and Status stays
                // false.
                try
                {
                    sp.Open();
                    // Stop cancelled the last runner's token; each runner gets a new one
                    this.cts = new CancellationTokenSource();
                    // LongRunning asks for a dedicated thread, since the loop blocks for up to 45
                    // s per command.
                    this.commandRunner = new Task(x => CommandRunner(), cts.Token, TaskCreationOptions.LongRunning);
                    this.commandRunner.Start();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, "An error has occurred attempting to open the VE Universal Control Board on port: " + serialPort);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attemting to Start the VE Universal Control Board");
                }
            }
        }

        public override void Stop()
        {
            sp.DataReceived -= SerialPort_DataReceived;

            if (sp.IsOpen)
            {
                try
                {
                    // Cancelling lets the loop exit once its current wait returns; the port closes
                    // and the handler is already detached, so no reply can end that wait before
                    // its 45 s limit.
                    cts.Cancel();
                    sp.Close();
                    logger.Info("The VE Universal Control Board was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, "An error has occurred attempting to close the VE Universal Control Board on port: " + serialPort);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attempting to Stop the VE Universal Control Board");
                }
            }
        }

        /// <summary>
        /// Reports only whether the port is open, not whether the runner is alive.
        /// </summary>
        public override bool Status()
        {
            return sp != null && sp.IsOpen;
        }

        private void CommandRunner()
        {
            // A command may still be running when Stop and Start make a new token; this runner
            // keeps to its own, so it ends and the new runner alone goes on.
            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                // ExecuteCommand runs and blocks on this thread, so this loop takes the next
                // command only after the previous one returns.
                if (this.commandQueue.Count > 0)
                {
                    if ((this.CurrentCommand == null || this.commandComplete) && this.commandQueue.TryDequeue(out IUcbCommand command))
                    {
                        this.ExecuteCommand(command);
                    }
                }

                // Polls every 100 ms, waking early on cancellation.
                token.WaitHandle.WaitOne(100);
            }
        }

        public void ExecuteCommand(IUcbCommand command)
        {
            if (command != null)
            {
                // Cleared so bytes from an earlier reply are not prefixed to this one;
                // nextResponse survives and is restored on the next chunk.
                this.buffer = null;
                this.CurrentCommand = command;
                var txMessage = this.CurrentCommand.GetCommand();
                commandTimeout.Reset();
                // ASCII encodes one byte per character, so the string length equals the byte
                // count.
                sp.Write(ASCIIEncoding.ASCII.GetBytes(txMessage), 0, txMessage.Length);
                // Returns on the signal or after 45 s, whichever comes first; the runner moves on
                // either way.
                commandTimeout.WaitOne(45000);
                // From here on, a late reply is treated as an unsolicited message.
                this.CurrentCommand = null;
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns text, and re-encoding as ASCII gives one byte per
                // character, so bytes above 127 arrive as '?'. This local shadows the field: the
                // chunk is checked here, while the assembled field this.buffer is what SetResponse
                // receives.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(sp.ReadExisting());
                if (buffer.Length != 0)
                {
                    // Short-circuiting means responseComplete runs only with a command in flight,
                    // so unsolicited data never enters the buffer.
                    if (this.CurrentCommand != null && responseComplete(buffer, this.CurrentCommand.Etx))
                    {
                        // A false return leaves the runner waiting; the frame is dropped either
                        // way and the next one is assembled from scratch.
                        if (this.CurrentCommand.SetResponse(this.buffer))
                        {
                            commandTimeout.Set();
                        }
                        this.buffer = null;
                    }
                    else if (this.CurrentCommand == null)
                    {
                        string messageReceived = ASCIIEncoding.ASCII.GetString(buffer);
                        logger.Error("Unsolicited message received " + messageReceived);
                    }
                }
                else
                {
                    logger.Warn("UCB - empty message received from serial port");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred with the VE Universal Control Board while receiving data from controlboard");
            }
        }

        /// <summary>
        /// Merges one non-empty chunk into buffer and returns true when buffer holds a whole frame.
        /// With etx true, only a trailing ETX ends a frame; otherwise CR LF does too, and an STX
        /// inside the chunk splits it. Any exception is logged and gives false.
        /// </summary>
        private bool responseComplete(byte[] message, bool etx = false)
        {
            bool returnValue = false;

            try
            {
                // A leftover from a split chunk becomes the start of buffer before this chunk is
                // examined, so it waits for the next chunk to arrive.
                if (nextResponse != null)
                {
                    buffer = nextResponse;
                    nextResponse = null;
                }
                //Is the entire response contained in this message?
                if (message[0] == STX && message.Length > 2 &&
                    // If we end with ETX
                    (message[message.Length - 1] == ETX ||
                    // or CRLF
                    (!etx && message[message.Length - 2] == CR && message[message.Length - 1] == LF)))
                {
                    // A single chunk holding a whole frame replaces whatever was buffered.
                    // Example: 02 'O' 'K' 03 completes at once; with etx false, 02 'O' 'K' 0D 0A
                    // does too.
                    this.buffer = message;
                    returnValue = true;
                }
                else if (message[0] == STX && buffer == null)
                {
                    // An STX-led chunk with nothing buffered starts a frame that is not complete
                    // yet.
                    this.buffer = message;
                }
                else if (!etx && message.Contains<byte>(STX) && buffer != null)
                {
                    // Handle situations where the next response starts inside this message
                    int index = Array.IndexOf(message, STX);
                    // Example: buffer 02 'O' 'K' and chunk 0D 0A 02 'N' give index 2; buffer
                    // becomes 02 'O' 'K' 0D 0A and completes, and nextResponse holds 02 'N'. The
                    // bytes before STX end the frame even without CR LF. When STX is the chunk's
                    // first byte, index is 0 and the chunk is not stored.
                    if (index > 0)
                    {
                        var temporary = new byte[buffer.Length + index];
                        Buffer.BlockCopy(buffer, 0, temporary, 0, buffer.Length);
                        Buffer.BlockCopy(message, 0, temporary, buffer.Length, index);
                        this.buffer = temporary;
                        // Save the rest of the message
                        this.nextResponse = new byte[message.Length - index];
                        Buffer.BlockCopy(message, index, this.nextResponse, 0, message.Length - index);
                        returnValue = true;
                    }
                }
                //Append to buffer
                else if (message[message.Length - 1] == ETX ||
                         (!etx && ((message.Length > 1 && message[message.Length - 2] == CR && message[message.Length - 1] == LF) ||
                                   (message.Length == 1 && message[message.Length - 1] == LF))))
                {
                    // Closing chunk: a trailing ETX, or with etx false a trailing CR LF or a lone
                    // LF. If no STX-led chunk came first, buffer is null here, the append throws,
                    // and the catch drops the chunk.
                    var temporary = new byte[this.buffer.Length + message.Length];
                    Buffer.BlockCopy(this.buffer, 0, temporary, 0, this.buffer.Length);
                    Buffer.BlockCopy(message, 0, temporary, this.buffer.Length, message.Length);
                    this.buffer = temporary;
                    returnValue = true;
                }

                //Append to buffer
                else
                {
                    // Middle chunk: appended and the frame stays open, with the same null-buffer
                    // outcome as above.
                    var temporary = new byte[this.buffer.Length + message.Length];
                    Buffer.BlockCopy(this.buffer, 0, temporary, 0, this.buffer.Length);
                    Buffer.BlockCopy(message, 0, temporary, this.buffer.Length, message.Length);
                    this.buffer = temporary;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to determine whether the UCB response was complete");
            }

            return returnValue;
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric strings, even values the
        /// enum does not name; null, empty or unmatched text gives UNKNOWN.
        /// </summary>
        public static UcbMachineStatus ParseMachineStatus(string statusWord)
        {
            UcbMachineStatus status;
            if (!Enum.TryParse(statusWord, out status))
            {
                status = UcbMachineStatus.UNKNOWN;
            }

            return status;
        }

        public IUcbResponse SubmitCommand(IUcbCommand command)
        {
            // The runner sends the command later on its own thread, and GetResult is called right
            // after queueing, so any wait for the reply must happen inside GetResult.
            this.commandQueue.Enqueue(command);
            return command.GetResult();
        }
    }
}
