/*
 * Pairs a monitor with the severity given to its latest reading. ToString renders it as one
 * pipe-separated log line.
 */
using SSM.BusinessLayer.Enums;
using SSM.BusinessLayer.Monitors;

namespace SSM.BusinessLayer
{
    public class LogItem
    {
        #region Properties

        public AlertSeverity Severity { get; set; }
        public BaseMonitor MonitoredItem { get; set; }

        #endregion

        #region Constructors

        public LogItem()
        {
        }

        public LogItem(BaseMonitor newItem)
        {
            MonitoredItem = newItem;
        }

        #endregion

        /// <summary>
        /// Joins Title, LastCheck as yyyyMMdd HH:mm:ss, LastValue and the Severity name with pipes.
        /// It needs MonitoredItem set, and Severity stays Normal unless it is assigned.
        /// </summary>
        public override string ToString()
        {
            return MonitoredItem.Title + "|" +
                MonitoredItem.LastCheck.ToString("yyyyMMdd HH:mm:ss") + "|" +
                MonitoredItem.LastValue + "|" +
                Severity;
        }

    }
}
