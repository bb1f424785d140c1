using System;
using System.IO;
using System.Linq;
using System.Threading;
using Velvetia.SimpleServerMonitor;
using Velvetia.SimpleServerMonitor.Settings;
using Xunit;
using Monitor = Velvetia.SimpleServerMonitor.Monitor;

namespace SSM.Tests
{
    /// <summary>
    /// These tests share the static Current settings and DataCollector state. Keeping them in one
    /// collection stops xUnit from running them in parallel.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for each test, so every test starts from the fixture's
            // reset state.
            _fixture.Reset();
        }

        /// <summary>
        /// Calls the handlers that the service manager calls.
        /// </summary>
        private sealed class ManagedMonitor : Monitor
        {
            /// <summary>
            /// An empty argument array is passed, the same shape as a start with no parameters.
            /// </summary>
            internal void Start() { OnStart(new string[0]); }
            internal void End() { OnStop(); }
            internal void Command(int command) { OnCustomCommand(command); }
        }

        private static string Today(string type)
        {
            // The path is relative to the log folder: a folder per type, holding one file per day
            // named type-date.log.
            return type + "/" + type + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
        }

        [Fact]
        public void StartTicksReadingsIntoTheLogsAndStopFlushesThemAndSavesTheSettings()
        {
            Current.Save();
            // Cleared so that the wait below ends on a tick from this start and not on one left by
            // an earlier test.
            DataCollector.LastNetworkLogs = null;
            ManagedMonitor monitor = new ManagedMonitor();
            monitor.Start();
            try
            {
                SpinWait.SpinUntil(() => DataCollector.LastNetworkLogs != null, 20000);
                Thread.Sleep(500);
                // While the service runs, readings are cached and not written, so the file is
                // still empty at this point.
                Assert.Equal(string.Empty, _fixture.ReadLog(Today("Cpu")));
                Assert.True(monitor.CanShutdown);
                // Changed during the run. It shows up in Service.xml only if stopping the service
                // saves the settings.
                Current.Service.LoggedItemsCacheSize = 42;
            }
            finally
            {
                monitor.End();
            }

            Assert.StartsWith("Cpu|", _fixture.ReadLog(Today("Cpu")));
            Assert.StartsWith("Memory|", _fixture.ReadLog(Today("Memory")));
            Assert.StartsWith("Disk|", _fixture.ReadLog(Today("Disk")));
            Assert.Contains("<LoggedItemsCacheSize>42</LoggedItemsCacheSize>", File.ReadAllText(Path.Combine(_fixture.SettingsFolder, "Service.xml")));
        }

        [Fact]
        public void AnAlertThatLastedItsIntervalIsMailedFromATick()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                Current.Smtp.Port = smtp.Port;
                Current.Email.From = "monitor@example.org";
                Current.Email.To = "admin@example.org";
                Current.Email.Subject = "Alert on [ITEM]";
                Current.Memory.Enabled = true;
                // A load must be strictly exceeded. So -1 makes every reading a warning, and 100
                // keeps memory from ever going critical.
                Current.Memory.WarningLoad = -1;
                // An interval of 0 lets the mail go out on the first tick.
                Current.Memory.WarningInterval = 0;
                Current.Memory.CriticalLoad = 100;
                Current.Save();

                ManagedMonitor monitor = new ManagedMonitor();
                monitor.Start();
                string message;
                try
                {
                    message = smtp.WaitFor("Subject: Alert on Memory", 20000);
                }
                finally
                {
                    monitor.End();
                }

                Assert.NotNull(message);
                Assert.Contains("From: monitor@example.org", message);
                Assert.Contains("To: admin@example.org", message);
                Assert.Contains("<h3>Memory: RAM</h3>", message);
                Assert.DoesNotContain("[[", message);
            }
        }

        [Fact]
        public void AlertsWaitForTheirIntervalAndThenAnotherOneAndAreNotSentWhenTheirCategoryIsOff()
        {
            LogItemCollection logs = new LogItemCollection();
            logs.Add(new LogItem(MonitoredItemType.Cpu, 80, "Interval CPU", "2000MHz") { Severity = AlertSeverity.Warning });
            using (SmtpListener smtp = new SmtpListener())
            {
                Current.Smtp.Port = smtp.Port;
                Current.Email.From = "monitor@example.org";
                Current.Email.To = "admin@example.org";
                DateTime raised = DateTime.Now.AddSeconds(-10);

                // Only 10 of the 60 seconds have passed, so nothing is sent and the raised time
                // comes back unchanged.
                Assert.Equal(raised, Monitor.SendAlerts(logs, raised, 60, true));
                // False means the category is off. No mail is sent even though the 5-second
                // interval is over.
                Assert.Equal(raised, Monitor.SendAlerts(logs, raised, 5, false));
                // Waits one second to show that neither call sent anything.
                Assert.Null(smtp.WaitFor("Interval CPU", 1000));

                DateTime before = DateTime.Now;
                // A sent alert returns the current time, so the next alert waits a full interval
                // again.
                Assert.InRange(Monitor.SendAlerts(logs, raised, 5, true), before, DateTime.Now);
                Assert.NotNull(smtp.WaitFor("Interval CPU", 20000));
            }
        }

        [Fact]
        public void AFailedSendIsLoggedAndTheNextWaitsAnInterval()
        {
            LogItemCollection logs = new LogItemCollection();
            logs.Add(new LogItem(MonitoredItemType.Disk, 95, "/", "1/20 free") { Severity = AlertSeverity.Critical });
            Current.Email.From = "monitor@example.org";
            Current.Email.To = "admin@example.org";
            using (SmtpListener closed = new SmtpListener())
            {
                // The listener is disposed at once, so a send to this port is refused.
                Current.Smtp.Port = closed.Port;
            }

            // A failed send still returns about now, so the retry also waits an interval.
            Assert.True(Monitor.SendAlerts(logs, DateTime.Now.AddMinutes(-1), 30, true) > DateTime.Now.AddSeconds(-5));
            // The error is polled for because it may be written after SendAlerts returns.
            Assert.True(SpinWait.SpinUntil(() => _fixture.ReadLog("Errors.log").Contains("Could not send the alert e-mail."), 20000));
        }

        [Fact]
        public void CustomCommand150ReloadsTheSettingsFiles()
        {
            Current.Service.PingInterval = 7;
            Current.Save();
            // This value is never saved. The reload must replace it with the saved 7.
            Current.Service.PingInterval = 99;

            new ManagedMonitor().Command((int)CustomServiceCommand.LoadConfiguration);

            Assert.Equal(7, Current.Service.PingInterval);
        }

        [Fact]
        public void SettingsSurviveASaveAndALoad()
        {
            Current.Service.PingInterval = 12;
            Current.Smtp.Host = "mail.example.org";
            Current.Smtp.Ssl = true;
            Current.Email.Subject = "[ITEM] is busy";
            Current.Network.WarningInterval = 33;
            Current.Save();
            // The sections are set to null to show that Load rebuilds them from the files.
            Current.Service = null;
            Current.Network = null;

            Current.Load();

            Assert.Equal(12, Current.Service.PingInterval);
            Assert.Equal("mail.example.org", Current.Smtp.Host);
            Assert.True(Current.Smtp.Ssl);
            Assert.Equal("[ITEM] is busy", Current.Email.Subject);
            Assert.Equal(33, Current.Network.WarningInterval);
            // Log.Path must come back as the fixture's folder after a round trip.
            Assert.Equal(_fixture.LogFolder, Current.Log.Path);
        }

        [Fact]
        public void ASettingsFileThatFailsToLoadKeepsItsDefaultsAndIsLogged()
        {
            Current.Cpu.WarningLoad = 5;
            Current.Save();
            // Truncated XML, so this one file fails to load.
            File.WriteAllText(Path.Combine(_fixture.SettingsFolder, "Cpu.xml"), "<UsageAlertSettings><WarningLoad>");

            Current.Load();

            // 70 is the default. The failed file falls back to it, not to the 5 saved earlier.
            Assert.Equal(70, Current.Cpu.WarningLoad);
            Assert.Contains("Could not load Cpu settings from serialized file.", _fixture.ReadLog("Errors.log"));
        }

        [Fact]
        public void GetAlertsReturnsWarningsAndTheFirstOfEachCriticalItem()
        {
            LogItem normal = new LogItem(MonitoredItemType.Disk, 10, "/", "") { Severity = AlertSeverity.Normal };
            LogItem earlierWarning = new LogItem(MonitoredItemType.Cpu, 80, "CPU0", "") { Severity = AlertSeverity.Warning };
            LogItem critical = new LogItem(MonitoredItemType.Cpu, 99, "CPU0", "") { Severity = AlertSeverity.Critical };
            LogItem laterWarning = new LogItem(MonitoredItemType.Cpu, 80, "CPU0", "") { Severity = AlertSeverity.Warning };
            LogItem otherType = new LogItem(MonitoredItemType.Disk, 80, "CPU0", "") { Severity = AlertSeverity.Warning };
            LogItemCollection logs = new LogItemCollection { normal, earlierWarning, critical, laterWarning, otherType };

            Assert.Equal(new[] { earlierWarning, critical, otherType }, logs.GetAlerts().ToArray());
            Assert.Equal(5, logs.Count);
        }

        [Fact]
        public void ARaisedTimeIsWhenTheSpellBegan()
        {
            Current.Memory.WarningLoad = -1;
            Current.Memory.CriticalLoad = 100;
            DateTime before = DateTime.Now;
            DataCollector.GetMemory();
            DateTime began = DataCollector.RaisedMemoryWarning;
            // The start of a warning spell may be set at or before the first reading that raises
            // it.
            Assert.InRange(began, before.AddYears(-1), DateTime.Now);

            Thread.Sleep(20);
            DataCollector.GetMemory();
            // While the warning lasts, the start time is left as it was.
            Assert.Equal(began, DataCollector.RaisedMemoryWarning);

            Current.Memory.WarningLoad = 100;
            DataCollector.GetMemory();
            // Once no warning is raised, the time is pushed far into the future.
            Assert.True(DataCollector.RaisedMemoryWarning > DateTime.Now.AddYears(1));

            Current.Memory.WarningLoad = -1;
            before = DateTime.Now;
            DataCollector.GetMemory();
            // A new spell starts at the current reading.
            Assert.InRange(DataCollector.RaisedMemoryWarning, before, DateTime.Now);
        }

        [Fact]
        public void SeveritiesNeedAReadingStrictlyAboveTheLoad()
        {
            // Disks are matched by title because the order of later readings is not relied on.
            LogItem first = DataCollector.GetDisk()[0];
            Func<AlertSeverity> severity = () => DataCollector.GetDisk().First(i => i.Title == first.Title).Severity;

            Current.Disk.WarningLoad = first.Value;
            Current.Disk.CriticalLoad = first.Value;
            // A reading equal to the load is not above it, so the item stays Normal.
            Assert.Equal(AlertSeverity.Normal, severity());

            Current.Disk.WarningLoad = first.Value - 1;
            Assert.Equal(AlertSeverity.Warning, severity());

            Current.Disk.CriticalLoad = first.Value - 1;
            Assert.Equal(AlertSeverity.Critical, severity());
        }

        [Fact]
        public void ANetworkReadingIsTheLoadSinceTheAdaptersLastReading()
        {
            // The first call sets each adapter's baseline. The reading after a second is a
            // percentage of 0 to 100.
            DataCollector.GetNetwork();
            Thread.Sleep(1000);

            Assert.All(DataCollector.GetNetwork(), item => Assert.InRange(item.Value, 0, 100));
        }

        [Fact]
        public void CleanupDeletesLogsOlderThanKeepDays()
        {
            Current.Log.KeepDays = 7;
            // Both files are written now, so their age can only come from the date in the file
            // name. 8 days is past the 7-day limit and 6 days is not.
            string old = Path.Combine(_fixture.LogFolder, "Cpu", "Cpu-" + DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd") + ".log");
            string kept = Path.Combine(_fixture.LogFolder, "Cpu", "Cpu-" + DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd") + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "Cpu|old");
            File.WriteAllText(kept, "Cpu|kept");

            LogManager.Cleanup();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
        }
    }
}
