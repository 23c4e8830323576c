/*
 * Drives a VPOS Nayax terminal over a pseudo-terminal: each test brings it up through StartReady,
 * then plays the terminal by writing newline-ended event lines and checks the command lines the
 * program sends back. Handlers wired in StartReady collect sale outcomes, card ids, session
 * starts, alerts and soft reboots into fields the assertions read. Because the port's received
 * text is cumulative, expected sequences can include earlier commands such as the startup start
 * line.
 */
using System;
using System.Collections.Generic;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class NayaxTests : IDisposable
    {
        private readonly PseudoTerminal port = new PseudoTerminal();
        private readonly DeviceService deviceService = new DeviceService();
        private readonly List<bool> sales = new List<bool>();
        private readonly List<string> cardIds = new List<string>();
        private readonly List<DeviceAlertArgs> alerts = new List<DeviceAlertArgs>();
        private INayaxTerminal terminal;
        private int sessions;
        private int softReboots;

        /// <summary>The terminal reports ready after Start, as a real terminal does when it comes up: no timeout follows.</summary>
        private void StartReady()
        {
            var config = new TestConfiguration()
                .Set(SettingNames.DEVICES_NAYAXTERMINAL, nayaxTerminalTypes.VPOS)
                .Set(SettingNames.DEVICES_NAYAXTERMINALPORT, port.PortName)
                .Set(SettingNames.NAME, "Kiosk 7");
            terminal = NayaxTerminal.Factory(config, deviceService);
            Assert.IsType<VPOS>(terminal);
            terminal.SaleTransactionCompleted += (sender, approved) => { lock (sales) sales.Add(approved); };
            terminal.CardRead += (sender, cardId) => { lock (cardIds) cardIds.Add(cardId); };
            terminal.SessionBegin += (sender, e) => sessions++;
            deviceService.DeviceServiceAlert += (sender, alert) => { lock (alerts) alerts.Add(alert); };
            deviceService.AddDevice(terminal);
            terminal.SoftReboot += (sender, e) => softReboots++;
            // All handlers are attached before StartAll, so nothing raised while the terminal
            // starts is missed.
            deviceService.StartAll();
            Assert.True(port.WaitFor("start\n"));
            port.Write("link.onReady 4321CBA\nvend.onReady\n");
            Assert.True(Wait.Until(() => terminal.Status()));
            Assert.False(Wait.Until(() => alerts.Count > 0 || softReboots > 0, 300));
        }

        [Fact]
        public void SaleSessionSendsTheVendRequestAndRaisesTheOutcome()
        {
            StartReady();
            // The link ready line carried 4321CBA, and the serial number is expected back
            // reversed.
            Assert.Equal("ABC1234", terminal.GetSerialNumber());

            terminal.SaleSession(4.99m);
            // Matching the startup start line right before session_start shows that nothing else
            // went out in between.
            Assert.True(port.WaitFor("start\nsession_start 0\n"));
            port.Write("vend.onSessionBegin 1000\n");
            // The price goes out in minor units once the terminal begins the session: 4.99 becomes
            // 499, and 0.5 below becomes 50.
            Assert.True(port.WaitFor("vend_request 499\n"));
            Assert.Equal(1, sessions);
            port.Write("vend.onVendApproved\n");
            // Approval raises SaleTransactionCompleted with true and the denial below raises it
            // with false, so the list keeps outcomes in order.
            Assert.True(Wait.Until(() => sales.Count == 1));

            terminal.SaleSession(0.5m);
            port.Write("vend.onSessionBegin 1000\n");
            Assert.True(port.WaitFor("vend_request 50\n"));
            port.Write("vend.onVendDenied\n");
            Assert.True(Wait.Until(() => sales.Count == 2));
            Assert.Equal(new[] { true, false }, sales);
        }

        [Fact]
        public void InfoAndCancelSessionsReachTheTerminal()
        {
            StartReady();
            terminal.InfoSession();
            terminal.CancelSession();

            // InfoSession sends session_start with 1 where SaleSession sent 0, and both commands
            // arrive in call order.
            Assert.True(port.WaitFor("session_start 1\nsession_cancel\n"));
        }

        [Fact]
        public void CardUidsComeOutOfCardRead()
        {
            StartReady();
            // Four transaction-info lines yield three card ids, so one line raises no CardRead and
            // another raises an empty id.
            port.Write("vend.onTransactionInfo 41422D31\nvend.onTransactionInfo 41422\nvend.onTransactionInfo\nvend.onTransactionInfo 31\n");

            Assert.True(Wait.Until(() => cardIds.Count == 3));
            Assert.Equal(new[] { "AB1", "", "1" }, cardIds);
        }

        [Fact]
        public void TransmitSendsItsDataAndTheSocketClosesAfterwards()
        {
            StartReady();
            terminal.OpenSocket();
            terminal.Transmit(new byte[] { 0x50, 0x49, 0x4E, 0x47 });
            // close_socket must not follow until the terminal confirms the transmit.
            Assert.True(port.WaitFor("open_socket 0 203.0.113.10 11000\ntransmit 50494E47\n"));
            Assert.DoesNotContain("close_socket", port.Received);

            port.Write("socket.onTransmitDone true\n");
            Assert.True(port.WaitFor("close_socket\n"));
        }

        [Fact]
        public void CommunicationErrorAlertsAndRestartsTheTerminal()
        {
            StartReady();
            port.Write("link.onCommError\n");

            // A communication error makes the program stop and start the terminal again, after the
            // first start.
            Assert.True(port.WaitFor("start\nstop\nstart\n"));
            Assert.Equal("Nayax VPOS onCommError", Assert.Single(alerts).Body);
            // Status stays false after the restart until a fresh vend ready line arrives.
            Assert.False(terminal.Status());
            port.Write("vend.onReady\n");
            Assert.True(Wait.Until(() => terminal.Status()));
        }

        [Fact]
        public void ToIntegerCurrencyRoundsHalvesAwayFromZero()
        {
            // Halves round away from zero: 12.345 is 1234.5 cents, giving 1235, and -0.005 is
            // -0.5, giving -1, where banker's rounding would give 1234 and 0.
            Assert.Equal(1235, VPOS.ToIntegerCurrency(12.345m));
            Assert.Equal(-1, VPOS.ToIntegerCurrency(-0.005m));
            Assert.Equal(499, VPOS.ToIntegerCurrency(4.994m));
        }

        public void Dispose()
        {
            // terminal is still null in the rounding test, which never calls StartReady.
            terminal?.Stop();
            port.Dispose();
        }
    }
}
