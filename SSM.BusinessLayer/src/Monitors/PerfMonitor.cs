/*
 * Wraps one Windows performance counter as a monitor. Each constructor first builds the counter
 * with Start. The enum overloads then fill in the category and counter names from the monitor
 * type. ValidateInstance runs last, because it needs the category already set. Type runs the
 * mapping the other way and derives the enum value from the names the counter holds, so Title
 * reflects the counter actually read rather than the constructor argument. GetNextValue samples
 * the counter and records the value and time in the base fields.
 */
using System;
using System.Diagnostics;
using SSM.BusinessLayer.Enums;

namespace SSM.BusinessLayer.Monitors
{
    public class PerfMonitor : BaseMonitor
    {
        #region Constants

        /// <summary>
        /// Name of the summed instance in multi-instance categories such as Processor; the
        /// single-argument constructor uses it by default.
        /// </summary>
        private const string TOTAL_INSTANCE = "_Total";

        #endregion

        #region Private Fields

        #endregion

        #region Properties

        /// <summary>
        /// Gets the performance counter object.
        /// </summary>
        /// <value>The performance counter.</value>
        public PerformanceCounter PCounter { get; set; }

        /// <summary>
        /// Gets the monitor type.
        /// </summary>
        /// <value>The type.</value>
        public PerfMonitorType Type
        {
            get
            {
                return GetMonitorType();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Only the specific enum values set a category and counter. Group values such as Cpu, and
        /// Generic, leave both empty, so Type and Title then report Generic.
        /// </summary>
        public PerfMonitor(PerfMonitorType monitorType)
        {
            Start(String.Empty, String.Empty, TOTAL_INSTANCE, null);
            SetPerformanceCounterType(monitorType);
            ValidateInstance();
        }

        public PerfMonitor(PerfMonitorType monitorType, string instanceName)
        {
            Start(String.Empty, String.Empty, instanceName, null);
            SetPerformanceCounterType(monitorType);
            ValidateInstance();
        }

        public PerfMonitor(PerfMonitorType monitorType, string instanceName, object objTag)
        {
            Start(String.Empty, String.Empty, instanceName, objTag);
            SetPerformanceCounterType(monitorType);
            ValidateInstance();
        }

        /// <summary>
        /// Category, counter and instance are used as given. Type later maps them back to an enum
        /// value, falling back to the group value or Generic for names it does not know.
        /// </summary>
        public PerfMonitor(string categoryName, string counterName, string instanceName)
        {
            Start(categoryName, counterName, instanceName, null);
            ValidateInstance();
        }

        public PerfMonitor(string categoryName, string counterName, string instanceName, object objTag)
        {
            Start(categoryName, counterName, instanceName, objTag);
            ValidateInstance();
        }

        #endregion

        #region Internal methods

        private void Start(string categoryName, string counterName, string instanceName, object objTag)
        {
            // The names assigned here may be overwritten by SetPerformanceCounterType and
            // ValidateInstance before the first read.
            PCounter = new PerformanceCounter();
            PCounter.InstanceName = instanceName;
            PCounter.CategoryName = categoryName;
            PCounter.CounterName = counterName;
            Tag = objTag;
        }

        private void ValidateInstance()
        {
            // Single-instance categories such as Memory have no _Total instance, and only then is
            // the default instance cleared. Any other instance name that does not exist is kept as
            // given.
            if (!PerformanceCounterCategory.InstanceExists(PCounter.InstanceName, PCounter.CategoryName))
            {
                if (PCounter.InstanceName == TOTAL_INSTANCE)
                {
                    PCounter.InstanceName = String.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the next performance monitor value.
        /// </summary>
        /// <returns>A float containing the next monitored value.</returns>
        public override float GetNextValue()
        {
            // The counter calculates rates from two samples. For counters such as % Processor
            // Time, the first call returns 0 and later calls give the value over the interval
            // since the previous call.
            LastValue = PCounter.NextValue();
            LastCheck = DateTime.Now;
            return LastValue;
        }

        public override string Title
        {
            get
            {
                // Computed on every read from the counter's current names, so changing PCounter
                // also changes Title and Category.
                return Type.ToString();
            }
        }

        /// <summary>
        /// Sets the category and counter names for each specific type; a type without a case leaves
        /// the names as they were.
        /// </summary>
        private void SetPerformanceCounterType(PerfMonitorType type)
        {
            switch (type)
            {
                case PerfMonitorType.CpuLoad:
                    PCounter.CategoryName = "Processor";
                    PCounter.CounterName = "% Processor Time";
                    break;
                case PerfMonitorType.MemoryUsage:
                    PCounter.CategoryName = "Memory";
                    PCounter.CounterName = "% Committed Bytes In Use";
                    break;
                case PerfMonitorType.DiskFreeSpace:
                    PCounter.CategoryName = "LogicalDisk";
                    PCounter.CounterName = "% Free Space";
                    break;
                case PerfMonitorType.DiskLoadTotal:
                    PCounter.CategoryName = "LogicalDisk";
                    PCounter.CounterName = "% Disk Time";
                    break;
                case PerfMonitorType.DiskLoadRead:
                    PCounter.CategoryName = "LogicalDisk";
                    PCounter.CounterName = "% Disk Read Time";
                    break;
                case PerfMonitorType.DiskLoadWrite:
                    PCounter.CategoryName = "LogicalDisk";
                    PCounter.CounterName = "% Disk Write Time";
                    break;
                case PerfMonitorType.NetworkBytesPerSecTotal:
                    PCounter.CategoryName = "Network Interface";
                    PCounter.CounterName = "Bytes Total/sec";
                    break;
                case PerfMonitorType.NetworkBytesPerSecSent:
                    PCounter.CategoryName = "Network Interface";
                    PCounter.CounterName = "Bytes Sent/sec";
                    break;
                case PerfMonitorType.NetworkBytesPerSecReceived:
                    PCounter.CategoryName = "Network Interface";
                    PCounter.CounterName = "Bytes Received/sec";
                    break;
                case PerfMonitorType.TcpConnectionsEstablished:
                    // Prefers the TCPv4 category and falls back to TCP where TCPv4 does not exist;
                    // GetMonitorType accepts either name.
                    PCounter.CategoryName = 
                        PerformanceCounterCategory.Exists("TCPv4") ? "TCPv4" : "TCP";
                    PCounter.CounterName = "Connections Established";
                    break;
            }
        }

        /// <summary>
        /// Compares lowercased names, so case differences in caller-supplied names do not matter.
        /// Processor with % Idle Time gives Cpu, and LOGICALDISK with % FREE SPACE gives
        /// DiskFreeSpace.
        /// </summary>
        private PerfMonitorType GetMonitorType()
        {
            string catNameLowered = PCounter.CategoryName.ToLower();
            string counterNameLowered = PCounter.CounterName.ToLower();

            if (catNameLowered == "processor")
            {
                if (counterNameLowered == "% processor time") return PerfMonitorType.CpuLoad; else return PerfMonitorType.Cpu;
            }

            if (catNameLowered == "memory")
            {
                if (counterNameLowered == "% committed bytes in use") return PerfMonitorType.MemoryUsage; else return PerfMonitorType.Memory;
            }

            if (catNameLowered == "logicaldisk")
            {
                if (counterNameLowered == "% free space") return PerfMonitorType.DiskFreeSpace;
                if (counterNameLowered == "% disk time") return PerfMonitorType.DiskLoadTotal;
                if (counterNameLowered == "% disk read time") return PerfMonitorType.DiskLoadRead;
                if (counterNameLowered == "% disk write time") return PerfMonitorType.DiskLoadWrite;
                return PerfMonitorType.Disk;
            }

            // Every PhysicalDisk counter maps to the Disk group value, because no specific type
            // uses that category.
            if (catNameLowered == "physicaldisk")
            {
                return PerfMonitorType.Disk;
            }

            if (catNameLowered == "network interface")
            {
                if (counterNameLowered == "bytes total/sec") return PerfMonitorType.NetworkBytesPerSecTotal;
                if (counterNameLowered == "bytes sent/sec") return PerfMonitorType.NetworkBytesPerSecSent;
                if (counterNameLowered == "bytes received/sec") return PerfMonitorType.NetworkBytesPerSecReceived;
                return PerfMonitorType.Network;
            }

            if (catNameLowered == "tcpv4" || catNameLowered == "tcp")
            {
                if (counterNameLowered == "connections established") return PerfMonitorType.TcpConnectionsEstablished;
                return PerfMonitorType.Tcp;
            }

            // Any unlisted category ends here, including the empty one left by the group-value
            // constructors.
            return PerfMonitorType.Generic;
        }

        #endregion
    }
}
