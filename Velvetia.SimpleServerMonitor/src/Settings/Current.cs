/*
 * Holds the application's settings as static sections and moves them between memory and XML files
 * in a Settings folder beside the executable. Load first fills every section with defaults and
 * creates the per-item log folders. It then replaces each section whose file exists with its
 * deserialized copy. A section whose file is missing or fails to deserialize keeps its default,
 * and the failure is written through ErrorManager. Save writes each section to its own file
 * independently. Each Load builds new section objects, so a reference kept to an old section won't
 * see reloaded values.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Velvetia.Core.Utils;

namespace Velvetia.SimpleServerMonitor.Settings
{
    /// <summary>
    /// Settings for the application
    /// </summary>
    public class Current
    {
        #region Private Fields
        /// <summary>
        /// Gets the path to the settings directory.
        /// </summary>
        private static string SettingsPath { get { return Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings\\";} }
        /// <summary>
        /// Backing fields stay null until Load or a setter assigns them, and ErrorManager and
        /// LogManager read Log.Path directly.
        /// </summary>
        private static ServiceSettings _Service;
        private static LogSettings _Log;
        private static SmtpSettings _Smtp;
        private static EmailSettings _Email;
        /// <summary>
        /// The four usage sections share one type, each with its own thresholds and its own XML
        /// file.
        /// </summary>
        private static UsageAlertSettings _Cpu;
        private static UsageAlertSettings _Memory;
        private static UsageAlertSettings _Disk;
        private static UsageAlertSettings _Network;
        #endregion

        #region Public Properties
        /// <summary>
        /// Service settings.
        /// </summary>
        public static ServiceSettings Service { get { return _Service; } set { _Service = value; } }
        /// <summary>
        /// Log settings.
        /// </summary>
        public static LogSettings Log { get { return _Log; } set { _Log = value; } }
        /// <summary>
        /// Smtp settings.
        /// </summary>
        public static SmtpSettings Smtp { get { return _Smtp; } set { _Smtp = value; } }
        /// <summary>
        /// Email settings.
        /// </summary>
        public static EmailSettings Email { get { return _Email; } set { _Email = value; } }
        /// <summary>
        /// Cpu settings.
        /// </summary>
        public static UsageAlertSettings Cpu { get { return _Cpu; } set { _Cpu = value; } }
        /// <summary>
        /// Memory settings.
        /// </summary>
        public static UsageAlertSettings Memory { get { return _Memory; } set { _Memory = value; } }
        /// <summary>
        /// Disk settings.
        /// </summary>
        public static UsageAlertSettings Disk { get { return _Disk; } set { _Disk = value; } }
        /// <summary>
        /// Network settings.
        /// </summary>
        public static UsageAlertSettings Network { get { return _Network; } set { _Network = value; } }
        #endregion

        #region Disk I/O
        /// <summary>
        /// Creates the required log folders.
        /// </summary>
        private static void CreateLogFolders()
        {
            // Check if the specific log directories exist
            if (!Directory.Exists(Current.Log.Path + "Cpu")) Directory.CreateDirectory(Current.Log.Path + "Cpu");
            // LogManager.Write builds paths as Path + ItemType + "\", and Cleanup scans every
            // subfolder, so these folder names have to match the ItemType text the log items
            // produce.
            if (!Directory.Exists(Current.Log.Path + "Memory")) Directory.CreateDirectory(Current.Log.Path + "Memory");
            if (!Directory.Exists(Current.Log.Path + "Disk")) Directory.CreateDirectory(Current.Log.Path + "Disk");
            if (!Directory.Exists(Current.Log.Path + "Network")) Directory.CreateDirectory(Current.Log.Path + "Network");
        }

        /// <summary>
        /// Loads the default values.
        /// </summary>
        private static void LoadDefaults()
        {
            // These values apply whenever a section's XML file is missing or cannot be
            // deserialized.
            Current.Service = new ServiceSettings();
            Current.Service.PingInterval = 5;
            Current.Service.LowThreadPriority = false;

            Current.Log = new LogSettings();
            // The trailing backslash matters because every log path appends a name directly, for
            // example ...\Logs\ + "Errors.log".
            Current.Log.Path = Path.GetDirectoryName(Application.ExecutablePath) + "\\Logs\\";
            Current.Log.KeepDays = 7;

            Current.Smtp = new SmtpSettings();
            // By default mail goes to the loopback address on port 25, with empty credentials and
            // no SSL.
            Current.Smtp.Host = "127.0.0.1";
            Current.Smtp.Port = 25;
            Current.Smtp.User = string.Empty;
            Current.Smtp.Password = string.Empty;
            Current.Smtp.Ssl = false;

            Current.Email = new EmailSettings();
            Current.Email.From = string.Empty;
            Current.Email.To = string.Empty;
            // Subject keeps the literal "[ITEM]" text. Nothing in this class replaces it.
            Current.Email.Subject = "Server alert! [ITEM]";

            Current.Cpu = new UsageAlertSettings();
            // Warning thresholds sit below the critical ones, for example 70 against 95 for the
            // CPU section.
            Current.Cpu.CriticalLoad = 95;
            Current.Cpu.CriticalInterval = 30;
            Current.Cpu.WarningLoad = 70;
            Current.Cpu.WarningInterval = 180;

            Current.Memory = new UsageAlertSettings();
            Current.Memory.CriticalLoad = 90;
            Current.Memory.CriticalInterval = 10;
            Current.Memory.WarningLoad = 70;
            Current.Memory.WarningInterval = 120;

            // Disk sets only the two load thresholds. Its interval properties keep whatever
            // UsageAlertSettings gives them on construction.
            Current.Disk = new UsageAlertSettings();
            Current.Disk.CriticalLoad = 90;
            Current.Disk.WarningLoad = 70;

            Current.Network = new UsageAlertSettings();
            Current.Network.CriticalLoad = 95;
            Current.Network.CriticalInterval = 60;
            Current.Network.WarningLoad = 70;
            Current.Network.WarningInterval = 180;

            // This runs before Log.xml is read, so the Cpu, Memory, Disk and Network folders are
            // created under the default log path, not under a path loaded from file.
            CreateLogFolders();
        }

        /// <summary>
        /// Loads the serialized application settings from disk.
        /// </summary>
        public static void Load()
        {
            // Load the default values
            LoadDefaults();

            // Fetch the serialized files from disk
            try
            {
                // Each section loads in its own try. A malformed Cpu.xml then leaves only Cpu at
                // its defaults, for example CriticalLoad 95, while Memory.xml and the rest still
                // load.
                if (File.Exists(SettingsPath + "Service.xml"))
                    Current.Service = (ServiceSettings)SerializationUtil.Deserialize(SettingsPath + "Service.xml", typeof(ServiceSettings));
            }
            catch (Exception ex)
            {
                // ErrorManager writes under Current.Log.Path, and LoadDefaults has already set
                // that path, so this logging works before Log.xml is read.
                ErrorManager.LogError(ex, "Could not load Service settings from serialized file.");
            }

            try
            {
                // A successfully loaded Log.xml replaces the default path. From then on, error and
                // item logs are written wherever it points.
                if (File.Exists(SettingsPath + "Log.xml"))
                    Current.Log = (LogSettings)SerializationUtil.Deserialize(SettingsPath + "Log.xml", typeof(LogSettings));
            }
            catch (Exception ex)
            {
                // On failure, Log keeps the default path, so this error lands under the
                // executable's Logs folder.
                ErrorManager.LogError(ex, "Could not load Log settings from serialized file.");
            }

            try
            {
                if (File.Exists(SettingsPath + "Smtp.xml"))
                    Current.Smtp = (SmtpSettings)SerializationUtil.Deserialize(SettingsPath + "Smtp.xml", typeof(SmtpSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Smtp settings from serialized file.");
            }

            try
            {
                if (File.Exists(SettingsPath + "Email.xml"))
                    Current.Email = (EmailSettings)SerializationUtil.Deserialize(SettingsPath + "Email.xml", typeof(EmailSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Email settings from serialized file.");
            }

            try
            {
                // Cpu, Memory, Disk and Network are all deserialized as UsageAlertSettings. The
                // file name alone decides which section a file fills.
                if (File.Exists(SettingsPath + "Cpu.xml"))
                    Current.Cpu = (UsageAlertSettings)SerializationUtil.Deserialize(SettingsPath + "Cpu.xml", typeof(UsageAlertSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Cpu settings from serialized file.");
            }

            try
            {
                if (File.Exists(SettingsPath + "Memory.xml"))
                    Current.Memory = (UsageAlertSettings)SerializationUtil.Deserialize(SettingsPath + "Memory.xml", typeof(UsageAlertSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Memory settings from serialized file.");
            }

            try
            {
                if (File.Exists(SettingsPath + "Disk.xml"))
                    Current.Disk = (UsageAlertSettings)SerializationUtil.Deserialize(SettingsPath + "Disk.xml", typeof(UsageAlertSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Disk settings from serialized file.");
            }

            try
            {
                // The Network section loads last. Its failure, like any other, only logs and
                // leaves Load returning normally.
                if (File.Exists(SettingsPath + "Network.xml"))
                    Current.Network = (UsageAlertSettings)SerializationUtil.Deserialize(SettingsPath + "Network.xml", typeof(UsageAlertSettings));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Could not load Network settings from serialized file.");
            }
        }

        /// <summary>
        /// Saves the serialized application settings to disk.
        /// </summary>
        public static void Save()
        {
            // Each section is saved in its own try. A failure writing one file, such as
            // Service.xml, still lets the remaining seven be written.
            try
            {
                // The whole file is rebuilt from the current in-memory section. Changes made
                // through the setters reach disk only when Save runs.
                IOUtil.WriteFile(SettingsPath + "Service.xml", SerializationUtil.Serialize(Current.Service));
            }
            catch (Exception ex)
            {
                // Errors are only logged. Save returns nothing, so a caller cannot tell from it
                // whether any file was written.
                ErrorManager.LogError(ex, "Couldn't serialize Service settings to disk.");
            }

            try
            {
                // The log section is saved like the others. Its path is the one ErrorManager uses
                // when this write fails.
                IOUtil.WriteFile(SettingsPath + "Log.xml", SerializationUtil.Serialize(Current.Log));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Log settings to disk.");
            }

            try
            {
                IOUtil.WriteFile(SettingsPath + "Smtp.xml", SerializationUtil.Serialize(Current.Smtp));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Smtp settings to disk.");
            }

            try
            {
                IOUtil.WriteFile(SettingsPath + "Email.xml", SerializationUtil.Serialize(Current.Email));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Email settings to disk.");
            }

            try
            {
                // The usage sections are written to separate files even though they share one
                // type, matching the names Load looks for.
                IOUtil.WriteFile(SettingsPath + "Cpu.xml", SerializationUtil.Serialize(Current.Cpu));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Cpu settings to disk.");
            }

            try
            {
                IOUtil.WriteFile(SettingsPath + "Memory.xml", SerializationUtil.Serialize(Current.Memory));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Memory settings to disk.");
            }

            try
            {
                IOUtil.WriteFile(SettingsPath + "Disk.xml", SerializationUtil.Serialize(Current.Disk));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Disk settings to disk.");
            }

            try
            {
                // Sections are written in the same order Load reads them. No file depends on
                // another, so the order has no effect on the result.
                IOUtil.WriteFile(SettingsPath + "Network.xml", SerializationUtil.Serialize(Current.Network));
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ex, "Couldn't serialize Network settings to disk.");
            }
        }
        #endregion
    }
}
