/*
 * Stand-in for Ingenico's RBA_SDK (the iUC285 pinpad), which no package registry serves.
 * One table of parameters: SetParam stores a value and writes "NAME=value", ProcessMessage writes
 * "NAME", GetParam returns the stored value or "". Connect opens CommSet.rs232_config.ComPort.
 * The device side writes lines on that port (see SerialLineDevice): "NAME=value" stores a
 * parameter the pinpad reports; "TAG=HEX" (a hex EMV tag) adds that tag to the next message; a
 * MESSAGE_ID's name delivers that message to pinpadHandler, whose tags GetTagParamLen and
 * GetTagParam then walk in order. A connected pinpad that has reported no P01_PINPADSTATUS
 * reports "00".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Stubs;

namespace RBA_SDK
{
    public delegate void PinPadMessageHandler(MESSAGE_ID msgID);

    public enum ERROR_ID
    {
        RESULT_SUCCESS,
        RESULT_ERROR_NOT_CONNECTED,
    }

    public enum MESSAGE_ID
    {
        M00_STATUS,
        M07_GET_VERSION,
        M09_CARD_STATUS,
        M11_STATUS,
        M13_AMOUNT,
        M14_SET_CURRENCY,
        M23_CUST_SELECT_SALE,
        M61_GET_PARAM,
        M90_DUKPT_KEY,
        M97_REBOOT,
        M117_GET_TAG_EMV,
    }

    public enum PARAMETER_ID
    {
        P01_PINPADSTATUS,
        P07_DEVICE_SERIAL_NO_TERM,
        P07_KEY_SERIAL_NO,
        P13_AMOUNT,
        P14_CURRENCY_LIST_INDEX,
        P23_RETURN_CODE,
        P23_BITMAP,
        P23_MAG_T1_SALE,
        P23_MAG_T2_SALE,
        P23_ENC_DATA_SALE,
        P40_DISPLAY,
        P40_DEVICES,
        P61_SECTION,
        P61_ELEMENT,
        P61_ELEMENT_VALUE,
        P90_REQUEST_TYPE,
        P90_RETURN_CODE,
        P90_KEY,
    }

    public struct SETTINGS_COMM_TIMEOUTS
    {
        public uint ConnectTimeout;
        public uint ReceiveTimeout;
        public uint SendTimeout;
    }

    public struct SETTINGS_RS232
    {
        public string ComPort;
        public uint BaudRate;
        public uint DataBits;
        public uint Parity;
        public uint StopBits;
        public uint FlowControl;
    }

    public struct SETTINGS_COMMUNICATION
    {
        public uint interface_id;
        public SETTINGS_RS232 rs232_config;
    }

    public static class RBA_API
    {
        public static PinPadMessageHandler pinpadHandler;

        private static readonly ConcurrentDictionary<PARAMETER_ID, string> parameters = new ConcurrentDictionary<PARAMETER_ID, string>();
        private static readonly SerialLineDevice device = new SerialLineDevice(OnDeviceLine);
        private static List<(int Tag, byte[] Data)> pendingTags = new List<(int, byte[])>();
        private static Queue<(int Tag, byte[] Data)> messageTags = new Queue<(int, byte[])>();

        public static ERROR_ID Initialize()
        {
            parameters.Clear();
            return ERROR_ID.RESULT_SUCCESS;
        }

        /// <summary>
        /// The timeouts are ignored and success is always returned; RBA_SDK applies them to its
        /// connection.
        /// </summary>
        public static ERROR_ID SetCommTimeouts(SETTINGS_COMM_TIMEOUTS timeouts)
        {
            return ERROR_ID.RESULT_SUCCESS;
        }

        /// <summary>
        /// Only the RS-232 port and baud rate are used, whatever interface_id names; RBA_SDK
        /// chooses the link type from interface_id.
        /// </summary>
        public static ERROR_ID Connect(SETTINGS_COMMUNICATION settings)
        {
            device.Open(settings.rs232_config.ComPort, (int)settings.rs232_config.BaudRate);
            device.Listen();
            return ERROR_ID.RESULT_SUCCESS;
        }

        public static ERROR_ID Disconnect()
        {
            device.Close();
            return ERROR_ID.RESULT_SUCCESS;
        }

        public static ERROR_ID ProcessMessage(MESSAGE_ID message)
        {
            return device.WriteLine(message.ToString()) ? ERROR_ID.RESULT_SUCCESS : ERROR_ID.RESULT_ERROR_NOT_CONNECTED;
        }

        public static ERROR_ID SetParam(PARAMETER_ID parameter, string value)
        {
            parameters[parameter] = value;
            return device.WriteLine(parameter + "=" + value) ? ERROR_ID.RESULT_SUCCESS : ERROR_ID.RESULT_ERROR_NOT_CONNECTED;
        }

        public static string GetParam(PARAMETER_ID parameter)
        {
            if (parameters.TryGetValue(parameter, out string value))
            {
                return value;
            }
            return parameter == PARAMETER_ID.P01_PINPADSTATUS && device.IsOpen ? "00" : string.Empty;
        }

        public static int GetTagParamLen(MESSAGE_ID message)
        {
            return messageTags.Count > 0 ? messageTags.Peek().Data.Length : 0;
        }

        public static int GetTagParam(MESSAGE_ID message, out byte[] data)
        {
            var (tag, bytes) = messageTags.Dequeue();
            data = bytes;
            return tag;
        }

        private static void OnDeviceLine(string line)
        {
            string[] parts = line.Split('=', 2);
            if (parts.Length == 2 && TryGetName(parts[0], out PARAMETER_ID parameter))
            {
                parameters[parameter] = parts[1];
            }
            else if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.HexNumber, null, out int tag))
            {
                pendingTags.Add((tag, Convert.FromHexString(parts[1])));
            }
            else if (TryGetName(line, out MESSAGE_ID message))
            {
                messageTags = new Queue<(int, byte[])>(pendingTags);
                pendingTags = new List<(int, byte[])>();
                pinpadHandler?.Invoke(message);
            }
        }

        private static bool TryGetName<T>(string name, out T value) where T : struct, Enum
        {
            value = default;
            return Array.IndexOf(Enum.GetNames<T>(), name) >= 0 && Enum.TryParse(name, out value);
        }
    }
}
