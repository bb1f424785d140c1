// Stand-in for WMI (System.Management), which Mono does not implement: every query there throws
// NotImplementedException. It holds only the members the monitor calls and answers the three
// classes it asks for from this machine's /proc and /sys: Win32_Processor, Win32_TemperatureProbe
// and Win32_Fan. Any other class has no objects. The real System.Management stays the reference
// when building on Windows. Its objects hold nothing native, so disposing them releases nothing.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Takes a query of the form "SELECT * FROM Class".
    /// </summary>
    public class ManagementObjectSearcher : Component
    {
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            int from = queryString.ToUpperInvariant().LastIndexOf(" FROM ", StringComparison.Ordinal);
            _className = from < 0 ? string.Empty : queryString.Substring(from + 6).Trim();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Machine.GetInstances(_className));
        }
    }

    public class ManagementClass : Component
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Machine.GetInstances(_className));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : Component
    {
        private readonly PropertyDataCollection _properties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return _properties; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }

        internal void Add(string propertyName, object value)
        {
            Add(propertyName, new Lazy<object>(() => value));
        }

        /// <summary>
        /// A value that is worked out only when it is first read.
        /// </summary>
        internal void Add(string propertyName, Lazy<object> value)
        {
            _properties[propertyName] = new PropertyData(value);
        }
    }

    public class PropertyData
    {
        private readonly Lazy<object> _value;

        internal PropertyData(Lazy<object> value)
        {
            _value = value;
        }

        public object Value
        {
            get { return _value.Value; }
        }
    }

    /// <summary>
    /// Reads the instances of a class from this machine.
    /// </summary>
    internal static class Machine
    {
        internal static List<ManagementObject> GetInstances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_processor":
                    return GetProcessors();
                case "win32_temperatureprobe":
                    // The kernel gives millidegrees Celsius; the probe reads in tenths of a degree.
                    return GetSensors("/sys/class/thermal", "thermal_zone*", "temp", "CurrentReading", value => (int)(value / 100));
                case "win32_fan":
                    return GetSensors("/sys/class/hwmon", "hwmon*", "fan*_input", "DesiredSpeed", value => (ulong)value);
                default:
                    return new List<ManagementObject>();
            }
        }

        /// <summary>
        /// One object per physical processor. Arm's cpuinfo has no "physical id", "model name" or
        /// "cpu MHz" line, so it gives one processor named from its "Hardware" line or its
        /// architecture, with its clock read from cpufreq.
        /// </summary>
        private static List<ManagementObject> GetProcessors()
        {
            List<Dictionary<string, string>> blocks = File.ReadAllText("/proc/cpuinfo")
                .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseBlock)
                .ToList();
            List<Dictionary<string, string>> logical = blocks.Where(b => b.ContainsKey("processor")).ToList();
            string hardware = blocks.Where(b => b.ContainsKey("Hardware")).Select(b => b["Hardware"]).FirstOrDefault();
            // Measuring the load takes 250 ms, so it is done only when a caller reads it.
            Lazy<object> load = new Lazy<object>(() => GetLoadPercentage());
            List<ManagementObject> processors = new List<ManagementObject>();

            foreach (IGrouping<string, Dictionary<string, string>> package in logical.GroupBy(b => Field(b, "physical id") ?? "0"))
            {
                Dictionary<string, string> first = package.First();
                double[] speeds = package.Select(b => Field(b, "cpu MHz")).Where(s => s != null)
                    .Select(s => double.Parse(s, Globalization.CultureInfo.InvariantCulture)).ToArray();
                double clock = speeds.Length > 0 ? speeds.Average() : ReadNumber("/sys/devices/system/cpu/cpu" + first["processor"] + "/cpufreq/scaling_cur_freq") / 1000;

                ManagementObject processor = new ManagementObject();
                processor.Properties.Add("Name", Field(first, "model name") ?? hardware ?? RuntimeInformation.ProcessArchitecture + " processor");
                processor.Properties.Add("NumberOfLogicalProcessors", (uint)package.Count());
                processor.Properties.Add("CurrentClockSpeed", (uint)Math.Round(clock));
                processor.Properties.Add("LoadPercentage", load);
                processors.Add(processor);
            }

            return processors;
        }

        private static Dictionary<string, string> ParseBlock(string block)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string line in block.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Busy share of all processors' time between two readings of /proc/stat, 250 ms apart.
        /// </summary>
        private static ushort GetLoadPercentage()
        {
            long[] before = ReadCpuTimes();
            Thread.Sleep(250);
            long[] after = ReadCpuTimes();

            long total = after.Sum() - before.Sum();
            // The fourth and fifth fields are idle and I/O wait.
            long idle = (after[3] + after[4]) - (before[3] + before[4]);
            return total <= 0 ? (ushort)0 : (ushort)Math.Round(100.0 * (total - idle) / total);
        }

        private static long[] ReadCpuTimes()
        {
            string line = File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu ", StringComparison.Ordinal));
            return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        }

        private static double ReadNumber(string path)
        {
            return File.Exists(path) ? double.Parse(File.ReadAllText(path).Trim(), Globalization.CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// One object per sensor file found, none where the machine has no such sensor.
        /// </summary>
        private static List<ManagementObject> GetSensors(string root, string devicePattern, string filePattern, string property, Func<double, object> convert)
        {
            List<ManagementObject> sensors = new List<ManagementObject>();
            if (!Directory.Exists(root))
            {
                return sensors;
            }

            foreach (string device in Directory.GetDirectories(root, devicePattern).OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string file in Directory.GetFiles(device, filePattern).OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        ManagementObject sensor = new ManagementObject();
                        sensor.Properties.Add(property, convert(ReadNumber(file)));
                        sensors.Add(sensor);
                    }
                    catch (IOException)
                    {
                        // A sensor that is switched off fails to read; it is left out.
                    }
                }
            }

            return sensors;
        }
    }
}
