/*
 * The serial side shared by the stand-ins for MPOST, RBA_SDK and com.bitmick.marshall: it opens
 * the port that src/ names, writes each call made of the device as one line, and hands each line
 * that the device side writes to the stand-in. Lines end with "\n"; a "\r" before it is dropped.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Stubs
{
    internal class SerialLineDevice
    {
        private readonly Action<string> onLine;
        private SerialPort port;

        public SerialLineDevice(Action<string> onLine)
        {
            this.onLine = onLine;
        }

        public bool IsOpen => port != null && port.IsOpen;

        public void Open(string portName, int baudRate)
        {
            var serialPort = new SerialPort(portName, baudRate) { NewLine = "\n", ReadTimeout = 100 };
            serialPort.Open();
            port = serialPort;
        }

        /// <summary>
        /// Takes in the lines already waiting, then reads the rest on a thread of its own until
        /// the port closes.
        /// </summary>
        public void Listen()
        {
            SerialPort serialPort = port;
            while (serialPort.BytesToRead > 0 && TryReadLine(serialPort))
            {
            }
            new Thread(() =>
            {
                while (serialPort.IsOpen)
                {
                    TryReadLine(serialPort);
                }
            }) { IsBackground = true }.Start();
        }

        private bool TryReadLine(SerialPort serialPort)
        {
            string line;
            try
            {
                line = serialPort.ReadLine().TrimEnd('\r');
            }
            catch (Exception)
            {
                return false;
            }
            onLine(line);
            return true;
        }

        public bool WriteLine(string line)
        {
            try
            {
                if (IsOpen)
                {
                    port.Write(line + "\n");
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void Close()
        {
            port?.Close();
        }
    }
}
