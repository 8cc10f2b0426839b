/*
 * Lets the user browse a local backup folder tree, check folders and files, and restore the
 * checked entries to Google Drive on a background worker. LoadDocs fills the list from disk and
 * records the folder in m_currentPath and pathLabel. Double-clicking a folder calls LoadDocs
 * again, and checking items enables the Restore button. The click builds DriveRestoreItem entries
 * from the checked rows and hands them to a BackgroundWorker. Its DoWork restores each item
 * through a user or team-drive API object. Progress and completion events drive the modal
 * RestoreMsgForm, and both threads share m_errorCount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZetaLongPaths;


namespace PelveTra
{
	public class DocsRestorePage : TabPage
	{
		/// <summary>
		/// Failure tally written by the worker thread and read on the UI thread, so it is changed
		/// only through Interlocked; it is reset at the start of each run and again after errors
		/// are reported.
		/// </summary>
		private int m_errorCount;
		/// <summary>
		/// Sort state for the list; it is detached during LoadDocs and reattached afterwards, and
		/// ColumnClick updates its column and order before sorting.
		/// </summary>
		private UserListViewColumnSorter m_lvColumnSorter;
		/// <summary>
		/// Folder currently listed; null until LoadDocs runs and after SetToInitialState, and
		/// double-click navigation does nothing while it is empty.
		/// </summary>
		private string m_currentPath;
		/// <summary>
		/// Progress dialog created on the first Restore click and kept between runs only when the
		/// last run had errors.
		/// </summary>
		private RestoreMsgForm m_msgForm;

        /// <summary>
        /// Set by the caller to pick the restore target; a non-null user account wins over
        /// m_selectedTeamDrive in DoWork.
        /// </summary>
        public string m_selectedUserAccount;
        public TeamDriveProfile m_selectedTeamDrive;

		private IContainer components;
		private ImageList docImageList;
		private ListView docsListView;
		private Panel toolbarPanel;
		private Button restoreBtn;
		private Panel mainPanel;
        private Label pathLabel;
        private Label preLabel;
        private GroupBox hLineGroupBox;

		public DocsRestorePage()
		{
			this.InitializeComponent();

			this.m_lvColumnSorter = new UserListViewColumnSorter();
			this.docsListView.ListViewItemSorter = m_lvColumnSorter;

			this.ImageIndex = 0;
			this.Text = "    Document    ";

			this.InitDocsListView();
			// The handler is attached only by LoadDocs, so checking rows has no effect before a
			// folder has been loaded.
			this.docsListView.ItemChecked -= docsListView_ItemChecked;
		}

		private void InitDocsListView()
		{
			this.docsListView.Dock = DockStyle.Fill;
			this.docsListView.BorderStyle = BorderStyle.None;
			this.docsListView.Margin = new Padding(0, 0, 0, 0);
			this.docsListView.View = View.Details;
			this.docsListView.CheckBoxes = true;

			this.docsListView.Columns.Add("Name",250, HorizontalAlignment.Left);
			this.docsListView.Columns.Add("Size",180, HorizontalAlignment.Left);
		}

        public void SetToInitialState()
        {
            this.m_selectedUserAccount = null;
            this.m_currentPath = null;
            this.docsListView.Items.Clear();
            this.restoreBtn.Enabled = false;
            this.preLabel.Visible = false;
            this.pathLabel.Text = string.Empty;
        }

        /// <summary>
        /// Rebuilds the list for docPath: a ".." row when navigation upward is allowed, then
        /// subfolders, then files. Events and sorting are switched off while rows are added.
        /// </summary>
        public void LoadDocs(string docPath)
        {
            this.preLabel.Visible = true;

            this.m_currentPath = docPath;
            this.pathLabel.Text = docPath;

            // Detaching the sorter and the ItemChecked handler keeps each Add from re-sorting the
            // list or toggling restoreBtn while rows are added.
            this.docsListView.ListViewItemSorter = null;
            this.docsListView.ItemChecked -= docsListView_ItemChecked;
            this.docsListView.BeginUpdate();

            // The finally part runs also when listing the folder throws (e.g. it was removed), so
            // the list is never left frozen or without its handler and sorter.
            try
            {
				this.docsListView.Items.Clear();

                // A ".." row appears only when docPath is at least three levels below the backup
                // root. With root B, listing B\x\y gives grandparent B, so there is no "..".
                // Listing B\x\y\z gives B\x, so ".." is shown.
                string parentOfParentPath = ZlpPathHelper.GetParentPath(ZlpPathHelper.GetParentPath(docPath));
                if(parentOfParentPath != GlobalVars.BackupPath)
				{
					ListViewItem item = new ListViewItem("..", 0);
					item.SubItems.Add(string.Empty);
                    this.docsListView.Items.Add(item);
				}

                ZlpDirectoryInfo parentInfo = new ZlpDirectoryInfo(docPath);
                foreach (ZlpDirectoryInfo dirInfo in parentInfo.GetDirectories())
                {
                    // Folders named "_config" are left out of the listing, so they can be neither
                    // browsed nor restored.
                    if (dirInfo.Name != "_config")
                    {
                        ListViewItem item = new ListViewItem(dirInfo.Name, 0);
                        item.SubItems.Add(string.Empty);
                        this.docsListView.Items.Add(item);
                    }
                }

                foreach (ZlpFileInfo file in parentInfo.GetFiles())
                {
                    // Image index 1 marks files and index 0 marks folders; double-click and
                    // restore tell the two apart by this index alone.
                    ListViewItem item = new ListViewItem(file.Name, 1);
                    // The size column is built from the file's length in bytes; folders and ".."
                    // get an empty size cell.
                    string sizeStr = HelperUtilities.GetFileKBSize(file.Length);
                    item.SubItems.Add(sizeStr);
                    this.docsListView.Items.Add(item);
                }
            }
            finally
            {
                this.docsListView.EndUpdate();
                // Removing before adding leaves exactly one subscription, however many times
                // LoadDocs has run.
                this.docsListView.ItemChecked -= docsListView_ItemChecked;
                this.docsListView.ItemChecked += docsListView_ItemChecked;
                this.docsListView.ListViewItemSorter = this.m_lvColumnSorter;
            }
        }

        /// <summary>
        /// A click on the current sort column flips between ascending and descending. Any other
        /// column becomes the sort column and starts ascending.
        /// </summary>
        private void docsListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == this.m_lvColumnSorter.SortColumn)
            {
                if (this.m_lvColumnSorter.order == SortOrder.Ascending)
                {
                    this.m_lvColumnSorter.order = SortOrder.Descending;
                }
                else
                {
                    this.m_lvColumnSorter.order = SortOrder.Ascending;
                }
            }
            else
            {
                this.m_lvColumnSorter.SortColumn = e.Column;
                this.m_lvColumnSorter.order = SortOrder.Ascending;
            }
            this.docsListView.Sort();
        }

		/// <summary>
		/// Keeps restoreBtn enabled exactly while at least one row is checked.
		/// </summary>
		private void docsListView_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if(this.docsListView.CheckedItems.Count > 0)
			{
				this.restoreBtn.Enabled = true;
			}
			else
			{
				this.restoreBtn.Enabled = false;
			}
		}

		/// <summary>
		/// Navigates into the first selected row when it has the folder image; ".." goes to the
		/// parent of the current folder, and file rows are ignored.
		/// </summary>
		private void docsListView_DoubleClick(object sender, EventArgs e)
		{
			if(this.docsListView.SelectedItems.Count > 0)
			{
				var item = this.docsListView.SelectedItems[0];
				if(item.ImageIndex == 0 && !string.IsNullOrEmpty(m_currentPath))
				{
					string folderPath;
					if(item.Text.Trim() != "..")
					{
						folderPath = Path.Combine(this.m_currentPath, item.Text);
					}
					else
					{
						folderPath = ZlpPathHelper.GetParentPath(this.m_currentPath);
					}

					this.LoadDocs(folderPath);
				}
			}
		}

		private void restoreBtn_Click(object sender, EventArgs e)
		{
			if(this.docsListView.CheckedItems.Count == 0)
            {
                return;
            }

			// The dialog is created here on the UI thread, before the worker starts, so
			// ProgressChanged finds it non-null when the worker reports -1.
			if(this.m_msgForm == null)
			{
                this.m_msgForm = new RestoreMsgForm();
			}
			// Disabling the button blocks a second run until RunWorkerCompleted enables it again.
			this.restoreBtn.Enabled = false;

			this.StartRestoreThread();
		}

		/// <summary>
		/// Turns the checked rows into DriveRestoreItem entries and starts a fresh BackgroundWorker
		/// with that list as its argument.
		/// </summary>
		private void StartRestoreThread()
		{
			IList<DriveRestoreItem> itemList = new List<DriveRestoreItem>();
            foreach(ListViewItem item in this.docsListView.CheckedItems)
			{
				// ".." is for navigation only; restoring it would restore the whole parent folder.
				if(item.Text == "..")
				{
					continue;
				}
				DriveRestoreItem restoreItem = new DriveRestoreItem();
				// pathLabel.Text holds the same folder that LoadDocs stored in m_currentPath, so
				// each entry gets the full local path of its row.
				restoreItem.localPath = Path.Combine(this.pathLabel.Text, item.Text);
                restoreItem.isFolder = (item.ImageIndex == 0) ? true : false;
				
				itemList.Add(restoreItem);
			}

			BackgroundWorker docsRestoreWorker = new BackgroundWorker();
			docsRestoreWorker.DoWork += docsRestoreWorker_DoWork;
			docsRestoreWorker.RunWorkerCompleted += docsRestoreWorker_RunWorkerCompleted;
			docsRestoreWorker.WorkerReportsProgress = true;
			docsRestoreWorker.ProgressChanged += docsRestoreWorker_ProgressChanged;

			if(!docsRestoreWorker.IsBusy)
			{
				docsRestoreWorker.RunWorkerAsync(itemList);
			}
		}

		/// <summary>
		/// Runs on the worker thread. It picks the restore API from the selected account, then
		/// restores each item in list order and logs one line per item to the restore log. Each
		/// item that reports failure adds one to m_errorCount.
		/// </summary>
		private void docsRestoreWorker_DoWork(object sender, DoWorkEventArgs e)
		{
            Interlocked.Exchange(ref this.m_errorCount, 0);

			BackgroundWorker docsRestoreWorker = sender as BackgroundWorker;
			// Progress value -1 tells ProgressChanged to open the dialog; later messages arrive
			// through UserState.
			docsRestoreWorker.ReportProgress(-1);

			string driveAccount = string.Empty;
            IList<DriveRestoreItem> itemList = e.Argument as IList<DriveRestoreItem>;

			DriveRestoreAPIBase restoreAPI = null;
			try
			{
                // The user account is checked first, so a team drive is used only when no user
                // account is selected.
                if (this.m_selectedUserAccount != null)
                {
                    restoreAPI = new DriveRestoreAPIUser(this.m_selectedUserAccount);
                    driveAccount = this.m_selectedUserAccount;
                }
                else if (this.m_selectedTeamDrive != null)
                {
                    restoreAPI = new DriveRestoreAPITeamDrive(this.m_selectedTeamDrive);
                    driveAccount = "Team Drive:" + this.m_selectedTeamDrive.Name;
                }
			}
            catch (Exception ex)
            {
                // Failing to build the API object ends the run at once and logs the message under
                // whatever account name was set before the failure.
                Interlocked.Increment(ref this.m_errorCount);
                GlobalVars.ErrorLogger.LogError(driveAccount, ex.Message);
                return;
            }

            Google.Apis.Drive.v3.Data.File restoreRoot = null;
            // A failure here is logged but not counted and does not stop the run. The items below
            // then receive a null restoreRoot.
            try
            {
                restoreRoot = restoreAPI.GetOrCreateRestoreRoot();
            }
            catch (Exception ex)
            {
                string innerMsg = "     Error message:" + ex.Message;
                if (ex.InnerException != null)
                {
                    innerMsg += "    " + ex.InnerException.Message;
                }
                GlobalVars.ErrorLogger.LogError(driveAccount, "Drive Restore - Failed to get/create 'PelveTraRestore' folder.  " + innerMsg);
            }
			
			foreach(DriveRestoreItem item in itemList)
			{
				if(item.isFolder)
				{
					// The worker is passed in so the restore API can report progress messages that
					// ProgressChanged shows in the dialog.
					bool isSucceed = restoreAPI.RestoreFolderToCloud(item.localPath, restoreRoot, docsRestoreWorker);
					if(!isSucceed)
                    {
                        Interlocked.Increment(ref this.m_errorCount);
                    }

    				string logInfo = "Folder:  " + item.localPath ;
    				if(isSucceed)
    					logInfo += "   was successfully restored. " +Environment.NewLine;
    				else
    					logInfo += "   restore finished with errors." +Environment.NewLine;

    				// Builds the account label again for the restore log, with the same user-first
    				// precedence as above.
    				string restoreAccount = string.Empty;
    				if(this.m_selectedUserAccount != null)
                    {
                        restoreAccount = this.m_selectedUserAccount;
                    }
    				else if(this.m_selectedTeamDrive != null)
                    {
                        restoreAccount = "Team Drive: " + this.m_selectedTeamDrive.Name;
                    }
                    GlobalVars.RestoreLogger.LogInfo(restoreAccount, logInfo);
				}
				else
				{
					bool isSucceed = restoreAPI.RestoreFileToCloud(item.localPath, restoreRoot, docsRestoreWorker);
					if(!isSucceed)
					{
						Interlocked.Increment(ref this.m_errorCount);
					}

                    string logInfo = "File:  " + item.localPath;
                    if(isSucceed)
    				    logInfo += "   was successfully restored. " +Environment.NewLine;
                    else
    					logInfo += "   restore failed." +Environment.NewLine;

				    string restoreAccount = string.Empty;
				    if(this.m_selectedUserAccount != null)
				    {
				    	restoreAccount = this.m_selectedUserAccount;
				    }
    				else if(this.m_selectedTeamDrive != null)
                    {
                        restoreAccount = "Team Drive: " + this.m_selectedTeamDrive.Name;
                    }
                    GlobalVars.RestoreLogger.LogInfo(restoreAccount, logInfo);
				}
			}
		}

		/// <summary>
		/// Reports the outcome, then puts restoreBtn back in step with the checked rows.
		/// </summary>
		private void docsRestoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Runs on the UI thread after DoWork has returned. With errors, the dialog stays open
			// with a log link. Otherwise it is disposed and restoreBtn_Click creates a new one on
			// the next click. An exception thrown by DoWork ends the run and counts as an error.
			if(e.Error != null)
			{
				GlobalVars.ErrorLogger.Error("Drive Restore - " + e.Error.Message);
				Interlocked.Increment(ref this.m_errorCount);
			}
			if(this.m_errorCount > 0)
			{
                if(this.m_msgForm != null)
				{
					string endMsg = "Restore finished, but error happened. Get more information from the log file.";
					this.m_msgForm.SetLogLink(endMsg);
					this.m_msgForm.UpdateMsg(endMsg);
				}
                Interlocked.Exchange(ref this.m_errorCount, 0);
			}
			else
			{
                if(this.m_msgForm != null)
                {
                    this.m_msgForm.Dispose();
                    this.m_msgForm = null;
                }
			}

			if(this.docsListView.CheckedItems.Count > 0)
			{
				this.restoreBtn.Enabled = true;
			}
		}

		/// <summary>
		/// Runs on the UI thread. ShowDialog blocks here while the dialog is open, but its message
		/// loop still dispatches later progress messages and the completion event that closes the
		/// dialog.
		/// </summary>
		private void docsRestoreWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if(this.m_msgForm != null)
			{
				//Show dialog
				if(e.ProgressPercentage == -1)
				{
					this.m_msgForm.UpdateMsg("Restore is starting...");
                    this.m_msgForm.ShowDialog();
				}
				else
				{
					// Every other progress value must carry a UserState, whose text replaces the
					// dialog message.
					this.m_msgForm.UpdateMsg(e.UserState.ToString());
				}
			}
		}

		/// <summary>
		/// components owns the image list, so disposing it frees the list's images along with the
		/// page.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls: a white toolbar docked at the top with the Restore button and the
		/// path labels, and a fill-docked panel holding the list view. ItemChecked is not wired
		/// here.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DocsRestorePage));
			this.docImageList = new System.Windows.Forms.ImageList(this.components);
			this.docsListView = new System.Windows.Forms.ListView();
			this.toolbarPanel = new System.Windows.Forms.Panel();
			this.hLineGroupBox = new System.Windows.Forms.GroupBox();
			this.preLabel = new System.Windows.Forms.Label();
			this.pathLabel = new System.Windows.Forms.Label();
			this.restoreBtn = new System.Windows.Forms.Button();
			this.mainPanel = new System.Windows.Forms.Panel();
			this.toolbarPanel.SuspendLayout();
			this.mainPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// docImageList
			// 
			this.docImageList.Images.AddRange(new System.Drawing.Image[] { new System.Drawing.Bitmap(16, 16), new System.Drawing.Bitmap(16, 16) }); // blank folder and file placeholders
			this.docImageList.TransparentColor = System.Drawing.Color.Transparent;
			this.docImageList.Images.SetKeyName(0, "folder.png");
			this.docImageList.Images.SetKeyName(1, "docs-16.png");
			// 
			// docsListView
			// 
			this.docsListView.LargeImageList = this.docImageList;
			this.docsListView.Location = new System.Drawing.Point(80, 58);
			this.docsListView.Name = "docsListView";
			this.docsListView.Size = new System.Drawing.Size(121, 97);
			this.docsListView.SmallImageList = this.docImageList;
			this.docsListView.TabIndex = 1;
			this.docsListView.UseCompatibleStateImageBehavior = false;
			this.docsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.docsListView_ColumnClick);
			this.docsListView.DoubleClick += new System.EventHandler(this.docsListView_DoubleClick);
			// 
			// toolbarPanel
			// 
			this.toolbarPanel.BackColor = System.Drawing.Color.White;
			this.toolbarPanel.Controls.Add(this.hLineGroupBox);
			this.toolbarPanel.Controls.Add(this.preLabel);
			this.toolbarPanel.Controls.Add(this.pathLabel);
			this.toolbarPanel.Controls.Add(this.restoreBtn);
			this.toolbarPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.toolbarPanel.Location = new System.Drawing.Point(0, 0);
			this.toolbarPanel.Name = "toolbarPanel";
			this.toolbarPanel.Size = new System.Drawing.Size(750, 41);
			this.toolbarPanel.TabIndex = 2;
			// 
			// hLineGroupBox
			// 
			this.hLineGroupBox.Location = new System.Drawing.Point(-45, 39);
			this.hLineGroupBox.Name = "hLineGroupBox";
			this.hLineGroupBox.Size = new System.Drawing.Size(2000, 2);
			this.hLineGroupBox.TabIndex = 2;
			this.hLineGroupBox.TabStop = false;
			// 
			// preLabel
			// 
			this.preLabel.AutoSize = true;
			this.preLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.preLabel.Location = new System.Drawing.Point(115, 15);
			this.preLabel.Name = "preLabel";
			this.preLabel.Size = new System.Drawing.Size(39, 13);
			this.preLabel.TabIndex = 2;
			this.preLabel.Text = "Folder:";
			this.preLabel.Visible = false;
			// 
			// pathLabel
			// 
			this.pathLabel.AutoSize = true;
			this.pathLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.pathLabel.Location = new System.Drawing.Point(163, 15);
			this.pathLabel.Name = "pathLabel";
			this.pathLabel.Size = new System.Drawing.Size(0, 13);
			this.pathLabel.TabIndex = 2;
			// 
			// restoreBtn
			// 
			this.restoreBtn.Enabled = false;
			this.restoreBtn.Location = new System.Drawing.Point(20, 9);
			this.restoreBtn.Name = "restoreBtn";
			this.restoreBtn.Size = new System.Drawing.Size(75, 23);
			this.restoreBtn.TabIndex = 0;
			this.restoreBtn.Text = "Restore";
			this.restoreBtn.UseVisualStyleBackColor = true;
			this.restoreBtn.Click += new System.EventHandler(this.restoreBtn_Click);
			// 
			// mainPanel
			// 
			this.mainPanel.Controls.Add(this.docsListView);
			this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainPanel.Location = new System.Drawing.Point(0, 41);
			this.mainPanel.Name = "mainPanel";
			this.mainPanel.Size = new System.Drawing.Size(750, 291);
			this.mainPanel.TabIndex = 3;
			// 
			// DocsRestorePage
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.mainPanel);
			this.Controls.Add(this.toolbarPanel);
			this.Size = new System.Drawing.Size(750, 332);
			this.toolbarPanel.ResumeLayout(false);
			this.toolbarPanel.PerformLayout();
			this.mainPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
