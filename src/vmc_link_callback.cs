/*
 * Handles link-level events for VPOS. A communication error raises an alert and restarts the
 * terminal, and link readiness records the terminal serial number.
 */
using System.Text;
using NLog;
using com.bitmick.marshall.protocol;

namespace Service.Device
{
    public class vmc_link_callback : vmc_link.vmc_link_events_t
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private VPOS context;

        public vmc_link_callback(VPOS context)
        {
            this.context = context;
        }

        public void onCommError()
        {
            string msg = "Nayax VPOS onCommError";

            logger.Error(msg);

            context.CreateDeviceAlert("DeviceAlert", msg);

            // Stop followed by Start restarts the framework and re-arms the one-minute ready wait
            // in Start.
            context.Stop();

            context.Start();
        }

        public void onReady(vmc_link.vpos_config_t config)
        {
            // Decodes the serial bytes as ASCII and reverses the characters, so bytes that read
            // "CBA" become "ABC". The result is what GetSerialNumber returns.
            context.SerialNumber = reverse(Encoding.ASCII.GetString(config.vpos_serial, 0, config.vpos_serial.Length));
            
            logger.Info($"Nayax VPOS onCommReady: {context.SerialNumber}");
        }

        public static string reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            System.Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
