/*
 * Builds an ASP.NET dashboard of this server's hardware, load, resources and uptime. On the first
 * request it fills every section, including the uptime text, an uptime report fetched from a URL,
 * and the gauge captions. On postbacks, such as the refresh timer's tick, Page_Load only resets
 * state, and the tick handler refreshes hardware info, load gauges and resource counters. Samples
 * come from PerfMonitor objects kept in the application Cache between requests, and gauges and
 * some labels are updated through startup scripts that call client-side functions and objects by
 * name. Errors become labels in an error panel that PreRender shows when any were recorded.
 */
namespace SSM.WebReports
{
    using System;
    using System.IO;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Velvetia.Core.Utils;
    using SSM.BusinessLayer.Enums;
    using SSM.BusinessLayer.Monitors;
    using Microsoft.VisualBasic.Devices;

    public class Default_aspx : Page
    {
        /* PRIVATE */

        private Computer ThisComputer;
        /// <summary>
        /// Reset to zero on each request and raised by GotError; PreRender shows PanError only when
        /// it is above zero.
        /// </summary>
        private int ErrorCount;

        /* CONTROLS */

        protected Label LblInfoProcessor;
        protected Label LblInfoMemory;
        protected Label LblInfoDisk;
        protected Label LblInfoPlatform;
        protected Label LblInfoServerName;
        protected Label LblFreeMemoryValue;
        protected Label LblTcpConnectionsValue;
        protected Label LblRunningProcessesValue;
        protected Panel PanUptimeMonitoring;
        protected Literal LitLastRestartValue;
        protected Literal LitUptimeStats;
        protected Panel PanServiceUptime;
        protected Timer TimerRefreshLoad;
        protected Panel PanError;

        // Pegadas em AppSettings

        private int RefreshInterval
        {
            // Milliseconds between timer ticks, applied to TimerRefreshLoad on every request; 2000
            // when the setting is absent.
            get { return ConfigUtil.GetConfig("SSM.WebReports.RefreshInterval", 2000); }
        }

        private string NetworkIP
        {
            // Compared with each adapter's unicast addresses to choose the adapter whose received
            // bytes feed the network gauge.
            get { return ConfigUtil.GetConfig("SSM.Network.IP"); }
        }

        private string NetworkSecondaryIP
        {
            get { return ConfigUtil.GetConfig("SSM.Network.SecondaryIP", "127.0.0.1"); }
        }

        private int NetworkSpeedCut
        {
            // Percentage trimmed from the adapter speed before it becomes the network gauge's full
            // scale.
            get { return ConfigUtil.GetConfig("SSM.Network.SpeedCut", 5); }
        }

        private int UptimeStatsCache
        {
            // Minutes until every entry written by SetCache expires, not only the uptime report,
            // so the cached PerfMonitors are also rebuilt after this time.
            get { return ConfigUtil.GetConfig("SSM.WebReports.UptimeStats.Cache", 60); }
        }

        private string UptimeStatsUrl
        {
            get { return ConfigUtil.GetConfig("SSM.WebReports.UptimeStats.Url"); }
        }

        /* EVENTS */

        protected void Page_Load(object sender, EventArgs e)
        {
            // A new Computer per request, since the page object does not outlive the request that
            // created it.
            ThisComputer = new Computer();

            ErrorCount = 0;
            TimerRefreshLoad.Interval = RefreshInterval;

            if (!Page.IsPostBack)
            {
                Page.Title = GetLocalResourceObject("LitPageTitle.Text").ToString();

                // The tick handler is called directly so gauges and labels have values before the
                // timer first fires. GetServerResources then runs again below, outside the tick's
                // try block, and uptime and the uptime report are computed only here on first
                // load.
                TimerRefreshLoad_Tick(null, null);
                GetServerUptime();
                GetServerResources();
                GetUptimeMonitoring();

                // Gauge captions come from local resources and are set once, through the client
                // objects gaugeCpu, gaugeMemory, gaugeDisk and gaugeNetwork.
                ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeCpuText", "gaugeCpu.label.setText('" + GetLocalResourceObject("GaugeCpu") + "');", true);
                ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeMemoryText", "gaugeMemory.label.setText('" + GetLocalResourceObject("GaugeMemory") + "');", true);
                ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeDiskText", "gaugeDisk.label.setText('" + GetLocalResourceObject("GaugeDisk") + "');", true);
                ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeNetworkText", "gaugeNetwork.label.setText('" + GetLocalResourceObject("GaugeNetwork") + "');", true);
            }
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // PreRender runs after the timer's Tick event on postbacks, so errors raised during
            // the tick are already counted here.
            PanError.Visible = (ErrorCount > 0);
        }

        /* METHODS */

        protected void TimerRefreshLoad_Tick(object sender, EventArgs e)
        {
            // An exception from any group stops the rest of the tick and goes to the error panel
            // instead of failing the request; if GetServerLoad throws, GetServerResources is
            // skipped for that tick.
            try
            {
                GetServerInfo();
                GetServerLoad();
                GetServerResources();
            }
            catch (Exception ex)
            {
                GotError(ex);
            }
        }

        /* SERVER INFO */

        private void GetServerInfo()
        {
            LblInfoServerName.Text = Environment.MachineName;
            GetServerInfo_Cpu();
            GetServerInfo_Memory();
            GetServerInfo_Disk();
            GetServerInfo_OS();
        }

        private void GetServerInfo_Cpu()
        {
            string strCpu = string.Empty;
            ManagementClass mgmtClass = new ManagementClass("Win32_Processor");
            ManagementObjectCollection mgmtCollection = mgmtClass.GetInstances();
            foreach (ManagementObject obj in mgmtCollection)
            {
                // Each processor instance overwrites the string, so with several instances the
                // last one returned is shown; no instances leaves it empty.
                strCpu = "(" + obj.Properties["NumberOfLogicalProcessors"].Value + "x) " + obj.Properties["Name"].Value;
                obj.Dispose();
            }
            mgmtCollection.Dispose();
            mgmtClass.Dispose();

            // Repeated spaces are collapsed until none remain, e.g. three spaces become two, then
            // one.
            while (strCpu.Contains("  "))
            {
                strCpu = strCpu.Replace("  ", " ");
            }

            LblInfoProcessor.Text = strCpu;
        }

        private void GetServerInfo_Memory()
        {
            // Bytes are divided by 1024 because GetSizeString is given kilobytes, as with the disk
            // total; 8,589,934,592 bytes becomes 8,388,608.
            long totalMemoryKb = Convert.ToInt64(ThisComputer.Info.TotalPhysicalMemory / 1024);
            LblInfoMemory.Text = IOUtil.GetSizeString(totalMemoryKb) + " " + GetLocalResourceObject("RAM");
        }

        private void GetServerInfo_Disk()
        {
            long totalDiskBytes = 0;

            var drives = DriveInfo.GetDrives();

            for (int i = 0; i < drives.Length; i++)
            {
                if (!drives[i].IsReady || drives[i].DriveType != DriveType.Fixed)
                    continue;

                // TotalSize is in bytes, so the sum is converted to KB below. Only fixed drives
                // that are ready are counted.
                totalDiskBytes += drives[i].TotalSize;
            }

            LblInfoDisk.Text = IOUtil.GetSizeString(totalDiskBytes / 1024);
        }

        private void GetServerInfo_OS()
        {
            LblInfoPlatform.Text = ThisComputer.Info.OSFullName + " " + Environment.OSVersion.ServicePack;
        }

        /* SERVER LOAD */

        private void GetServerLoad()
        {
            GetCpuLoad();
            GetMemoryLoad();
            GetDiskLoad();
            GetNetworkLoad();
        }

        private void GetCpuLoad()
        {
            // GetCache returns the monitor stored by an earlier request when there is one, so
            // successive ticks read the same monitor; the new PerfMonitor in the argument is built
            // on every call but stored only when the key is missing.
            PerfMonitor monitorCpu = GetCache("CpuMonitor", new PerfMonitor(PerfMonitorType.CpuLoad));
            int loadCpu = Convert.ToInt32(monitorCpu.GetNextValue());

            ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeCpu", "SetGaugeValue(gaugeCpu, " + loadCpu + ");", true);
        }

        private void GetMemoryLoad()
        {
            PerfMonitor monitorMemory = GetCache("MemoryMonitor", new PerfMonitor(PerfMonitorType.MemoryUsage));
            int loadMemory = Convert.ToInt32(monitorMemory.GetNextValue());

            ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeMemory", "SetGaugeValue(gaugeMemory, " + loadMemory + ");", true);
        }

        private void GetDiskLoad()
        {
            PerfMonitor monitorDisk = GetCache("DiskMonitor", new PerfMonitor(PerfMonitorType.DiskFreeSpace));
            // The monitor's free-space figure is turned into a used figure, so 35 shows as 65.
            int loadDisk = 100 - Convert.ToInt32(monitorDisk.GetNextValue());

            ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeDisk", "SetGaugeValue(gaugeDisk, " + loadDisk + ");", true);
        }

        private void GetNetworkLoad()
        {
            // With null as the default nothing is stored on a miss, so the monitor below is built
            // only when none is cached.
            PerfMonitor monitorNetwork = GetCache("NetworkMonitor", null);
            // Fallback full scale, kept when no adapter address matches either configured IP.
            long maxSpeed = 10000;

            if (monitorNetwork == null)
            {
                string networkName = string.Empty;
                string networkBackup = string.Empty;

                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++)
                {
                    // Only Ethernet and Wi-Fi adapters are examined; every other interface type is
                    // skipped.
                    if (!(interfaces[i].NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        interfaces[i].NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                        interfaces[i].NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                        interfaces[i].NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                        continue;

                    var ip = interfaces[i].GetIPProperties().UnicastAddresses;
                    for (int j = 0; j < ip.Count; j++)
                    {
                        if (ip[j].Address.ToString() == NetworkIP)
                        {
                            // A later match on NetworkIP replaces an earlier one, and its speed
                            // overrides any speed taken from a secondary match.
                            maxSpeed = interfaces[i].Speed;
                            networkName = interfaces[i].Description;
                        }
                        else if (ip[j].Address.ToString() == NetworkSecondaryIP)
                        {
                            if (string.IsNullOrEmpty(networkName)) maxSpeed = interfaces[i].Speed;
                            networkBackup = interfaces[i].Description;
                        }
                    }
                }

                // An address matching NetworkIP takes precedence, for the name and the speed, and
                // NetworkSecondaryIP is used only when no such match exists.
                if (string.IsNullOrEmpty(networkName))
                {
                    networkName = networkBackup;
                }

                // Integer arithmetic divides before multiplying: 1,000,000,000 with a cut of 5
                // gives 1,000,000,000 − 10,000,000 × 5 = 950,000,000, and the 10000 fallback
                // becomes 9500.
                maxSpeed = maxSpeed - ((maxSpeed / 100) * NetworkSpeedCut);
                // The description is rewritten into the form performance counter instance names
                // use for network adapters, where these characters are substituted.
                networkName = networkName.Replace("#", "_");
                networkName = networkName.Replace("(", "[");
                networkName = networkName.Replace(")", "]");

                // The counter instance and the scaled speed are fixed when the monitor is cached
                // and stay until the cache entry expires.
                monitorNetwork = new PerfMonitor(PerfMonitorType.NetworkBytesPerSecReceived, networkName, maxSpeed);
                SetCache("NetworkMonitor", monitorNetwork);
            }

            // Tag holds the full scale in bits per second and is filled only when empty, so a
            // cached monitor keeps its first value even though maxSpeed here is the 10000
            // fallback.
            if (monitorNetwork.Tag == null)
            {
                monitorNetwork.Tag = maxSpeed;
            }

            // Bits per second over 8 gives bytes per second, and received bytes per second over
            // that, times 100, gives a percentage: with a Tag of 950,000,000, 11,875,000 bytes/s
            // reads as 10.
            var loadNetwork = monitorNetwork.GetNextValue() / (Convert.ToInt64(monitorNetwork.Tag) / 8) * 100;

            ScriptManager.RegisterStartupScript(this, typeof(Page), "GaugeNetwork", "SetGaugeValue(gaugeNetwork, " + loadNetwork.ToString("0") + ");", true);
        }

        /* RESOURCES */

        private void GetServerResources()
        {
            GetMemoryAvailable();
            GetTcpInfo();
            GetRunningProcesses();
        }

        private void GetMemoryAvailable()
        {
            // Available memory is converted from bytes to kilobytes before formatting, like the
            // total.
            string availableMemory = IOUtil.GetSizeString(Convert.ToInt64(ThisComputer.Info.AvailablePhysicalMemory / 1024));

            LblFreeMemoryValue.Text = availableMemory;
            // The value is set on the label and also pushed by a startup script that writes it
            // into the element found by the label's ClientID.
            ScriptManager.RegisterStartupScript(this, typeof(Page), "LabelFreeMemory", "document.getElementById('" + LblFreeMemoryValue.ClientID + "').innerHTML = '" + availableMemory + "';", true);
        }

        private void GetTcpInfo()
        {
            PerfMonitor monitor = GetCache("TcpMonitor", new PerfMonitor(PerfMonitorType.TcpConnectionsEstablished));
            int tcpEstablished = Convert.ToInt32(monitor.GetNextValue());

            LblTcpConnectionsValue.Text = tcpEstablished.ToString();
            ScriptManager.RegisterStartupScript(this, typeof(Page), "LabelTcpConnections", "document.getElementById('" + LblTcpConnectionsValue.ClientID + "').innerHTML = '" + tcpEstablished + "';", true);
        }

        private void GetRunningProcesses()
        {
            // Counts the processes visible at this moment; no monitor or cache is involved.
            int runningProcesses = System.Diagnostics.Process.GetProcesses().Length;

            LblRunningProcessesValue.Text = runningProcesses.ToString();
            ScriptManager.RegisterStartupScript(this, typeof(Page), "LabelRunningProcesses", "document.getElementById('" + LblRunningProcessesValue.ClientID + "').innerHTML = '" + runningProcesses + "';", true);
        }

        /* UPTIME / STATS / CACHE */

        private void GetServerUptime()
        {
            // TickCount is a signed millisecond count that turns negative after about 24.9 days;
            // reading it as uint stretches the range to about 49.7 days before it wraps to zero.
            TimeSpan tick = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount));

            string value = string.Empty;

            // Parts are prepended smallest first, so the text reads days, hours, minutes, and
            // seconds are dropped; 90,061,000 ms is 1 day, 1 hour, 1 minute and 1 second, shown as
            // 1 day, 1 hour and 1 minute.
            if (tick.Minutes > 0)
                value = tick.Minutes + " " + GetLocalResourceObject("Minutes") + " " + value;
            if (tick.Hours > 0)
                value = tick.Hours + " " + GetLocalResourceObject("Hours") + " " + value;
            if (tick.Days > 0)
                value = tick.Days + " " + GetLocalResourceObject("Days") + " " + value;

            // With under one minute of uptime every part is zero, so a fixed resource text is used
            // instead.
            if (string.IsNullOrEmpty(value))
            {
                value = GetLocalResourceObject("FewSeconds").ToString();
            }

            LitLastRestartValue.Text = value + " " + GetLocalResourceObject("Ago");
        }

        private void GetUptimeMonitoring()
        {
            var cacheValue = GetCache("UptimeStats");
            string data = string.Empty;
            // An empty cached string counts as no entry, so an empty download is fetched again on
            // the next first load.
            if (cacheValue == null || string.IsNullOrEmpty(cacheValue.ToString()))
            {
                // A URL of five characters or fewer counts as unset, as does a missing setting.
                if ((UptimeStatsUrl ?? string.Empty).Length > 5)
                {
                    try
                    {
                        using (var webClient = new WebClient())
                        {
                            data = webClient.DownloadString(UptimeStatsUrl);
                        }
                        // Stored only after a successful download; a failure goes to GotError and
                        // leaves data empty, so nothing is cached and the next first load retries.
                        SetCache("UptimeStats", data);
                    }
                    catch (Exception ex)
                    {
                        GotError(ex);
                    }
                }
            }
            else
            {
                data = GetCache("UptimeStats").ToString();
            }

            // Without report text, PanServiceUptime is shown in place of the literal.
            if (string.IsNullOrEmpty(data))
            {
                PanServiceUptime.Visible = true;
                LitUptimeStats.Visible = false;
            }
            else
            {
                PanServiceUptime.Visible = false;
                LitUptimeStats.Visible = true;
                LitUptimeStats.Text = data;
            }
        }

        private void SetCache(string key, object value)
        {
            if (value != null)
            {
                // Cache.Add leaves an existing entry under the key in place, and expiry is
                // absolute, UptimeStatsCache minutes from now, with no sliding renewal; null
                // values are never stored.
                Cache.Add(key, value, null, DateTime.Now.AddMinutes(UptimeStatsCache), TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
            }
        }

        private object GetCache(string key)
        {
            return Cache.Get(key);
        }

        private PerfMonitor GetCache(string key, PerfMonitor monitor)
        {
            // On a hit the cached object is cast to PerfMonitor; on a miss the given monitor is
            // stored and returned, and a null monitor is returned without being stored.
            object cacheMonitor = Cache.Get(key);

            if (cacheMonitor == null)
            {
                SetCache(key, monitor);
                return monitor;
            }
            else
            {
                return (PerfMonitor)cacheMonitor;
            }
        }

        /* DEBUG METHODS */

        private void GotError(Exception ex)
        {
            // Each error adds its own label to PanError, so several errors in one request appear
            // one after another, and the count decides the panel's visibility in PreRender.
            Label label = new Label();
            label.Text = ex.Message;

            PanError.Controls.Add(label);
            ErrorCount++;
        }
    }
}
