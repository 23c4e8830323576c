/*
 * Device contract that takes an IUcbCommand and returns its IUcbResponse.
 */
namespace Service.Device
{
    public interface IUcb : IDevice
    {
        IUcbResponse SubmitCommand(IUcbCommand command);

    }
}
