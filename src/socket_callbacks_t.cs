/*
 * Receives socket events from the framework on behalf of a VPOS instance. Most events are only
 * logged; onReceive returns false, and the FTP and timer callbacks do nothing.
 */
using com.bitmick.marshall.protocol;
using NLog;

namespace Service.Device
{
    public class socket_callbacks_t : vmc_socket_t.socket_callbacks_t
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private VPOS context;

        public socket_callbacks_t(VPOS context)
        {
            this.context = context;
        }

        public override void onFTPDone(bool success)
        {
        }

        public override void onReady()
        {
            logger.Info("Socket Ready");
        }

        public override bool onReceive(byte[] buffer, int size)
        {
            return false;
        }

        public override void onSocketClosed()
        {
            logger.Info("Socket Closed");
        }

        public override void onSocketError()
        {
            logger.Error("Socket Error");
        }

        public override void onSocketOpened()
        {
            logger.Info("Socket Opened");
        }

        public override void onTimerTick(long ms)
        {
        }

        public override void onTransmitDone(bool success)
        {
            logger.Info("Transmit Done");
            // Closes the socket after every finished transmit, whether it succeeded or not, so
            // each OpenSocket allows one send.
            context.CloseSocket();
        }
    }
}
