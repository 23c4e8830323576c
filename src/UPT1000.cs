/*
 * Drives a payment terminal over a serial port and hands all command traffic to a
 * SerialCommandRunner. The constructor checks that the port exists and prepares it at 115200 baud,
 * 8 data bits, no parity and one stop bit, without opening it. Start creates the runner, opens the
 * port and starts the runner, and Stop reverses these steps. SubmitCommand, AddRunnerCommand and
 * setCommandDelay pass straight to the runner, so Start must have run before them.
 */
using NLog;
using Service.Device.Helpers;
using System;
using System.IO.Ports;
using System.Linq;

namespace Service.Device
{
    public class UPT1000 : DeviceAbstract, ICastlesTerminal
    {
        private const string deviceName = "Castlestech UPT1000";
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private SerialPort sp;
        private string comPort;

        /// <summary>
        /// Null until Start runs, and replaced by each Start that finds the port closed.
        /// </summary>
        SerialCommandRunner serialCommandRunner;

        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        const int DefaultBaudRate = 115200;
        const int DefaultDataBits = 8;
        const Parity DefaultParity = Parity.None;
        const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// Plain storage; nothing in this class assigns these properties.
        /// </summary>
        public string SerialNumber { get;set; }

        public bool Offline { get; set; }

        public int PendingTransactions { get; set; }

        public int CellularReception { get; set; }

        public string IpAddress { get; set; }

        public UPT1000(string comPort)
        {
            // The name is upper-cased only for this lookup and stored as given, so "com3" passes
            // when the machine lists COM3.
            if (SerialPort.GetPortNames().Contains(comPort.ToUpper()))
            {
                this.comPort = comPort;
                logger.Info($"{deviceName} configured on existing COM port " + comPort + " - attempting to open");
                this.sp = new SerialPort(comPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
            }
            else
            {
                // Throwing here makes CastlesTerminal.Factory fall back to MockCastlesTerminal.
                throw new Exception("No available Castlestech UPT1000s detected, please connect scanner");
            }
        }
        public override void Start()
        {

            if (!sp.IsOpen)
            {
                try
                {
                    // The runner is built before the port opens and started only after Open
                    // succeeds; if Open throws, the runner exists but never starts, and the error
                    // is only logged.
                    serialCommandRunner = new SerialCommandRunner(sp);
                    sp.Open();
                    serialCommandRunner.Start();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the Castlestech UPT1000 on port: {comPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the Castlestech UPT1000");
                }
            }
        }

        public override void Stop()
        {
            // The runner is stopped before the port it works on is closed; the null-conditional
            // covers a Stop with no earlier Start.
            serialCommandRunner?.Stop();
            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info("The Castlestech UPT1000 was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to close the Castlestech UPT1000 on port: {comPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the Castlestech UPT1000");
                }
            }
        }

        /// <summary>
        /// False when no port was stored or when the port is not open.
        /// </summary>
        public override bool Status()
        {
            if (String.IsNullOrEmpty(comPort))
            {
                return false;
            }
            else
            {
                return (sp != null) ? sp.IsOpen : false;
            }
        }

        public void SubmitCommand(iSerialCommand command)
        {
            serialCommandRunner.SubmitCommand(command);
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            serialCommandRunner.AddRunnerCommand(name, command);
        }

        public void setCommandDelay(int commandDelayMs)
        {
            serialCommandRunner.setCommandDelay(commandDelayMs);
        }
    }
}
