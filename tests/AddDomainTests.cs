using System.Collections.Generic;
using System.Linq;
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
                    WizardDriver.PumpUntil(() => wizard.FinishButton.Enabled && WizardDriver.Field<bool>(page, "m_isTreeviewInitFinished"));

                    TreeNode root = WizardDriver.Field<TreeView>(page, "orgTreeView").Nodes[0];
                    Assert.Equal("example.org", root.Text);
                    Assert.Equal("Staff", root.Nodes[0].Text);
                    DataGridView grid = WizardDriver.Field<DataGridView>(page, "orgUserGridView");
                    Assert.Equal(3, grid.Rows.Count);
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
    }
}
