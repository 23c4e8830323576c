/*
 * Holds a control board reply as a single string.
 */
namespace Service.Device
{
    public interface IUcbResponse
    {
        string Response { get; set; }
    }
}
