using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class DeviceServiceTests
    {
        [Fact]
        public void DeviceServiceRunsItsDevicesAndPassesOnTheirAlerts()
        {
            var deviceService = new DeviceService();
            var alerts = new List<(object Sender, DeviceAlertArgs Alert)>();
            bool started = false;
            deviceService.DeviceServiceAlert += (sender, alert) => { lock (alerts) alerts.Add((sender, alert)); };
            deviceService.ServiceStarted += (sender, e) => started = true;
            ICamera camera = Camera.Factory(new TestConfiguration(), deviceService);
            IBarcodeScanner scanner = BarcodeScanner.Factory(new TestConfiguration(), deviceService);
            deviceService.AddDevice(camera);
            deviceService.AddDevice(scanner);

            Assert.Same(camera, deviceService.GetDevice<ICamera>());
            Assert.Same(scanner, deviceService.GetDevice<IBarcodeScanner>());
            Assert.Null(deviceService.GetDevice<IBillValidator>());

            deviceService.StartAll();
            // Checked without waiting, so ServiceStarted must be raised before StartAll returns.
            Assert.True(started);
            // The camera's alert may come later than StartAll, hence the wait; with no camera
            // attached it is the only alert.
            Assert.True(Wait.Until(() => alerts.Count == 1));
            Assert.Same(camera, alerts[0].Sender);
            Assert.Equal("No cameras detected, please attach camera", alerts[0].Alert.Body);

            deviceService.StopAll();
            Assert.False(camera.Status());
            deviceService.RemoveAll();
            Assert.Null(deviceService.GetDevice<ICamera>());

            // CreateDeviceServiceAlert returns the subject and raises the alert through the same
            // event, as the second list entry shows.
            Assert.Equal("Subject", deviceService.CreateDeviceServiceAlert("Subject", "Body"));
            Assert.Equal(("Subject", "Body"), (alerts[1].Alert.Subject, alerts[1].Alert.Body));
        }

        [Fact]
        public void HostFactsComeFromThisMachine()
        {
            var deviceService = new DeviceService();
            string address = deviceService.GetIpAddress();

            // The address is either the text NOT CONNECTED or an IPv4 address.
            Assert.True(address == "NOT CONNECTED" || IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetwork);
            Assert.Equal(0, deviceService.GetTeamViewerId());
        }

        [Fact]
        public void FindPnPDeviceListsMatchesWithTheirPorts()
        {
            Environment.SetEnvironmentVariable("PNP_DEVICES",
                @"USB\VID_1EAB&PID_1D06\0001|Newland FM430 (COM7);USB\VID_1EAB&PID_1D06\0002|Newland FM430;USB\VID_05E0&PID_1701\0001|Symbol (COM8);USB\VID_1EAB&PID_1D06\0003");
            try
            {
                // Of the four entries, three have DeviceIDs that include the searched text; the
                // Symbol one does not.
                List<Dictionary<string, object>> found = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_1EAB&PID_1D06");

                Assert.Equal(3, found.Count);
                Assert.Equal(@"USB\VID_1EAB&PID_1D06\0001", found[0]["DeviceID"]);
                // The port comes from the parenthesised name at the end of the caption: "(COM7)"
                // gives COM7, a caption without one gives an empty string, and so does a missing
                // caption, which itself stays null.
                Assert.Equal("COM7", found[0]["Port"]);
                Assert.Equal("", found[1]["Port"]);
                Assert.Equal(("", null), (found[2]["Port"], found[2]["Caption"]));
                Assert.Equal("COM8", Assert.Single(DeviceService.FindPnPDevice("Caption", "Symbol"))["Port"]);
                Assert.Empty(DeviceService.FindPnPDevice("DeviceID", @"USB\VID_0C2E&PID_096A"));
                // A property name the entries lack gives an empty list rather than an error.
                Assert.Empty(DeviceService.FindPnPDevice("NoSuchProperty", "COM"));
            }
            finally
            {
                // Cleared in finally so a failing assertion cannot leave the list set for later
                // tests.
                Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            }
        }
    }
}
