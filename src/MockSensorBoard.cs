/*
 * Returns fixed readings for sensors 1 to 5, the same keys the real board uses, with sensor 5
 * null. The offsets are ignored, and a new dictionary is built on every call.
 */
using System.Collections.Generic;

namespace Service.Device
{
    public class MockSensorBoard : DeviceAbstract, ISensorBoard
    {
        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            return new Dictionary<int, decimal?>
            {
                { 1, 50m },
                { 2, 40m },
                { 3, 30m },
                { 4, 0m },
                { 5, null }
            };
        }
    }
}
