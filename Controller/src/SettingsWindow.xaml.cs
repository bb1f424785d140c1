using System;
using System.ServiceProcess;
using System.Windows;
using Velvetia.SimpleServerMonitor;
using Velvetia.SimpleServerMonitor.Settings;

namespace Controller
{
    /// <summary>
    /// Edits the service's settings files and asks the running service to reload them.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            Current.Load();
            ServiceGroup.DataContext = Current.Service;
            LogGroup.DataContext = Current.Log;
            SmtpGroup.DataContext = Current.Smtp;
            EmailGroup.DataContext = Current.Email;
            CpuGroup.Content = Current.Cpu;
            MemoryGroup.Content = Current.Memory;
            DiskGroup.Content = Current.Disk;
            NetworkGroup.Content = Current.Network;
            // A PasswordBox cannot be bound, so the password is copied in and out by hand.
            SmtpPassword.Password = Current.Smtp.Password;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Current.Smtp.Password = SmtpPassword.Password;
            Current.Save();

            try
            {
                using (ServiceController service = new ServiceController("SSM"))
                {
                    service.ExecuteCommand((int)CustomServiceCommand.LoadConfiguration);
                }
            }
            catch (Exception ex)
            {
                // The files stay saved; the service reads them when it next starts.
                MessageBox.Show(this, "The settings are saved, but the SSM service could not be asked to reload them: " + ex.Message, Title);
            }
        }
    }
}
