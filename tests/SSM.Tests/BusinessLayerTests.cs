using System;
using System.IO;
using System.Linq;
using System.Threading;
using SSM.BusinessLayer;
using SSM.BusinessLayer.Enums;
using SSM.BusinessLayer.Monitors;
using Xunit;

namespace SSM.Tests
{
    public class BusinessLayerTests
    {
        [Theory]
        [InlineData(PerfMonitorType.CpuLoad, "Processor", "% Processor Time")]
        [InlineData(PerfMonitorType.MemoryUsage, "Memory", "% Committed Bytes In Use")]
        [InlineData(PerfMonitorType.DiskFreeSpace, "LogicalDisk", "% Free Space")]
        [InlineData(PerfMonitorType.DiskLoadTotal, "LogicalDisk", "% Disk Time")]
        [InlineData(PerfMonitorType.DiskLoadRead, "LogicalDisk", "% Disk Read Time")]
        [InlineData(PerfMonitorType.DiskLoadWrite, "LogicalDisk", "% Disk Write Time")]
        [InlineData(PerfMonitorType.NetworkBytesPerSecTotal, "Network Interface", "Bytes Total/sec")]
        [InlineData(PerfMonitorType.NetworkBytesPerSecSent, "Network Interface", "Bytes Sent/sec")]
        [InlineData(PerfMonitorType.NetworkBytesPerSecReceived, "Network Interface", "Bytes Received/sec")]
        public void ATypeMapsToItsCounterAndBack(PerfMonitorType type, string category, string counter)
        {
            // Each type must name one fixed counter, and Title is the enum member's name as
            // written.
            PerfMonitor monitor = new PerfMonitor(type);

            Assert.Equal(category, monitor.PCounter.CategoryName);
            Assert.Equal(counter, monitor.PCounter.CounterName);
            Assert.Equal(type, monitor.Type);
            Assert.Equal(type.ToString(), monitor.Title);
        }

        [Fact]
        public void TcpConnectionsMapToTheTcpCategoryThisMachineHas()
        {
            PerfMonitor monitor = new PerfMonitor(PerfMonitorType.TcpConnectionsEstablished);

            // The TCP category is named differently on different machines, so either name is
            // accepted.
            Assert.Contains(monitor.PCounter.CategoryName, new[] { "TCPv4", "TCP" });
            Assert.Equal(PerfMonitorType.TcpConnectionsEstablished, monitor.Type);
        }

        [Theory]
        [InlineData("PROCESSOR", "% processor time", PerfMonitorType.CpuLoad)]
        [InlineData("Processor", "Interrupts/sec", PerfMonitorType.Cpu)]
        [InlineData("Memory", "Available MBytes", PerfMonitorType.Memory)]
        [InlineData("LogicalDisk", "Free Megabytes", PerfMonitorType.Disk)]
        [InlineData("PhysicalDisk", "% Disk Time", PerfMonitorType.Disk)]
        [InlineData("Network Interface", "Packets/sec", PerfMonitorType.Network)]
        [InlineData("TCP", "Connections Established", PerfMonitorType.TcpConnectionsEstablished)]
        [InlineData("TCPv4", "Segments/sec", PerfMonitorType.Tcp)]
        [InlineData("System", "Processes", PerfMonitorType.Generic)]
        public void NamesGivenDirectlyMapToTheirTypeFamilyOrGeneric(string category, string counter, PerfMonitorType type)
        {
            // Names match regardless of case. A counter not listed for a known category gives that
            // category's family type, and an unknown category gives Generic.
            Assert.Equal(type, new PerfMonitor(category, counter, string.Empty).Type);
        }

        [Fact]
        public void CategoryCutsTheTitleAtItsSecondCapital()
        {
            // "DiskLoadRead" is cut before "Load" to give "Disk". A title with no second capital,
            // such as "Generic", is kept whole.
            Assert.Equal("Disk", new PerfMonitor(PerfMonitorType.DiskLoadRead).Category);
            Assert.Equal("Motherboard", new SensorMonitor(SensorMonitorType.MotherboardTemp).Category);
            Assert.Equal("Generic", new SensorMonitor(SensorMonitorType.Generic).Category);
        }

        [Fact]
        public void ACpuReadingSetsLastValueAndLastCheck()
        {
            PerfMonitor monitor = new PerfMonitor(PerfMonitorType.CpuLoad);
            // This first reading is thrown away because a rate counter needs two samples. The
            // sleep gives the second sample an interval to measure.
            monitor.GetNextValue();
            Thread.Sleep(200);
            // Taken after the sleep, so LastCheck has to be set by the second call itself.
            DateTime before = DateTime.Now;

            float value = monitor.GetNextValue();

            Assert.InRange(value, 0, 100);
            Assert.Equal(value, monitor.LastValue);
            Assert.InRange(monitor.LastCheck, before, DateTime.Now);
        }

        [Fact]
        public void ASensorReadsThisMachinesFirstProbeOrZero()
        {
            // The zones are sorted in ordinal order so the first one is the same on every run.
            // With no thermal folder, the sensor is expected to read 0.
            string zone = Directory.Exists("/sys/class/thermal") ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").OrderBy(z => z, StringComparer.Ordinal).FirstOrDefault() : null;
            // The probe's text is divided by 100 and truncated, so "45678" gives 456.
            float expected = zone == null ? 0 : (int)(double.Parse(File.ReadAllText(Path.Combine(zone, "temp"))) / 100);
            SensorMonitor monitor = new SensorMonitor(SensorMonitorType.CpuTemp);

            // A precision of 0 compares the values rounded to whole numbers.
            Assert.Equal(expected, monitor.GetNextValue(), 0);
            // A second reading must match LastValue, so the probe has to hold steady to the whole
            // number.
            Assert.Equal(monitor.LastValue, monitor.GetNextValue(), 0);
            Assert.Equal(0, new SensorMonitor(SensorMonitorType.Generic).GetNextValue());
        }

        [Fact]
        public void GetAlertsKeepsWarningsAndTheFirstOfEachCriticalTitle()
        {
            SensorMonitor cpu = new SensorMonitor(SensorMonitorType.CpuTemp);
            SensorMonitor disk = new SensorMonitor(SensorMonitorType.DiskTemp);
            SensorMonitor memory = new SensorMonitor(SensorMonitorType.MemoryTemp);
            LogItem earlierWarning = new LogItem(cpu) { Severity = AlertSeverity.Warning };
            LogItem critical = new LogItem(cpu) { Severity = AlertSeverity.Critical };
            LogItem otherWarning = new LogItem(memory) { Severity = AlertSeverity.Warning };
            LogItemCollection items = new LogItemCollection
            {
                earlierWarning,
                new LogItem(disk) { Severity = AlertSeverity.Normal },
                critical,
                new LogItem(cpu) { Severity = AlertSeverity.Warning },
                new LogItem(cpu) { Severity = AlertSeverity.Critical },
                otherWarning
            };

            // Normal items are dropped. After the first Critical for a title, later items with
            // that title are dropped too, warnings included. Order is kept.
            Assert.Equal(new[] { earlierWarning, critical, otherWarning }, items.GetAlerts().ToArray());
        }

        [Fact]
        public void ALogItemPrintsTitleTimeValueAndSeverity()
        {
            SensorMonitor monitor = new SensorMonitor(SensorMonitorType.CpuFan) { LastValue = 1200, LastCheck = new DateTime(2024, 1, 2, 3, 4, 5) };

            // The format is Title|yyyyMMdd time|value|severity, with the time fields zero-padded.
            Assert.Equal("CpuFan|20240102 03:04:05|1200|Critical", new LogItem(monitor) { Severity = AlertSeverity.Critical }.ToString());
        }
    }
}
