/*
 * Terminal device contract whose SubmitCommand, AddRunnerCommand and setCommandDelay match
 * SerialCommandRunner's methods, alongside settable status properties such as Offline and
 * PendingTransactions.
 */
using Service.Device.Helpers;
using System;

namespace Service.Device
{
    public interface ICastlesTerminal : IDevice
    {
        String SerialNumber { get; set; }
        Boolean Offline { get; set; }
        int PendingTransactions { get; set; }
        int CellularReception { get; set; }
        string IpAddress { get; set; }
        void SubmitCommand(iSerialCommand command);
        void AddRunnerCommand(String name, RunnerCommand command);
        void setCommandDelay(int commandDelayMs);
    }
}
