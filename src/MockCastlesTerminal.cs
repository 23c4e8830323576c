/*
 * Terminal without hardware: its properties are plain storage, and command submission, runner
 * registration and delay changes are ignored. Start, Stop and Status keep the base-class
 * behaviour, so Status reports true.
 */
using Service.Device.Helpers;

namespace Service.Device
{
    public class MockCastlesTerminal : DeviceAbstract, ICastlesTerminal
    {
        public string SerialNumber { get; set; }
        public bool Offline { get; set; }
        public int PendingTransactions { get; set; }
        public int CellularReception { get; set; }
        public string IpAddress { get; set; }

        public void SubmitCommand(iSerialCommand command)
        {
            // Do nothing
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            // Do nothing
        }

        public void setCommandDelay(int commandDelayMs)
        {
            // do nothing
        }
    }
}
