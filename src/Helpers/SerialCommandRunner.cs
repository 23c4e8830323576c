/*
 * Runs serial commands over a shared SerialPort from a background loop, one at a time.
 * SubmitCommand queues a command; the loop takes it, writes its bytes and blocks in ExecuteCommand
 * until the command raises CommandComplete, while SerialPort_DataReceived hands incoming bytes to
 * whichever command is current. When the queue is empty, a pass may run one due RunnerCommand
 * instead. SerialCommand provides the completion side: a reply, its timer or an outside call
 * completes it once, raising CommandComplete and releasing GetResponse. Start must come before
 * Stop, since Stop cancels the token Start creates.
 */
using NLog;
using Service.Device.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Device.Helpers
{
    public class SerialCommandRunner
    {
        private SerialPort serialPort;
        /// <summary>
        /// Commands waiting to run; drained ahead of any due runner command.
        /// </summary>
        private ConcurrentQueue<iSerialCommand> commandQueue;
        /// <summary>
        /// Recurring commands keyed by name; TryAdd rejects a duplicate name and keeps the first
        /// entry.
        /// </summary>
        private ConcurrentDictionary<string, RunnerCommand> runners;
        CancellationTokenSource cts;
        private Task commandRunner;
        /// <summary>
        /// Set from ExecuteCommand until completion; read on the serial event thread to route
        /// replies, and cleared by CurrentCommand_CommandComplete.
        /// </summary>
        private iSerialCommand currentCommand;
        /// <summary>
        /// Blocks ExecuteCommand until the current command completes or Stop releases it; Reset
        /// before each write so an earlier signal cannot end the new wait.
        /// </summary>
        private AutoResetEvent commandTimeout;
        /// <summary>
        /// Pause between loop passes in milliseconds, and the floor AddRunnerCommand checks
        /// intervals against.
        /// </summary>
        private int commandDelayMs;
        private Logger logger = LogManager.GetCurrentClassLogger();

        public SerialCommandRunner(SerialPort serialPort)
        {
            this.serialPort = serialPort;
            this.commandQueue = new ConcurrentQueue<iSerialCommand>();
            this.runners = new ConcurrentDictionary<string, RunnerCommand>();
            this.commandTimeout = new AutoResetEvent(false);
            this.commandDelayMs = 100;
        }

        /// <summary>
        /// A queued command wins over runner commands, and at most one runner command runs per
        /// pass, so a queue that keeps refilling holds runner commands back.
        /// </summary>
        private void CommandRunner()
        {
            while (!cts.IsCancellationRequested)
            {
                if (currentCommand == null)
                {
                    if (this.commandQueue.TryDequeue(out iSerialCommand command))
                    {
                        ExecuteCommand(command);
                    }
                    else
                    {
                        // Check if any runner commands are ready to run
                        foreach (KeyValuePair<string, RunnerCommand> rc in runners)
                        {
                            // Due once LastRun plus Interval is earlier than now; a default
                            // LastRun (DateTime.MinValue) makes a new entry due on the first pass.
                            // Example: LastRun 10:00:00 and Interval 30 s run on the first pass
                            // after 10:00:30.
                            if (rc.Value.LastRun.Add(rc.Value.Interval) < DateTime.Now)
                            {
                                // Stamped before execution, so Interval is measured from start to
                                // start, not from completion.
                                rc.Value.LastRun = DateTime.Now;
                                ExecuteCommand(rc.Value.SerialCommand);
                                // One runner command per pass; any other due entries wait for
                                // later passes.
                                break;
                            }
                        }

                    }
                }
                // Waits the delay but wakes at once when Stop cancels the token.
                cts.Token.WaitHandle.WaitOne(commandDelayMs);
            }

        }
        /// <summary>
        /// Does not open the port; on a closed port each write throws and the catch in
        /// ExecuteCommand fails the command. A new token per Start lets a stopped runner start
        /// again.
        /// </summary>
        public void Start()
        {
            serialPort.DataReceived += SerialPort_DataReceived;

            this.cts = new CancellationTokenSource();
            // LongRunning asks for a dedicated thread, since the loop blocks inside ExecuteCommand
            // for as long as a command is open.
            this.commandRunner = new Task(x => CommandRunner(), cts.Token, TaskCreationOptions.LongRunning);
            this.commandRunner.Start();
        }

        public void Stop()
        {
            // Cancelled first so the loop exits once the released ExecuteCommand returns instead
            // of taking another command.
            this.cts.Cancel();

            this.serialPort.DataReceived -= SerialPort_DataReceived;

            // Detaching first means a later completion of this command no longer reaches the
            // runner; Set then releases ExecuteCommand's wait.
            if (this.currentCommand != null)
            {
                this.currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
                commandTimeout.Set();
            }

            this.commandQueue.Clear();
            // Runner commands are discarded too, so they must be added again after the next Start.
            this.runners.Clear();
        }

        /// <summary>
        /// Read by the loop on its next wait; AddRunnerCommand compares against the value current
        /// when it is called.
        /// </summary>
        public void setCommandDelay(int commandDelayMs)
        {
            this.commandDelayMs = commandDelayMs;
        }

        public void SubmitCommand(iSerialCommand command)
        {
            // Read once: the runner can complete and clear the current command meanwhile
            iSerialCommand current = this.currentCommand;
            // A timeout of 0 means the command has no timer and would block the runner until a
            // reply, so a new submission completes it as failed; commands with a timer are left to
            // finish.
            if (current != null && current.GetTimeout() == 0)
            {
                // If command wasn't complete and timeout was set to 0 - interrupted
                current.Complete(false);
            }

            this.commandQueue.Enqueue(command);
        }

        public void AddRunnerCommand(string name, RunnerCommand runnerCommand)
        {
            // A too-short interval is only logged; the command is still added.
            if (runnerCommand.Interval < TimeSpan.FromMilliseconds(commandDelayMs))
            {
                logger.Error("Runner Command interval too short - needs to be greater than delay");
            }

            // A duplicate name fails here and leaves the existing entry in place.
            if (!runners.TryAdd(name, runnerCommand))
            {
                logger.Error("Error adding runnerCommand " + name);
            }
        }

        public void RemoveRunnerCommand(string name)
        {
            RunnerCommand removedCommand;
            // Removing an unknown name is logged, not thrown.
            if (!runners.TryRemove(name, out removedCommand))
            {
                logger.Error("Error removing runnerCommand " + name);
            }
        }

        /// <summary>
        /// Blocks the calling thread with no wait limit, so the command's own timer (timeout above
        /// 0), a reply, an interruption or Stop must end it.
        /// </summary>
        public void ExecuteCommand(iSerialCommand serialCommand)
        {
            if (serialCommand != null)
            {
                this.currentCommand = serialCommand;
                // Subscribed before the write so a reply or failure arriving at once still reaches
                // CurrentCommand_CommandComplete.
                currentCommand.CommandComplete += CurrentCommand_CommandComplete;
                commandTimeout.Reset();

                var txMessage = currentCommand.GetCommand();
                // Initialize resets the response and starts the timer before any byte is written,
                // so no reply can arrive ahead of the reset.
                currentCommand.Initialize();
                // A null or empty command writes nothing and still waits for a reply, a timeout or
                // an interruption.
                if (txMessage != null && txMessage.Length > 0)
                {
                    try
                    {
                        serialPort.Write(txMessage, 0, txMessage.Length);
                    }
                    catch (Exception ex)
                    {
                        // A failed write fails the command, and the runner goes on to the next one
                        logger.Error(ex, "Command write failed " + serialCommand.GetType().ToString());
                        // Completing here signals commandTimeout through the handler, so the
                        // WaitOne below returns at once.
                        serialCommand.Complete(false);
                    }
                }
                commandTimeout.WaitOne();
            }
        }

        /// <summary>
        /// Runs on whichever thread completes the command: timer, serial event or submitter.
        /// Setting the event lets ExecuteCommand return, then the handler detaches and clears
        /// currentCommand so the loop can take the next one. Every unsuccessful completion,
        /// including a failed write or an interruption, is logged as a timeout.
        /// </summary>
        private void CurrentCommand_CommandComplete(object sender, bool e)
        {
            commandTimeout.Set();

            if (!e)
            {
                logger.Error("Command Timeout " + currentCommand.GetType().ToString());
            }

            currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
            this.currentCommand = null;
        }

        /// <summary>
        /// Runs on the serial port's event thread. Bytes are handed over per event, not per
        /// message, so a reply spanning several events reaches SetResponse in pieces and the
        /// command's SetResponse must assemble them.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int bytesToRead = serialPort.BytesToRead;
                if (bytesToRead > 0)
                {
                    byte[] bytesRead = new byte[bytesToRead];

                    serialPort.Read(bytesRead, 0, bytesToRead);

                    if (currentCommand != null)
                    {
                        currentCommand.SetResponse(bytesRead);
                    }
                    else
                    {
                        // Bytes with no current command are logged as hex and ASCII and discarded.
                        logger.Error(String.Format("No command currently receving response: {0} ({1}) {2} bytes", PrintByteArray(bytesRead), ASCIIEncoding.ASCII.GetString(bytesRead), bytesRead.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, space-separated: {0x02, 0xAF} gives "02 af"; null or
        /// an empty array gives an empty string.
        /// </summary>
        public static string PrintByteArray(byte[] bytes)
        {
            if (bytes == null)
            {
                return String.Empty;
            }

            var sb = new StringBuilder();

            var formattedBytes = new List<String>();

            foreach (var b in bytes)
            {
                formattedBytes.Add(b.ToString("x2"));
            }

            sb.Append(String.Join(" ", formattedBytes));

            return sb.ToString();
        }

    }

    /// <summary>
    /// Base command that completes exactly once through Complete; CommandComplete fires before the
    /// completed event, so the runner clears its state before any GetResponse caller resumes.
    /// </summary>
    public abstract class SerialCommand : iSerialCommand
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Started by Initialize only when timeout is above zero; Interval is in milliseconds.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// An AutoResetEvent: one completion releases one GetResponse caller, and a second call
        /// waits for the next completion. It is also the lock object for Complete.
        /// </summary>
        protected AutoResetEvent completed = new AutoResetEvent(false);
        /// <summary>
        /// Marks the first completion; read and written under lock (completed).
        /// </summary>
        private Boolean complete;

        protected byte[] response;
        /// <summary>
        /// Milliseconds; 0 means no timer, so only a reply, a write failure or
        /// SerialCommandRunner.SubmitCommand completes the command.
        /// </summary>
        protected int timeout;
        protected byte[] command;

        public event EventHandler<bool> CommandComplete;

        /// <summary>
        /// Must run before each send: it clears the previous reply and completion state. Each call
        /// with a timer adds the Elapsed handler, which Complete removes.
        /// </summary>
        public virtual void Initialize()
        {
            this.response = null;
            completed.Reset();
            this.complete = false;

            if (timeout > 0)
            {
                timer.Interval = timeout;
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Complete(false);
        }

        public byte[] GetCommand()
        {
            return this.command;
        }

        public byte[] GetResponse()
        {
            // Waits with no limit; after a timer or write failure with no reply, the result is
            // null because Initialize cleared it.
            completed.WaitOne();
            return this.response;
        }

        /// <summary>
        /// Stores the bytes even after completion; Complete then does nothing, so a late reply
        /// changes GetResponse's result but raises no event.
        /// </summary>
        public virtual void SetResponse(byte[] response)
        {
            this.response = response;
            Complete(true);
        }

        public int GetTimeout()
        {
            return this.timeout;
        }

        public void Complete(bool success)
        {
            // The timer and a reply can complete the command at the same time; only the first does
            lock (completed)
            {
                // First completion wins. The timer is stopped here because System.Timers.Timer
                // repeats by default and would keep firing.
                if (!this.complete)
                {
                    this.complete = true;
                    if (timeout > 0)
                    {
                        timer.Elapsed -= Timer_Elapsed;
                        timer.Stop();
                    }
                    // Raised before completed.Set and still inside the lock, so handlers finish
                    // before any GetResponse caller resumes.
                    this.CommandComplete?.Invoke(this, success);
                    completed.Set();
                }
            }
        }

        /// <summary>
        /// Calculates the LRC (XOR) over all of the given bytes.
        /// </summary>
        public static byte CalculateLRC(byte[] bytes)
        {
            // Example: {0x10, 0x01} gives 0x11; an empty array gives 0, and a byte included twice
            // cancels itself out.
            byte LRC = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                LRC ^= bytes[i];
            }

            return LRC;
        }
    }
}
