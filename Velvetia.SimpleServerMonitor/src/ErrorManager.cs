/*
 * Appends error reports to an Errors.log file under the configured log path. The two-argument
 * overload forwards to the three-argument one with a null context. Each entry is built in order: a
 * blank line, then a timestamp and description, the exception message, the stack trace, an
 * optional context line and a dashed separator.
 */
using System;
using System.Text;

using Velvetia.Core.Utils;
using Velvetia.SimpleServerMonitor.Settings;

namespace Velvetia.SimpleServerMonitor
{
    class ErrorManager
    {
        /// <summary>
        /// Logs a specified error to disk.
        /// </summary>
        /// <param name="ex">Exception.</param>
        /// <param name="description">Description of the error.</param>
        internal static void LogError(Exception ex, string description)
        {
            LogError(ex, description, null);
        }

        /// <summary>
        /// Logs a specified error to disk.
        /// </summary>
        /// <param name="ex">Exception.</param>
        /// <param name="description">Description of the error.</param>
        /// <param name="obj">Contextual object.</param>
        internal static void LogError(Exception ex, string description, object obj)
        {
            // Current.Log must already be assigned, or reading Path throws. Path is joined without
            // a separator, so it must end in one, as the default ...\Logs\ does.
            string filename = Current.Log.Path + "Errors.log";

            StringBuilder message = new StringBuilder();
            message.Append(Environment.NewLine);
            message.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ");
            message.Append(description);
            message.Append(Environment.NewLine);
            message.Append("Message: " + ex.Message);
            message.Append(Environment.NewLine);
            message.Append("Stack trace: " + ex.StackTrace);
            message.Append(Environment.NewLine);
            if (obj != null)
            {
                // The context is turned into text through string concatenation, so a LogItem or a
                // file path shows as its ToString output.
                message.Append("Context: " + obj);
                message.Append(Environment.NewLine);
            }
            message.Append("------------------------------------------------------------------------------");
            message.Append(Environment.NewLine);

            IOUtil.WriteFile(filename, message.ToString(), true);
        }
    }
}
