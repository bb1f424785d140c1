/*
 * Defines the monitored item kinds and alert severity levels as integer codes spaced by ten.
 */
namespace Velvetia.SimpleServerMonitor
{
    enum MonitoredItemType
    {
        Generic = 0,
        Cpu = 10,
        Memory = 20,
        Disk = 30,
        Network = 40
    }

    enum AlertSeverity
    {
        Normal = 0,
        Warning = 10,
        Critical = 20
    }
}
