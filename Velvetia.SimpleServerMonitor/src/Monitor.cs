/*
 * Runs as a Windows service that samples server load on a timer and e-mails alerts. OnStart loads
 * the settings in Current and starts the timer. Pause, stop and shutdown dispose the timer, flush
 * LogManager and save the settings, and continue starts the timer again. Each tick calls
 * DataCollector.Run, which refreshes the latest readings and the static raised-since times. It
 * then passes each category's warning and critical times through SendAlerts and writes the results
 * back, so the next tick sees when the last e-mail went.
 */
namespace Velvetia.SimpleServerMonitor
{
    using Velvetia.Core.Utils;
    using Velvetia.SimpleServerMonitor.Settings;
    using System;
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Threading;

    public class Monitor : ServiceBase
    {
        private IContainer components = null;
        private Timer serviceTimer;

        public Monitor()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This is the same name that ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            base.CanPauseAndContinue = true;
            base.CanShutdown = true;
            base.ServiceName = "SSM";
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            this.StartTimer();
        }

        /// <summary>
        /// Only LoadConfiguration is acted on, and other command numbers are ignored. The timer
        /// period is read only in StartTimer, so a reloaded PingInterval applies the next time the
        /// timer starts.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            if (command == (int)CustomServiceCommand.LoadConfiguration)
            {
                Current.Load();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            this.StopTimer();
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();
            this.StopTimer();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            Current.Load();
            this.StartTimer();
        }

        protected override void OnStop()
        {
            base.OnStop();
            this.StopTimer();
        }

        /// <summary>
        /// Any exception is logged here rather than escaping the timer callback, where it would end
        /// the process; a failure in one collector skips the rest of that tick, including every
        /// alert check.
        /// </summary>
        private void serviceTimer_DoWork(object sender)
        {
            try
            {
                // Run must come first, because it sets the raised times that the SendAlerts calls
                // below read and replace.
                DataCollector.Run();
                // Warning and critical are timed separately, but both pass the whole category's
                // logs, so either e-mail batch holds every warning and critical item that
                // GetAlerts keeps.
                DataCollector.RaisedCpuWarning = SendAlerts(DataCollector.LastCpuLogs, DataCollector.RaisedCpuWarning, Current.Cpu.WarningInterval, Current.Cpu.Enabled);
                DataCollector.RaisedCpuCritical = SendAlerts(DataCollector.LastCpuLogs, DataCollector.RaisedCpuCritical, Current.Cpu.CriticalInterval, Current.Cpu.Enabled);
                DataCollector.RaisedMemoryWarning = SendAlerts(DataCollector.LastMemoryLogs, DataCollector.RaisedMemoryWarning, Current.Memory.WarningInterval, Current.Memory.Enabled);
                DataCollector.RaisedMemoryCritical = SendAlerts(DataCollector.LastMemoryLogs, DataCollector.RaisedMemoryCritical, Current.Memory.CriticalInterval, Current.Memory.Enabled);
                DataCollector.RaisedDiskWarning = SendAlerts(DataCollector.LastDiskLogs, DataCollector.RaisedDiskWarning, Current.Disk.WarningInterval, Current.Disk.Enabled);
                DataCollector.RaisedDiskCritical = SendAlerts(DataCollector.LastDiskLogs, DataCollector.RaisedDiskCritical, Current.Disk.CriticalInterval, Current.Disk.Enabled);
                DataCollector.RaisedNetworkWarning = SendAlerts(DataCollector.LastNetworkLogs, DataCollector.RaisedNetworkWarning, Current.Network.WarningInterval, Current.Network.Enabled);
                DataCollector.RaisedNetworkCritical = SendAlerts(DataCollector.LastNetworkLogs, DataCollector.RaisedNetworkCritical, Current.Network.CriticalInterval, Current.Network.Enabled);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Error inside the Timer DoWork.");
            }
        }

        /// <summary>
        /// Once a state raised at the given time has lasted the interval in seconds, the alerts are
        /// e-mailed on a pool thread and the time returned is now, so while the state lasts the
        /// next e-mail waits another interval. Otherwise, or when the category's alerts are not
        /// enabled, the raised time is returned as it is.
        /// </summary>
        internal static DateTime SendAlerts(LogItemCollection logs, DateTime raised, int interval, bool enabled)
        {
            // Example: a state raised at T with interval 60 and a 10-second ping sends nothing
            // from T+10 to T+50. It sends at T+60 and returns T+60, so the next send is at T+120.
            // The not-raised sentinel lies far in the future and never passes this test, while an
            // interval of 0 or less sends on the first raised tick.
            if (!enabled || DateTime.Now < raised.AddSeconds(interval))
            {
                return raised;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(EmailManager.SendAsync), logs.GetAlerts());
            return DateTime.Now;
        }

        private void StartTimer()
        {
            // A due time of 0 runs the first tick at once. The period is PingInterval seconds in
            // milliseconds, so 30 gives 30000, and each tick runs on a thread-pool thread.
            this.serviceTimer = new Timer(new TimerCallback(this.serviceTimer_DoWork), null, 0, Current.Service.PingInterval * 1000);
        }

        /// <summary>
        /// With no timer it still flushes the logs and saves the settings.
        /// </summary>
        private void StopTimer()
        {
            if (this.serviceTimer != null)
            {
                this.serviceTimer.Dispose();
            }
            this.serviceTimer = null;
            LogManager.Flush();
            Current.Save();
        }
    }
}
