/*
 * Drives one Jadak USB scanner that shows up as a serial COM port. The constructor finds the
 * device among plug-and-play entries and prepares, but does not open, a port at 9600 baud, 8 data
 * bits, no parity and one stop bit. Start attaches the data handler and opens the port, and Stop
 * undoes both. Incoming text is buffered until a CRLF ends a barcode, and accepted barcodes are
 * raised through BarcodeScanned at most once per two seconds. ScanBarcode raises the same event
 * from software and skips that two-second gate.
 */
using NLog;
using Service.Device.Enums;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Service.Device
{
    public class Jadak : DeviceAbstract, IBarcodeScanner
    {
        #region Private Properties

        private SerialPort sp;
        private string serialPort;
        private const string deviceName = "Jadak Barcode Scanner";
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region IBarcodeScanner

        public event EventHandler<string> BarcodeScanned;

        // Add more redundancy around barcode scanning events by setting a default timeout value between scans
        // This will prevent scans being processed too rapidly from repetitive scanner events or inadvertent duplicate actual scans.
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        /// <summary>
        /// Example: a scan accepted at 10:00:00.5 sets the mark. One finishing at 10:00:01.9 is
        /// dropped because 00.5 plus 2 s is not earlier than 01.9, while one at 10:00:02.6 passes.
        /// Only accepted scans move the mark, so a run of dropped scans does not extend the wait.
        /// </summary>
        private TimeSpan timeoutBetweenScans = new TimeSpan(0, 0, 2);

        // A barcode can arrive over several reads; its text is kept here until its line end comes
        private string received = string.Empty;

        #endregion

        public Jadak()
        {
            const string JadakDeviceID = @"USB\VID_0C2E&PID_096A\";
            var devices = DeviceService.FindPnPDevice("DeviceID", JadakDeviceID);
            if (devices.Any())
            {
                if (devices.Count > 1)
                {
                    logger.Warn($"Multiple Jadak Barcode Scanners detected, Selecting the first available device from the list");
                }
                // Only the first entry with a non-empty Port is used. Entries without one are
                // skipped, so several matches still work as long as one of them reports its port.
                var device = devices
                                .Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString()))
                                .FirstOrDefault();

                if (device != null && device.TryGetValue("Port", out object port))
                {
                    this.serialPort = port.ToString();
                    logger.Info($"Jadak Barcode Scanner detected on port: {this.serialPort}, awaiting Start");
                    // The port is only created here; opening waits for Start, so the caller
                    // decides when data may begin to flow.
                    sp = new SerialPort(this.serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
                }
                else
                {
                    throw new Exception($"Jadak Barcode Scanner detected, unable to determine COM port, please reconnect the device");
                }
            }
            else
            {
                throw new Exception($"No available Jadak Barcode Scanners detected, please connect scanner");
            }
        }

        public override void Start()
        {
            // The handler is attached even if opening below fails. Each Start call adds one more
            // subscription that only Stop removes, so Start and Stop are meant to alternate.
            sp.DataReceived += SerialPort_DataReceived;
            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                }
                catch (UnauthorizedAccessException e)
                {
                    logger.Error(e, $"An error has occurred attempting to open the Jadak Barcode Scanner on port: {serialPort}");
                }
                catch(Exception e)
                {
                    logger.Error(e, "An unhandled exception has occurred while attemting to Start the Jadak Barcode Scanner");
                }
            }
        }

        public override void Stop()
        {
            sp.DataReceived -= SerialPort_DataReceived;
            if(sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info("The Jadak Barcode Scanner was successfully stopped");
                }
                catch (UnauthorizedAccessException e)
                {
                    logger.Error(e, $"An error has occurred attempting to close the Jadak Barcode Scanner on port: {serialPort}");
                }
                catch(Exception e)
                {
                    logger.Error(e, "An unhandled exception has occurred while attempting to Stop the Jadak Barcode Scanner");
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                //Get the serial port buffer
                byte[] buffer = ASCIIEncoding.ASCII.GetBytes(sp.ReadExisting());
                // Round-tripping through ASCII turns any character outside 0–127 into '?'. Text
                // builds up across calls: reads of "0123" and then "456\r\n" give "0123456".
                received += ASCIIEncoding.ASCII.GetString(buffer);

                if (buffer.Length > 0 && received.EndsWith("\r\n"))
                {
                    // Every CRLF is removed, not just the last one. The buffer is cleared whether
                    // or not the gate below lets the barcode through, so a rejected barcode is
                    // discarded.
                    var barcode = received.Replace("\r\n", string.Empty);
                    received = string.Empty;
                    var currentScannedTime = DateTime.Now;
                    logger.Info($"The Jadak Barcode Scanner read: {barcode} @ {currentScannedTime.ToLongDateString()}");

                    // The first scan always passes because the mark starts at DateTime.MinValue. A
                    // different barcode arriving within two seconds is dropped just like a repeat.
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

            }
            catch(Exception x)
            {
                // Exceptions thrown by event subscribers also land here, since the subscribers run
                // inside this handler.
                logger.Error(x, "An unhandled exception has occurred with the Jadak Barcode Scanner while scanning a barcode");
            }
        }

        public override bool Status()
        {
            if (string.IsNullOrEmpty(serialPort))
            {
                return false;
            }
            // Returns false when opening failed in Start, since Start only logs that failure.
            return sp != null && sp.IsOpen;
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
                // Bypasses the two-second gate and does not move lastBarcodeScanned, so a manual
                // scan neither waits for hardware scans nor delays them.
                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info("Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }
}
