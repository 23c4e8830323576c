/*
 * Checks that every device factory falls back to its mock: for an unset setting, for a setting
 * value it does not recognize, and for a kind whose hardware is absent on the test machine. The
 * table maps each factory name to the factory, the setting it reads, its mock type and that absent
 * kind; FactoryNames turns its keys into Theory rows, and Create builds one device from a fresh
 * DeviceService with the setting applied, collecting the alert subjects raised on the way. Two
 * more tests cover the UCB factory's port rule and the manual entries that mocks accept.
 */
using System;
using System.Collections.Generic;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class FactoryTests
    {
        private static readonly Dictionary<string, (Func<IConfigurationService, IDeviceService, IDevice> Factory, SettingNames Setting, Type Mock, object KindNotHere)> factories =
            new Dictionary<string, (Func<IConfigurationService, IDeviceService, IDevice>, SettingNames, Type, object)>
            {
                ["BarcodeScanner"] = (BarcodeScanner.Factory, SettingNames.DEVICES_BARCODESCANNER, typeof(MockBarcodeScanner), barcodeScannerTypes.NewlandFM430),
                ["BillValidator"] = (BillValidator.Factory, SettingNames.DEVICES_BILLVALIDATORREADER, typeof(MockBillValidator), billValidatorTypes.AE281U5M),
                ["CastlesTerminal"] = (CastlesTerminal.Factory, SettingNames.DEVICES_CASTLESTERMINAL, typeof(MockCastlesTerminal), castlesTerminalTypes.UPT1000),
                ["FingerprintScanner"] = (FingerprintScanner.Factory, SettingNames.DEVICES_FINGERPRINTSCANNER, typeof(MockFingerprintScanner), fingerprintScannerTypes.DP4500),
                ["MagneticStripeReader"] = ((c, d) => MagneticStripeReader.Factory(c, d, new TestLanguage()), SettingNames.DEVICES_MAGNETICSTRIPEREADER, typeof(MockMagneticStripeReader), magneticStripeReaderTypes.INGENICOUC285),
                ["NayaxTerminal"] = (NayaxTerminal.Factory, SettingNames.DEVICES_NAYAXTERMINAL, typeof(MockNayaxTerminal), nayaxTerminalTypes.VPOS),
                ["RfidReader"] = (RfidReader.Factory, SettingNames.DEVICES_RFIDREADER, typeof(MockRfidReader), null),
                ["SensorBoard"] = (SensorBoard.Factory, SettingNames.DEVICES_SENSORBOARD, typeof(MockSensorBoard), sensorBoardTypes.VE1015234),
            };

        public static IEnumerable<object[]> FactoryNames()
        {
            foreach (string name in factories.Keys)
            {
                yield return new object[] { name };
            }
        }

        /// <summary>
        /// A fresh DeviceService per call means the alert list holds only what this one creation
        /// raised.
        /// </summary>
        private static (IDevice Device, List<string> Alerts) Create(string factory, object setting)
        {
            var deviceService = new DeviceService();
            var alerts = new List<string>();
            deviceService.DeviceServiceAlert += (sender, alert) => alerts.Add(alert.Subject);
            var config = new TestConfiguration().Set(factories[factory].Setting, setting);
            return (factories[factory].Factory(config, deviceService), alerts);
        }

        [Theory]
        [MemberData(nameof(FactoryNames))]
        public void FactoryFallsBackToItsMock(string factory)
        {
            Type mock = factories[factory].Mock;

            var unset = Create(factory, null);
            Assert.IsType(mock, unset.Device);
            // An unset setting gives the mock quietly, with no alert.
            Assert.Empty(unset.Alerts);

            var unrecognized = Create(factory, 9);
            Assert.IsType(mock, unrecognized.Device);
            // The factory does not take 9 as a kind: it still returns the mock, but raises exactly
            // one alert.
            Assert.Equal(new[] { "DeviceAlert" }, unrecognized.Alerts);

            if (factories[factory].KindNotHere != null)
            {
                var notHere = Create(factory, factories[factory].KindNotHere);
                Assert.IsType(mock, notHere.Device);
                Assert.Equal(new[] { "DeviceAlert" }, notHere.Alerts);
            }
        }

        [Fact]
        public void UcbFactoryTakesTheBoardOnlyOnAKnownPort()
        {
            var deviceService = new DeviceService();
            var alerts = new List<string>();
            deviceService.DeviceServiceAlert += (sender, alert) => alerts.Add(alert.Body);

            Assert.IsType<MockUcb>(UCB.Factory(new TestConfiguration(), deviceService));
            Assert.Empty(alerts);
            // Without a port setting the mock comes silently; with COM99 set the factory still
            // returns the mock and raises one alert with the body shown.
            Assert.IsType<MockUcb>(UCB.Factory(new TestConfiguration().Set(SettingNames.DEVICES_UCBPORT, "COM99"), deviceService));
            Assert.Equal(new[] { "UCB failed to initialize" }, alerts);
        }

        [Fact]
        public void MocksTakeManualEntries()
        {
            var deviceService = new DeviceService();
            var config = new TestConfiguration();
            var barcodes = new List<string>();
            var bills = new List<BillValidatorEventArgs>();
            var cards = new List<CardData>();

            IBarcodeScanner scanner = BarcodeScanner.Factory(config, deviceService);
            scanner.BarcodeScanned += (sender, barcode) => barcodes.Add(barcode);
            scanner.ScanBarcode("0123456789012");
            // An empty barcode raises nothing, so one entry is expected; the empty cash payment
            // below behaves the same.
            scanner.ScanBarcode("");
            Assert.Equal(new[] { "0123456789012" }, barcodes);

            IBillValidator validator = BillValidator.Factory(config, deviceService);
            validator.BillInserted += (sender, bill) => bills.Add(bill);
            validator.CashPayment("5");
            validator.CashPayment("");
            Assert.Equal(("Bill", 5), (Assert.Single(bills).DocumentType, bills[0].Denomination));

            var reader = (MockMagneticStripeReader)MagneticStripeReader.Factory(config, deviceService, new TestLanguage());
            reader.CardRead += (sender, card) => cards.Add(card);
            var manual = new CardData { Track2 = "4111" };
            reader.ManualCreditPayment(manual);
            // OnMagstripeScanned raises the mock's own fixed card, whose masked track 2 is checked
            // as cards[1].
            reader.OnMagstripeScanned();
            Assert.Same(manual, cards[0]);
            Assert.Equal(";405501******1111=1812****************?", cards[1].Track2Masked);

            Dictionary<int, decimal?> temperatures = SensorBoard.Factory(config, deviceService).GetTemperatures(null);
            // With a null argument the mock reports probes 1 to 5 and no reading for the fifth.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, temperatures.Keys);
            Assert.Null(temperatures[5]);
        }
    }
}
