using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Velvetia.Core.Utils;
using Velvetia.SimpleServerMonitor.Settings;

namespace Velvetia.SimpleServerMonitor
{
    /// <summary>
    /// Buffers readings in memory and writes them to daily files per item type, pruning old files
    /// at most about once a day.
    /// </summary>
    class LogManager
    {
        /// <summary>
        /// Contains the log items, in-memory, as they are added and flushed to disk.
        /// </summary>
        private static LogItemCollection LoggedItems = new LogItemCollection();
        /// <summary>
        /// Stores the value of the last clean up operation.
        /// </summary>
        private static DateTime LastCleanUp = DateTime.MinValue;

        /// <summary>
        /// Appends a collection of log items to the in-memory collection.
        /// </summary>
        /// <param name="items">Log items to be logged.</param>
        internal static void Append(LogItemCollection items)
        {
            // The buffer is a shared static list with no locking, so Append and Flush are meant to
            // run on one thread.
            LoggedItems.AddRange(items);

            // Flush if list has more than 50 items
            if (LoggedItems.Count > 50)
            {
                // The count is checked only after the whole batch is added, so one flush can write
                // more than 51 items.
                Flush();
            }
        }

        /// <summary>
        /// Flushes the contents of the in-memory log collection to disk.
        /// </summary>
        internal static void Flush()
        {
            // Items are written one at a time, each opening the file again, in the order they were
            // added.
            for (int i = 0; i < LoggedItems.Count; i++) { Write(LoggedItems[i]); }

            // Clean up if needed
            if (DateTime.Now > LastCleanUp.AddDays(1))
            {
                // Since LastCleanUp starts at MinValue, the first flush always runs a clean up.
                Cleanup();
            }

            // Reset the collection
            LoggedItems = new LogItemCollection();
        }

        /// <summary>
        /// Writes the specified log item to disk.
        /// </summary>
        /// <param name="item">Log item.</param>
        private static void Write(LogItem item)
        {
            // For example, a Cpu item recorded on 2024-03-05 goes to
            // "<LogPath>Cpu\Cpu-2024-03-05.log", which is the name format Cleanup parses back.
            string filename = Current.Log.Path + item.ItemType + "\\" + item.ItemType + "-" + item.DateTimeRecorded.ToString("yyyy-MM-dd") + ".log";

            string message = item + Environment.NewLine;
            try
            {
                IOUtil.WriteFile(filename, message, true);
            }
            catch // On error, retry in case file was busy
            {
                // The single retry after 100 ms is aimed at a file held open for a moment by
                // another writer. A second failure is logged and the item is dropped.
                System.Threading.Thread.Sleep(100);
                try
                {
                    IOUtil.WriteFile(filename, message, true);
                }
                catch (Exception ex)
                {
                    ErrorManager.LogError(ex, "Could not save log file to disk.", item);
                }
            }
        }

        /// <summary>
        /// Deletes the log files which are more than the keep days period.
        /// </summary>
        internal static void Cleanup()
        {
            string[] folders = Directory.GetDirectories(Current.Log.Path);

            // Cycle through the directories, checking if any of the subdirectories are too old
            for (int d = 0; d < folders.Length; d++)
            {
                string[] files = Directory.GetFiles(folders[d]);

                for (int f = 0; f < files.Length; f++)
                {
                    string file = Path.GetFileNameWithoutExtension(files[f]);
                    // The date starts after the first hyphen, so a type name containing a hyphen
                    // would break the parse.
                    int datePosition = file.IndexOf("-") + 1;
                    try
                    {
                        // Fetch the date part from the beginning of the string
                        file = file.Substring(datePosition, file.Length - datePosition);

                        // A file counts as expired only once its whole day, up to 23:59:59, is
                        // more than KeepDays old. With KeepDays 7, a file dated the 1st is deleted
                        // from the 9th at 00:00 onward.
                        if (DateTime.Now.AddDays(-Current.Log.KeepDays) > Convert.ToDateTime(file + " 23:59:59"))
                        {
                            File.Delete(files[f]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Files whose names do not parse as a date, such as Errors.log in a
                        // subfolder, also land here and are left in place.
                        ErrorManager.LogError(ex, "Could not delete log file during clean up.", files[f]);
                    }
                }
            }

            // This runs even if some deletions failed, so the next attempt waits another day.
            LastCleanUp = DateTime.Now;
        }
    }
}
