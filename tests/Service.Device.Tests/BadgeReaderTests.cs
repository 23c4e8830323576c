/*
 * Drives the PcProxPlus reader through the file pcProxAPI.badge in the working directory: writing
 * the file puts a badge on the reader and deleting it takes the badge off. The test checks that a
 * badge left in place is reported once, that lifting and replacing it reports it again, that a
 * different badge is reported at once, and that nothing is reported after the device service
 * stops. The Machine collection keeps it from running alongside the other tests of that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class BadgeReaderTests
    {
        [Fact]
        public void BadgeIsRaisedOnceWhileItStaysOnTheReader()
        {
            const string badgeFile = "pcProxAPI.badge";
            var deviceService = new DeviceService();
            IRfidReader reader = RfidReader.Factory(new TestConfiguration().Set(SettingNames.DEVICES_RFIDREADER, RfidReaderTypes.PcProxPlus), deviceService);
            var badges = new List<string>();
            reader.BadgeScanned += (sender, badge) => { lock (badges) badges.Add(badge); };
            Assert.IsType<PcProxPlus>(reader);
            reader.Stop();
            deviceService.AddDevice(reader);
            deviceService.StartAll();
            try
            {
                File.WriteAllText(badgeFile, "01000400");
                Assert.True(Wait.Until(() => badges.Count == 1));
                Assert.False(Wait.Until(() => badges.Count > 1, 300));

                File.Delete(badgeFile);
                Assert.False(Wait.Until(() => badges.Count > 1, 300));
                File.WriteAllText(badgeFile, "01000400");
                Assert.True(Wait.Until(() => badges.Count == 2));
                File.WriteAllText(badgeFile, "FFFF0300");
                Assert.True(Wait.Until(() => badges.Count == 3));
                Assert.Equal(new[] { "1", "1", "262143" }, badges);

                deviceService.StopAll();
                System.Threading.Thread.Sleep(200);
                // Written after StopAll and the pause, so any event in the next 300 ms would come
                // from a reader that should have stopped.
                File.WriteAllText(badgeFile, "05000000");
                Assert.False(Wait.Until(() => badges.Count > 3, 300));
            }
            finally
            {
                reader.Stop();
                File.Delete(badgeFile);
            }
        }
    }
}
