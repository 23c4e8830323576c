/*
 * Shared test support: a dictionary-backed configuration, a fixed language service, a polling wait
 * helper, and a pseudo-terminal that plays a device's serial port. PseudoTerminal opens a pty
 * pair, links the program's end under a COMn name in the working directory, and runs a background
 * thread that copies everything the program writes into a buffer searched by Received and WaitFor.
 * Tests write to the device end to play the device, and Discovered sets PNP_DEVICES only while a
 * factory runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;
using Xunit;

namespace Service.Device.Tests
{
    /// <summary>
    /// Tests that share a process-wide thing (PNP_DEVICES, DPURUNET_READER, the working directory,
    /// the SDK stand-ins' static state) run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("Machine", DisableParallelization = true)]
    public class MachineCollection
    {
    }

    /// <summary>The caller's settings: enums by name or number, ignoring case; missing or unparsable gives the default.</summary>
    public class TestConfiguration : IConfigurationService
    {
        private readonly Dictionary<SettingNames, string> values = new Dictionary<SettingNames, string>();

        public TestConfiguration Set(SettingNames name, object value)
        {
            // Values are kept as text, so an enum is stored by name, and a null value reads back
            // as missing.
            values[name] = value?.ToString();
            return this;
        }

        public string GetValue(SettingNames name)
        {
            return values.TryGetValue(name, out string value) ? value : null;
        }

        public T GetValue<T>(SettingNames name, T defaultValue)
        {
            string value = GetValue(name);
            // An empty string counts as missing, just like an absent key.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            if (typeof(T).IsEnum)
            {
                // Enum.TryParse also accepts a numeric string, even one that names no member; a
                // failed parse gives the default.
                return Enum.TryParse(typeof(T), value, true, out object parsed) ? (T)parsed : defaultValue;
            }
            try
            {
                // Convert.ChangeType parses with the current culture, and any conversion failure
                // gives the default.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public class TestLanguage : ILanguageService
    {
        public string GetValue(string key)
        {
            // Two keys get fixed text, one with a {0} placeholder; every other key comes back
            // unchanged.
            return key == "INGENICO_SWIPE_STOREDVALUE" ? "Swipe {0} Card" : key == "INGENICO_CHECKOUT" ? "Pay Now" : key;
        }
    }

    public static class Wait
    {
        /// <summary>
        /// The condition is checked before each 20 ms sleep, so one already true returns at once,
        /// and false comes back only after the deadline has passed with it still false.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// A raw pseudo-terminal pair: the program's side is linked as COMn in the working directory,
    /// and the test plays the device on the other side.
    /// </summary>
    public sealed class PseudoTerminal : IDisposable
    {
        /// <summary>
        /// Raised with Interlocked, so each instance in the process gets its own name; the first is
        /// COM101.
        /// </summary>
        private static int lastPort = 100;
        private readonly int device;
        private readonly int program;
        private readonly MemoryStream received = new MemoryStream();
        private volatile bool closed;

        public string PortName { get; }

        public PseudoTerminal()
        {
            if (openpty(out device, out program, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed");
            }
            // The termios settings are held in a byte buffer that is only passed through;
            // cfmakeraw turns off echo, line editing and newline translation, so bytes cross
            // unchanged.
            var termios = new byte[256];
            tcgetattr(program, termios);
            cfmakeraw(termios);
            tcsetattr(program, 0, termios);
            PortName = "COM" + Interlocked.Increment(ref lastPort);
            // A leftover link would make CreateSymbolicLink fail, so it is removed first; ptsname
            // on the device end gives the program end's path.
            File.Delete(PortName);
            File.CreateSymbolicLink(PortName, Marshal.PtrToStringAnsi(ptsname(device)));
            new Thread(ReadDevice) { IsBackground = true }.Start();
        }

        /// <summary>Creates a device while discovery (PNP_DEVICES) lists deviceId on this port.</summary>
        public T Discovered<T>(string deviceId, Func<T> create)
        {
            Environment.SetEnvironmentVariable("PNP_DEVICES", $"{deviceId}|USB Serial Device ({PortName})");
            try
            {
                return create();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            }
        }

        public string Received
        {
            get
            {
                lock (received)
                {
                    // Everything read since creation, never cleared, so checks match against the
                    // whole history.
                    return Encoding.ASCII.GetString(received.ToArray());
                }
            }
        }

        public bool WaitFor(string text, int milliseconds = 5000)
        {
            return Wait.Until(() => Received.Contains(text), milliseconds);
        }

        public void Write(string text)
        {
            Write(Encoding.ASCII.GetBytes(text));
        }

        public void Write(byte[] bytes)
        {
            write(device, bytes, bytes.Length);
        }

        /// <summary>Writes lines and returns once they wait on the program's side of the pair.</summary>
        public void WriteWaiting(string text)
        {
            Write(text);
            // FIONREAD gives the count of bytes waiting unread on the program end, and comparing
            // it with text.Length assumes one byte per character, as ASCII gives.
            Assert.True(Wait.Until(() => ioctl(program, FIONREAD, out int waiting) == 0 && waiting >= text.Length));
        }

        private void ReadDevice()
        {
            var buffer = new byte[4096];
            var poll = new PollFd { fd = device, events = 1 };
            while (!closed)
            {
                // The 50 ms timeout bounds how long the loop takes to notice closed; event bit 1
                // is POLLIN, data ready to read.
                if (Poll(ref poll, 1, 50) > 0 && (poll.revents & 1) != 0)
                {
                    long count = read(device, buffer, buffer.Length);
                    if (count > 0)
                    {
                        lock (received)
                        {
                            received.Write(buffer, 0, (int)count);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // The 100 ms sleep outlasts the poll timeout, so the reader thread leaves its loop
            // before its descriptor is closed.
            closed = true;
            Thread.Sleep(100);
            close(device);
            close(program);
            File.Delete(PortName);
        }

        /// <summary>
        /// Field order and sizes follow the native pollfd struct: an int descriptor, then shorts
        /// for requested and returned events.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc", EntryPoint = "poll")]
        private static extern int Poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")]
        private static extern long read(int fd, byte[] buffer, long count);
        [DllImport("libc")]
        private static extern long write(int fd, byte[] buffer, long count);
        [DllImport("libc")]
        private static extern int close(int fd);
        private const ulong FIONREAD = 0x541B;
        [DllImport("libc")]
        private static extern int ioctl(int fd, ulong request, out int count);
    }
}
