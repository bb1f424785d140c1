/*
 * Holds one reading of a monitored item: its type, a load value, a severity, a title, a
 * description and when it was recorded. The collectors build these, set the severity from the
 * configured thresholds, and pass them on for logging and alert e-mails, where ToString gives a
 * pipe-separated line and the fields fill the template placeholders.
 */
namespace Velvetia.SimpleServerMonitor
{
    using System;

    internal class LogItem
    {
        private MonitoredItemType _ItemType;
        private DateTime _DateTimeRecorded;
        private int _Value;
        private AlertSeverity _Severity;
        private string _Title;
        private string _Description;
        public MonitoredItemType ItemType
        {
            get
            {
                return this._ItemType;
            }
            set
            {
                this._ItemType = value;
            }
        }

        public DateTime DateTimeRecorded
        {
            get
            {
                return this._DateTimeRecorded;
            }
            set
            {
                this._DateTimeRecorded = value;
            }
        }

        public int Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                this._Value = value;
            }
        }

        public AlertSeverity Severity
        {
            get
            {
                return this._Severity;
            }
            set
            {
                this._Severity = value;
            }
        }

        public string Title
        {
            get
            {
                return this._Title;
            }
            set
            {
                this._Title = value;
            }
        }

        public string Description
        {
            get
            {
                return this._Description;
            }
            set
            {
                this._Description = value;
            }
        }

        /// <summary>
        /// Leaves every field at its default, so DateTimeRecorded is DateTime.MinValue and Title
        /// and Description are null.
        /// </summary>
        internal LogItem()
        {
        }

        /// <summary>
        /// Title and Description stay null; only the type, the value and the local recording time
        /// are set.
        /// </summary>
        internal LogItem(MonitoredItemType newItemType, int newValue)
        {
            ItemType = newItemType;
            Value = newValue;
            DateTimeRecorded = DateTime.Now;
        }

        internal LogItem(MonitoredItemType newItemType, int newValue, string newTitle, string newDescription)
        {
            ItemType = newItemType;
            Value = newValue;
            Title = newTitle;
            Description = newDescription;
            DateTimeRecorded = DateTime.Now;
        }

        /// <summary>
        /// Joins type, time as yyyyMMdd HH:mm:ss on a 24-hour clock, value, severity name, title
        /// and description with |; a null title or description becomes an empty field, since
        /// string.Concat treats null as empty.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(new object[] { ItemType, "|", DateTimeRecorded.ToString("yyyyMMdd HH:mm:ss"), "|", Value, "|", Severity, "|", Title, "|", Description });
        }
    }
}
