/*
 * At load the window fills both choice lists from the user and Team Drive databases of every
 * configured domain and starts the backup scheduler, which it stops on close. Choosing a user or a
 * Team Drive clears the other list, resets the Drive restore page and loads it from that choice's
 * backup folder. The calendar page gets the account, or null for a Team Drive. The two pages share
 * only what the handlers set on them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelveTra
{
    /// <summary>
    /// The main window: the restore tabs (Drive and Calendar) for a chosen backed-up user or Team
    /// Drive, the add-domain wizard and the licence dialog. The scheduled backup runs while it is
    /// open.
    /// </summary>
    public class MainForm : Form
    {
        private MenuStrip mainMenuStrip;
        private ToolStripMenuItem addDomainMenuItem;
        private ToolStripMenuItem licenseMenuItem;
        private Panel choicePanel;
        private Label userLabel;
        private ComboBox userComboBox;
        private Label teamDriveLabel;
        private ComboBox teamDriveComboBox;
        private TabControl restoreTabControl;
        private ImageList tabImageList;
        private DocsRestorePage docsRestorePage;
        private CalendarRestorePage calendarRestorePage;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The scheduler runs from load until FormClosed stops it.
            LoadChoices();
            BackupScheduler.Start();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            BackupScheduler.Stop();
        }

        /// <summary>
        /// Fills the choices with the users of users.sdb and the Team Drives of teamdrives.sdb,
        /// of the primary domain and each additional domain.
        /// </summary>
        private void LoadChoices()
        {
            // The primary domain comes first, so its users and Team Drives are listed before those
            // of additional domains.
            List<string> domains = new List<string>();
            domains.Add(GlobalVars.AppsDomain);
            foreach (DomainInfo domain in GlobalVars.AdditionalDomains)
            {
                domains.Add(domain.domainName);
            }

            // The lists are cleared because LoadChoices runs again after a domain is added, and
            // appending would repeat entries.
            userComboBox.Items.Clear();
            teamDriveComboBox.Items.Clear();

            UserDBManagement userDB = new UserDBManagement();
            userDB.CreateSQLiteDBIfNotExist();
            TeamDriveDB teamDriveDB = new TeamDriveDB();
            teamDriveDB.CreateSqliteDBIfNotExist();
            foreach (string domain in domains)
            {
                foreach (UserProfile user in userDB.GetAllUsersForOneDomain(domain))
                {
                    userComboBox.Items.Add(user.Account);
                }
                foreach (TeamDriveProfile teamDrive in teamDriveDB.GetAllActiveTeamDrivesFromDB(domain))
                {
                    // The profile is wrapped so the list shows "name (domain)" while the handler
                    // can still reach the whole profile.
                    teamDriveComboBox.Items.Add(new TeamDriveChoice(teamDrive));
                }
            }
        }

        private void userComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            string account = userComboBox.SelectedItem as string;
            // Clearing the Team Drive choice leaves only one source selected.
            teamDriveComboBox.SelectedIndex = -1;

            calendarRestorePage.InitializeCalendarPage(account);

            docsRestorePage.SetToInitialState();
            // The Team Drive is cleared so the Drive page works on this user and not on a drive
            // chosen earlier.
            docsRestorePage.m_selectedTeamDrive = null;
            docsRestorePage.m_selectedUserAccount = account;
            // The user's files are under the backup folder in a folder named by the normalized
            // account, then "docs". If that folder is absent, the page stays in its initial empty
            // state.
            string docsPath = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(account), "docs");
            if (Directory.Exists(docsPath))
            {
                docsRestorePage.LoadDocs(docsPath);
            }
        }

        private void teamDriveComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            TeamDriveChoice choice = teamDriveComboBox.SelectedItem as TeamDriveChoice;
            userComboBox.SelectedIndex = -1;

            // A Team Drive has no calendar.
            calendarRestorePage.InitializeCalendarPage(null);

            docsRestorePage.SetToInitialState();
            docsRestorePage.m_selectedTeamDrive = choice.TeamDrive;
            // Team Drive backups are under a "TEAMDRIVES@" + domain folder, then the drive's
            // LocalDir.
            string drivePath = Path.Combine(GlobalVars.BackupPath, "TEAMDRIVES@" + choice.TeamDrive.Domain, choice.TeamDrive.LocalDir);
            if (Directory.Exists(drivePath))
            {
                docsRestorePage.LoadDocs(drivePath);
            }
            // The Drive tab is brought forward because the calendar page is left empty for a Team
            // Drive.
            restoreTabControl.SelectedTab = docsRestorePage;
        }

        private void addDomainMenuItem_Click(object sender, EventArgs e)
        {
            using (NewDomainSetupWizard wizard = new NewDomainSetupWizard())
            {
                // The lists are reloaded only when the wizard finishes with OK; a cancelled wizard
                // leaves them as they were.
                if (wizard.ShowDialog(this) == DialogResult.OK)
                {
                    LoadChoices();
                }
            }
        }

        private void licenseMenuItem_Click(object sender, EventArgs e)
        {
            LicenseForm licenseForm = new LicenseForm();
            licenseForm.ShowDialog(this);
            // A form shown with ShowDialog is hidden rather than disposed when closed, so it is
            // disposed here.
            licenseForm.Dispose();
        }

        /// <summary>A Team Drive in the choice list, shown by its name and domain.</summary>
        private class TeamDriveChoice
        {
            public TeamDriveProfile TeamDrive;

            public TeamDriveChoice(TeamDriveProfile teamDrive)
            {
                TeamDrive = teamDrive;
            }

            /// <summary>
            /// The ComboBox shows an item's ToString text.
            /// </summary>
            public override string ToString()
            {
                return TeamDrive.Name + " (" + TeamDrive.Domain + ")";
            }
        }

        private static Bitmap BlankImage()
        {
            return new Bitmap(16, 16);
        }

        /// <summary>
        /// The fill-docked tab control is added before the panel and the menu. WinForms docks
        /// later-added controls first, so the menu and panel take the top strips and the tabs fill
        /// the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenuStrip = new MenuStrip();
            this.addDomainMenuItem = new ToolStripMenuItem();
            this.licenseMenuItem = new ToolStripMenuItem();
            this.choicePanel = new Panel();
            this.userLabel = new Label();
            this.userComboBox = new ComboBox();
            this.teamDriveLabel = new Label();
            this.teamDriveComboBox = new ComboBox();
            this.restoreTabControl = new TabControl();
            this.tabImageList = new ImageList();
            this.SuspendLayout();
            // 
            // mainMenuStrip
            // 
            this.addDomainMenuItem.Text = "Add domain...";
            this.addDomainMenuItem.Click += new EventHandler(this.addDomainMenuItem_Click);
            this.licenseMenuItem.Text = "Enter licence key...";
            this.licenseMenuItem.Click += new EventHandler(this.licenseMenuItem_Click);
            this.mainMenuStrip.Items.AddRange(new ToolStripItem[] { this.addDomainMenuItem, this.licenseMenuItem });
            // 
            // choicePanel
            // 
            this.userLabel.AutoSize = true;
            this.userLabel.Location = new Point(12, 12);
            this.userLabel.Text = "User:";
            this.userComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.userComboBox.Location = new Point(60, 8);
            this.userComboBox.Size = new Size(260, 21);
            this.userComboBox.SelectionChangeCommitted += new EventHandler(this.userComboBox_SelectionChangeCommitted);
            this.teamDriveLabel.AutoSize = true;
            this.teamDriveLabel.Location = new Point(340, 12);
            this.teamDriveLabel.Text = "Team Drive:";
            this.teamDriveComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.teamDriveComboBox.Location = new Point(420, 8);
            this.teamDriveComboBox.Size = new Size(260, 21);
            this.teamDriveComboBox.SelectionChangeCommitted += new EventHandler(this.teamDriveComboBox_SelectionChangeCommitted);
            this.choicePanel.Controls.Add(this.userLabel);
            this.choicePanel.Controls.Add(this.userComboBox);
            this.choicePanel.Controls.Add(this.teamDriveLabel);
            this.choicePanel.Controls.Add(this.teamDriveComboBox);
            this.choicePanel.Dock = DockStyle.Top;
            this.choicePanel.Height = 38;
            // 
            // tabImageList: indexes 0 to 2 are the tabs' icons (blank placeholders).
            // 
            this.tabImageList.ImageSize = new Size(16, 16);
            this.tabImageList.Images.Add(BlankImage());
            this.tabImageList.Images.Add(BlankImage());
            this.tabImageList.Images.Add(BlankImage());
            // 
            // restoreTabControl
            // 
            this.restoreTabControl.Dock = DockStyle.Fill;
            this.restoreTabControl.ImageList = this.tabImageList;
            this.docsRestorePage = new DocsRestorePage();
            this.calendarRestorePage = new CalendarRestorePage();
            this.restoreTabControl.TabPages.Add(this.docsRestorePage);
            this.restoreTabControl.TabPages.Add(this.calendarRestorePage);
            // 
            // MainForm
            // 
            this.ClientSize = new Size(900, 560);
            this.Controls.Add(this.restoreTabControl);
            this.Controls.Add(this.choicePanel);
            this.Controls.Add(this.mainMenuStrip);
            this.MainMenuStrip = this.mainMenuStrip;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "PelveTra";
            this.Load += new EventHandler(this.MainForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
