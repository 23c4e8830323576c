/*
 * Runs the AE281U5M bill validator against a pseudo-terminal that plays the device side: the test
 * writes the device's lines into it and waits for the lines the validator writes back. Start
 * builds the configuration, lets the factory make the validator, hooks BillInserted and the
 * service's alerts into lists, and starts the service, so each test calls it before touching the
 * validator. Dispose stops the validator before the pseudo-terminal goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class BillValidatorTests : IDisposable
    {
        private readonly PseudoTerminal port = new PseudoTerminal();
        /// <summary>
        /// Events arrive on the port's reading thread, so both lists are filled under a lock.
        /// </summary>
        private readonly List<BillValidatorEventArgs> bills = new List<BillValidatorEventArgs>();
        private readonly List<string> alerts = new List<string>();
        private IBillValidator validator;

        private void Start(string configuredPort)
        {
            var config = new TestConfiguration()
                .Set(SettingNames.DEVICES_BILLVALIDATORREADER, billValidatorTypes.AE281U5M)
                .Set(SettingNames.DEVICES_BILLVALIDATORPORT, configuredPort);
            var deviceService = new DeviceService();
            validator = BillValidator.Factory(config, deviceService);
            Assert.IsType<AE281U5M>(validator);
            validator.BillInserted += (sender, bill) => { lock (bills) bills.Add(bill); };
            deviceService.AddDevice(validator);
            deviceService.DeviceServiceAlert += (sender, alert) => { lock (alerts) alerts.Add(alert.Subject); };
            deviceService.StartAll();
        }

        [Fact]
        public void StackedBillRaisesBillInserted()
        {
            Start(port.PortName);
            validator.EnableAcceptance();
            port.Write("20\n");

            Assert.True(Wait.Until(() => bills.Count == 1));
            Assert.Equal("Bill", bills[0].DocumentType);
            Assert.Equal(20, bills[0].Denomination);
            // 1, 5, 10, 20, 50 and 100 are the enabled denominations, which decides what the next
            // test expects to be stacked.
            Assert.True(port.WaitFor("SetBillValueEnables 1 5 10 20 50 100\n"));

            validator.CashPayment("5.50");
            // Neither "5.50" nor "five" adds a bill; only the whole number "5" does.
            validator.CashPayment("five");
            validator.CashPayment("5");
            Assert.Equal(new[] { 20, 5 }, bills.Select(bill => bill.Denomination));
        }

        [Fact]
        public void OnlyEnabledBillsAreStackedWhileAcceptanceIsOn()
        {
            Start(port.PortName);
            validator.EnableAcceptance();
            // 2 is not among the enabled denominations, so only the 100 is stacked.
            port.Write("2\n100\n");
            Assert.True(Wait.Until(() => bills.Count == 1));
            validator.DisableAcceptance();
            // Waiting for the disable line makes sure the 5 arrives after acceptance is off.
            Assert.True(port.WaitFor("EnableAcceptance False\n"));
            port.Write("5\n");

            Assert.False(Wait.Until(() => bills.Count > 1, 500));
            Assert.Equal(100, bills[0].Denomination);
        }

        [Fact]
        public void ValidatorEventsRaiseDeviceAlerts()
        {
            Start(port.PortName);
            port.Write("JamDetected\nCheated\nCashBoxRemoved\nCashBoxAttached\nStackerFull\n");

            // StackerFull gives no alert, so four of the five events are expected, in the order
            // sent.
            Assert.True(Wait.Until(() => alerts.Count == 4));
            Assert.Equal(new[] { "JammedBillDetected", "Cheated", "CashBoxRemoved", "CashBoxAttached" }, alerts);
        }

        [Fact]
        public void DiscoveryFindsThePortWhenNoneIsSetAndStopClosesIt()
        {
            // An empty port setting makes the validator find its port by the USB device ID given
            // to Discovered; Start runs inside the callback so the search happens while that
            // device is listed.
            port.Discovered(@"USB\VID_0BED&PID_1101\0001", () => { Start(""); return validator; });
            Assert.True(validator.Status());
            Assert.True(port.WaitFor("AutoStack True\n"));

            validator.Stop();
            Assert.False(validator.Status());
        }

        public void Dispose()
        {
            validator?.Stop();
            port.Dispose();
        }
    }
}
