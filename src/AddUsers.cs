/*
 * Lets the user choose which directory users to back up. On first activation it starts two
 * background workers: one walks the organizational-unit tree depth first and one pages through all
 * users. Each worker sends its results to the UI thread through synContext to grow the tree and
 * the grid. Every user is also kept as a profile in allUsersList, which holds the selection state,
 * while the grid shows only the profiles of the selected unit. Before another unit is shown, and
 * on Finish, the grid's check boxes are copied back into the profiles, and Finish saves the whole
 * list.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

namespace PelveTra
{
    public partial class AddUsers : Wizard.UI.InternalWizardPage
    {
        /// <summary>
        /// Captured on the UI thread in AddUsersPage_SetActive; both workers call Send on it, which
        /// blocks the worker until the UI callback has run.
        /// </summary>
        public static SynchronizationContext synContext = null;
        /// <summary>
        /// Filled from the user worker's thread; the tree and the Finish button, which lead to the
        /// code that reads it, stay disabled until that worker completes without an error.
        /// </summary>
        List<UserProfile> allUsersList = new List<UserProfile>();

        /// <summary>
        /// Header check box laid over the select column that sets every row's check box at once.
        /// </summary>
        CheckBox ckBox;
        AdminDirectoryAPI directoryApi;
        /// <summary>
        /// Set when the tree worker completes; after that, activating the page only refreshes the
        /// wizard buttons.
        /// </summary>
        bool m_isTreeviewInitFinished = false;
        /// <summary>
        /// Keeps an activation that comes before the tree worker ends from starting the workers a
        /// second time.
        /// </summary>
        bool m_isWorkersStarted = false;
        /// <summary>
        /// Set only when the user worker completes without an error.
        /// </summary>
        bool m_isUsersLoadFinished = false;

        public AddUsers()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Back is always offered; Finish only when isReady is true.
        /// </summary>
        private void EnableControls(bool isReady)
        {
            if (isReady)
            {
                SetWizardButtons(Wizard.UI.WizardButtons.Back | Wizard.UI.WizardButtons.Finish);
            }
            else
            {
                SetWizardButtons(Wizard.UI.WizardButtons.Back);
            }
        }

        private void AddUsersPage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!m_isTreeviewInitFinished)
            {
                addRootNodeToTreeView();
                orgTreeView.Enabled = m_isUsersLoadFinished;
                directoryApi = new AdminDirectoryAPI(NewDomainSetupWizard.NewDomainAdminAccount, NewDomainSetupWizard.NewDomainName);
                // Assigned before the workers below start, because both send their results through
                // it.
                synContext = SynchronizationContext.Current;
                // The workers were started by an earlier activation, so none is started again and
                // Finish waits for the user worker.
                if (m_isWorkersStarted)
                {
                    EnableControls(m_isUsersLoadFinished);
                    return;
                }

                m_isWorkersStarted = true;
                EnableControls(false); // disable Finish button when bk worker not finished
                startContructOrgTreeViewBkWorker();
                startGetAllUsersBkWorker();
                // Added after the workers start; its initial check runs ckBox_CheckedChanged over
                // whatever rows exist at that moment.
                AddCheckboxControl();
            }
            else
            {
               EnableControls(m_isUsersLoadFinished);
            }
        }

        private void addRootNodeToTreeView()
        {
            // Only one root node is ever added, even when the page is shown again; its Name "/" is
            // the key that top-level units look up as their parent.
            if (orgTreeView.Nodes.Count == 0)
            {
                TreeNode root = new TreeNode(NewDomainSetupWizard.NewDomainName);
                root.Name = "/";
                orgTreeView.Nodes.Add(root);
            }
        }

        private void startContructOrgTreeViewBkWorker()
        {
            BackgroundWorker bkWorker = new BackgroundWorker();
            bkWorker.DoWork += new DoWorkEventHandler(constructOrgTreeviewBkWorker_DoWork);
            bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(getSubOrgsBkWorker_RunWorkerCompleted);
            bkWorker.RunWorkerAsync();
        }

        private void constructOrgTreeviewBkWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            getChildOrgUnitsRecursive("/");
        }

        private void getChildOrgUnitsRecursive(string parentOuPath)
        {
            IList<OrgUnit> childOrgList = directoryApi.GetChildOrgs(parentOuPath);

            // A null list ends this branch without adding any node.
            if (childOrgList == null)
            {
                return;
            }

            foreach (OrgUnit org in childOrgList)
            {
                // Send is synchronous, so this unit's node is in the tree before the recursive
                // call adds its children, which find their parent by path.
                synContext.Send(new SendOrPostCallback(AddOrgToParentNode), org);
                getChildOrgUnitsRecursive(org.OrgUnitPath);
            }
        }

        public void AddOrgToParentNode(object state)
        {
            OrgUnit org = (OrgUnit)state;
            string orgPath = org.OrgUnitPath;
            if (string.IsNullOrEmpty(orgPath))
            {
                return;
            }

            int lastUnit = orgPath.LastIndexOf("/");
            // Example: "/Sales/East" has its last "/" at index 6, giving parent "/Sales"; "/Sales"
            // has it at 0, giving "/", the root's Name.
            string parentOuPath = lastUnit <= 0 ? "/" : orgPath.Substring(0, lastUnit);

            // Find searches every level by node Name, which holds each unit's path; a unit whose
            // parent node is not found is skipped.
            TreeNode[] parentNode = orgTreeView.Nodes.Find(parentOuPath, true);

            if (parentNode.Length > 0)
            {
                TreeNode node = parentNode[0];

                TreeNode childNode = new TreeNode(org.Name);
                childNode.Name = org.OrgUnitPath;

                node.Nodes.Add(childNode);
                node.Expand();
            }
        }

        private void getSubOrgsBkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            /*This is called by UI thread.*/
            m_isTreeviewInitFinished = true;
            orgTreeView.ExpandAll();
        }

        private void startGetAllUsersBkWorker()
        {
            BackgroundWorker bkWorker = new BackgroundWorker();
            bkWorker.DoWork += new DoWorkEventHandler(getUserBkWorker_DoWork);
            bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(getUserBkWorker_RunWorkerCompleted);
            bkWorker.RunWorkerAsync();
        }

        private void getUserBkWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string nextToken = null;
            // The first call passes a null token to get the first page. The loop stops when a page
            // returns no token; a missing page (a failed request) throws.
            do {
                nextToken = GetDirectoryUsers(nextToken);
            } while (!string.IsNullOrEmpty(nextToken));
        }

        private string GetDirectoryUsers(string nextPageToken)
        {
            Users users = directoryApi.GetDirectoryUsersInPage(nextPageToken);
            if (users == null)
            {
                // BackgroundWorker catches this and hands it to getUserBkWorker_RunWorkerCompleted
                // as e.Error.
                throw new Exception("a directory request failed, see the error log.");
            }

            if (users != null && users.UsersValue != null)
            {
                foreach (var user in users.UsersValue)
                {
                    // The profile is stored on the worker thread before the row is sent to the
                    // grid.
                    allUsersList.Add(UserProfileUtilities.GetUserProfile(user, NewDomainSetupWizard.NewDomainName));
                    synContext.Send(new SendOrPostCallback(AddUserToGridView), user);
                }
                // A null or empty token ends the paging loop in getUserBkWorker_DoWork.
                return users.NextPageToken;
            }
            return null;
        }

        public void AddUserToGridView(object state)
        {
            User user = (User)state;

            // A null Suspended counts as not suspended; suspended users start unchecked, grey and
            // read-only.
            bool isUserSuspended = user.Suspended.HasValue && user.Suspended.Value;
            int rowNumbner = orgUserGridView.Rows.Add(!isUserSuspended, user.Name.FullName, user.PrimaryEmail, user.OrgUnitPath);
            if (isUserSuspended == true)
            {
                orgUserGridView.Rows[rowNumbner].DefaultCellStyle.ForeColor = Color.LightGray;
                orgUserGridView.Rows[rowNumbner].ReadOnly = true;
            }
        }

        private void getUserBkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // After a failed page Finish and the tree stay disabled.
            if (e.Error != null)
            {
                Banner.Subtitle = "Loading the users failed: " + e.Error.Message;
                return;
            }
            m_isUsersLoadFinished = true;
            EnableControls(true);
            orgTreeView.Enabled = true;
        }

        private void AddCheckboxControl()
        {
            ckBox = new CheckBox();
            // Column 0 at row -1 is the select column's header cell; the box is placed 8 pixels
            // right and 3 pixels down inside it.
            Rectangle rect = orgUserGridView.GetCellDisplayRectangle(0, -1, true);
            ckBox.Size = new Size(18, 18);
            Point p = new Point(rect.Left + 8, rect.Top + 3);
            ckBox.Location = p;
            ckBox.CheckedChanged += new EventHandler(ckBox_CheckedChanged);
            // The handler is attached first, so this assignment fires it.
            ckBox.Checked = true;
            orgUserGridView.Controls.Add(ckBox);
        }

        private void ckBox_CheckedChanged(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in orgUserGridView.Rows)
            {
                // Every row gets the header's state, then read-only rows are forced back to
                // unchecked.
                row.Cells[0].Value = ckBox.Checked;
                if (row.ReadOnly)
                {
                    row.Cells[0].Value = false; // cannot select suspended users
                }
            }

            // Commits any pending cell edit.
            orgUserGridView.EndEdit();
        }

        private void orgTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            // Runs while the grid still shows the old unit's rows, which AfterSelect then clears,
            // so their check boxes are saved first.
            refreshAllUsersListWithCurrentSelections();
        }

        private void refreshAllUsersListWithCurrentSelections()
        {
            // Commits a check box that is still being edited so its value is read below.
            orgUserGridView.EndEdit();
            foreach (DataGridViewRow row in orgUserGridView.Rows)
            {
                string userAccount = row.Cells["AccountColumn"].Value.ToString();
                // Rows are matched to profiles by account; a row with no matching profile is left
                // unchanged.
                UserProfile user = allUsersList.FirstOrDefault(s => (s.Account == userAccount));
                if (user != null)
                {
                    // Checked rows become Active, unchecked read-only rows become Invalid, and
                    // other unchecked rows become Inactive.
                    if (row.Cells["SelectColumn"].Value != null && (bool)row.Cells["SelectColumn"].Value == true)
                    {
                        user.BackupStatus = UserBackupStatus.Active;
                    }
                    else if (row.ReadOnly)
                    {
                        user.BackupStatus = UserBackupStatus.Invalid;
                    }
                    else
                    {
                        user.BackupStatus = UserBackupStatus.Inactive;
                    }
                }
            }
        }

        private void orgTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The node's Name is the unit path, "/" for the root.
            string selectOrgUnitPath = e.Node.Name;
            orgUserGridView.Rows.Clear();
            // Match on the unit path or its prefix up to a "/", so the root "/" lists every user.
            var filteredUser = from u in allUsersList
                                     where UserProfileUtilities.IsInOrgUnit(u, selectOrgUnitPath)
                                     select u;
            foreach (var user in filteredUser)
            {
                // A row starts checked only when the profile is active in the cloud and still
                // marked Active for backup, so a user unchecked earlier stays unchecked when the
                // unit is shown again.
                bool isChecked = (user.CloudStatus == UserCloudStatus.Active && user.BackupStatus == UserBackupStatus.Active);
                int rowNumbner = orgUserGridView.Rows.Add(isChecked, user.Name, user.Account, user.OrgUnitPath);
                // Here read-only follows CloudStatus, not the Suspended flag used while loading.
                if (user.CloudStatus != UserCloudStatus.Active)
                {
                    orgUserGridView.Rows[rowNumbner].DefaultCellStyle.ForeColor = Color.LightGray;
                    orgUserGridView.Rows[rowNumbner].ReadOnly = true;
                }
            }
        }

        private void AddUsersPage_WizardFinished(object sender, CancelEventArgs e)
        {
            // Copies the visible rows' check boxes first; users in other units keep the status set
            // when their unit was last left.
            refreshAllUsersListWithCurrentSelections();
            UserDBManagement databaseManager = new UserDBManagement();
            // The whole list is saved, including users whose unit was never shown.
            databaseManager.SaveUsers(allUsersList);
        }

        private void orgUserGridView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            //If user did not click on the Checkbox column, don't perform edit action
            if (e.ColumnIndex != 0)
            {
                e.Cancel = true;
            }
        }
    }
}
