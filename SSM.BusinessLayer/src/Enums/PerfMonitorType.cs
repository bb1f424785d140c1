/*
 * Identifies performance-counter monitors. Values ending in 00 or 50 name a counter group, and the
 * values just above them name one counter in that group. PerfMonitor maps the specific values to
 * Windows counters and maps unknown counters back to their group value.
 */
using System;

namespace SSM.BusinessLayer.Enums
{
    public enum PerfMonitorType
    {
        #region Generic values

        Generic = 0,

        #endregion

        #region CPU

        Cpu = 1000,
        CpuLoad = 1001,

        #endregion

        #region Memory

        Memory = 1100,
        MemoryUsage = 1101,

        #endregion

        #region Disk

        Disk = 1200,
        DiskFreeSpace = 1201,
        DiskLoadTotal = 1220,
        DiskLoadRead = 1221,
        DiskLoadWrite = 1222,

        #endregion

        #region Network

        Network = 1300,
        NetworkBytesPerSecTotal = 1310,
        NetworkBytesPerSecSent = 1311,
        NetworkBytesPerSecReceived = 1312,

        #endregion

        #region TCP

        Tcp = 1350,
        TcpConnectionsEstablished = 1351,

        #endregion
    }
}
