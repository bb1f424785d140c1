using System;
using System.Threading;
using SSM.BusinessLayer.Enums;
using SSM.BusinessLayer.Monitors;

namespace SSM.BusinessLayer.Example
{
    /// <summary>
    /// Reads the CPU load and a temperature, wraps the readings in log items with severities, and
    /// prints them and the collection's alerts.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            PerfMonitor cpu = new PerfMonitor(PerfMonitorType.CpuLoad);
            SensorMonitor temperature = new SensorMonitor(SensorMonitorType.CpuTemp);
            LogItemCollection items = new LogItemCollection();

            // The first reading of a rate counter is 0, so it is taken once and a second later
            // again.
            cpu.GetNextValue();
            Thread.Sleep(1000);
            items.Add(new LogItem(cpu) { Severity = GetSeverity(cpu.GetNextValue(), 50, 90) });
            // Temperatures read in tenths of a degree: warn above 60 °C, critical above 80 °C.
            items.Add(new LogItem(temperature) { Severity = GetSeverity(temperature.GetNextValue(), 600, 800) });

            foreach (LogItem item in items)
            {
                Console.WriteLine(item);
            }

            LogItemCollection alerts = items.GetAlerts();
            Console.WriteLine("Alerts: " + alerts.Count);
            foreach (LogItem alert in alerts)
            {
                Console.WriteLine(alert);
            }
        }

        private static AlertSeverity GetSeverity(float value, float warningLoad, float criticalLoad)
        {
            if (value > criticalLoad) return AlertSeverity.Critical;
            if (value > warningLoad) return AlertSeverity.Warning;
            return AlertSeverity.Normal;
        }
    }
}
