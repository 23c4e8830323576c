/*
 * Receives general framework events. Only time updates are used, and they are logged at debug
 * level in day/month/year order; the other callbacks ignore their data.
 */
using com.bitmick.marshall.protocol;
using NLog;

namespace Service.Device
{
    public class time_update_callback : vmc_general_t.GeneralEvents
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public void onDCSParamChange(int dcs_param, byte[] data)
        {
        }

        public void onTimeUpdate(byte year, byte month, byte day, byte hours, byte minutes, byte seconds)
        {
            logger.Debug($"receveid time: {day}/{month}/{year} {hours}:{minutes}:{seconds}");
        }

        public void onTransferData(byte[] data)
        {
        }
    }
}
