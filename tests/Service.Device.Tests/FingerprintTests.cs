using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    /// <summary>The DPUruNet stand-in's reader is attached while the folder named by DPURUNET_READER exists.</summary>
    [Collection("Machine")]
    public class FingerprintTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps this folder apart from any other run's.
        /// </summary>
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

        /// <summary>Puts a file into the reader's folder whole, as one finger on the reader.</summary>
        private void PutFinger(string name, byte[] image)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
            File.WriteAllBytes(file, image);
            File.Move(file, Path.Combine(folder, name));
        }

        [Fact]
        public void EachFingerOnTheReaderRaisesItsFidAndFmdAndAnEmptyCaptureNothing()
        {
            Assert.IsType<DP4500>(scanner);
            // The files go in only after Status reports true, so the reader is attached when they
            // appear.
            Assert.True(Wait.Until(() => scanner.Status()));
            byte[] first = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            byte[] second = { 9, 8, 7 };
            PutFinger("1.raw", first);
            PutFinger("2.raw", new byte[0]);
            PutFinger("3.raw", second);

            // The empty second file yields no scan, so three files give two scans, in file order.
            Assert.True(Wait.Until(() => scans.Count == 2));
            Assert.Equal(new[] { first, second }, scans.Select(scan => ((DPUruNet.Fid)scan.Fid).Bytes));
            Assert.All(scans, scan => Assert.NotNull(scan.Fmd));
            // Every file, the empty one included, is taken out of the folder once read.
            Assert.Empty(Directory.GetFiles(folder));
            Assert.False(Wait.Until(() => scans.Count > 2, 300));
        }

        public void Dispose()
        {
            deviceService.StopAll();
            Environment.SetEnvironmentVariable("DPURUNET_READER", null);
            Directory.Delete(folder, true);
        }
    }
}
