using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    /// <summary>The DPUruNet stand-in's reader is attached while the folder named by DPURUNET_READER exists.</summary>
    [Collection("Machine")]
    public class FingerprintTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dpurunet-" + Guid.NewGuid());
        private readonly DeviceService deviceService = new DeviceService();
        private readonly List<FingerprintData> scans = new List<FingerprintData>();
        private readonly IFingerprintScanner scanner;

        public FingerprintTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DPURUNET_READER", folder);
            var config = new TestConfiguration()
                .Set(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.DP4500)
                .Set(SettingNames.DEVICES_DP4500COMPARISONTHRESHOLD, -1);
            scanner = FingerprintScanner.Factory(config, deviceService);
            scanner.FingerprintScanned += (sender, scan) => { lock (scans) scans.Add(scan); };
            deviceService.AddDevice(scanner);
            deviceService.StartAll();
        }

        [Fact]
        public void FingerprintOnTheReaderRaisesItsFidAndFmd()
        {
            Assert.IsType<DP4500>(scanner);
            Assert.True(Wait.Until(() => scanner.Status()));
            byte[] image = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
            File.WriteAllBytes(file, image);
            File.Move(file, Path.Combine(folder, "finger.raw"));

            Assert.True(Wait.Until(() => scans.Count == 1));
            Assert.Equal(image, ((DPUruNet.Fid)scans[0].Fid).Bytes);
            Assert.Equal(SHA256.HashData(image), ((DPUruNet.Fmd)scans[0].Fmd).Bytes);
        }

        [Fact]
        public void AnEmptyCaptureRaisesNothing()
        {
            Assert.True(Wait.Until(() => scanner.Status()));
            File.WriteAllBytes(Path.Combine(folder, "finger.raw"), new byte[0]);

            Assert.True(Wait.Until(() => Directory.GetFiles(folder).Length == 0));
            Assert.False(Wait.Until(() => scans.Count > 0, 300));
        }

        public void Dispose()
        {
            deviceService.StopAll();
            Environment.SetEnvironmentVariable("DPURUNET_READER", null);
            Directory.Delete(folder, true);
        }
    }
}
