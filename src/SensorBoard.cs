/*
 * Chooses the sensor board implementation from the DEVICES_SENSORBOARD setting and returns
 * VE1015234 or MockSensorBoard. Every path ends with a board. An unrecognized value, or an
 * exception while the real board is created, falls back to the mock and raises a device-service
 * alert whose text is logged.
 */
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using System;

namespace Service.Device
{
    /// <summary>
    /// This is a Factory implementation for the SesnorBoard Service. A configuration is the defining factor in determining 
    /// different types of SensorBoard which are initiated and will be attached to the Device Service.
    /// </summary>
    public static class SensorBoard
    {
        private const string serviceName = "SensorBoard";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Creates a SensorBoard based on Configuration Service setting file
        /// </summary>
        /// <param name="configurationService"></param>
        /// <param name="deviceService"></param>
        /// <returns>Device interface of type SensorBoard</returns>
        public static ISensorBoard Factory(IConfigurationService configurationService, IDeviceService deviceService)
        {
            ISensorBoard sensorBoard = null;

            string deviceType = configurationService.GetValue(SettingNames.DEVICES_SENSORBOARD);
            logger.Info($"SensorBoard loading config, selecting device {deviceType}");
            try
            {
                // MockSensorBoard is passed as the default for the typed read. The raw string read
                // above serves only for log and alert text.
                var type = configurationService.GetValue(SettingNames.DEVICES_SENSORBOARD, sensorBoardTypes.MockSensorBoard);

                switch (type)
                {
                    case sensorBoardTypes.VE1015234:
                        // The VE1015234 constructor throws when no board or no COM port is found.
                        // That exception lands in the catch below, which yields the mock.
                        sensorBoard = new VE1015234();
                        break;
                    case sensorBoardTypes.MockSensorBoard:
                        sensorBoard = new MockSensorBoard();
                        break;
                    default:
                        sensorBoard = new MockSensorBoard();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"SensorBoard ConfigFailure - Failed to initialize {deviceType}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"SensorBoard failed to initialize {deviceType}"));
                sensorBoard = new MockSensorBoard();
            }

            return sensorBoard;
        }
    }
}
