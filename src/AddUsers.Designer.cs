namespace PelveTra
{
    partial class AddUsers
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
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
            this.Banner.Subtitle = "Tip: Team Drive data will always be included.";
            this.Banner.Title = "Step 3: Select Users to be backed up";
            // 
            // splitContainerForOrg
            // 
            this.splitContainerForOrg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerForOrg.Location = new System.Drawing.Point(0, 64);
            this.splitContainerForOrg.Name = "splitContainerForOrg";
            // 
            // splitContainerForOrg.Panel1
            // 
            this.splitContainerForOrg.Panel1.Controls.Add(this.orgTreeView);
            // 
            // splitContainerForOrg.Panel2
            // 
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
            // AddUsers
            // 
            this.Controls.Add(this.splitContainerForOrg);
            this.Name = "AddUsers";
            this.Size = new System.Drawing.Size(667, 490);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.AddUsersPage_SetActive);
            this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.AddUsersPage_WizardFinished);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.splitContainerForOrg, 0);
            this.splitContainerForOrg.Panel1.ResumeLayout(false);
            this.splitContainerForOrg.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerForOrg)).EndInit();
            this.splitContainerForOrg.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.orgUserGridView)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
        private System.Windows.Forms.SplitContainer splitContainerForOrg;
        private System.Windows.Forms.DataGridView orgUserGridView;
        private System.Windows.Forms.TreeView orgTreeView;
        private System.Windows.Forms.DataGridViewCheckBoxColumn SelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn NameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn AccountColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn OrgColumn;
    }
}
