/*
 * Wizard page that collects which data categories to back up, how often and at what hour to run,
 * and the backup folder, then writes them through AppConfigManagement when the wizard finishes.
 * Whenever the page is activated or the path text changes, EnableControls shows Finish only if a
 * path is present. The schedule list is filled from GlobalVars.SchedulingOptions on the first
 * activation only, guarded by bFirstTimeLoad. The path box is created disabled, so the folder
 * dialog is the only way to set the path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard.UI;

namespace PelveTra
{
    /// <summary>
    /// BackupConfiguration page
    /// </summary>
    public class BackupConfiguration: InternalWizardPage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BackupConfiguration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When user hit BackupConfiguration buttons
        /// </summary>
        private void browseButton_Click(object sender, EventArgs e)
        {

            // The dialog opens at the desktop and allows creating folders; the path is written
            // only on OK, so cancelling keeps the earlier path.
            FolderBrowserDialog pathSelectingDialog = new FolderBrowserDialog();
            pathSelectingDialog.Description = "Please select location folder for backups";
            pathSelectingDialog.ShowNewFolderButton = true;
            pathSelectingDialog.RootFolder = Environment.SpecialFolder.Desktop;
            if (pathSelectingDialog.ShowDialog() == DialogResult.OK)
            {
                this.backupPathTextBox.Text = pathSelectingDialog.SelectedPath;
            }
            pathSelectingDialog.Dispose();
        }

        private void BackupConfiguration_SetActive(object sender, CancelEventArgs e)
        {
            // Buttons are set again on every activation, since the path may already be filled from
            // an earlier visit to this page.
            this.EnableControls();

            // Filling runs once; without the flag, each return to this page would append the
            // scheduling options again.
            if (this.bFirstTimeLoad)
            {
                //Add the scheduling options to the schedule drop-down list
                foreach (var val in GlobalVars.SchedulingOptions)
                {
                    scheduleComboBox.Items.Add(val);

                }

                //set the default schedule and start hour
                scheduleComboBox.SelectedIndex = 0;
                // Index 11 is "10:00 PM", which the finish handler saves as hour 11 * 2 = 22.
                scheduleHourComboBox.SelectedIndex = 11;
                this.bFirstTimeLoad = false;
            }

        }

      

        private void backupPathTextBox_TextChanged(object sender, EventArgs e)
        {
            this.EnableControls();

        }

        private void EnableControls()
        {
            // With no folder chosen, only Back is offered, so the wizard cannot finish without a
            // backup path.
            if (string.IsNullOrEmpty(this.backupPathTextBox.Text) == true)
            {
                this.SetWizardButtons(WizardButtons.Back);
            }
            else
            {
                this.SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
            }

        }

        /// <summary>
        /// User finish the wizard progress
        /// Save the wizard result to configuration file
        /// </summary>
        private void BackupConfiguration_WizardFinished(object sender, CancelEventArgs e)
        {
            // Keys are added in a fixed order (docs, mail, contacts, calendar); if no box is
            // checked, an empty list is still saved.
            List<string> backupItems = new List<string>();

            if (docsCheckBox.Checked == true)
            {
                backupItems.Add("docs");
            }

            if (mailCheckBox.Checked == true)
            {
                backupItems.Add("mail");
            }

            if (contactCheckBox.Checked == true)
            {
                backupItems.Add("contacts");
            }

            if (calendarCheckBox.Checked == true)
            {
                backupItems.Add("calendar");
            }
            AppConfigManagement.SaveBackupItems(backupItems);

            //Save the backup schedule (interval)
            uint backupInterval = 24;
            // Indexes 0 to 3 map to 24, 48, 168 and 720 hours; index 2 gives 168. Any other index
            // keeps the default of 24.
            if (scheduleComboBox.SelectedIndex == 0)
            {
                backupInterval = 24;
            }
            if (scheduleComboBox.SelectedIndex == 1)
            {
                backupInterval = 48;
            }
            if (scheduleComboBox.SelectedIndex == 2)
            {
                backupInterval = 168;
            }
            if (scheduleComboBox.SelectedIndex == 3)
            {
                backupInterval = 720;
            }
            AppConfigManagement.SaveBackupInterval(backupInterval);

            //Save the backup schedule (hour)
            uint backupHourStart = (uint)scheduleHourComboBox.SelectedIndex * 2;
            // Hour entries are two hours apart starting at midnight, so the index times two is the
            // hour: index 7, "2:00 PM", gives 14.
            AppConfigManagement.SaveBackupHour(backupHourStart);

            //Save the backup path
            AppConfigManagement.SaveBackupPath(backupPathTextBox.Text);

            //Turn on Autostart if necessary
            AutoStartUtil.EnableAutoStart();

            // Runs after every setting above has been saved.
            ThrottlingConfig.ResetThrottleConfig();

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
        /// Designer layout; all four item boxes start checked, and the Browse click, path
        /// TextChanged, SetActive and WizardFinish handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.docsCheckBox = new System.Windows.Forms.CheckBox();
            this.contactCheckBox = new System.Windows.Forms.CheckBox();
            this.calendarCheckBox = new System.Windows.Forms.CheckBox();
            this.mailCheckBox = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.scheduleComboBox = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.backupPathTextBox = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.scheduleHourComboBox = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // Banner
            // 
            this.Banner.Size = new System.Drawing.Size(677, 64);
            this.Banner.Subtitle = "Select backup items and schedule.";
            this.Banner.Title = "Step 5: Backup Configuration";
            // 
            // docsCheckBox
            // 
            this.docsCheckBox.AutoSize = true;
            this.docsCheckBox.Checked = true;
            this.docsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.docsCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.docsCheckBox.Location = new System.Drawing.Point(49, 129);
            this.docsCheckBox.Name = "docsCheckBox";
            this.docsCheckBox.Size = new System.Drawing.Size(97, 19);
            this.docsCheckBox.TabIndex = 2;
            this.docsCheckBox.Text = "Google Drive";
            this.docsCheckBox.UseVisualStyleBackColor = true;
            // 
            // contactCheckBox
            // 
            this.contactCheckBox.AutoSize = true;
            this.contactCheckBox.Checked = true;
            this.contactCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.contactCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contactCheckBox.Location = new System.Drawing.Point(424, 129);
            this.contactCheckBox.Name = "contactCheckBox";
            this.contactCheckBox.Size = new System.Drawing.Size(116, 19);
            this.contactCheckBox.TabIndex = 3;
            this.contactCheckBox.Text = "Google Contacts";
            this.contactCheckBox.UseVisualStyleBackColor = true;
            // 
            // calendarCheckBox
            // 
            this.calendarCheckBox.AutoSize = true;
            this.calendarCheckBox.Checked = true;
            this.calendarCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.calendarCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.calendarCheckBox.Location = new System.Drawing.Point(281, 129);
            this.calendarCheckBox.Name = "calendarCheckBox";
            this.calendarCheckBox.Size = new System.Drawing.Size(119, 19);
            this.calendarCheckBox.TabIndex = 4;
            this.calendarCheckBox.Text = "Google Calendar";
            this.calendarCheckBox.UseVisualStyleBackColor = true;
            // 
            // mailCheckBox
            // 
            this.mailCheckBox.AutoSize = true;
            this.mailCheckBox.Checked = true;
            this.mailCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mailCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mailCheckBox.Location = new System.Drawing.Point(163, 129);
            this.mailCheckBox.Name = "mailCheckBox";
            this.mailCheckBox.Size = new System.Drawing.Size(93, 19);
            this.mailCheckBox.TabIndex = 5;
            this.mailCheckBox.Text = "Google Mail";
            this.mailCheckBox.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(47, 232);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(161, 15);
            this.label3.TabIndex = 8;
            this.label3.Text = "Automatic backup will occur ";
            // 
            // scheduleComboBox
            // 
            this.scheduleComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.scheduleComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.scheduleComboBox.FormattingEnabled = true;
            this.scheduleComboBox.Location = new System.Drawing.Point(242, 230);
            this.scheduleComboBox.Name = "scheduleComboBox";
            this.scheduleComboBox.Size = new System.Drawing.Size(148, 21);
            this.scheduleComboBox.TabIndex = 14;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.browseButton);
            this.groupBox1.Controls.Add(this.backupPathTextBox);
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(31, 305);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(545, 79);
            this.groupBox1.TabIndex = 15;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Backup location";
            // 
            // browseButton
            // 
            this.browseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseButton.Location = new System.Drawing.Point(429, 33);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(65, 23);
            this.browseButton.TabIndex = 2;
            this.browseButton.Text = "Browse";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // backupPathTextBox
            // 
            this.backupPathTextBox.Enabled = false;
            this.backupPathTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.backupPathTextBox.Location = new System.Drawing.Point(14, 34);
            this.backupPathTextBox.Name = "backupPathTextBox";
            this.backupPathTextBox.Size = new System.Drawing.Size(390, 20);
            this.backupPathTextBox.TabIndex = 1;
            this.backupPathTextBox.TextChanged += new System.EventHandler(this.backupPathTextBox_TextChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(31, 91);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(545, 77);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Backup...";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.scheduleHourComboBox);
            this.groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox3.Location = new System.Drawing.Point(31, 196);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(545, 79);
            this.groupBox3.TabIndex = 17;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Backup schedule";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(372, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(17, 15);
            this.label2.TabIndex = 0;
            this.label2.Text = "at";
            // 
            // scheduleHourComboBox
            // 
            this.scheduleHourComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.scheduleHourComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.scheduleHourComboBox.FormattingEnabled = true;
            this.scheduleHourComboBox.Items.AddRange(new object[] {
            "12:00 AM",
            "2:00 AM",
            "4:00 AM",
            "6:00 AM",
            "8:00 AM",
            "10:00 AM",
            "12:00 PM",
            "2:00 PM",
            "4:00 PM",
            "6:00 PM",
            "8:00 PM",
            "10:00 PM"});
            this.scheduleHourComboBox.Location = new System.Drawing.Point(399, 33);
            this.scheduleHourComboBox.Name = "scheduleHourComboBox";
            this.scheduleHourComboBox.Size = new System.Drawing.Size(105, 21);
            this.scheduleHourComboBox.TabIndex = 1;
            // 
            // BackupConfiguration
            // 
            this.Controls.Add(this.label3);
            this.Controls.Add(this.scheduleComboBox);
            this.Controls.Add(this.mailCheckBox);
            this.Controls.Add(this.calendarCheckBox);
            this.Controls.Add(this.contactCheckBox);
            this.Controls.Add(this.docsCheckBox);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Name = "BackupConfiguration";
            this.Size = new System.Drawing.Size(677, 474);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.BackupConfiguration_SetActive);
            this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.BackupConfiguration_WizardFinished);
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.Controls.SetChildIndex(this.groupBox3, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.docsCheckBox, 0);
            this.Controls.SetChildIndex(this.contactCheckBox, 0);
            this.Controls.SetChildIndex(this.calendarCheckBox, 0);
            this.Controls.SetChildIndex(this.mailCheckBox, 0);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.scheduleComboBox, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region Private Property

        /// <summary>
        /// True until the first activation has filled the schedule list and set its defaults.
        /// </summary>
        bool bFirstTimeLoad = true;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox docsCheckBox;
        private System.Windows.Forms.CheckBox contactCheckBox;
        private System.Windows.Forms.CheckBox calendarCheckBox;
        private System.Windows.Forms.CheckBox mailCheckBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox scheduleComboBox;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox backupPathTextBox;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.ComboBox scheduleHourComboBox;
        private System.Windows.Forms.Label label2;
        #endregion
    }
}
