/*
 * Tests SerialCommandRunner over a pseudo-terminal and Camera.AreEqual on in-memory bitmaps.
 * TextCommand fills the base command's byte and timeout fields from ASCII text, so a test can see
 * exactly what reaches the device side. Unlike the other classes here it has no Machine
 * collection; each test starts its own runner, which Dispose stops before closing the port and the
 * pseudo-terminal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using Service.Device.Helpers;
using Xunit;

namespace Service.Device.Tests
{
    public class CastlesAndCameraTests : IDisposable
    {
        private readonly PseudoTerminal port = new PseudoTerminal();
        private SerialPort serialPort;
        private SerialCommandRunner runner;

        private class TextCommand : SerialCommand
        {
            public TextCommand(string text, int timeout)
            {
                command = Encoding.ASCII.GetBytes(text);
                this.timeout = timeout;
            }
        }

        /// <summary>Opens the port and starts the runner as UPT1000.Start does.</summary>
        private void StartRunner()
        {
            serialPort = new SerialPort(port.PortName, 115200, Parity.None, 8, StopBits.One);
            runner = new SerialCommandRunner(serialPort);
            serialPort.Open();
            runner.Start();
        }

        [Fact]
        public void SubmittedCommandGoesOutAndItsReplyCompletesIt()
        {
            StartRunner();
            var command = new TextCommand("PING", 5000);
            var outcomes = new List<bool>();
            command.CommandComplete += (sender, success) => outcomes.Add(success);

            runner.SubmitCommand(command);
            Assert.True(port.WaitFor("PING"));
            port.Write("PONG");

            // The reply written on the device side becomes the command's response and completes it
            // with success true exactly once.
            Assert.Equal("PONG", Encoding.ASCII.GetString(command.GetResponse()));
            Assert.Equal(new[] { true }, outcomes);
        }

        [Fact]
        public void CommandWithoutReplyOrWriteFailsAndTheNextOneRuns()
        {
            StartRunner();
            var silent = new TextCommand("AAAA", 300);
            var outcomes = new List<bool>();
            silent.CommandComplete += (sender, success) => outcomes.Add(success);

            runner.SubmitCommand(silent);
            runner.SubmitCommand(new TextCommand("BBBB", 300));

            // Both commands reach the device in submission order with nothing between them, and
            // the unanswered one ends with a null response and success false after its 300 ms
            // timeout.
            Assert.True(port.WaitFor("AAAABBBB"));
            Assert.Null(silent.GetResponse());
            Assert.Equal(new[] { false }, outcomes);

            // A write to a closed port fails its command at once
            var unsent = new TextCommand("LOST", 5000);
            unsent.CommandComplete += (sender, success) => outcomes.Add(success);
            serialPort.Close();
            runner.SubmitCommand(unsent);
            // The 1000 ms window is far below the command's 5000 ms timeout, so the failure must
            // come from the write itself.
            Assert.True(Wait.Until(() => outcomes.Count == 2, 1000));
            // Reopening shows the runner keeps serving commands after a failed write.
            serialPort.Open();
            runner.SubmitCommand(new TextCommand("CCCC", 300));
            Assert.True(port.WaitFor("CCCC"));
            Assert.Equal(new[] { false, false }, outcomes);
        }

        [Fact]
        public void RunnerCommandRepeatsAtItsInterval()
        {
            StartRunner();
            runner.setCommandDelay(10);
            runner.AddRunnerCommand("poll", new RunnerCommand { Interval = TimeSpan.FromMilliseconds(200), SerialCommand = new TextCommand("P", 50) });

            // At a 200 ms interval, three sends fit easily within 2000 ms.
            Assert.True(port.WaitFor("PPP", 2000));
            // 0x30 equals 0x02 XOR 0x31 XOR 0x03, the check byte expected for this three-byte
            // frame.
            Assert.Equal(0x30, SerialCommand.CalculateLRC(new byte[] { 0x02, 0x31, 0x03 }));
        }

        [Fact]
        public void AreEqualComparesSizeThenContent()
        {
            using var frame = new Bitmap(32, 24);
            using var same = new Bitmap(32, 24);
            using var onePixelApart = new Bitmap(32, 24);
            using var otherSize = new Bitmap(24, 32);
            onePixelApart.SetPixel(5, 5, Color.Red);

            Assert.True(Camera.AreEqual(frame, same));
            Assert.False(Camera.AreEqual(frame, onePixelApart));
            // Same pixel count with width and height swapped still counts as unequal.
            Assert.False(Camera.AreEqual(frame, otherSize));
        }

        public void Dispose()
        {
            runner?.Stop();
            serialPort?.Close();
            port.Dispose();
        }
    }
}
