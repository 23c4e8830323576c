/*
 * Sensor board contract returning temperatures keyed by int, given per-key decimal offsets.
 */
using System.Collections.Generic;

namespace Service.Device
{
    public interface ISensorBoard : IDevice
    {
        Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets);
    }
}
