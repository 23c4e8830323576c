/*
 * Reads door state and five temperatures from a USB serial sensor board. The constructor finds the
 * board by Plug and Play ID and prepares a SerialPort and an unstarted poller task. Start opens
 * the port and starts the poller, which sends a one-byte request every 750 ms. Replies arrive
 * through DataReceived in 13-byte reads and are added to a rolling 100-byte buffer. A frame with a
 * 2 at its start and a 3 at its end is cut out and decoded into CurrentDoorState and the
 * temperatures that GetTemperatures returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Service.Configuration.Enums;

namespace Service.Device
{
    public class VE1015234 : DeviceAbstract, ISensorBoard
    {
        private bool currentDoorState;

        // temperature values in Celsius keyed by sensor id (1-5)
        private Dictionary<int, decimal?> temperatures;

        private SerialPort sp;
        private const int pollingInterval = 750; // 750ms or 1.33 Hz
        private CancellationTokenSource cts;
        private Task poller;

        /// <summary>
        /// Holds the rolling receive bytes; currentIndex counts the valid bytes at the front and is
        /// where the next byte is written.
        /// </summary>
        private byte[] buffer;
        private int currentIndex;
        private string serialPort;
        private const string deviceName = "VE Sensor Board";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CurrentDoorState
        {
            get
            {
                return currentDoorState;
            }
            set
            {
                // PropertyChanged fires only on an actual change, so a door state repeated in
                // every frame notifies once.
                if (currentDoorState != value)
                {
                    currentDoorState = value;
                    OnPropertyChanged(nameof(CurrentDoorState));
                }
            }
        }

        public VE1015234()
        {
            // All five sensor ids exist from the start with null values, so GetTemperatures
            // reports every id even before the first frame.
            temperatures = new()
            {
                { 1, null },
                { 2, null },
                { 3, null },
                { 4, null },
                { 5, null }
            };

            buffer = new byte[100];

            // First find all available devices
            var devices = DeviceService.FindPnPDevice(
                name: "DeviceID",
                searchValue: "FTDIBUS\\VID_0403+PID_6001+VESB1A\\0000");

            // No match throws, and so does a match without a usable Port. The SensorBoard factory
            // catches both and falls back to the mock.
            if (devices.Any())
            {
                if (devices.Count() > 1)
                {
                    logger.Warn("Multiple VE Sensor Boards detected, Selecting the first available device from the list");
                }

                // Select a device and get its serial port
                var device = devices
                    .Where(x => { return x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString()); })
                    .FirstOrDefault();

                cts = new CancellationTokenSource();

                // device is the first entry with a non-empty Port, so a listed board without a
                // port is passed over; null means no entry had one.
                if (device != null && device.TryGetValue("Port", out object port))
                {
                    serialPort = port.ToString();

                    logger.Info($"VE Sensor Board detected on port: {serialPort}, awaiting Start");

                    // The port is only constructed here and is opened in Start.
                    sp = new(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);

                    // Create poller for the VE Sensor Board (Poll every 750ms)
                    poller = new(
                        action: (x) => SensorBoardPoller(),
                        state: cts.Token,
                        creationOptions: TaskCreationOptions.LongRunning);
                }
                else
                {
                    throw new Exception("VE Sensor Board detected, unable to determine COM port, please reconnect the device");
                }
            }
            else
            {
                throw new Exception("No available VE Sensor Boards detected, please connect scanner");
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the current temperatures from the keyed by Sense Unit ID. Allows of using a linear calibration offset value
        /// </summary>
        /// <param name="offsets">null or a Dictionary of the temperature offsets keyed by Sense Unit ID to allow a linear calibration
        ///  offset to be applied</param>
        /// <returns>Dictionary of temperatures keyed by Sense Unit ID</returns>
        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            // Builds a new dictionary, so callers never hold the one the receive handler writes
            // to. An offset is added only when both the reading and the key are present, so 20.0
            // with an offset of -1.5 gives 18.5. A null offset value gives null through lifted
            // decimal addition, and a null map returns the raw readings.
            Dictionary<int, decimal?> calibrated = new();

            // The receive handler writes a whole frame's readings under the same lock
            lock (temperatures)
            {
                foreach (var kvp in temperatures)
                {
                    decimal? value = kvp.Value;

                    //combine the calibration offset that was passed in and the current temperature
                    if (value != null && offsets != null && offsets.ContainsKey(kvp.Key))
                    {
                        value = value + offsets[kvp.Key];
                    }

                    calibrated.Add(kvp.Key, value);
                }
            }

            return calibrated;
        }

        /// <summary>
        /// Poller to application shutdown.
        /// </summary>
        private void SensorBoardPoller()
        {
            // The request byte is written each cycle; replies are read separately by
            // SerialPort_DataReceived.
            byte[] query = new byte[] { 0x41 }; // Send request for data to the VE Sensor Board

            // Waiting on the token's handle paces the loop at 750 ms and also wakes it at once
            // when Stop cancels.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The at 750 ms loop sends out a request for a response of 13 bytes of data from the sensor board but we do not capture the response.
                    sp.Write(query, 0, query.Length);
                    // Wait for the next Port interval or exits if cancellation has been requested
                    cts.Token.WaitHandle.WaitOne(pollingInterval);
                }
                catch (Exception e)
                {
                    logger.Error(e, "VE Sensor Board - Error when attempting to poll SensorBoard - exiting poller");
                    // Any write failure ends the poller; only Stop and Start again start a new one.
                    break;
                }
            }
        }

        public override void Start()
        {
            // The SensorBoard responds to the request send every 750 ms with 13 bytes of data that we will once we get 13 bytes start to process
            // the response
            sp.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);

            // The handler is attached before the port opens. The poller starts only if Open
            // succeeds; an open failure is logged and leaves Status false. A poller that has
            // already run (Start after Stop) cannot start again, so a new one gets a new token.
            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                    if (poller.Status != TaskStatus.Created)
                    {
                        cts = new CancellationTokenSource();
                        poller = new(action: (x) => SensorBoardPoller(), state: cts.Token, creationOptions: TaskCreationOptions.LongRunning);
                    }
                    poller.Start();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the VE Sensor Board on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the VE Sensor Board");
                }
            }
        }

        public override void Stop()
        {
            // Removing a newly constructed delegate works because delegates compare equal by
            // target and method. The token is cancelled before the port closes, so the poller's
            // wait ends and its loop exits.
            sp.DataReceived -= new SerialDataReceivedEventHandler(SerialPort_DataReceived);
            if (sp.IsOpen)
            {
                try
                {
                    cts.Cancel();
                    sp.Close();
                    logger.Info($"The VE Sensor Board was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to close the VE Sensor Board on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the VE Sensor Board");
                }
            }
        }

        public override bool Status()
        {
            // Returns false when no port was found; otherwise returns true only while the port is
            // open.
            if (string.IsNullOrEmpty(serialPort))
                return false;

            return sp != null && sp.IsOpen;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // We are checking to see if there are 13 bytes of data to receive, which means SensorBoard has responded to the request for new data.
                if (sp.BytesToRead >= 13)
                {
                    // Runs on a SerialPort worker thread. It reads exactly 13 bytes per event and
                    // leaves any extra bytes for a later event. With fewer than 13 bytes waiting
                    // it reads nothing, and the bytes stay until a later event finds enough.
                    var bytes = new byte[13];
                    sp.Read(bytes, 0, 13);

                    // No frame alignment is assumed. The bytes go into the rolling buffer and a
                    // frame is searched for there, so a reply split across reads is still found.
                    WriteToBuffer(bytes);

                    // pull the message out of the buffer and process into state
                    if (TryGetMessageFromBuffer(out byte[] message))
                    {
                        UpdateSensorBoardState(message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred with the VE Sensor Board while receiving data from sensorboard");
            }
        }

        private void WriteToBuffer(byte[] data)
        {
            int dataLength = data.Length;
            int combinedLength = currentIndex + data.Length;
            int bufferLength = buffer.Length;

            // When appending would run past the end, the oldest bytes are dropped first. With
            // currentIndex 95 and 13 new bytes, combined is 108, so 8 bytes are shifted out,
            // currentIndex drops to 87, and the append fills the buffer to 100.
            if (combinedLength > bufferLength)
            {
                int shift = combinedLength - bufferLength;
                ShiftBytesInBuffer(shift);
            }

            for (int i = 0; i < dataLength; i++)
            {
                buffer[currentIndex] = data[i];
                currentIndex++;
            }
        }

        /// <summary>
        /// Shift the bytes in the buffer by some offset non-destructively. This allows us to shift 
        /// non-consumed values to the front of the array.
        /// </summary>
        /// <param name="offset"></param>
        private void ShiftBytesInBuffer(int offset)
        {
            var bufferLength = buffer.Length;

            // Offsets outside 0 to the buffer length minus 1 change nothing. Bytes are moved only
            // when more than 13 are held; otherwise currentIndex is simply reduced. In the callers
            // shown, that only happens when exactly 13 held bytes form a consumed frame.
            if (offset >= 0 && offset < bufferLength)
            {
                if (currentIndex > 13)
                {
                    for (int i = 0; i < currentIndex - offset; i++)
                    {
                        buffer[i] = buffer[offset + i];
                    }
                }

                currentIndex = currentIndex - offset;
            }
        }

        private bool TryGetMessageFromBuffer(out byte[] message)
        {
            message = new byte[13];

            // we should have atleast 13 bytes (the standard response from the sensorboard)
            if (currentIndex >= 13)
            {
                var bufferLength = buffer.Length;
                // Start positions stop at currentIndex minus 13, so index + 12 stays within the
                // held bytes; with currentIndex 20, positions 0 to 7 are tried.
                var length = currentIndex - 12;                 // limit the number of iterations
                for (int index = 0; index < length; index++)
                {
                    // Look for position of the STX of the message
                    if (buffer[index] == 2 && buffer[index + 12] == 3)  //this and following 12 bytes look like the message
                    {
                        // A 2 at the start position with a 3 twelve bytes later is accepted as a
                        // frame; no other bytes are checked.
                        for (int i = 0; i < 13; i++)
                        {
                            // Grab the message
                            message[i] = buffer[index + i];
                        }

                        // Discards the frame and every byte before it, so a frame found at index 3
                        // shifts out 16 bytes and keeps any later bytes for the next call. Only
                        // one frame is taken per call.
                        ShiftBytesInBuffer(index + 13);
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// Decodes one 13-byte frame. When bit 0 of byte 11 is clear, CurrentDoorState becomes
        /// true, and when it is set, false. Bytes 1 to 10 form five high-byte-first pairs for
        /// sensors 1 to 5.
        /// </summary>
        private void UpdateSensorBoardState(byte[] buffer)
        {
            // Write door state change
            CurrentDoorState = !IsBitSet(buffer[11], 0);

            // Write temperature state changes
            lock (temperatures)
            {
                SetTemperatureState(1, new byte[] { buffer[1], buffer[2] });
                SetTemperatureState(2, new byte[] { buffer[3], buffer[4] });
                SetTemperatureState(3, new byte[] { buffer[5], buffer[6] });
                SetTemperatureState(4, new byte[] { buffer[7], buffer[8] });
                SetTemperatureState(5, new byte[] { buffer[9], buffer[10] });
            }
        }

        private void SetTemperatureState(int temperatureSensorId, byte[] bytes)
        {
            try
            {
                if (temperatures.ContainsKey(temperatureSensorId))
                {
                    // Only ids already in the dictionary are set. The pair is read high byte first
                    // and converted as tenths minus 10: 0x01 0x2C is 300, giving 300 / 10 - 10 =
                    // 20.0. The value 0xFFFF is stored as null.
                    UInt16 rawTemperature = (UInt16)(bytes[0] << 8 | bytes[1]);

                    if (rawTemperature != 0xFFFF)
                        temperatures[temperatureSensorId] = ((decimal)rawTemperature / 10) - 10;    // this is how they ask to perform the conversion for display
                    else
                        temperatures[temperatureSensorId] = null;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has ocurred");
            }
        }
    }
}
