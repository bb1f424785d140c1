/*
 * Base for monitors that sample one value. Each subclass implements GetNextValue, which stores the
 * reading in LastValue and its time in LastCheck. Each subclass also implements Title, from which
 * Category is derived.
 */
using System;

namespace SSM.BusinessLayer.Monitors
{
    public abstract class BaseMonitor
    {
        #region Private Fields

        private float _lastValue = default(float);
        private DateTime _lastCheck = default(DateTime);
        private object _tag = default(object);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the next performance monitor value.
        /// </summary>
        /// <returns>A float containing the next monitored value.</returns>
        public abstract float GetNextValue();

        /// <summary>
        /// Gets the last value collected.
        /// </summary>
        /// <value>The last value.</value>
        public float LastValue
        {
            get { return _lastValue; }
            set { _lastValue = value; }
        }

        public DateTime LastCheck
        {
            get { return _lastCheck; }
            set { _lastCheck = value; }
        }

        /// <summary>
        /// Caller-supplied object carried with the monitor; PerfMonitor sets it from its
        /// constructor argument.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        /// <summary>
        /// Returns Title up to its second capital letter, because the scan starts at position 1 and
        /// skips the leading capital. CpuLoad gives Cpu and DiskLoadRead gives Disk. A Title with
        /// no later capital, such as Generic, is returned whole, and so is an empty one.
        /// </summary>
        public string Category
        {
            get
            {
                string monitorString = Title;
                int position = 1;

                while (position < monitorString.Length)
                {
                    if (Char.IsUpper(monitorString, position))
                    {
                        return monitorString.Substring(0, position);
                    }

                    position++;
                }

                return monitorString;
            }
        }

        public abstract string Title { get; }

        #endregion
    }
}
