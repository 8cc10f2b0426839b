using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using Wizard.UI;

namespace PelveTra
{
    static class Program
    {
        /// <summary>The folder of error.log and restore.log (LogDir of App.config's log4net section).</summary>
        public static string LogFolder
        {
            get { return Path.Combine(AppConfigManagement.AppDataFolder, "logs"); }
        }

        [STAThread]
        static void Main()
        {
            GlobalContext.Properties["LogDir"] = LogFolder;
            XmlConfigurator.Configure();

            if (!Directory.Exists(AppConfigManagement.AppDataFolder))
            {
                Directory.CreateDirectory(AppConfigManagement.AppDataFolder);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form startForm = CreateStartForm();
            if (startForm is WizardSheet)
            {
                // The main window follows only a finished setup.
                if (startForm.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                startForm.Dispose();
                AppConfigManagement.LoadConfig();
                startForm = new MainForm();
            }
            Application.Run(startForm);
        }

        /// <summary>
        /// Loads the config. The setup is finished once its last page has saved the backup folder;
        /// until then (no config, or only the service account in it) the setup wizard is shown,
        /// otherwise the main window.
        /// </summary>
        public static Form CreateStartForm()
        {
            if (AppConfigManagement.LoadConfig() && !string.IsNullOrEmpty(GlobalVars.BackupPath))
            {
                return new MainForm();
            }
            return CreateSetupWizard();
        }

        public static WizardSheet CreateSetupWizard()
        {
            WizardSheet wizard = new WizardSheet();
            wizard.Text = "PelveTra Setup";
            wizard.Pages.Add(new SigninPage());
            wizard.Pages.Add(new SelectUsersPage());
            wizard.Pages.Add(new BackupConfiguration());
            return wizard;
        }
    }
}
