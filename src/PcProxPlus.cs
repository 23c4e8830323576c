/*
 * Polls a USB badge reader through native pcProxAPI.dll calls and raises BadgeScanned with the
 * badge number. Start reconnects the USB link and, if that succeeds, runs Worker on a long-running
 * task. Worker loops until Stop cancels the token. Each time a badge is present, it reads four ID
 * bytes and keeps their low 18 bits. It raises the event only when that number differs from the
 * one last seen.
 */
using NLog;
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Device
{
    public class PcProxPlus : DeviceAbstract, IRfidReader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [DllImport("pcProxAPI.dll")]
        private static extern ushort USBDisconnect();
        [DllImport("pcProxAPI.dll")]
        private static extern ushort usbConnect();
        [DllImport("pcProxAPI.dll")]
        private static extern short getActiveID(Int16 wBufMaxSz);
        [DllImport("pcProxAPI.dll")]
        private static extern byte getActiveID_byte(Int16 index);

        [DllImport("pcProxAPI.dll")]
        public static extern ushort BeepNow(
            byte count,
            ushort Int32Beep);

        public event EventHandler<string> BadgeScanned;

        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        private CancellationTokenSource cts;

        private TaskScheduler scheduler;

        /// <summary>
        /// Holds the number most recently reported, which suppresses repeats while the same badge
        /// stays on the reader. It is reset to 0 whenever no badge is present, so presenting the
        /// same badge again fires once more.
        /// </summary>
        private int lastCard;

        public PcProxPlus()
        {
            lastCard = 0;
        }

        public override void Start()
        {
            logger.Info($"RfidReader PcProxPlus - Starting PcProxPlus");

            // Drops any existing USB connection before reconnecting. Only a return of 1 from
            // usbConnect counts as success; any other value logs an error and starts no worker.
            USBDisconnect();

            if (usbConnect() == 1) //sets up a PC communication
            {
                cts = new CancellationTokenSource();
                scheduler = TaskScheduler.Default;

                // LongRunning hints the scheduler to give the endless polling loop a dedicated
                // thread instead of a pool thread.
                Task.Factory.StartNew(() => { Worker(); },
                    cts.Token,
                    TaskCreationOptions.LongRunning,
                    scheduler);
            }
            else
            {
                logger.Error($"RfidReader PcProxPlus - Reader Not found on system");
            }
        }

        private void Worker()
        {
            //beep to show the reader is on port
            BeepNow(1, 1);

            //loop to keep polling reader for activeID, checks for cancellation token to kill active task
            while (!cts.IsCancellationRequested)
            {
                //check if there is a card scanned in reader
                if (getActiveID(35) > 0)
                {
                    //get serial number of card
                    byte[] idBytes = new byte[4];
                    int badgeNumber;



                    for (int i = 0; i < 4; i++)
                    {
                        idBytes[i] = getActiveID_byte((Int16)i);
                    }

                    // The bytes are read by index 0 to 3 and combined by BitConverter, which on
                    // little-endian machines puts byte 0 in the lowest bits.
                    badgeNumber = BitConverter.ToInt32(idBytes, 0);

                    BitArray idBits = new(new int[] { badgeNumber });       //bits after 18 are not important
                   
                    BitArray badgeBits = new(18);
                   
                    
                    // Copies only bits 0 to 17 into an 18-bit array and back into an int, so bits
                    // 18 to 31 become zero. For example, bytes 01 00 04 00 give 0x00040001
                    // (262145); bit 18 is dropped, and the badge number is 1.
                    for (int i = 0; i < badgeBits.Length; i++)
                    {
                        badgeBits[i] = idBits[i];
                    }
                    int[] badgeNumberBuffer = new int[1];
                    
                    badgeBits.CopyTo(badgeNumberBuffer, 0);
                    
                    badgeNumber = badgeNumberBuffer[0];

                    if (badgeNumber != lastCard)
                    {
                        lastCard = badgeNumber;

                        logger.Info($"RfidReader PcProxPlus - Read badge # {badgeNumber}");

                        BadgeScanned?.Invoke(this, badgeNumber.ToString());
                    }
                }
                else
                {
                    lastCard = 0;
                }
            }
        }

        public override bool Status()
        {
            return true;
        }

        public override void Stop()
        {
            logger.Info($"RfidReader PcProxPlus - Stopping PcProxPlus");
            // Cancelling ends Worker's loop at its next check; the USB link is left connected.
            cts?.Cancel();
        }
    }
}
