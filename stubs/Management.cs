// Stand-in for WMI (System.Management), whose searcher Mono does not implement: the three classes
// the library queries, answered from this machine's real values (/proc/cpuinfo, /sys/class/dmi/id,
// /etc/os-release, /etc/machine-id); a value the machine does not have is an empty string.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal class ManagementObject
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, whereas
        /// System.Management throws ManagementException.
        /// </summary>
        internal object this[string propertyName] => properties[propertyName];
    }

    internal class ManagementObjectSearcher
    {
        private readonly string query;

        internal ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        internal ManagementObjectCollection Get()
        {
            // Everything after " FROM " is taken as the class name, so the select list is ignored
            // and a query with a WHERE clause matches none of the three classes and gives an empty
            // collection, whereas WMI filters rows and columns by the query.
            string className = query.Substring(query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
            var rows = new List<ManagementObject>();
            if (className == "Win32_Processor")
            {
                rows.Add(new ManagementObject(new Dictionary<string, string> {
                    ["ProcessorId"] = string.Concat(new[] { "vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU part", "CPU revision" }.Select(key => Field("/proc/cpuinfo", key, ':'))) }));
            }
            else if (className == "Win32_BaseBoard")
            {
                rows.Add(new ManagementObject(new Dictionary<string, string> {
                    ["Manufacturer"] = Read("/sys/class/dmi/id/board_vendor"),
                    ["Product"] = Read("/sys/class/dmi/id/board_name"),
                    ["SerialNumber"] = Read("/sys/class/dmi/id/board_serial") }));
            }
            else if (className == "Win32_OperatingSystem")
            {
                rows.Add(new ManagementObject(new Dictionary<string, string> {
                    ["Caption"] = Field("/etc/os-release", "PRETTY_NAME", '=').Trim('"'),
                    ["SerialNumber"] = Read("/etc/machine-id") }));
            }
            return new ManagementObjectCollection(rows);
        }

        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }

        // The value of the first "key<separator>value" line of a file.
        private static string Field(string path, string key, char separator)
        {
            foreach (string line in Read(path).Split('\n'))
            {
                int at = line.IndexOf(separator);
                if (at > 0 && line.Substring(0, at).Trim() == key)
                {
                    return line.Substring(at + 1).Trim();
                }
            }
            return "";
        }
    }

    internal class ManagementObjectCollection
    {
        private readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        internal ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(rows.GetEnumerator());

        internal class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementObject>.Enumerator rows;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator rows)
            {
                this.rows = rows;
            }

            internal ManagementObject Current => rows.Current;

            internal bool MoveNext() => rows.MoveNext();

            public void Dispose() => rows.Dispose();
        }
    }
}
