/*
 * Command contract VEUcb uses: it sends GetCommand as ASCII, passes frames to SetResponse, picks
 * terminators from Etx, and returns GetResult.
 */
namespace Service.Device
{
    public interface IUcbCommand
    {
        string Name { get; set; }
        bool Completed { get; set; }
        int Timeout { get; set; }
        bool TimedOut { get; set; }
        bool Etx { get; set; }

        int GetTimeout();
        string GetCommand();
        bool SetParams(object[] objParams);
        bool SetResponse(byte[] response);
        IUcbResponse GetResult();
    }
}
