/*
 * Plain serializable containers for the settings the service reads through Current: log options,
 * the SMTP server and credentials, per-category alert thresholds and intervals, the timer ping
 * interval, and the e-mail addresses and subject. They do no checking of their own, and the rules
 * noted below come from how Monitor, DataCollector and EmailManager use the values.
 */
namespace Velvetia.SimpleServerMonitor.Settings
{
    using System;

    [Serializable]
    public class LogSettings
    {
        private string _Path;
        private int _KeepDays;
        public string Path
        {
            get
            {
                return this._Path;
            }
            set
            {
                this._Path = value;
            }
        }

        public int KeepDays
        {
            get
            {
                return this._KeepDays;
            }
            set
            {
                this._KeepDays = value;
            }
        }
    }

    /// <summary>
    /// Passed field by field to MailUtil.Send for each alert e-mail, in the order Host, Port, Ssl,
    /// User, Password.
    /// </summary>
    [Serializable]
    public class SmtpSettings
    {
        private string _Host;
        private int _Port;
        private bool _Ssl;
        private string _User;
        private string _Password;
        public string Host
        {
            get
            {
                return this._Host;
            }
            set
            {
                this._Host = value;
            }
        }

        public int Port
        {
            get
            {
                return this._Port;
            }
            set
            {
                this._Port = value;
            }
        }

        public bool Ssl
        {
            get
            {
                return this._Ssl;
            }
            set
            {
                this._Ssl = value;
            }
        }

        public string User
        {
            get
            {
                return this._User;
            }
            set
            {
                this._User = value;
            }
        }
        public string Password
        {
            get
            {
                return this._Password;
            }
            set
            {
                this._Password = value;
            }
        }
    }

    /// <summary>
    /// Used once per category as Current.Cpu, Current.Memory, Current.Disk and Current.Network.
    /// Loads are percentages compared with a strict greater-than, and the critical check runs after
    /// the warning one. With WarningLoad 80 and CriticalLoad 90, a reading of 85 is Warning, 95 is
    /// Critical and 80 is neither.
    /// </summary>
    [Serializable]
    public class UsageAlertSettings
    {
        /// <summary>
        /// Gates only the e-mails in SendAlerts; readings are still taken, logged and given
        /// severities when this is false.
        /// </summary>
        private bool _Enabled;
        private int _CriticalLoad;
        /// <summary>
        /// Seconds a critical spell must last before the first e-mail, and between repeats while it
        /// lasts.
        /// </summary>
        private int _CriticalInterval;
        private int _WarningLoad;
        /// <summary>
        /// Same as CriticalInterval, for warning spells.
        /// </summary>
        private int _WarningInterval;
        public bool Enabled
        {
            get
            {
                return this._Enabled;
            }
            set
            {
                this._Enabled = value;
            }
        }

        public int CriticalLoad
        {
            get
            {
                return this._CriticalLoad;
            }
            set
            {
                this._CriticalLoad = value;
            }
        }

        public int CriticalInterval
        {
            get
            {
                return this._CriticalInterval;
            }
            set
            {
                this._CriticalInterval = value;
            }
        }

        public int WarningLoad
        {
            get
            {
                return this._WarningLoad;
            }
            set
            {
                this._WarningLoad = value;
            }
        }

        public int WarningInterval
        {
            get
            {
                return this._WarningInterval;
            }
            set
            {
                this._WarningInterval = value;
            }
        }
    }

    [Serializable]
    public class ServiceSettings
    {
        /// <summary>
        /// Seconds between timer ticks, multiplied by 1000 when the timer starts; with 0 the timer
        /// fires only once, since a zero period turns off repeats.
        /// </summary>
        private int _PingInterval;
        private int _LoggedItemsCacheSize;
        private bool _LowThreadPriority;
        public int PingInterval
        {
            get
            {
                return this._PingInterval;
            }
            set
            {
                this._PingInterval = value;
            }
        }

        public int LoggedItemsCacheSize
        {
            get
            {
                return this._LoggedItemsCacheSize;
            }
            set
            {
                this._LoggedItemsCacheSize = value;
            }
        }

        public bool LowThreadPriority
        {
            get
            {
                return this._LowThreadPriority;
            }
            set
            {
                this._LowThreadPriority = value;
            }
        }
    }

    [Serializable]
    public class EmailSettings
    {
        /// <summary>
        /// Parsed into a MailAddress for each message, so a value that is not a valid address makes
        /// building the message throw a FormatException.
        /// </summary>
        private string _From;
        /// <summary>
        /// Added with MailAddressCollection.Add(string), which also accepts several addresses
        /// separated by commas.
        /// </summary>
        private string _To;
        /// <summary>
        /// Any [ITEM] in the subject is replaced by the item type name, so "Alert: [ITEM]" becomes
        /// "Alert: Disk".
        /// </summary>
        private string _Subject;
        public string From
        {
            get
            {
                return this._From;
            }
            set
            {
                this._From = value;
            }
        }

        public string To
        {
            get
            {
                return this._To;
            }
            set
            {
                this._To = value;
            }
        }

        public string Subject
        {
            get
            {
                return this._Subject;
            }
            set
            {
                this._Subject = value;
            }
        }
    }
}
