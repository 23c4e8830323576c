/*
 * Stands in for a UCB client. Every command returns default, which is null for the response
 * interface; Start and Stop do nothing, and Status always reports true.
 */
using NLog;

namespace Service.Device
{
    public class MockUcb : DeviceAbstract, IUcb
    {
        public IUcbResponse SubmitCommand(IUcbCommand command)
        {
            return default;
        }

        public override void Start()
        {
        }
        public override bool Status()
        {
            return true;
        }

        public override void Stop()
        {
        }
    }
}
