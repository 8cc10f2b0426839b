/*
 * Wizard page that lists directory users by organization unit and lets the admin choose which ones
 * to back up. On first activation it starts two BackgroundWorkers: one walks the org-unit tree
 * recursively from "/", the other pages through all users, and both hand each result to the UI
 * thread through synContext.Send, so the tree and grid fill while loading. allUsersList is the
 * cache: grid check states are copied into it before each tree selection change and before Next,
 * and selecting a tree node rebuilds the grid from it. Next stores the whole cache in the SQLite
 * user database.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Wizard.UI;

namespace PelveTra
{
    public class SelectUsersPage : InternalWizardPage
    {
        public SelectUsersPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True offers Next and Back; false offers only Back.
        /// </summary>
        private void EnableControls(bool isReady)
        {
            if (isReady)
            {
                SetWizardButtons(WizardButtons.Next | WizardButtons.Back);
            }
            else
            {
                SetWizardButtons(WizardButtons.Back);

            }

        }
        private void SelectUsersPage_SetActive(object sender, CancelEventArgs e)
        {
            // The flag is set only when the tree worker completes, so activations before that take
            // this branch again; the root guard and m_isWorkersStarted keep the root node and the
            // workers from being created twice.
            if (!m_isTreeviewInitFinished)
            {
                //step 1: add root node with '/' as its name
                addRootNodeToTreeView();
                // False on the first pass; the user worker's completion handler enables the tree.
                this.orgTreeView.Enabled = m_isUsersLoadFinished;
                //step 2: initialize the admin directory api wrapper & sync context so we could add data from another thread
                directoryApi = new AdminDirectoryAPI(GlobalVars.AdminAccount, GlobalVars.AppsDomain);
                //This context is created in the main thread, so we could access main thread's windows control
                synContext = SynchronizationContext.Current;
                // The workers were started by an earlier activation, so neither is started again;
                // Next waits for the user worker.
                if (m_isWorkersStarted)
                {
                    EnableControls(m_isUsersLoadFinished);
                    return;
                }
                m_isWorkersStarted = true;
                EnableControls(false);
                //step 3: construct organization tree view on background thread, Orgs should be added to tree view ASAP since tree view will be used to filling the User Gridview
                startContructOrgTreeViewBkWorker();
                //step 4: start to query all users through the admin directory api and cache their profile data
                startGetAllUsersBkWorker();
                // Setting the header box to checked here runs its handler over whatever rows the
                // grid holds at that moment.
                AddCheckboxControl();
            }
            else
            {
                EnableControls(m_isUsersLoadFinished);
            }
        }

        private void addRootNodeToTreeView()
        {
            // The root's text is the domain, but its Name is "/", so Nodes.Find on a parent path
            // of "/" finds it.
            if (orgTreeView.Nodes.Count == 0)
            {
                TreeNode rootNode = new TreeNode(GlobalVars.AppsDomain);
                rootNode.Name = "/";
                orgTreeView.Nodes.Add(rootNode);
            }
        }

        private void startContructOrgTreeViewBkWorker()
        {
            BackgroundWorker backgroundContructOrgTreeviewWorker = new BackgroundWorker();
            backgroundContructOrgTreeviewWorker.DoWork += constructOrgTreeviewBkWorker_DoWork;
            // The completion handler marks the tree as finished and expands every node.
            backgroundContructOrgTreeviewWorker.RunWorkerCompleted += getSubOrgsBkWorker_RunWorkerCompleted;
            backgroundContructOrgTreeviewWorker.RunWorkerAsync();

        }

        private void constructOrgTreeviewBkWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            getChildOrgUnitsRecursive("/");
        }

        /// <summary>
        /// Depth first: each unit is sent to the UI before its own children are fetched, and Send
        /// blocks until the node is added, so a parent node always exists before its children look
        /// for it. A null list stops that branch.
        /// </summary>
        private void getChildOrgUnitsRecursive(string parentOuPath)
        {
            IList<Google.Apis.Admin.Directory.directory_v1.Data.OrgUnit> childOrgUnits = directoryApi.GetChildOrgs(parentOuPath);

            if (childOrgUnits == null)
                return;

            foreach (OrgUnit childOrgUnit in childOrgUnits)
            {
                synContext.Send(new SendOrPostCallback(AddOrgToParentNode), childOrgUnit);
                //Recursive
                getChildOrgUnitsRecursive(childOrgUnit.OrgUnitPath);
            }
        }

        //This function is invoked on UI's thread
        public void AddOrgToParentNode(Object state)
        {
            var childOrgUnit = (Google.Apis.Admin.Directory.directory_v1.Data.OrgUnit)state;
            string childOrgUnitPath = childOrgUnit.OrgUnitPath;
            if (String.IsNullOrEmpty(childOrgUnitPath))
                return;

            // Parent path is everything before the last "/": "/Sales/East" gives "/Sales";
            // "/Sales" has its slash at index 0 and maps to the root "/".
            int lastOrgUnitNameStartIndex = childOrgUnitPath.LastIndexOf("/");

            string parentNodeName = lastOrgUnitNameStartIndex <= 0 ? "/" : childOrgUnitPath.Substring(0, lastOrgUnitNameStartIndex);
            // Nodes are keyed by full path and searched through all levels; the first match is
            // used, and a unit whose parent is not found is skipped.
            TreeNode[] parentNode = this.orgTreeView.Nodes.Find(parentNodeName, true);

            if (parentNode.Length == 0)
                return;
            TreeNode parentNodeFirstFound = parentNode[0];

            TreeNode childNode = new TreeNode(childOrgUnit.Name);
            childNode.Name = childOrgUnit.OrgUnitPath;
            parentNodeFirstFound.Nodes.Add(childNode);
            parentNodeFirstFound.Expand();


        }

        private void getSubOrgsBkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_isTreeviewInitFinished = true;
            // Runs on the thread that started the worker, so tree nodes can be touched directly.
            orgTreeView.ExpandAll();
        }

        private void startGetAllUsersBkWorker()
        {
            BackgroundWorker backgroundGetAllUsersWorker = new BackgroundWorker();
            backgroundGetAllUsersWorker.DoWork += getUserBkWorker_DoWork;
            backgroundGetAllUsersWorker.RunWorkerCompleted += getUserBkWorker_RunWorkerCompleted;
            backgroundGetAllUsersWorker.RunWorkerAsync();
        }

        private void getUserBkWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string nextPageToken = null;
            // Pages are fetched until no next-page token comes back. A null user list also ends
            // the loop; a null page (a failed request) throws.
            do
            {
                nextPageToken = GetDirectoryUsers(nextPageToken);
            } while (!String.IsNullOrEmpty(nextPageToken));
        }



        private string GetDirectoryUsers(string nextPageToken)
        {

            // Each user on a page is cached as a profile and added to the grid on the UI thread;
            // the page's next token is returned, and a page with no user list returns null, ending
            // the loop.
            Users userResultPage = directoryApi.GetDirectoryUsersInPage(nextPageToken);
            // A null page is a failed request (GetDirectoryUsersInPage logs it), not the end.
            if (userResultPage == null)
                throw new Exception("a directory request failed, see the error log.");
            if (userResultPage != null &&
              userResultPage.UsersValue != null)
            {
                foreach (var user in userResultPage.UsersValue)
                {
                    allUsersList.Add(UserProfileUtilities.GetUserProfile(user, GlobalVars.AppsDomain));
                    synContext.Send(new SendOrPostCallback(AddUserToGridView), user);
                }
                return userResultPage.NextPageToken;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Making suspended user select checkbox disabled. Due to Google backup  api limitation
        /// </summary>
        /// <param name="state"></param>
        public void AddUserToGridView(Object state)
        {
            var user = (Google.Apis.Admin.Directory.directory_v1.Data.User)state;

            // Suspended is nullable; null counts as not suspended. Suspended users get an
            // unchecked, greyed, read-only row.
            bool isSuspendedUser = (user.Suspended == true) ? true : false;
            // Values follow the column order: select, name, account, organization.
            int newRowIndex = this.orgUserGridView.Rows.Add(!isSuspendedUser, user.Name.FullName, user.PrimaryEmail, user.OrgUnitPath);
            if (isSuspendedUser)
            {
                orgUserGridView.Rows[newRowIndex].DefaultCellStyle.ForeColor = Color.LightGray;
                orgUserGridView.Rows[newRowIndex].ReadOnly = true;
            }

        }


        private void getUserBkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Next and the tree are enabled only after every user page is loaded, whether or not
            // the tree worker has finished. After a failed page they stay disabled.
            if (e.Error != null)
            {
                // The error is shown in the banner, and m_isUsersLoadFinished stays false, so
                // later activations offer only Back.
                Banner.Subtitle = "Loading the users failed: " + e.Error.Message;
                return;
            }
            m_isUsersLoadFinished = true;
            EnableControls(true);
            orgTreeView.Enabled = true;
        }

        private void AddCheckboxControl()
        {
            //Addding csheckboxes
            ckBox = new CheckBox();
            
            // Row index -1 gives the header cell of the select column; the box sits 8 pixels right
            // and 3 down inside it.
            Rectangle rect = orgUserGridView.GetCellDisplayRectangle(0, -1, true);
            // Set the Header Checkbox location and size.
            ckBox.Size = new Size(18, 18);
            Point myPoint = new System.Drawing.Point((rect.Left+8) , rect.Top+3);
            ckBox.Location = myPoint;

            // Tag the Checkbox to the "Select" column.
            ckBox.CheckedChanged += new EventHandler(ckBox_CheckedChanged);
            // The handler is attached first, so this change runs it and checks every editable row
            // already in the grid.
            ckBox.Checked = true;
            // Add the CheckBox into the DataGridView.
            this.orgUserGridView.Controls.Add(this.ckBox);

        }

        //Apply the header checkbox state to every row checkbox.
        private void ckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Set each row's checkbox; read-only rows stay unchecked.
            foreach (DataGridViewRow row in orgUserGridView.Rows)
            {
                row.Cells["SelectColumn"].Value = ckBox.Checked;
                if (row.ReadOnly)
                {
                    // Read-only rows (suspended or not in normal cloud status) are forced back to
                    // unchecked after the header value is applied.
                    row.Cells["SelectColumn"].Value = false;
                }
            }
            // Commits the new values so the grid shows them at once.
            orgUserGridView.EndEdit();
        }


        /// <summary>
        /// BeforeSelect fires before AfterSelect clears the grid, so the current check states reach
        /// the cache before the rows are discarded.
        /// </summary>
        private void orgTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            //step 1: update sync status for current selected organization's user
            refreshAllUsersListWithCurrentSelections();
        }

        private void refreshAllUsersListWithCurrentSelections()
        {
            // Commits a pending checkbox edit so each cell's Value reflects the user's last click.
            orgUserGridView.EndEdit();
            foreach (DataGridViewRow userRow in orgUserGridView.Rows)
            {
                string userAccount = userRow.Cells["AccountColumn"].Value.ToString();
                // Rows are matched to the cache by account; a row with no cached profile is left
                // alone.
                UserProfile user = allUsersList.FirstOrDefault(s => s.Account == userAccount);
                if (user != null)
                {
                    // Checked gives Active; unchecked read-only gives Invalid; unchecked editable
                    // gives Inactive. A null value counts as unchecked.
                    if (userRow.Cells["SelectColumn"].Value != null &&
                        (bool)userRow.Cells["SelectColumn"].Value == true)
                    {
                        user.BackupStatus = UserBackupStatus.Active;
                    }
                    else if (userRow.ReadOnly == true)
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
            //step 2: updating UI for newly select organization's user from cache 
            string selectOrgUnitPath = e.Node.Name;

            this.orgUserGridView.Rows.Clear();

            // A match on the path or its prefix up to a "/" shows a unit's sub-units too. The root
            // "/" matches every user.
            foreach (UserProfile user in allUsersList.Where(u => UserProfileUtilities.IsInOrgUnit(u, selectOrgUnitPath)))
            {
                // Rows here are built from the cache, so a row is checked only if the profile is
                // in normal cloud status and marked Active; any other cloud status gives a greyed,
                // read-only row.
                bool isChecked = user.CloudStatus == UserCloudStatus.Normal && user.BackupStatus == UserBackupStatus.Active;
                int newRowIndex = this.orgUserGridView.Rows.Add(isChecked, user.Name, user.Account, user.OrgUnitPath);
                if (user.CloudStatus != UserCloudStatus.Normal)
                {
                    orgUserGridView.Rows[newRowIndex].DefaultCellStyle.ForeColor = Color.LightGray;
                    orgUserGridView.Rows[newRowIndex].ReadOnly = true;
                }
            }
        }

        //step3: save the selected users to the user database
        private void SelectUsersPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            //update the cache with the current selections
            refreshAllUsersListWithCurrentSelections();

            // Order: create the database if missing, migrate an old JSON file, then save the whole
            // cache, including users in units never displayed.
            UserDBManagement sqliteManager = new UserDBManagement();
            //if it needs to create an empty SQLite database, it will happen here
            sqliteManager.CreateSQLiteDBIfNotExist();

            //migration from JSON to SQDB will be done only at this first-time of SQLite creating
            sqliteManager.MigrateFromJsonToDBIfOldJsonFileExist();

            //save User Profiles into DB
            sqliteManager.SaveUsers(allUsersList);
        }

        /// <summary>
        /// Column 0 is the select checkbox; edits to name, account or organization are cancelled.
        /// </summary>
        private void orgUserGridView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            //Leave only the "Select" column is editable.
            if (e.ColumnIndex != 0)
                e.Cancel = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the column Names set here are the keys the handlers use for cells, and
        /// the tree select, cell edit, SetActive and WizardNext handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainerForOrg = new System.Windows.Forms.SplitContainer();
            this.orgTreeView = new System.Windows.Forms.TreeView();
            this.orgUserGridView = new System.Windows.Forms.DataGridView();
            this.SelectColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.NameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.AccountColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.OrgColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerForOrg)).BeginInit();
            this.splitContainerForOrg.Panel1.SuspendLayout();
            this.splitContainerForOrg.Panel2.SuspendLayout();
            this.splitContainerForOrg.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.orgUserGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // Banner
            // 
            this.Banner.Size = new System.Drawing.Size(667, 64);
            this.Banner.Subtitle = "Tip: Clicking a column head can sort the list by that column";
            this.Banner.Title = "Step 4: Select Users to backup";
            // 
            // splitContainerForOrg
            // 
            this.splitContainerForOrg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerForOrg.Location = new System.Drawing.Point(0, 64);
            this.splitContainerForOrg.Name = "splitContainerForOrg";
            this.splitContainerForOrg.Panel1.Controls.Add(this.orgTreeView);
            this.splitContainerForOrg.Panel2.Controls.Add(this.orgUserGridView);
            this.splitContainerForOrg.Size = new System.Drawing.Size(667, 426);
            this.splitContainerForOrg.SplitterDistance = 192;
            this.splitContainerForOrg.TabIndex = 0;
            // 
            // orgTreeView
            // 
            this.orgTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.orgTreeView.Location = new System.Drawing.Point(0, 0);
            this.orgTreeView.Name = "orgTreeView";
            this.orgTreeView.ShowRootLines = false;
            this.orgTreeView.Size = new System.Drawing.Size(192, 426);
            this.orgTreeView.TabIndex = 0;
            this.orgTreeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.orgTreeView_BeforeSelect);
            this.orgTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.orgTreeView_AfterSelect);
            // 
            // orgUserGridView
            // 
            this.orgUserGridView.AllowUserToAddRows = false;
            this.orgUserGridView.AllowUserToDeleteRows = false;
            this.orgUserGridView.AllowUserToResizeRows = false;
            this.orgUserGridView.BackgroundColor = System.Drawing.SystemColors.Window;
            this.orgUserGridView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.orgUserGridView.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.orgUserGridView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.orgUserGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.orgUserGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.SelectColumn,
            this.NameColumn,
            this.AccountColumn,
            this.OrgColumn});
            this.orgUserGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.orgUserGridView.GridColor = System.Drawing.SystemColors.Window;
            this.orgUserGridView.Location = new System.Drawing.Point(0, 0);
            this.orgUserGridView.Name = "orgUserGridView";
            this.orgUserGridView.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.orgUserGridView.RowHeadersVisible = false;
            this.orgUserGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.orgUserGridView.Size = new System.Drawing.Size(471, 426);
            this.orgUserGridView.TabIndex = 0;
            this.orgUserGridView.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.orgUserGridView_CellBeginEdit);
            // 
            // SelectColumn
            // 
            this.SelectColumn.HeaderText = "";
            this.SelectColumn.Name = "SelectColumn";
            this.SelectColumn.Width = 30;
            // 
            // NameColumn
            // 
            this.NameColumn.HeaderText = "Name";
            this.NameColumn.Name = "NameColumn";
            this.NameColumn.Width = 140;
            // 
            // AccountColumn
            // 
            this.AccountColumn.HeaderText = "Account";
            this.AccountColumn.Name = "AccountColumn";
            this.AccountColumn.Width = 140;
            // 
            // OrgColumn
            // 
            this.OrgColumn.HeaderText = "Organization";
            this.OrgColumn.Name = "OrgColumn";
            this.OrgColumn.Width = 200;
            // 
            // SelectUsersPage
            // 
            this.Controls.Add(this.splitContainerForOrg);
            this.Name = "SelectUsersPage";
            this.Size = new System.Drawing.Size(667, 490);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.SelectUsersPage_SetActive);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.SelectUsersPage_WizardNext);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.splitContainerForOrg, 0);
            this.splitContainerForOrg.Panel1.ResumeLayout(false);
            this.splitContainerForOrg.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerForOrg)).EndInit();
            this.splitContainerForOrg.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.orgUserGridView)).EndInit();
            this.ResumeLayout(false);

        }

        #region private variables

        /// <summary>
        /// Header checkbox placed over the select column; it sets or clears every row at once.
        /// </summary>
        CheckBox ckBox;
        private AdminDirectoryAPI directoryApi;
        private bool m_isTreeviewInitFinished;
        /// <summary>
        /// Set when the workers are first started so later activations never start them again.
        /// </summary>
        private bool m_isWorkersStarted;
        /// <summary>
        /// Set only when every user page has loaded without error; it gates Next and the tree.
        /// </summary>
        private bool m_isUsersLoadFinished;
        /// <summary>
        /// Profiles of every user loaded, across all units; the grid shows only the selected unit's
        /// users, while this list is what gets saved.
        /// </summary>
        List<UserProfile> allUsersList = new List<UserProfile>();
        /// <summary>
        /// Captured on the UI thread in SetActive; the workers use it to run grid and tree updates
        /// there.
        /// </summary>
        public static SynchronizationContext synContext;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.SplitContainer splitContainerForOrg;
        private System.Windows.Forms.DataGridView orgUserGridView;
        private System.Windows.Forms.TreeView orgTreeView;
        private System.Windows.Forms.DataGridViewCheckBoxColumn SelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn NameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn AccountColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn OrgColumn;

        #endregion

    }
}
