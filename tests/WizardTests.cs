/*
 * Drives the setup wizard pages on the shared UI thread as a user would: sign-in, user selection
 * and backup configuration. WizardDriver shows pages in a sheet, clicks its buttons, reads private
 * controls by reflection and pumps messages until a condition holds. To test the users page while
 * it is still loading, the StandIn data lock is held during page changes, and HoldingContext
 * stalls the worker's org-unit updates until it is disposed. Together they put the order of
 * answers under the test's control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GoogleStandIn;
using Wizard.UI;
using Xunit;

namespace PelveTra.Tests
{
    /// <summary>Drives wizard pages hosted in a shown WizardSheet, as a user would.</summary>
    internal static class WizardDriver
    {
        public static WizardSheet Show(params WizardPage[] pages)
        {
            WizardSheet sheet = new WizardSheet();
            foreach (WizardPage page in pages)
            {
                sheet.Pages.Add(page);
            }
            sheet.Show();
            // DoEvents lets the sheet activate its first page before the caller acts on it.
            Application.DoEvents();
            return sheet;
        }

        public static T Field<T>(object owner, string name)
        {
            // Reads an instance field by name, public or not. If the field is renamed, GetField
            // returns null and the call fails.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void PumpUntil(Func<bool> done)
        {
            // DoEvents runs the callbacks that background workers posted, and the test fails once
            // 30 s have passed.
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Goes back and forth, so the page's SetActive runs again.</summary>
        public static void Reenter(WizardSheet sheet)
        {
            sheet.BackButton.PerformClick();
            sheet.NextButton.PerformClick();
        }

        /// <summary>
        /// Next, then back and forth once more, while the UI thread holds the stand-in's data lock,
        /// so no directory request is answered before the page is entered twice.
        /// </summary>
        public static void NextAndReenterBeforeAnyAnswer(WizardSheet sheet)
        {
            // The UI thread takes the StandIn private static lock, so server threads that need the
            // data block until Exit. Monitor is reentrant, so the UI thread itself is not blocked.
            object standInLock = typeof(StandInData).GetField("s_lock", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Monitor.Enter(standInLock);
            try
            {
                sheet.NextButton.PerformClick();
                Reenter(sheet);
            }
            finally
            {
                Monitor.Exit(standInLock);
            }
        }
    }

    /// <summary>
    /// The UI thread's context while it lives (pages capture it on activation; AutoInstall off keeps
    /// Mono's WinForms from putting its own back): a worker's Send of a state of the held type
    /// waits until Dispose, everything else passes on.
    /// </summary>
    internal sealed class HoldingContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Set when the object is built, so the context of the constructing thread, the UI thread
        /// here, receives every call passed on.
        /// </summary>
        private readonly SynchronizationContext m_inner = Current;
        private readonly Type m_held;
        private readonly ManualResetEvent m_released = new ManualResetEvent(false);

        public HoldingContext(Type held)
        {
            m_held = held;
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SetSynchronizationContext(this);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // A Send whose state is of the held type blocks the calling worker until Dispose sets
            // the event. After that, such sends and all later ones pass straight through.
            if (m_held.IsInstanceOfType(state))
                m_released.WaitOne();
            m_inner.Send(d, state);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            m_inner.Post(d, state);
        }

        public void Dispose()
        {
            // Setting the event first frees any blocked workers, then the previous context is put
            // back. The reentry test calls Dispose early and again at the end of its using block.
            m_released.Set();
            WindowsFormsSynchronizationContext.AutoInstall = true;
            SetSynchronizationContext(m_inner);
        }
    }

    public class WizardTests : StandInTest
    {
        private static WizardSheet ShowSignin(string secret)
        {
            // The sheet opens on the sign-in page. The tests assert right after the Next click, so
            // they expect the credential check to finish within the click.
            WizardSheet sheet = Program.CreateSetupWizard();
            sheet.Show();
            Application.DoEvents();
            SigninPage page = (SigninPage)sheet.ActivePage;
            WizardDriver.Field<TextBox>(page, "accountTextBox").Text = "admin@example.com";
            WizardDriver.Field<TextBox>(page, "secretTextBox").Text = secret;
            sheet.NextButton.PerformClick();
            return sheet;
        }

        [Fact]
        public void SigninWithAWrongSecretShowsTheErrorAndKeepsThePage()
        {
            UiThread.Run(() =>
            {
                using (WizardSheet sheet = ShowSignin("wrong-secret"))
                {
                    Assert.IsType<SigninPage>(sheet.ActivePage);
                    Assert.True(WizardDriver.Field<Label>(sheet.ActivePage, "ErrMsglabel").Visible);
                    Assert.True(sheet.NextButton.Enabled);
                    // A failed sign-in writes no config file.
                    Assert.False(File.Exists(AppConfigManagement.ConfigFilePath));
                }
            });
        }

        [Fact]
        public void SigninWithTheRightSecretSavesTheAccountAndGoesOn()
        {
            UiThread.Run(() =>
            {
                // Cleared so the assertion below proves that sign-in set it.
                GlobalVars.AdminAccount = null;
                using (WizardSheet sheet = ShowSignin(SampleDomain.Secret))
                {
                    Assert.IsType<SelectUsersPage>(sheet.ActivePage);
                    Assert.Equal("admin@example.com", GlobalVars.AdminAccount);
                    ConfigJsonStruct config = AppConfigManagement.ReadConfig();
                    Assert.Equal("admin@example.com", config.adminAccount);
                    Assert.Equal("example.com", config.domainName);
                    // Waits for the users page, entered by the successful Next, to finish loading
                    // before the sheet is disposed.
                    WizardDriver.PumpUntil(() => sheet.NextButton.Enabled);
                }
            });
        }

        [Fact]
        public void UsersPageShowsTheDirectoryAndNextSavesEachUsersStatus()
        {
            UiThread.Run(() =>
            {
                SelectUsersPage page = new SelectUsersPage();
                using (WizardSheet sheet = WizardDriver.Show(page))
                {
                    // Next being enabled and the tree's init flag together show that the directory
                    // has loaded.
                    WizardDriver.PumpUntil(() => sheet.NextButton.Enabled && WizardDriver.Field<bool>(page, "m_isTreeviewInitFinished"));

                    TreeNode root = WizardDriver.Field<TreeView>(page, "orgTreeView").Nodes.Cast<TreeNode>().Single();
                    Assert.Equal("example.com", root.Text);
                    // The sample domain's units sit under a single root named after the domain, in
                    // this order.
                    Assert.Equal(new[] { "Sales", "Engineering" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));

                    DataGridView grid = WizardDriver.Field<DataGridView>(page, "orgUserGridView");
                    DataGridViewRow[] rows = grid.Rows.Cast<DataGridViewRow>().ToArray();
                    Assert.Equal(5, rows.Length);
                    // Dave's row is unselected, read-only and grey, and every other row starts
                    // selected.
                    DataGridViewRow dave = rows.Single(r => (string)r.Cells["AccountColumn"].Value == "dave@example.com");
                    Assert.False((bool)dave.Cells["SelectColumn"].Value);
                    Assert.True(dave.ReadOnly);
                    Assert.Equal(Color.LightGray, dave.DefaultCellStyle.ForeColor);
                    Assert.True(rows.Where(r => r != dave).All(r => (bool)r.Cells["SelectColumn"].Value));

                    rows.Single(r => (string)r.Cells["AccountColumn"].Value == "bob@example.com").Cells["SelectColumn"].Value = false;
                    sheet.NextButton.PerformClick();
                }

                // Statuses are keyed by the account's local part: the unchecked Bob becomes
                // Inactive, Dave Invalid and the rest Active.
                var users = new UserDBManagement().GetAllUsersForOneDomain("example.com").ToDictionary(u => u.Account.Split('@')[0], u => u.BackupStatus);
                Assert.Equal(UserBackupStatus.Active, users["alice"]);
                Assert.Equal(UserBackupStatus.Active, users["admin"]);
                Assert.Equal(UserBackupStatus.Active, users["carol"]);
                Assert.Equal(UserBackupStatus.Inactive, users["bob"]);
                Assert.Equal(UserBackupStatus.Invalid, users["dave"]);
            });
        }

        [Fact]
        public void UsersPageReenteredWhileLoadingLoadsOnceAndEnablesNextAndTreeWhenUsersAreIn()
        {
            UiThread.Run(() =>
            {
                SelectUsersPage page = new SelectUsersPage();
                // The blank first page lets Back and Next leave and re-enter the users page.
                using (WizardSheet sheet = WizardDriver.Show(new WizardPage(), page))
                using (HoldingContext orgUnitsHeld = new HoldingContext(typeof(Google.Apis.Admin.Directory.directory_v1.Data.OrgUnit)))
                {
                    // The page is entered twice before the StandIn server answers any request.
                    // Loading must still run only once, which the 5 rows at the end confirm.
                    WizardDriver.NextAndReenterBeforeAnyAnswer(sheet);

                    // The first user is cached; the worker waits for the UI thread to show him.
                    var cached = WizardDriver.Field<List<UserProfile>>(page, "allUsersList");
                    // A growing allUsersList shows that users are arriving, and re-entering at
                    // this point must keep Next off.
                    Assert.True(SpinWait.SpinUntil(() => cached.Count > 0, 30000));
                    WizardDriver.Reenter(sheet);
                    Assert.False(sheet.NextButton.Enabled);

                    // Every user is in while the tree still waits for its first unit.
                    WizardDriver.PumpUntil(() => sheet.NextButton.Enabled);
                    WizardDriver.Reenter(sheet);
                    TreeView tree = WizardDriver.Field<TreeView>(page, "orgTreeView");
                    Assert.True(tree.Enabled);
                    Assert.True(sheet.NextButton.Enabled);

                    // Releasing the held sends lets the tree be built with two units under the
                    // root, and the grid still has 5 rows rather than a second copy.
                    orgUnitsHeld.Dispose();
                    WizardDriver.PumpUntil(() => WizardDriver.Field<bool>(page, "m_isTreeviewInitFinished"));
                    Assert.Equal(2, tree.Nodes[0].Nodes.Count);
                    Assert.Equal(5, WizardDriver.Field<DataGridView>(page, "orgUserGridView").Rows.Count);
                }
            });
        }

        [Fact]
        public void UsersPageKeepsNextOffWhenTheDirectoryRefusesTheUserList()
        {
            UiThread.Run(() =>
            {
                // A non-admin account makes the directory refuse the user list. The loop ends on
                // either Next or the failure banner, and Next must stay off.
                GlobalVars.AdminAccount = "alice@example.com";
                SelectUsersPage page = new SelectUsersPage();
                using (WizardSheet sheet = WizardDriver.Show(page))
                {
                    WizardBanner banner = WizardDriver.Field<WizardBanner>(page, "Banner");
                    WizardDriver.PumpUntil(() => sheet.NextButton.Enabled || banner.Subtitle.StartsWith("Loading the users failed"));
                    Assert.False(sheet.NextButton.Enabled);
                }
            });
        }

        [Fact]
        public void BackupConfigurationFinishSavesTheConfigAndResetsThrottling()
        {
            UiThread.Run(() =>
            {
                BackupConfiguration page = new BackupConfiguration();
                using (WizardSheet sheet = WizardDriver.Show(page))
                {
                    // Finish is off when the page first shows.
                    Assert.False(sheet.FinishButton.Enabled);
                    WizardDriver.Field<CheckBox>(page, "docsCheckBox").Checked = false;
                    WizardDriver.Field<CheckBox>(page, "mailCheckBox").Checked = true;
                    WizardDriver.Field<CheckBox>(page, "contactCheckBox").Checked = false;
                    WizardDriver.Field<CheckBox>(page, "calendarCheckBox").Checked = true;
                    // According to the assertions below, schedule index 2 is saved as a 168 h
                    // interval and hour index 7 as 14.
                    WizardDriver.Field<ComboBox>(page, "scheduleComboBox").SelectedIndex = 2;
                    WizardDriver.Field<ComboBox>(page, "scheduleHourComboBox").SelectedIndex = 7;
                    WizardDriver.Field<TextBox>(page, "backupPathTextBox").Text = BackupDir;
                    sheet.FinishButton.PerformClick();
                    Assert.Equal(DialogResult.OK, sheet.DialogResult);
                }

                ConfigJsonStruct config = AppConfigManagement.ReadConfig();
                Assert.Equal(new[] { "mail", "calendar" }, config.backupItems);
                Assert.Equal(168, config.backupInterval);
                Assert.Equal(14, config.backupHour);
                Assert.Equal(BackupDir, config.backupPath);
                // The base fixture emptied the app data folder, so the existence of throttle.json
                // shows that Finish reset and saved the throttling settings.
                Assert.True(File.Exists(Path.Combine(AppConfigManagement.AppDataFolder, "throttle.json")));
            });
        }
    }
}
