/*
 * Checks serial devices found through discovery: three barcode scanner types and the VE1015234
 * sensor board, each created while PNP_DEVICES lists the pseudo-terminal's port, then added to the
 * device service and started. Scanner tests check that a barcode split across writes is joined and
 * that a second one sent right after is held back. Sensor board tests build frames by hand and
 * check temperatures, offsets, door state, polling after a restart, and recovery from stray or
 * split bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Service.Configuration.Enums;
using Service.Device.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class SerialDeviceTests : IDisposable
    {
        private readonly PseudoTerminal port = new PseudoTerminal();
        private readonly DeviceService deviceService = new DeviceService();
        private IDevice device;

        /// <summary>
        /// The device is stored for Dispose before it is started, so Stop still runs if a later
        /// assertion fails.
        /// </summary>
        private T Discover<T>(string deviceId, Func<T> create) where T : IDevice
        {
            T found = port.Discovered(deviceId, create);
            device = found;
            deviceService.AddDevice(found);
            deviceService.StartAll();
            return found;
        }

        [Theory]
        [InlineData(barcodeScannerTypes.NewlandFM430, @"USB\VID_1EAB&PID_1D06\0001", typeof(NewlandFM430))]
        [InlineData(barcodeScannerTypes.MotorolaSymbol, @"USB\VID_05E0&PID_1701\0001", typeof(Motorola))]
        [InlineData(barcodeScannerTypes.Jadak, @"USB\VID_0C2E&PID_096A\0001", typeof(Jadak))]
        public void ScannerRaisesEachBarcodeOnceWithinTwoSeconds(barcodeScannerTypes kind, string deviceId, Type type)
        {
            var config = new TestConfiguration().Set(SettingNames.DEVICES_BARCODESCANNER, kind);
            IBarcodeScanner scanner = Discover(deviceId, () => BarcodeScanner.Factory(config, deviceService));
            var barcodes = new List<string>();
            scanner.BarcodeScanned += (sender, barcode) => { lock (barcodes) barcodes.Add(barcode); };

            Assert.IsType(type, scanner);
            Assert.True(scanner.Status());
            // The barcode arrives in two writes 500 ms apart and is expected as one value, ended
            // by CR LF.
            port.Write("0123456");
            Thread.Sleep(500);
            port.Write("789012\r\n");
            Assert.True(Wait.Until(() => barcodes.Count == 1));
            port.Write("0987654321098\r\n");

            // A different barcode sent right after the first must not be raised within 500 ms.
            Assert.False(Wait.Until(() => barcodes.Count > 1, 500));
            Assert.Equal("0123456789012", barcodes[0]);
        }

        /// <summary>
        /// Builds a frame: STX (2), each temperature as two bytes with the high byte first, the
        /// door byte, then ETX (3); five temperatures make 13 bytes.
        /// </summary>
        private static byte[] Frame(byte door, params ushort[] temperatures)
        {
            var frame = new List<byte> { 2 };
            foreach (ushort temperature in temperatures)
            {
                frame.Add((byte)(temperature >> 8));
                frame.Add((byte)temperature);
            }
            frame.Add(door);
            frame.Add(3);
            return frame.ToArray();
        }

        private VE1015234 StartSensorBoard()
        {
            var config = new TestConfiguration().Set(SettingNames.DEVICES_SENSORBOARD, sensorBoardTypes.VE1015234);
            return (VE1015234)Discover(@"FTDIBUS\VID_0403+PID_6001+VESB1A\0000", () => SensorBoard.Factory(config, deviceService));
        }

        [Fact]
        public void SensorBoardFramesGiveTemperaturesAndDoorState()
        {
            VE1015234 board = StartSensorBoard();
            var changes = new List<string>();
            board.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            Assert.True(board.Status());
            // The board polls with A, and the reply frame is written only after a poll has been
            // seen.
            Assert.True(port.WaitFor("A"));
            port.Write(Frame(0, 300, 0xFFFF, 0, 100, 500));

            Assert.True(Wait.Until(() => board.GetTemperatures(null)[1] != null));
            Assert.True(board.CurrentDoorState);
            // Door byte 0 reads as CurrentDoorState true, and that is the only property change the
            // frame raises.
            Assert.Equal(new[] { nameof(VE1015234.CurrentDoorState) }, changes);
            // These expectations fit tenths less 10: 300 gives 20, 0 gives -10, 500 gives 40, and
            // 0xFFFF gives null. An offset adds per index (20 - 1.5 = 18.5), a null reading stays
            // null, a null offset gives null, and indexes without an entry keep their value.
            var offsets = new Dictionary<int, decimal?> { { 1, -1.5m }, { 2, 1m }, { 3, null } };
            Assert.Equal(new decimal?[] { 18.5m, null, null, 0m, 40m }, board.GetTemperatures(offsets).Values);
            Assert.Equal(new decimal?[] { 20m, null, -10m, 0m, 40m }, board.GetTemperatures(null).Values);

            board.Stop();
            Assert.False(board.Status());
            Thread.Sleep(200);
            // The 200 ms pause lets a poll already in flight arrive before the count is taken, so
            // growth after Start shows polling resumed.
            int polls = port.Received.Length;
            board.Start();
            Assert.True(board.Status());
            Assert.True(Wait.Until(() => port.Received.Length > polls));
        }

        [Fact]
        public void SensorBoardFindsFramesAfterStrayBytesAndAcrossWrites()
        {
            VE1015234 board = StartSensorBoard();
            byte[] frame = Frame(1, 320, 320, 320, 320, 320);
            // Six bytes end inside the second temperature; the rest follows 200 ms later, and the
            // board must join both reads so that 320 gives 22.
            port.Write(frame.Take(6).ToArray());
            Thread.Sleep(200);
            port.Write(frame.Skip(6).ToArray());
            Assert.True(Wait.Until(() => board.GetTemperatures(null)[5] == 22m));

            // The first read holds the stray bytes and part of the frame; the rest of it comes
            // with the board's next reply.
            port.Write(new byte[] { 0x41, 0x03, 0x02 }.Concat(Frame(0, 310, 310, 310, 310, 310)).ToArray());
            Thread.Sleep(200);
            port.Write(Frame(1, 330, 330, 330, 330, 330));
            Assert.True(Wait.Until(() => board.GetTemperatures(null)[1] == 21m));
            Assert.True(board.CurrentDoorState);
        }

        public void Dispose()
        {
            device?.Stop();
            port.Dispose();
        }
    }
}
