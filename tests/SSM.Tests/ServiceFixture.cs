using System;
using System.IO;
using System.Windows.Forms;
using Velvetia.SimpleServerMonitor;
using Velvetia.SimpleServerMonitor.Settings;
using Xunit;

namespace SSM.Tests
{
    /// <summary>
    /// The service keeps its settings in static state and finds its Settings folder beside the
    /// running exe, which under the test host is inside the SDK: tests that use it run one at a
    /// time, log into a folder of their own, and the folders they make beside the host are removed.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        internal readonly string SettingsFolder;
        internal readonly string LogFolder;
        private readonly string _hostLogFolder;
        private readonly bool _settingsExisted;
        private readonly bool _hostLogsExisted;

        public ServiceFixture()
        {
            string exeFolder = Path.GetDirectoryName(Application.ExecutablePath);
            SettingsFolder = Path.Combine(exeFolder, "Settings");
            _hostLogFolder = Path.Combine(exeFolder, "Logs");
            _settingsExisted = Directory.Exists(SettingsFolder);
            _hostLogsExisted = Directory.Exists(_hostLogFolder);
            LogFolder = Path.Combine(Path.GetTempPath(), "ssm-tests-" + Guid.NewGuid().ToString("N")) + "/";
            EmailManager.TemplatesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates") + "/";
        }

        /// <summary>
        /// Default settings, with no settings files, logging into this fixture's folder.
        /// </summary>
        internal void Reset()
        {
            Delete(SettingsFolder);
            Delete(LogFolder);
            Current.Load();
            Current.Log.Path = LogFolder;
            Current.Service.PingInterval = 60;
        }

        internal string ReadLog(string relativePath)
        {
            string path = Path.Combine(LogFolder, relativePath);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static void Delete(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        public void Dispose()
        {
            if (!_settingsExisted) Delete(SettingsFolder);
            if (!_hostLogsExisted) Delete(_hostLogFolder);
            Delete(LogFolder);
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
