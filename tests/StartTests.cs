/*
 * Checks which window the program opens at start. The setup wizard opens while no admin account
 * has been saved, and the main window opens once the full config exists, with the saved values
 * loaded into GlobalVars. The forms are built on the shared UI thread.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Wizard.UI;
using Xunit;

namespace PelveTra.Tests
{
    public class StartTests : StandInTest
    {
        [Fact]
        public void WithoutAFinishedSetupTheStartOpensTheSetupWizard()
        {
            UiThread.Run(() =>
            {
                // No config, then a config holding only the service account (written before the
                // first start): both open the wizard.
                using (Form form = Program.CreateStartForm())
                {
                    WizardSheet wizard = Assert.IsAssignableFrom<WizardSheet>(form);
                    // The wizard holds exactly these three pages, in this order.
                    Assert.Equal(new[] { typeof(SigninPage), typeof(SelectUsersPage), typeof(BackupConfiguration) },
                        wizard.Pages.Select(p => p.GetType()));
                }

                File.WriteAllText(AppConfigManagement.ConfigFilePath, JsonConvert.SerializeObject(
                    new ConfigJsonStruct { serviceAccountEmail = "backup@standin.iam.gserviceaccount.com", p12FilePath = "test-key.p12" }));
                using (Form form = Program.CreateStartForm())
                {
                    Assert.IsAssignableFrom<WizardSheet>(form);
                }
                // Even when the wizard opens, the service account stored in the config is loaded
                // into GlobalVars.
                Assert.Equal("backup@standin.iam.gserviceaccount.com", GlobalVars.ServiceAccountEmail);
            });
        }

        [Fact]
        public void TheSavedConfigIsReadBackAndTheMainWindowOpens()
        {
            UiThread.Run(() =>
            {
                AppConfigManagement.SaveAccountCredential("admin@example.com", "example.com", "standin-secret");
                AppConfigManagement.SaveBackupItems(new[] { "mail", "calendar" });
                AppConfigManagement.SaveBackupInterval(48);
                AppConfigManagement.SaveBackupHour(6);
                // The path is saved with a trailing separator and is expected back without it.
                AppConfigManagement.SaveBackupPath(BackupDir + Path.DirectorySeparatorChar);
                // The globals are cleared so the assertions below prove that CreateStartForm
                // filled them from the config.
                GlobalVars.AdminAccount = null;
                GlobalVars.AppsDomain = null;
                GlobalVars.BackupPath = null;

                using (Form form = Program.CreateStartForm())
                {
                    Assert.IsType<MainForm>(form);
                }
                Assert.Equal("admin@example.com", GlobalVars.AdminAccount);
                Assert.Equal("example.com", GlobalVars.AppsDomain);
                Assert.Equal(BackupDir, GlobalVars.BackupPath);
                ConfigJsonStruct config = AppConfigManagement.ReadConfig();
                Assert.Equal(new[] { "mail", "calendar" }, config.backupItems);
                Assert.Equal(48, config.backupInterval);
                Assert.Equal(6, config.backupHour);
            });
        }
    }
}
