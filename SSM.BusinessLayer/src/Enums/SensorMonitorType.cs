/*
 * Names the hardware sensors that SensorMonitor reads: temperatures end in 0, fans end in 1, and
 * Generic reads nothing.
 */
namespace SSM.BusinessLayer.Enums
{
    public enum SensorMonitorType
    {
        #region Generic values

        Generic = 0,

        #endregion

        #region Temperature

        CpuTemp = 100,
        CpuFan = 101,
        MotherboardTemp = 110,
        MotherboardFan = 111,
        MemoryTemp = 120,
        DiskTemp = 130

        #endregion
    }
}
