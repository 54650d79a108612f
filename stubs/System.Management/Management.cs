// Stand-in for System.Management (WMI) under Mono, which throws NotImplementedException there.
// Only the members GoogleAnalyticsSDK.getUniqueIDForCurrentPC calls. Each WMI class it reads is
// answered from this machine (/sys/class/dmi/id, /sys/block, /proc/cpuinfo where readable), and
// with an empty string where a value cannot be read, but for the BIOS serial, which is then null.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
        /// <summary>
        /// Does nothing in this stub, unlike the real ManagementScope, which connects to the WMI
        /// namespace and can throw when that fails.
        /// </summary>
        public void Connect() { }
    }

    public class ManagementPath
    {
        public string Path { get; private set; }
        public ManagementPath(string path) { Path = path; }
    }

    public class ObjectGetOptions { }

    public class PropertyData
    {
        public string Name { get; private set; }
        public object Value { get; private set; }
        internal PropertyData(string name, object value) { Name = name; Value = value; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> m_Items;
        internal PropertyDataCollection(List<PropertyData> items) { m_Items = items; }
        public PropertyDataEnumerator GetEnumerator() { return new PropertyDataEnumerator(m_Items.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public class PropertyDataEnumerator : IEnumerator, IDisposable
        {
            private List<PropertyData>.Enumerator m_Inner;
            internal PropertyDataEnumerator(List<PropertyData>.Enumerator inner) { m_Inner = inner; }
            public PropertyData Current { get { return m_Inner.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return m_Inner.MoveNext(); }
            /// <summary>
            /// Throws in this stub, while the real PropertyDataEnumerator moves back to the start
            /// of the collection.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> m_Values;

        internal ManagementBaseObject(Dictionary<string, object> values) { m_Values = values; }

        public object this[string name] { get { return GetPropertyValue(name); } }

        public object GetPropertyValue(string name)
        {
            object value;
            if (!m_Values.TryGetValue(name, out value))
            {
                throw new ManagementException("Not found: " + name);
            }
            return value;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(m_Values.Select(kv => new PropertyData(kv.Key, kv.Value)).ToList()); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>A path such as "Win32_Processor.DeviceID='CPU0'": the class is the part before the dot.</summary>
        public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }

        /// <summary>
        /// Only the class name before the dot is used, so a path ending in DeviceID='CPU1' gives
        /// the same values as one ending in 'CPU0'. The real class loads the instance that the key
        /// names.
        /// </summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(Machine.Read(path.Path.Split('.')[0].Trim())) { }

        internal ManagementObject(Dictionary<string, object> values) : base(values) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_Items;
        internal ManagementObjectCollection(List<ManagementObject> items) { m_Items = items; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(m_Items.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator m_Inner;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { m_Inner = inner; }
            public ManagementBaseObject Current { get { return m_Inner.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return m_Inner.MoveNext(); }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_ClassName;

        /// <summary>Takes "SELECT * FROM Class"; the class after FROM is what Get answers.</summary>
        public ManagementObjectSearcher(string query)
        {
            Match m = Regex.Match(query, @"from\s+(\w+)", RegexOptions.IgnoreCase);
            m_ClassName = m.Success ? m.Groups[1].Value : "";
        }

        public ManagementObjectCollection Get()
        {
            // Always returns exactly one object and ignores any WHERE clause. Real WMI returns one
            // object per matching instance, so the result can be empty or hold several, such as
            // one per disk for Win32_PhysicalMedia.
            return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(Machine.Read(m_ClassName)) });
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>Reads the serials and identifiers of this machine for the WMI classes asked for.</summary>
    internal static class Machine
    {
        internal static Dictionary<string, object> Read(string className)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            switch (className.ToLowerInvariant())
            {
                case "win32_physicalmedia":
                    values["SerialNumber"] = FirstDiskSerial();
                    break;
                case "win32_processor":
                    values["DeviceID"] = "CPU0";
                    values["ProcessorId"] = ProcessorId();
                    break;
                case "win32_bios":
                    // WMI leaves the BIOS serial null when the firmware reports none.
                    string serial = ReadFile("/sys/class/dmi/id/product_serial");
                    values["SerialNumber"] = serial.Length > 0 ? serial : null;
                    break;
                case "win32_baseboard":
                    values["Tag"] = "Base Board";
                    values["SerialNumber"] = ReadFile("/sys/class/dmi/id/board_serial");
                    break;
            }
            return values;
        }

        private static string ReadFile(string path)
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

        private static string FirstDiskSerial()
        {
            try
            {
                foreach (string dir in Directory.GetDirectories("/sys/block").OrderBy(d => d))
                {
                    string serial = ReadFile(Path.Combine(dir, "device", "serial"));
                    if (serial.Length > 0)
                    {
                        return serial;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>Vendor, family, model and stepping of the first processor, as WMI's ProcessorId identifies the CPU type.</summary>
        private static string ProcessorId()
        {
            string[] keys = { "vendor_id", "cpu family", "model", "stepping" };
            var found = new List<string>();
            foreach (string line in ReadFile("/proc/cpuinfo").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && keys.Contains(line.Substring(0, colon).Trim()) && found.Count < keys.Length)
                {
                    found.Add(line.Substring(colon + 1).Trim());
                }
            }
            return string.Join("-", found);
        }
    }
}
