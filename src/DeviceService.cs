/*
 * Keeps a list of devices, starts and stops them together and funnels each device's DeviceAlert
 * into one DeviceServiceAlert event. AddDevice subscribes the forwarding handler, RemoveAll
 * unsubscribes and clears, and StartAll raises ServiceStarted after every device's Start returns.
 * Further helpers query WMI for Plug and Play devices with their COM port, look up the machine's
 * IPv4 address, read a remote-support client ID from the registry and raise ad hoc alerts.
 */
using Service.Language;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using static System.Net.Mime.MediaTypeNames;
using Service.Configuration;
using Service.Configuration.Enums;
using Microsoft.Win32;

namespace Service.Device {
    public class DeviceService : IDeviceService
    {
        private List<IDevice> devices;

        public event EventHandler<DeviceAlertArgs> DeviceServiceAlert;
        public event EventHandler ServiceStarted;

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public DeviceService() {
            devices = new List<IDevice>();
        }

        public void AddDevice(IDevice device) {
            devices.Add(device);
            // This subscription pairs with the unsubscribe in RemoveAll; adding the same device
            // twice lists it and subscribes it twice.
            device.DeviceAlert += DeviceService_DeviceAlert;
        }

        public T GetDevice<T>() where T : IDevice {
            // Returns the first device assignable to T in insertion order, or default(T), null for
            // reference types, when none is.
            return (T)devices.Where(x => x is T).FirstOrDefault();
        }

        public void StartAll() {
            // An exception from one Start ends the loop, and ServiceStarted is then not raised.
            devices.ForEach(x => { x.Start(); });
            ServiceStarted?.Invoke(this, EventArgs.Empty);
        }

        public void DeviceService_DeviceAlert(object sender, DeviceAlertArgs alert) {
            // Passes the original sender through, so subscribers see which device raised the
            // alert.
            DeviceServiceAlert?.Invoke(sender, alert);
        }

        public void StopAll() {
            // Devices stay registered and subscribed; RemoveAll is what detaches them.
            devices.ForEach(x => { x.Stop(); });
        }

        public void RemoveAll() {
            devices.ForEach(x => { x.DeviceAlert -= DeviceService_DeviceAlert; });
            devices.Clear();
        }

        public static List<Dictionary<string, object>> FindPnPDevice(string name, string searchValue) {
            List<Dictionary<string, object>> devices = new List<Dictionary<string, object>>();
            try {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity")) {
                    logger.Info("Attempting to query Win32_PnPEntity for " + name + " = " + searchValue);
                    // Enumerates every PnP entity and keeps those whose named property, as a
                    // string, contains searchValue with a case-sensitive match; entities with that
                    // property null are skipped.
                    devices = searcher
                        .Get()
                        .Cast<ManagementObject>()
                        .Where(p => p.GetPropertyValue(name)?.ToString().Contains(searchValue) == true)
                        .ToList()
                        .Select(p => {
                            var x = p.Properties.Cast<PropertyData>().ToDictionary(pd => pd.Name, pd => pd.Value);
                            // Pulls the port from the caption, e.g. "USB Serial Device (COM3)"
                            // gives "COM3"; with no match, Port is set to the empty string.
                            Match match = Regex.Match(x["Caption"]?.ToString() ?? string.Empty, @"COM(\d+)", RegexOptions.IgnoreCase);
                            string comPortValue = string.Empty;
                            if (match.Success) {
                                comPortValue = match.Value;
                            }
                            else {
                                logger.Warn("Unable to locate COM Port for located UPnP Device Name:" + name + " SearchValue:" + searchValue);
                            }
                            x.Add("Port", comPortValue);

                            return x;
                        }).ToList();
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "An unhandled exception has occurred while trying to find USB PnP devices");
            }
            // On any exception the empty list created at the start is returned, since devices is
            // only replaced when the whole query succeeds.
            return devices;
        }

        public string GetIpAddress() {
            if (NetworkInterface.GetIsNetworkAvailable() == false) {
                return "NOT CONNECTED";
            }
            // Returns the first IPv4 address of the host's DNS entry; a host with no IPv4 address
            // or no network both yield NOT CONNECTED.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                ?.ToString() ?? "NOT CONNECTED";
        }

        public long GetTeamViewerId() {
            long teamViewerId = 0;
            try {
                string[] registryPathPotentials = {
                    @"SOFTWARE\TeamViewer",
                    @"SOFTWARE\Wow6432Node\TeamViewer" };
                // Both registry paths are read in turn, so when both hold a ClientID the second
                // one wins; a missing value converts to 0.
                foreach (string regPath in registryPathPotentials) {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath)) {
                        if (key != null) {
                            teamViewerId = Convert.ToInt64(key.GetValue("ClientID"));
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Errors are logged, and the value read so far, or 0, is returned.
                logger.Error(ex, "GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID");
            }
            return teamViewerId;
        }

        public string CreateDeviceServiceAlert(string subject, string body = "") {
            DeviceServiceAlert?.Invoke(this, new DeviceAlertArgs(subject, body));
            // Returns the subject so callers can log it in the same expression.
            return subject;
        }
    }
}
