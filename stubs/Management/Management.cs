// Stand-in for WMI (System.Management), which Mono does not implement. Only what Key.cs calls:
// a query on Win32_BIOS gives one object whose SerialNumber is read from
// /sys/class/dmi/id/product_serial, or no object where that file can't be read; other queries
// give none. Compiled into quateNia.Key when not building on Windows, in place of System.Management.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Runs a query for management objects.
    /// </summary>
    internal class ManagementObjectSearcher
    {
        private const string m_serialFile = "/sys/class/dmi/id/product_serial";

        private string m_queryString;

        public ManagementObjectSearcher(string queryString)
        {
            m_queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            if (m_queryString.EndsWith("Win32_BIOS"))
            {
                try
                {
                    ManagementObject bios = new ManagementObject();
                    bios.Properties.Add(new PropertyData("SerialNumber", File.ReadAllText(m_serialFile).Trim()));
                    objects.Add(bios);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return objects;
        }
    }

    /// <summary>
    /// One management object and its properties.
    /// </summary>
    internal class ManagementObject
    {
        public List<PropertyData> Properties = new List<PropertyData>();
    }

    /// <summary>
    /// A named property value.
    /// </summary>
    internal class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
