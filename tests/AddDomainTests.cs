using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Wizard.UI;
using Xunit;

namespace PelveTra.Tests
{
    public class AddDomainTests : StandInTest
    {
        [Fact]
        public void AddingADomainSavesItsUsersAndListsItInTheConfig()
        {
            UiThread.Run(() =>
            {
                // Alice is stored as an Inactive user of example.com before the wizard runs, so
                // the final checks can show that adding example.org leaves users of other domains
                // as they were.
                UserDBManagement db = new UserDBManagement();
                db.CreateSQLiteDBIfNotExist();
                db.SaveUsers(new List<UserProfile>
                {
                    new UserProfile { UId = "101", Account = "alice@example.com", Name = "Alice Archer", Domain = "example.com", OrgUnitPath = "/Sales", BackupStatus = UserBackupStatus.Inactive }
                });

                using (NewDomainSetupWizard wizard = new NewDomainSetupWizard())
                {
                    wizard.Show();
                    Application.DoEvents();
                    WizardDriver.Field<TextBox>(wizard.ActivePage, "accountTextBox").Text = "root@example.org";
                    wizard.NextButton.PerformClick();
                    AddUsers page = Assert.IsType<AddUsers>(wizard.ActivePage);
                    // The page fills its tree and grid while the UI keeps running, so messages are
                    // pumped until Finish is on and the tree flag is set as well.
                    WizardDriver.PumpUntil(() => wizard.FinishButton.Enabled && WizardDriver.Field<bool>(page, "m_isTreeviewInitFinished"));

                    TreeNode root = WizardDriver.Field<TreeView>(page, "orgTreeView").Nodes[0];
                    Assert.Equal("example.org", root.Text);
                    Assert.Equal("Staff", root.Nodes[0].Text);
                    DataGridView grid = WizardDriver.Field<DataGridView>(page, "orgUserGridView");
                    // Three rows: root, erin and frank, the seeded users of example.org.
                    Assert.Equal(3, grid.Rows.Count);
                    // Clearing erin's select cell should get her saved as Inactive, while root and
                    // frank, still selected, are saved as Active.
                    grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["AccountColumn"].Value == "erin@example.org").Cells["SelectColumn"].Value = false;

                    wizard.FinishButton.PerformClick();
                    Assert.Equal(DialogResult.OK, wizard.DialogResult);
                }

                var added = db.GetAllUsersForOneDomain("example.org").ToDictionary(u => u.Account, u => u.BackupStatus);
                Assert.Equal(UserBackupStatus.Active, added["root@example.org"]);
                Assert.Equal(UserBackupStatus.Inactive, added["erin@example.org"]);
                Assert.Equal(UserBackupStatus.Active, added["frank@example.org"]);
                Assert.Equal(UserBackupStatus.Inactive, db.GetUserProfile("alice@example.com").BackupStatus);

                DomainInfo domain = AppConfigManagement.ReadConfig().additionalDomains.Single();
                Assert.Equal("root@example.org", domain.adminAccount);
                Assert.Equal("example.org", domain.domainName);
                Assert.Equal("example.org", GlobalVars.AdditionalDomains.Single().domainName);
                Assert.Equal("root@example.org", AdminDirectoryAPI.GetDomainAdministrator("example.org"));
            });
        }

        /// <summary>
        /// Opens the wizard on its first page with the admin account filled in; the caller owns the
        /// returned form and must dispose it.
        /// </summary>
        private static NewDomainSetupWizard ShowAdminPage(string adminAccount)
        {
            NewDomainSetupWizard wizard = new NewDomainSetupWizard();
            wizard.Show();
            Application.DoEvents();
            WizardDriver.Field<TextBox>(wizard.ActivePage, "accountTextBox").Text = adminAccount;
            return wizard;
        }

        [Fact]
        public void AddUsersReenteredWhileLoadingLoadsOnceAndKeepsFinishOffUntilTheLastUser()
        {
            UiThread.Run(() =>
            {
                using (NewDomainSetupWizard wizard = ShowAdminPage("root@example.org"))
                using (HoldingContext usersHeld = new HoldingContext(typeof(Google.Apis.Admin.Directory.directory_v1.Data.User)))
                {
                    WizardDriver.NextAndReenterBeforeAnyAnswer(wizard);
                    AddUsers page = (AddUsers)wizard.ActivePage;

                    // The first user is cached and his row waits.
                    var cached = WizardDriver.Field<List<UserProfile>>(page, "allUsersList");
                    // SpinUntil blocks this thread for at most 30000 ms without pumping messages,
                    // so the list must grow off the UI thread, and a timeout fails the assertion.
                    Assert.True(SpinWait.SpinUntil(() => cached.Count > 0, 30000));
                    WizardDriver.Reenter(wizard);
                    Assert.False(wizard.FinishButton.Enabled);

                    WizardDriver.PumpUntil(() => WizardDriver.Field<bool>(page, "m_isTreeviewInitFinished"));
                    // A second re-entry, made after the tree is finished, must also leave Finish
                    // off while usersHeld is still open.
                    WizardDriver.Reenter(wizard);
                    Assert.False(wizard.FinishButton.Enabled);

                    usersHeld.Dispose();
                    WizardDriver.PumpUntil(() => wizard.FinishButton.Enabled);
                    // One org unit under the root and three grid rows, the seeded counts for
                    // example.org, show that the re-entries added no node or user a second time.
                    Assert.Single(WizardDriver.Field<TreeView>(page, "orgTreeView").Nodes[0].Nodes);
                    Assert.Equal(3, WizardDriver.Field<DataGridView>(page, "orgUserGridView").Rows.Count);
                }
            });
        }

        [Fact]
        public void AddUsersKeepsFinishOffWhenTheDirectoryRefusesTheUserList()
        {
            UiThread.Run(() =>
            {
                using (NewDomainSetupWizard wizard = ShowAdminPage("erin@example.org"))
                {
                    wizard.NextButton.PerformClick();
                    WizardBanner banner = WizardDriver.Field<WizardBanner>(wizard.ActivePage, "Banner");
                    // The wait ends on either outcome, so if Finish wrongly turns on, the test
                    // fails at the assertion below instead of waiting for a message that never
                    // comes.
                    WizardDriver.PumpUntil(() => wizard.FinishButton.Enabled || banner.Subtitle.StartsWith("Loading the users failed"));
                    Assert.False(wizard.FinishButton.Enabled);
                }
            });
        }
    }
}
