/*
 * Contract SerialCommandRunner drives: bytes to send, initialization, replies fed in, and
 * completion reported through CommandComplete.
 */
using System;

namespace Service.Device.Helpers
{
    public interface iSerialCommand
    {
        event EventHandler<bool> CommandComplete;
        void Initialize();
        byte[] GetCommand();
        byte[] GetResponse();
        void SetResponse(byte[] response);
        int GetTimeout();
        void Complete(bool success);
    }
}
