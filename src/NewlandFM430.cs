/*
 * Drives every attached Newland FM430 USB scanner that appears as a serial COM port, keeping one
 * SerialPort per plug-and-play match that reports a port. Ports are built unopened at 9600 baud, 8
 * data bits, no parity and one stop bit. Start attaches the shared handler, opens them and starts
 * a poller that retries closed ports every ten seconds. Stop cancels that poller, detaches the
 * handler and closes the ports. Text from all ports collects in one buffer until a CRLF ends a
 * barcode, which is raised through BarcodeScanned unless another scan was accepted in the previous
 * two seconds.
 */
using NLog;
using Service.Device.Enums;
using System;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Device
{
    public class NewlandFM430 : DeviceAbstract, IBarcodeScanner
    {
        #region StatusPoller

        /// <summary>
        /// Replaced by each Start and cancelled by Stop. If Stop runs before any Start, this is
        /// still null and Stop throws.
        /// </summary>
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;

        #endregion
        private List<SerialPort> serialPorts;
        private const string deviceName = "Newland FM430 Barcode Scanner";
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region IBarcodeScanner

        public event EventHandler<string> BarcodeScanned;

        // Add more redundancy around barcode scanning events by setting a default timeout value between scans
        // This will prevent scans being processed too rapidly from repetitive scanner events or inadvertent duplicate actual scans.
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        /// <summary>
        /// Example: after a scan is accepted at 10:00:00.5, a scan ending at 10:00:01.9 is dropped
        /// and one at 10:00:02.6 passes. Only accepted scans move the mark.
        /// </summary>
        private TimeSpan timeoutBetweenScans = new TimeSpan(0, 0, 2);

        // A barcode can arrive over several reads; its text is kept here until its line end comes
        private string received = string.Empty;

        #endregion

        public NewlandFM430()
        {
            serialPorts = new List<SerialPort>();
            const string NewlandFM430DeviceID = @"USB\VID_1EAB&PID_1D06";
            var devices = DeviceService.FindPnPDevice("DeviceID", NewlandFM430DeviceID);
            if (devices.Any())
            {
                // Matches with no usable Port are dropped. If none remain, the constructor throws
                // even though the scanner was seen.
                var deviceports = devices
                                    .Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString()))
                                    .ToList();
                if (deviceports.Any())
                {
                    foreach (var deviceport in deviceports)
                    {
                        if (deviceport.TryGetValue("Port", out object port))
                        {
                            var serialPort = port.ToString();
                            if (!string.IsNullOrEmpty(serialPort))
                            {
                                logger.Info($"Newland FM430 Barcode Scanner detected on port: {serialPort}, awaiting Start");
                                // One SerialPort per matching entry, so two plugged-in scanners
                                // give two ports sharing every field below.
                                serialPorts.Add(new SerialPort(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits));
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception($"Newland FM430 Barcode Scanner detected, unable to determine COM port, please reconnect the device");
                }
            }
            else
            {
                throw new Exception($"No available Newland FM430 Barcode Scanners detected, please connect scanner");
            }
        }

        public override void Start()
        {
            // Setup our cancellation token for use with the continuous DeviceStatus check below
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            foreach (var serialPort in serialPorts)
            {
                // Subscribed before Open is tried, so a port the poller opens later already
                // reports data. Repeated Start calls stack subscriptions that only Stop takes
                // away.
                serialPort.DataReceived += SerialPort_DataReceived;
                if (!serialPort.IsOpen)
                {
                    try
                    {
                        serialPort.Open();
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        logger.Error(e, $"An error has occurred attempting to open the Newland FM430 Barcode Scanner on port: {serialPort.PortName}");
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An unhandled exception has occurred while attemting to Start the Newland FM430 Barcode Scanner");
                    }
                }
            }
            // run this in a separate task checking for any change in device status
            Task.Factory.StartNew(() => StatusPoller(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }
        /// <summary>
        /// Executes on a long-running task until cancellation. An Open that throws skips the rest
        /// of that pass, leaving later ports for the next try ten seconds on. Waiting on the
        /// token's handle wakes immediately on cancel, so Stop does not wait out the interval.
        /// </summary>
        private void StatusPoller()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    foreach (var serialPort in serialPorts)
                    {
                        if (!serialPort.IsOpen)
                        {
                            logger.Error("The Newland FM430 Barcode Scanner has become disconnected, attempting to reopen");
                            serialPort.Open();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "An error has occurred attempting to reopen the Newland FM430 Barcode Scanner");
                }
                cts.Token.WaitHandle.WaitOne(10000);
            }
        }
        public override void Stop()
        {
            // Cancelling ahead of closing keeps the poller from beginning another reopen pass
            // while ports are shut down.
            cts.Cancel();

            foreach (var serialPort in serialPorts)
            {
                serialPort.DataReceived -= SerialPort_DataReceived;
                if (serialPort.IsOpen)
                {
                    try
                    {
                        serialPort.Close();
                        logger.Info("The Newland FM430 Barcode Scanner was successfully stopped");
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        logger.Error(e, $"An error has occurred attempting to close the Newland FM430 Barcode Scanner on port: {serialPort.PortName}");
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An unhandled exception has occurred while attempting to Stop the Newland FM430 Barcode Scanner");
                    }
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Whichever port raised the event, its bytes are added to the single buffer shared
                // by all ports.
                var serialPort = (SerialPort)sender;

                // Read the data the scanner gives back 
                byte[] data = new byte[serialPort.BytesToRead];
                // Takes only the bytes already waiting. A barcode arriving as "0123" and then
                // "456\r\n" is joined in received to "0123456".
                serialPort.Read(data, 0, data.Length);
                received += Encoding.ASCII.GetString(data);
                if (!received.EndsWith("\r\n"))
                {
                    return;
                }
                // Strips every CRLF and clears the buffer before the time check, so a barcode
                // rejected below is lost rather than retried.
                string barcode = received.Replace("\r\n", string.Empty);
                received = string.Empty;
                var currentScannedTime = DateTime.Now;
                logger.Info($"The Newland FM430 Barcode Scanner read: {barcode} @ {currentScannedTime.ToLongDateString()}");

                // Because the mark starts at MinValue, the first scan always passes. Afterwards
                // any barcode within two seconds of the last accepted one is dropped, whether or
                // not it matches.
                if ((lastBarcodeScanned.Add(timeoutBetweenScans) < currentScannedTime))
                {
                    lastBarcodeScanned = DateTime.Now;

                    // Raise the event
                    BarcodeScanned?.Invoke(this, barcode);
                }
                else
                {                    
                    logger.Warn($"Scan event fired before timeout {timeoutBetweenScans}, not passing event");
                }
            }
            catch (Exception x)
            {
                // Also catches exceptions thrown by BarcodeScanned subscribers, since they run
                // inside this handler.
                logger.Error(x, "An unhandled exception has occurred with the Newland FM430 Barcode Scanner while scanning a barcode");
            }
        }

        /// <summary>
        /// Returns true if any port is open, false only when every port is closed.
        /// </summary>
        public override bool Status()
        {
            bool status = false;
            foreach (var serialPort in serialPorts)
            {
                if(serialPort.IsOpen)
                {
                    status = true;
                }
            }
            return status;
        }


        /// <summary>
        /// Scan barcode raised from external source
        /// </summary>
        /// <param name="barcode"></param>
        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");
                // Raised directly, without the two-second gate and without updating
                // lastBarcodeScanned. Null or empty input is only logged.
                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info("Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }
}
