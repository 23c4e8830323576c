/*
 * Stand-in for Windows' device list (System.Management / WMI), used off Windows in place of the
 * real package. A search over Win32_PnPEntity yields one ManagementObject for each entry of the
 * environment variable PNP_DEVICES: entries split by ';', each "DeviceID|Caption", with the
 * properties DeviceID and Caption (null for an entry without "|"). Unset or empty: no devices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Serves only Win32_PnPEntity searches, from PNP_DEVICES: the scope argument is ignored and
    /// the query is checked only for that class name, so a WHERE clause or column list has no
    /// effect here, unlike WMI, which runs the whole WQL query.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            string devices = Environment.GetEnvironmentVariable("PNP_DEVICES");
            if (query.Contains("Win32_PnPEntity") && !string.IsNullOrEmpty(devices))
            {
                foreach (string entry in devices.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split('|', 2);
                    found.Add(new ManagementObject(new PropertyData("DeviceID", parts[0]),
                        new PropertyData("Caption", parts.Length > 1 ? parts[1] : null)));
                }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; }

        internal ManagementObject(params PropertyData[] properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties.Cast<PropertyData>().First(p => p.Name == propertyName).Value;
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly PropertyData[] properties;

        internal PropertyDataCollection(PropertyData[] properties)
        {
            this.properties = properties;
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class PropertyData
    {
        public string Name { get; }
        public object Value { get; }

        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
