using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class ReaderTests
    {
        [Fact]
        public void FingerprintOnTheReaderRaisesItsFidAndFmd()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dpurunet-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DPURUNET_READER", folder);
            var deviceService = new DeviceService();
            var config = new TestConfiguration()
                .Set(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.DP4500)
                .Set(SettingNames.DEVICES_DP4500COMPARISONTHRESHOLD, -1);
            IFingerprintScanner scanner = FingerprintScanner.Factory(config, deviceService);
            var scans = new List<FingerprintData>();
            scanner.FingerprintScanned += (sender, scan) => { lock (scans) scans.Add(scan); };
            try
            {
                Assert.IsType<DP4500>(scanner);
                deviceService.AddDevice(scanner);
                deviceService.StartAll();
                Assert.True(Wait.Until(() => scanner.Status()));

                byte[] image = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
                File.WriteAllBytes(file, image);
                File.Move(file, Path.Combine(folder, "finger.raw"));

                Assert.True(Wait.Until(() => scans.Count == 1));
                Assert.Equal(image, ((DPUruNet.Fid)scans[0].Fid).Bytes);
                Assert.Equal(SHA256.HashData(image), ((DPUruNet.Fmd)scans[0].Fmd).Bytes);
            }
            finally
            {
                scanner.Stop();
                Environment.SetEnvironmentVariable("DPURUNET_READER", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnEmptyCaptureRaisesNothing()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dpurunet-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DPURUNET_READER", folder);
            IFingerprintScanner scanner = FingerprintScanner.Factory(
                new TestConfiguration().Set(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.DP4500), new DeviceService());
            int scans = 0;
            scanner.FingerprintScanned += (sender, scan) => scans++;
            try
            {
                scanner.Start();
                Assert.True(Wait.Until(() => scanner.Status()));
                File.WriteAllBytes(Path.Combine(folder, "finger.raw"), new byte[0]);

                Assert.True(Wait.Until(() => Directory.GetFiles(folder).Length == 0));
                Assert.False(Wait.Until(() => scans > 0, 300));
            }
            finally
            {
                scanner.Stop();
                Environment.SetEnvironmentVariable("DPURUNET_READER", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BadgeIsRaisedOnceWhileItStaysOnTheReader()
        {
            const string badgeFile = "pcProxAPI.badge";
            var deviceService = new DeviceService();
            IRfidReader reader = RfidReader.Factory(new TestConfiguration().Set(SettingNames.DEVICES_RFIDREADER, RfidReaderTypes.PcProxPlus), deviceService);
            var badges = new List<string>();
            reader.BadgeScanned += (sender, badge) => { lock (badges) badges.Add(badge); };
            Assert.IsType<PcProxPlus>(reader);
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
