using System;
using System.Management;
using SSM.BusinessLayer.Enums;

namespace SSM.BusinessLayer.Monitors
{
    /// <summary>
    /// Monitor for temperature and fan sensors, read through a WMI query chosen by sensor type.
    /// </summary>
    public class SensorMonitor : BaseMonitor
    {
        #region Properties

        /// <summary>
        /// Gets or sets the WMI searcher used to read the sensor.
        /// </summary>
        /// <value>The WMI searcher.</value>
        public ManagementObjectSearcher WmiSearcher { get; set; }

        public SensorMonitorType Type { get; set; }

        #endregion

        #region Constructors

        public SensorMonitor(SensorMonitorType monitorType)
        {
            Start(monitorType);
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Temperature types share one probe query and fan types share another, so Type is what
        /// tells monitors of the same class apart.
        /// </summary>
        private void Start(SensorMonitorType monitorType)
        {
            string wmiQuery = string.Empty;
            // Generic matches no case and leaves the query empty.
            switch (monitorType)
            {
                case SensorMonitorType.CpuTemp:
                case SensorMonitorType.MotherboardTemp:
                case SensorMonitorType.MemoryTemp:
                case SensorMonitorType.DiskTemp:
                    wmiQuery = "SELECT * FROM Win32_TemperatureProbe";
                    break;
                case SensorMonitorType.CpuFan:
                case SensorMonitorType.MotherboardFan:
                    wmiQuery = "SELECT * FROM Win32_Fan";
                    break;
            }

            WmiSearcher = new ManagementObjectSearcher(wmiQuery);
            Type = monitorType;
        }

        /// <summary>
        /// Same bookkeeping as the performance monitor: value and time are stored before being
        /// returned.
        /// </summary>
        public override float GetNextValue()
        {
            LastValue = GetWmiObjectValue();
            LastCheck = DateTime.Now;
            return LastValue;
        }

        /// <summary>
        /// The enum name, which is also what Category and alert de-duplication key on.
        /// </summary>
        public override string Title
        {
            get
            {
                return Type.ToString();
            }
        }

        /// <summary>
        /// Reads the first object the query finds: DesiredSpeed for the fan types and
        /// CurrentReading for the temperature types. Generic has no query and reads 0, as does a
        /// query that finds no object.
        /// </summary>
        private float GetWmiObjectValue()
        {
            float value = default(float);

            if (Type == SensorMonitorType.Generic)
            {
                return value;
            }

            string property = (Type == SensorMonitorType.CpuFan || Type == SensorMonitorType.MotherboardFan) ? "DesiredSpeed" : "CurrentReading";
            foreach (ManagementObject sensor in WmiSearcher.Get())
            {
                value = Convert.ToSingle(sensor.Properties[property].Value);
                break;
            }

            return value;
        }

        #endregion
    }
}
