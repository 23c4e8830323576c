/*
 * Stand-in for Nayax's com.bitmick.marshall framework (the VPOS card terminal), which no package
 * registry serves. getInstance returns one framework; start opens config.port_vpos and stop
 * closes it. start, stop, session_start, vend_request (with its Item_Price), session_cancel,
 * open_socket (no connection is made), transmit (the bytes as hex) and close_socket each write a
 * line. The device side writes lines "group.method args" on the port (see SerialLineDevice), and
 * the callback registered for that group is called: link.onReady SERIAL, link.onCommError,
 * vend.onReady, vend.onSessionBegin FUNDS, vend.onVendApproved, vend.onVendDenied,
 * vend.onSettlement true|false, vend.onTransactionInfo CARDUID, socket.onSocketOpened,
 * socket.onTransmitDone true|false, socket.onSocketClosed, socket.onSocketError,
 * socket.onReceive HEX, general.onTimeUpdate Y M D h m s.
 */
using System;
using System.Linq;
using System.Text;
using com.bitmick.marshall.models;
using Stubs;

namespace com.bitmick.marshall.models
{
    public class vmc_configuration
    {
        public string port_vpos;
        public int port_vpos_baud;
        public string model;
        public string serial;
        public string sw_ver;
        public bool multi_session_support;
        public bool price_not_final_support;
        public bool reader_always_on;
        public bool always_idle;
        public int vend_denied_policy;
        public bool mag_card_approved_by_vmc_support;
        public bool mifare_approved_by_vmc_support;
        public bool debug;
        public int dump_packets_level;
    }
}

namespace com.bitmick.marshall.protocol
{
    public class lowlevel_serial
    {
    }

    public class vmc_framework
    {
        private static readonly vmc_framework instance = new vmc_framework();
        private readonly SerialLineDevice device;
        private vmc_configuration config;

        public vmc_link link;
        public vmc_vend_t vend;
        public vmc_socket_t socket;
        public vmc_general_t general;

        private vmc_framework()
        {
            device = new SerialLineDevice(OnDeviceLine);
            link = new vmc_link();
            vend = new vmc_vend_t(device);
            socket = new vmc_socket_t(device);
            general = new vmc_general_t();
        }

        public static vmc_framework getInstance()
        {
            return instance;
        }

        public void configure(vmc_configuration config)
        {
            this.config = config;
        }

        public bool start()
        {
            device.Open(config.port_vpos, config.port_vpos_baud);
            device.WriteLine("start");
            device.Listen();
            return true;
        }

        public bool stop()
        {
            bool written = device.WriteLine("stop");
            device.Close();
            return written;
        }

        private void OnDeviceLine(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1] : string.Empty;
            switch (words.FirstOrDefault())
            {
                case "link.onReady": link.events?.onReady(new vmc_link.vpos_config_t { vpos_serial = Encoding.ASCII.GetBytes(argument) }); break;
                case "link.onCommError": link.events?.onCommError(); break;
                case "vend.onReady": vend.callbacks?.onReady(vend.session); break;
                case "vend.onSessionBegin": vend.callbacks?.onSessionBegin(int.Parse(argument)); break;
                case "vend.onVendApproved": vend.callbacks?.onVendApproved(vend.session); break;
                case "vend.onVendDenied": vend.callbacks?.onVendDenied(vend.session); break;
                case "vend.onSettlement": vend.callbacks?.onSettlement(bool.Parse(argument)); break;
                case "vend.onTransactionInfo": vend.callbacks?.onTransactionInfo(new vmc_vend_t.vend_session_data_t { prop_card_uid = argument }); break;
                case "socket.onSocketOpened": socket.callbacks?.onSocketOpened(); break;
                case "socket.onTransmitDone": socket.callbacks?.onTransmitDone(bool.Parse(argument)); break;
                case "socket.onSocketClosed": socket.callbacks?.onSocketClosed(); break;
                case "socket.onSocketError": socket.callbacks?.onSocketError(); break;
                case "socket.onReceive":
                    byte[] received = Convert.FromHexString(argument);
                    socket.callbacks?.onReceive(received, received.Length);
                    break;
                case "general.onTimeUpdate":
                    byte[] time = words.Skip(1).Select(byte.Parse).ToArray();
                    general.events?.onTimeUpdate(time[0], time[1], time[2], time[3], time[4], time[5]);
                    break;
            }
        }
    }

    public class vmc_link
    {
        public vmc_link_events_t events;

        public void set_lowlevel(lowlevel_serial lowlevel)
        {
        }

        public interface vmc_link_events_t
        {
            void onCommError();
            void onReady(vpos_config_t config);
        }

        public class vpos_config_t
        {
            public byte[] vpos_serial;
        }
    }

    public class vmc_vend_t
    {
        private readonly SerialLineDevice device;
        internal vend_callbacks_t callbacks;
        internal vend_session_t session;

        internal vmc_vend_t(SerialLineDevice device)
        {
            this.device = device;
        }

        public void register_callbacks(vend_callbacks_t callbacks)
        {
            this.callbacks = callbacks;
        }

        public bool session_start(int type)
        {
            return device.WriteLine("session_start " + type);
        }

        public bool vend_request(vend_session_t session)
        {
            this.session = session;
            return device.WriteLine("vend_request " + session.Item_Price);
        }

        public bool session_cancel()
        {
            return device.WriteLine("session_cancel");
        }

        public abstract class vend_callbacks_t
        {
            public abstract void onReady(vend_session_t session);
            public abstract void onSessionBegin(int funds_avail);
            public abstract void onSettlement(bool success);
            public abstract bool onVendApproved(vend_session_t session);
            public abstract void onVendDenied(vend_session_t session);
            public abstract void onTransactionInfo(vend_session_data_t data);
        }

        public class vend_session_t
        {
            public int App_ID;
            public int Item_Code;
            public int Item_Price_Final;
            public int Item_Price;

            public vend_session_t(int App_ID, int Item_Code, int Item_Price_Final, int Item_Price)
            {
                this.App_ID = App_ID;
                this.Item_Code = Item_Code;
                this.Item_Price_Final = Item_Price_Final;
                this.Item_Price = Item_Price;
            }
        }

        public class vend_session_data_t
        {
            public string prop_card_uid;
        }
    }

    public class vmc_socket_t
    {
        private readonly SerialLineDevice device;
        internal socket_callbacks_t callbacks;

        internal vmc_socket_t(SerialLineDevice device)
        {
            this.device = device;
        }

        public void register_callbacks(socket_callbacks_t callbacks)
        {
            this.callbacks = callbacks;
        }

        public bool open_socket(int socket_id, string host, int port)
        {
            return device.WriteLine($"open_socket {socket_id} {host} {port}");
        }

        public bool transmit(byte[] data, int offset, int length)
        {
            return device.WriteLine("transmit " + Convert.ToHexString(data, offset, length));
        }

        public bool close_socket()
        {
            return device.WriteLine("close_socket");
        }

        public abstract class socket_callbacks_t
        {
            public abstract void onFTPDone(bool success);
            public abstract void onReady();
            public abstract bool onReceive(byte[] buffer, int size);
            public abstract void onSocketClosed();
            public abstract void onSocketError();
            public abstract void onSocketOpened();
            public abstract void onTimerTick(long ms);
            public abstract void onTransmitDone(bool success);
        }
    }

    public class vmc_general_t
    {
        internal GeneralEvents events;

        public void register_callbacks(GeneralEvents events)
        {
            this.events = events;
        }

        public interface GeneralEvents
        {
            void onDCSParamChange(int dcs_param, byte[] data);
            void onTimeUpdate(byte year, byte month, byte day, byte hours, byte minutes, byte seconds);
            void onTransferData(byte[] data);
        }
    }
}
