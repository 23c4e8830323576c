/*
 * Runs the device library as a console demo. Settings come from NAME=value command-line arguments.
 * Each device is built by its factory from those settings and the shared DeviceService, and
 * console printouts are attached to its events. All devices are then registered and started
 * together, and Main waits on the console until Enter before stopping them.
 */
using System;
using System.Collections.Generic;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;

namespace Service.Device.Example
{
    /// <summary>Settings from NAME=value arguments; a missing or unparsable value gives the default.</summary>
    public class ArgumentSettings : IConfigurationService
    {
        /// <summary>
        /// Holds only arguments whose name matched a SettingNames member; a name given twice keeps
        /// its last value, since the indexer below overwrites.
        /// </summary>
        private readonly Dictionary<SettingNames, string> settings = new Dictionary<SettingNames, string>();

        public ArgumentSettings(string[] args)
        {
            foreach (string arg in args)
            {
                // A limit of two parts keeps later '=' signs in the value, so "NAME=a=b" gives
                // value "a=b"; an argument without '=' yields one part and is skipped.
                string[] pair = arg.Split('=', 2);
                // Names match ignoring case, and Enum.TryParse also takes a number, so "1=USAT"
                // sets CREDITHANDLER_CLIENT, the member with value 1.
                if (pair.Length == 2 && Enum.TryParse(pair[0], true, out SettingNames name))
                {
                    settings[name] = pair[1];
                }
            }
        }

        public string GetValue(SettingNames name)
        {
            return settings.GetValueOrDefault(name);
        }

        public T GetValue<T>(SettingNames name, T defaultValue)
        {
            try
            {
                string value = GetValue(name);
                // Enum targets parse by name ignoring case and the rest go through
                // Convert.ChangeType: DEVICES_CAMERAWIDTH=1280 read as int gives 1280, while
                // "wide" throws FormatException and the catch returns defaultValue.
                return value == null ? defaultValue
                    : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true)
                    : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                // Any failed conversion, such as an unknown enum name or a number too large for T,
                // falls back to the default instead of throwing.
                return defaultValue;
            }
        }
    }

    public class Texts : ILanguageService
    {
        /// <summary>
        /// Only the key "INGENICO_CHECKOUT" gets its own text; every other key, null included, gets
        /// the same format string.
        /// </summary>
        public string GetValue(string key)
        {
            return key == "INGENICO_CHECKOUT" ? "Insert, Swipe or Tap Card" : "Swipe {0} Card";
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());
            var config = new ArgumentSettings(args);
            var deviceService = new DeviceService();
            deviceService.DeviceServiceAlert += (sender, alert) => Console.WriteLine($"Alert from {sender.GetType().Name}: {alert.Subject} {alert.Body}");

            IBarcodeScanner scanner = BarcodeScanner.Factory(config, deviceService);
            scanner.BarcodeScanned += (sender, barcode) => Console.WriteLine($"BarcodeScanned: {barcode}");
            IBillValidator validator = BillValidator.Factory(config, deviceService);
            validator.BillInserted += (sender, bill) => Console.WriteLine($"BillInserted: {bill.DocumentType} {bill.Denomination}");
            ICamera camera = Camera.Factory(config, deviceService);
            camera.FrameChanged += (sender, frame) => Console.WriteLine($"FrameChanged: {frame.Width}x{frame.Height}");
            IFingerprintScanner fingerprints = FingerprintScanner.Factory(config, deviceService);
            fingerprints.FingerprintScanned += (sender, scan) => Console.WriteLine("FingerprintScanned");
            IMagneticStripeReader cardReader = MagneticStripeReader.Factory(config, deviceService, new Texts());
            cardReader.CardRead += (sender, card) => Console.WriteLine($"CardRead: {card.Brand} {card.Track2Masked}");
            cardReader.CardReadError += (sender, error) => Console.WriteLine($"CardReadError: {error}");
            INayaxTerminal terminal = NayaxTerminal.Factory(config, deviceService);
            terminal.SessionBegin += (sender, e) => Console.WriteLine("SessionBegin");
            terminal.SaleTransactionCompleted += (sender, approved) => Console.WriteLine($"SaleTransactionCompleted: {approved}");
            terminal.CardRead += (sender, cardId) => Console.WriteLine($"Nayax CardRead: {cardId}");
            terminal.SoftReboot += (sender, e) => Console.WriteLine("SoftReboot");
            IRfidReader badgeReader = RfidReader.Factory(config, deviceService);
            badgeReader.BadgeScanned += (sender, badge) => Console.WriteLine($"BadgeScanned: {badge}");

            ISensorBoard sensorBoard = SensorBoard.Factory(config, deviceService);
            // Only a VE1015234 board gets a handler, and any property change on it prints the
            // current door state, whichever property changed.
            if (sensorBoard is VE1015234 board)
            {
                board.PropertyChanged += (sender, e) => Console.WriteLine($"CurrentDoorState: {board.CurrentDoorState}");
            }

            // Array order is the order in which devices are added; the Castles terminal and the
            // UCB are created inline and get no handlers.
            var devices = new IDevice[]
            {
                scanner, validator, camera, CastlesTerminal.Factory(config, deviceService), fingerprints, cardReader, terminal,
                badgeReader, sensorBoard, UCB.Factory(config, deviceService)
            };
            foreach (IDevice device in devices)
            {
                deviceService.AddDevice(device);
                Console.WriteLine($"{device.GetType().Name} added");
            }

            // StartAll runs only after every device is added. ReadLine also returns when input
            // ends, so with empty redirected input the devices stop at once.
            deviceService.StartAll();
            Console.WriteLine("Devices started; press Enter to stop.");
            Console.ReadLine();
            deviceService.StopAll();
        }
    }
}
