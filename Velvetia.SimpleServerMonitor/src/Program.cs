/*
 * Entry point that runs Monitor under the service control manager, with a handler that logs
 * Windows Forms thread exceptions.
 */
namespace Velvetia.SimpleServerMonitor
{
    using Velvetia.Core.Utils;
    using System.ServiceProcess;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        public static void Main()
        {
            Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException);

            ServiceBase.Run(new ServiceBase[] { new Monitor() });
        }

        public static void OnThreadException(object sender, ThreadExceptionEventArgs args)
        {
            // A failure while logging is swallowed so the handler itself never throws.
            try
            {
                ErrorManager.LogError(args.Exception, "Global exception!");
            }
            catch
            {
            }
        }
    }
}
