/*
 * Gathers CPU, memory, disk and network load readings, rates each against the thresholds in
 * Current, and builds and sends the alert e-mails. DataCollector.Run calls the four collectors in
 * turn. Each collector builds a LogItemCollection, marks items Warning or Critical, and updates
 * its category's raised-since times through CheckRaisedAlert. Run then stores the collections in
 * the Last properties and appends them to LogManager. Monitor later reads those times and
 * collections, and when an alert is due it queues EmailManager.SendAsync with the output of
 * LogItemCollection.GetAlerts, which fills HTML templates from disk and sends one message per
 * item.
 */
namespace Velvetia.SimpleServerMonitor
{
    using Velvetia.Core.Utils;
    using Velvetia.SimpleServerMonitor.Settings;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Management;
    using System.Net.Mail;
    using System.Net.NetworkInformation;
    using System.Text;

    internal class DataCollector
    {
        /// <summary>
        /// These eight fields hold the start of the current warning or critical spell per category
        /// as kept by CheckRaisedAlert, or the time of the last e-mail once SendAlerts has replaced
        /// it. They hold a far-future sentinel when the state is not raised, and DateTime.MinValue
        /// before the first reading.
        /// </summary>
        private static DateTime _RaisedCpuWarning;
        private static DateTime _RaisedCpuCritical;
        private static DateTime _RaisedMemoryWarning;
        private static DateTime _RaisedMemoryCritical;
        private static DateTime _RaisedDiskWarning;
        private static DateTime _RaisedDiskCritical;
        private static DateTime _RaisedNetworkWarning;
        private static DateTime _RaisedNetworkCritical;
        /// <summary>
        /// Readings from the latest Run, which Monitor reads to pick the items to e-mail.
        /// </summary>
        private static LogItemCollection _LastCpuLogs;
        private static LogItemCollection _LastMemoryLogs;
        private static LogItemCollection _LastDiskLogs;
        private static LogItemCollection _LastNetworkLogs;
        /// <summary>
        /// Each adapter's bytes received and sent, and the time in ticks, at its last reading.
        /// </summary>
        private static readonly Dictionary<string, long[]> _LastNetworkBytes = new Dictionary<string, long[]>();
        /// <summary>
        /// Used by GetMemory for the physical memory totals.
        /// </summary>
        private static readonly Microsoft.VisualBasic.Devices.Computer ThisComputer = new Microsoft.VisualBasic.Devices.Computer();

        /// <summary>
        /// Reads each processor that WMI's Win32_Processor class reports, one item each.
        /// LoadPercentage is the value, the trimmed processor name is the title, and the clock
        /// speed plus MHz is the description.
        /// </summary>
        internal static LogItemCollection GetCpu()
        {
            bool cpuWarning = false;
            bool cpuCritical = false;
            LogItemCollection cpuLoadValue = new LogItemCollection();
            ManagementObjectSearcher cpuSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            // The results and the searcher are disposed in the finally block, so the WMI objects
            // are released even if reading a property throws.
            ManagementObjectCollection cpuResults = cpuSearcher.Get();
            try
            {
                foreach (ManagementObject queryObj in cpuResults)
                {
                    int value = Convert.ToInt32(queryObj.Properties["LoadPercentage"].Value);
                    string title = queryObj.Properties["Name"].Value.ToString().Trim();
                    string description = queryObj.Properties["CurrentClockSpeed"].Value.ToString();
                    LogItem logItem = new LogItem(MonitoredItemType.Cpu, value, title, description + "MHz");
                    // Warning is checked before critical, so the later check wins. With loads 70
                    // and 95, a value of 96 is Critical, 71 is Warning, and 70 is neither and
                    // keeps the enum's default severity.
                    if (logItem.Value > Current.Cpu.WarningLoad)
                    {
                        logItem.Severity = AlertSeverity.Warning;
                    }
                    if (logItem.Value > Current.Cpu.CriticalLoad)
                    {
                        logItem.Severity = AlertSeverity.Critical;
                    }
                    cpuLoadValue.Add(logItem);
                    // A single Warning or Critical processor is enough to raise the whole
                    // category.
                    if (logItem.Severity == AlertSeverity.Warning)
                    {
                        cpuWarning = true;
                    }
                    if (logItem.Severity == AlertSeverity.Critical)
                    {
                        cpuCritical = true;
                    }
                }
            }
            finally
            {
                cpuResults.Dispose();
                cpuSearcher.Dispose();
            }
            // Both times are updated on every call, so a tick without the condition resets that
            // spell to the sentinel.
            RaisedCpuWarning = CheckRaisedAlert(cpuWarning, RaisedCpuWarning);
            RaisedCpuCritical = CheckRaisedAlert(cpuCritical, RaisedCpuCritical);
            return cpuLoadValue;
        }

        /// <summary>
        /// When raised, this returns the time the current spell began: the stored time while the
        /// spell lasts, or the current time when the stored one is the default value (MinValue) or
        /// the not-raised sentinel. When not raised, it returns that sentinel, one year before
        /// DateTime.MaxValue, so adding up to 365 days to it stays in range.
        /// </summary>
        private static DateTime CheckRaisedAlert(bool raised, DateTime lastRaised)
        {
            if (raised)
            {
                // Any stored time later than now, not only the sentinel, also restarts the spell
                // at the current time.
                if (lastRaised == DateTime.MinValue || DateTime.Now < lastRaised)
                {
                    return DateTime.Now;
                }
                return lastRaised;
            }
            return DateTime.MaxValue.AddDays(-365);
        }

        /// <summary>
        /// Only drives that are ready and fixed are read, so removable, network and optical drives
        /// and empty slots are skipped.
        /// </summary>
        internal static LogItemCollection GetDisk()
        {
            bool diskWarning = false;
            bool diskCritical = false;
            LogItemCollection diskLoadValue = new LogItemCollection();
            DriveInfo[] myDrives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in myDrives)
            {
                if (drive.IsReady && (drive.DriveType == DriveType.Fixed))
                {
                    // Integer division truncates the free percentage and so rounds the used
                    // percentage up. For 123 free of 500, 100*123/500 gives 24, so the value is 76
                    // rather than 75.4.
                    int value = Convert.ToInt32(100L - ((100L * drive.AvailableFreeSpace) / drive.TotalSize));
                    string title = drive.Name;
                    // Sizes are shown in KiB, free space first.
                    string description = (drive.AvailableFreeSpace / 1024L) + "/" + (drive.TotalSize / 1024L) + " free";
                    LogItem logItem = new LogItem(MonitoredItemType.Disk, value, title, description);
                    if (logItem.Value > Current.Disk.WarningLoad)
                    {
                        logItem.Severity = AlertSeverity.Warning;
                    }
                    if (logItem.Value > Current.Disk.CriticalLoad)
                    {
                        logItem.Severity = AlertSeverity.Critical;
                    }
                    // Every qualifying drive is added whatever its severity, so the logs cover all
                    // readings and GetAlerts later keeps only the flagged ones.
                    diskLoadValue.Add(logItem);
                    if (logItem.Severity == AlertSeverity.Warning)
                    {
                        diskWarning = true;
                    }
                    if (logItem.Severity == AlertSeverity.Critical)
                    {
                        diskCritical = true;
                    }
                }
            }
            RaisedDiskWarning = CheckRaisedAlert(diskWarning, RaisedDiskWarning);
            RaisedDiskCritical = CheckRaisedAlert(diskCritical, RaisedDiskCritical);
            return diskLoadValue;
        }

        /// <summary>
        /// Yields one item titled RAM, using the same used-percent formula as GetDisk on total and
        /// available physical memory, with sizes in KiB and available first.
        /// </summary>
        internal static LogItemCollection GetMemory()
        {
            LogItemCollection memLoadValue = new LogItemCollection();
            long Total = Convert.ToInt64(ThisComputer.Info.TotalPhysicalMemory);
            long Avail = Convert.ToInt64(ThisComputer.Info.AvailablePhysicalMemory);
            int value = Convert.ToInt32(100L - ((100L * Avail) / Total));
            string title = "RAM";
            string description = (Avail / 1024L) + "/" + (Total / 1024L) + " free";
            LogItem logItem = new LogItem(MonitoredItemType.Memory, value, title, description);
            if (logItem.Value > Current.Memory.WarningLoad)
            {
                logItem.Severity = AlertSeverity.Warning;
            }
            if (logItem.Value > Current.Memory.CriticalLoad)
            {
                logItem.Severity = AlertSeverity.Critical;
            }
            memLoadValue.Add(logItem);
            // Unlike the loop-based collectors, this sets both flags directly from the one item.
            bool memWarning = logItem.Severity == AlertSeverity.Warning;
            bool memCritical = logItem.Severity == AlertSeverity.Critical;
            RaisedMemoryWarning = CheckRaisedAlert(memWarning, RaisedMemoryWarning);
            RaisedMemoryCritical = CheckRaisedAlert(memCritical, RaisedMemoryCritical);
            return memLoadValue;
        }

        /// <summary>
        /// Reads only adapters whose type is Ethernet. Each adapter gives two items, inbound then
        /// outbound, both titled with the adapter name.
        /// </summary>
        internal static LogItemCollection GetNetwork()
        {
            bool networkWarning = false;
            bool networkCritical = false;
            LogItemCollection networkLoadValue = new LogItemCollection();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in interfaces)
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    IPv4InterfaceStatistics stats = adapter.GetIPv4Statistics();
                    // The byte counters are running totals, so the load is the bytes moved since
                    // the adapter's last reading over the bytes its speed, in bits per second,
                    // could move in that time. Example: a speed of 1000000000 over 8 seconds with
                    // 500000000 bytes received gives 50. The first reading, or an adapter with no
                    // speed, gives 0.
                    long[] current = new long[] { stats.BytesReceived, stats.BytesSent, DateTime.Now.Ticks };
                    long[] last;
                    if (!_LastNetworkBytes.TryGetValue(adapter.Id, out last))
                    {
                        last = current;
                    }
                    // The reading is stored before the load is worked out, so the next call
                    // measures from this one; entries are never removed, even for adapters that
                    // disappear.
                    _LastNetworkBytes[adapter.Id] = current;
                    double bandwidth = adapter.Speed / 8.0 * TimeSpan.FromTicks(current[2] - last[2]).TotalSeconds;
                    double inValue = bandwidth > 0 ? ((current[0] - last[0]) / bandwidth) * 100 : 0;
                    double outValue = bandwidth > 0 ? ((current[1] - last[1]) / bandwidth) * 100 : 0;
                    // The description shows the running byte total, not the bytes moved since the
                    // last reading, and Convert.ToInt32 rounds the percentage to the nearest whole
                    // number.
                    LogItem logItemIn = new LogItem(MonitoredItemType.Network, Convert.ToInt32(inValue), adapter.Name, "In " + stats.BytesReceived + " received");
                    if (logItemIn.Value > Current.Network.WarningLoad)
                    {
                        logItemIn.Severity = AlertSeverity.Warning;
                    }
                    if (logItemIn.Value > Current.Network.CriticalLoad)
                    {
                        logItemIn.Severity = AlertSeverity.Critical;
                    }
                    networkLoadValue.Add(logItemIn);
                    LogItem logItemOut = new LogItem(MonitoredItemType.Network, Convert.ToInt32(outValue), adapter.Name, "Out " + stats.BytesSent + " sent");
                    if (logItemOut.Value > Current.Network.WarningLoad)
                    {
                        logItemOut.Severity = AlertSeverity.Warning;
                    }
                    if (logItemOut.Value > Current.Network.CriticalLoad)
                    {
                        logItemOut.Severity = AlertSeverity.Critical;
                    }
                    networkLoadValue.Add(logItemOut);
                    // In and out share the category flags, so either direction alone raises the
                    // category.
                    if (logItemIn.Severity == AlertSeverity.Warning)
                    {
                        networkWarning = true;
                    }
                    if (logItemIn.Severity == AlertSeverity.Critical)
                    {
                        networkCritical = true;
                    }
                    if (logItemOut.Severity == AlertSeverity.Warning)
                    {
                        networkWarning = true;
                    }
                    if (logItemOut.Severity == AlertSeverity.Critical)
                    {
                        networkCritical = true;
                    }
                }
            }            
            // With no Ethernet adapter both flags stay false, and both times go to the sentinel.
            RaisedNetworkWarning = CheckRaisedAlert(networkWarning, RaisedNetworkWarning);
            RaisedNetworkCritical = CheckRaisedAlert(networkCritical, RaisedNetworkCritical);
            return networkLoadValue;
        }

        /// <summary>
        /// The collectors run in a fixed order, and each updates its own raised times before the
        /// next runs. The logs are appended only after all four succeed, so an exception in any
        /// collector leaves the Last properties partly refreshed and appends nothing that tick.
        /// </summary>
        internal static void Run()
        {
            LastCpuLogs = GetCpu();
            LastMemoryLogs = GetMemory();
            LastDiskLogs = GetDisk();
            LastNetworkLogs = GetNetwork();
            LogManager.Append(LastCpuLogs);
            LogManager.Append(LastMemoryLogs);
            LogManager.Append(LastDiskLogs);
            LogManager.Append(LastNetworkLogs);
        }

        internal static DateTime RaisedCpuWarning
        {
            get
            {
                return _RaisedCpuWarning;
            }
            set
            {
                _RaisedCpuWarning = value;
            }
        }

        internal static DateTime RaisedCpuCritical
        {
            get
            {
                return _RaisedCpuCritical;
            }
            set
            {
                _RaisedCpuCritical = value;
            }
        }

        internal static DateTime RaisedMemoryWarning
        {
            get
            {
                return _RaisedMemoryWarning;
            }
            set
            {
                _RaisedMemoryWarning = value;
            }
        }

        internal static DateTime RaisedMemoryCritical
        {
            get
            {
                return _RaisedMemoryCritical;
            }
            set
            {
                _RaisedMemoryCritical = value;
            }
        }

        internal static DateTime RaisedDiskWarning
        {
            get
            {
                return _RaisedDiskWarning;
            }
            set
            {
                _RaisedDiskWarning = value;
            }
        }

        internal static DateTime RaisedDiskCritical
        {
            get
            {
                return _RaisedDiskCritical;
            }
            set
            {
                _RaisedDiskCritical = value;
            }
        }

        internal static DateTime RaisedNetworkWarning
        {
            get
            {
                return _RaisedNetworkWarning;
            }
            set
            {
                _RaisedNetworkWarning = value;
            }
        }

        internal static DateTime RaisedNetworkCritical
        {
            get
            {
                return _RaisedNetworkCritical;
            }
            set
            {
                _RaisedNetworkCritical = value;
            }
        }

        internal static LogItemCollection LastCpuLogs
        {
            get
            {
                return _LastCpuLogs;
            }
            set
            {
                _LastCpuLogs = value;
            }
        }

        internal static LogItemCollection LastMemoryLogs
        {
            get
            {
                return _LastMemoryLogs;
            }
            set
            {
                _LastMemoryLogs = value;
            }
        }

        internal static LogItemCollection LastDiskLogs
        {
            get
            {
                return _LastDiskLogs;
            }
            set
            {
                _LastDiskLogs = value;
            }
        }

        internal static LogItemCollection LastNetworkLogs
        {
            get
            {
                return _LastNetworkLogs;
            }
            set
            {
                _LastNetworkLogs = value;
            }
        }
    }

    /// <summary>
    /// Builds alert e-mails from HTML templates and sends them through MailUtil with the SMTP
    /// settings in Current.
    /// </summary>
    internal class EmailManager
    {
        /// <summary>
        /// Defaults to a Templates folder beside the running executable, with a trailing backslash,
        /// because file names are appended to it directly.
        /// </summary>
        private static string _TemplatesPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Templates\\";
        internal static string TemplatesPath
        {
            get
            {
                return _TemplatesPath;
            }
            set
            {
                _TemplatesPath = value;
            }
        }

        /// <summary>
        /// Reads BaseTemplate.htm and puts the file named after the item type, such as Disk.htm, in
        /// place of [[CONTENTS]].
        /// </summary>
        private static MailMessage LoadTemplate(MonitoredItemType itemType)
        {
            MailMessage message = LoadTemplate();
            string file = IOUtil.ReadFile(TemplatesPath + itemType + ".htm");
            message.Body = ReplaceKeyword(message.Body, "CONTENTS", file);
            return message;
        }

        private static MailMessage LoadTemplate()
        {
            MailMessage message = new MailMessage();
            message.BodyEncoding = Encoding.UTF8;
            message.Body = IOUtil.ReadFile(TemplatesPath + "BaseTemplate.htm");
            return message;
        }

        /// <summary>
        /// Placeholders are replaced after the type template is merged in, so they can appear in
        /// either file.
        /// </summary>
        private static MailMessage GetMessage(LogItem item)
        {
            MailMessage message = LoadTemplate(item.ItemType);
            message.Body = ReplaceKeywords(message.Body, item);
            message.IsBodyHtml = true;
            message.From = new MailAddress(Current.Email.From);
            message.To.Add(Current.Email.To);
            message.Subject = Current.Email.Subject.Replace("[ITEM]", item.ItemType.ToString());
            return message;
        }

        /// <summary>
        /// Keywords are the type name in upper case plus a suffix, so a Cpu item fills
        /// [[CPU_LOAD]], [[CPU_TITLE]], [[CPU_DESCRIPTION]] and [[CPU_DATETIMERECORDED]]. The time
        /// uses the current culture's general short date and time pattern "g".
        /// </summary>
        private static string ReplaceKeywords(string text, LogItem item)
        {
            text = ReplaceKeyword(text, item.ItemType.ToString().ToUpper() + "_LOAD", item.Value.ToString());
            text = ReplaceKeyword(text, item.ItemType.ToString().ToUpper() + "_TITLE", item.Title);
            text = ReplaceKeyword(text, item.ItemType.ToString().ToUpper() + "_DESCRIPTION", item.Description);
            text = ReplaceKeyword(text, item.ItemType.ToString().ToUpper() + "_DATETIMERECORDED", item.DateTimeRecorded.ToString("g"));
            return text;
        }

        private static string ReplaceKeyword(string text, string keyword, string value)
        {
            // Matching is exact and case-sensitive on the text inside the double square brackets.
            return text.Replace("[[" + keyword + "]]", value);
        }

        /// <summary>
        /// Takes object to match WaitCallback, so the state given to ThreadPool.QueueUserWorkItem
        /// has to be a LogItemCollection.
        /// </summary>
        internal static void SendAsync(object items)
        {
            // This runs on its own thread, so a failure is logged here and never ends the service.
            try
            {
                Send((LogItemCollection)items);
            }
            catch (Exception ex)
            {
                try
                {
                    ErrorManager.LogError(ex, "Could not send the alert e-mail.");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends one message per item, in order; if one fails, the exception ends the loop, and
        /// later items in that batch are not sent.
        /// </summary>
        internal static void Send(LogItemCollection items)
        {
            foreach (LogItem item in items)
            {
                MailMessage message = GetMessage(item);
                MailUtil.Send(message, Current.Smtp.Host, Current.Smtp.Port, Current.Smtp.Ssl, Current.Smtp.User, Current.Smtp.Password);
            }
        }
    }

    /// <summary>
    /// List of readings used both as a collector's output and as the batch handed to EmailManager.
    /// </summary>
    internal class LogItemCollection : Collection<LogItem>
    {
        /// <summary>
        /// Appends in order. Passing the collection itself throws, because adding during the
        /// foreach invalidates its enumerator.
        /// </summary>
        internal void AddRange(LogItemCollection items)
        {
            foreach (LogItem item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// This works on a copy and returns only the Critical and Warning items. After a Critical
        /// item, every later entry with the same type and title is dropped.
        /// </summary>
        internal LogItemCollection GetAlerts()
        {
            LogItemCollection alerts = new LogItemCollection();
            LogItemCollection allItems = new LogItemCollection();
            foreach (LogItem item in this)
            {
                allItems.Add(item);
            }
            // For a network batch of In Critical then Out Warning for one adapter, only the In
            // item is kept, because the Out item shares its type and title and comes later. A
            // Warning entry placed before a Critical one with the same key is kept.
            for (int i = 0; i < allItems.Count; i++)
            {
                if (allItems[i].Severity == AlertSeverity.Critical)
                {
                    alerts.Add(allItems[i]);
                    for (int j = i + 1; j < allItems.Count; j++)
                    {
                        if ((allItems[i].ItemType == allItems[j].ItemType) && (allItems[i].Title == allItems[j].Title))
                        {
                            allItems.RemoveAt(j);
                            // Stepping back keeps j on the entry that shifted into the removed
                            // slot.
                            j--;
                        }
                    }
                }
                // Removals only touch positions after i, so this is still the same item, and a
                // Critical item never matches here.
                if (allItems[i].Severity == AlertSeverity.Warning)
                {
                    alerts.Add(allItems[i]);
                }
            }
            return alerts;
        }
    }
}
