/*
 * Wizard page where the user picks which Google services to back up, how often, at what hour and
 * into which local folder. SetActive refreshes the wizard buttons and fills the schedule list only
 * on first display, and the Finish button is offered only while a backup path is set. The path box
 * is disabled, so the Browse dialog is the only way to set it, which in turn re-evaluates the
 * buttons through TextChanged. On Finish the choices are written through AppConfigManagement and
 * auto-start is enabled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Wizard.UI;
using System.ComponentModel;

namespace PelveTra
{
    public class SelectServicesPage : InternalWizardPage
    {
        
        private IContainer components = null;
        private CheckBox docsCheckBox;
        private CheckBox contactCheckBox;
        private CheckBox calendarCheckBox;
        private CheckBox mailCheckBox;
        private Label label3;
        private ComboBox scheduleComboBox;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private GroupBox groupBox3;
        private Label label1;
        private TextBox backupPathTextBox;
        private Button browseButton;
        private ComboBox scheduleHourComboBox;
        private Label label2;
        /// <summary>
        /// Guards the one-time fill of the schedule list so returning to the page neither
        /// duplicates items nor resets the user's selections.
        /// </summary>
        private bool bFirstTimeLoad = true;
    
        public SelectServicesPage()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {//Overrides Dispose to clean up the component list.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// All four service boxes start checked, and the hour list is a drop-down list, so only the
        /// twelve two-hour slots can be chosen.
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
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.scheduleHourComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // Banner
            // 
            this.Banner.Size = new System.Drawing.Size(499, 64);
            this.Banner.Subtitle = "Select backup itmes and schedule.";
            this.Banner.Title = "Backup Configuration";
            // 
            // docsCheckBox
            // 
            this.docsCheckBox.AutoSize = true;
            this.docsCheckBox.Checked = true;
            this.docsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.docsCheckBox.Location = new System.Drawing.Point(24, 108);
            this.docsCheckBox.Name = "docsCheckBox";
            this.docsCheckBox.Size = new System.Drawing.Size(88, 17);
            this.docsCheckBox.TabIndex = 2;
            this.docsCheckBox.Text = "Google Docs";
            this.docsCheckBox.UseVisualStyleBackColor = true;
            // 
            // contactCheckBox
            // 
            this.contactCheckBox.AutoSize = true;
            this.contactCheckBox.Checked = true;
            this.contactCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.contactCheckBox.Location = new System.Drawing.Point(350, 108);
            this.contactCheckBox.Name = "contactCheckBox";
            this.contactCheckBox.Size = new System.Drawing.Size(105, 17);
            this.contactCheckBox.TabIndex = 3;
            this.contactCheckBox.Text = "Google Contacts";
            this.contactCheckBox.UseVisualStyleBackColor = true;
            // 
            // calendarCheckBox
            // 
            this.calendarCheckBox.AutoSize = true;
            this.calendarCheckBox.Checked = true;
            this.calendarCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.calendarCheckBox.Location = new System.Drawing.Point(232, 108);
            this.calendarCheckBox.Name = "calendarCheckBox";
            this.calendarCheckBox.Size = new System.Drawing.Size(105, 17);
            this.calendarCheckBox.TabIndex = 4;
            this.calendarCheckBox.Text = "Google Calendar";
            this.calendarCheckBox.UseVisualStyleBackColor = true;
            // 
            // mailCheckBox
            // 
            this.mailCheckBox.AutoSize = true;
            this.mailCheckBox.Checked = true;
            this.mailCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mailCheckBox.Location = new System.Drawing.Point(128, 108);
            this.mailCheckBox.Name = "mailCheckBox";
            this.mailCheckBox.Size = new System.Drawing.Size(82, 17);
            this.mailCheckBox.TabIndex = 5;
            this.mailCheckBox.Text = "Google Mail";
            this.mailCheckBox.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(24, 205);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(158, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Automatically backup will occur ";
            // 
            // scheduleComboBox
            // 
            this.scheduleComboBox.FormattingEnabled = true;
            this.scheduleComboBox.Location = new System.Drawing.Point(189, 201);
            this.scheduleComboBox.Name = "scheduleComboBox";
            this.scheduleComboBox.Size = new System.Drawing.Size(95, 21);
            this.scheduleComboBox.TabIndex = 14;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.browseButton);
            this.groupBox1.Controls.Add(this.backupPathTextBox);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(13, 262);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(461, 73);
            this.groupBox1.TabIndex = 15;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Backup location";
            // 
            // browseButton
            // 
            this.browseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseButton.Location = new System.Drawing.Point(358, 32);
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
            this.backupPathTextBox.Location = new System.Drawing.Point(127, 33);
            this.backupPathTextBox.Name = "backupPathTextBox";
            this.backupPathTextBox.Size = new System.Drawing.Size(221, 20);
            this.backupPathTextBox.TabIndex = 1;
            this.backupPathTextBox.TextChanged += new System.EventHandler(this.backupPathTextBox_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(14, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Backups are stored in";
            // 
            // groupBox2
            // 
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(11, 78);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(463, 73);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Backup...";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.scheduleHourComboBox);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox3.Location = new System.Drawing.Point(11, 167);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(463, 73);
            this.groupBox3.TabIndex = 17;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Backup scheduling";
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
            this.scheduleHourComboBox.Location = new System.Drawing.Point(309, 33);
            this.scheduleHourComboBox.Name = "scheduleHourComboBox";
            this.scheduleHourComboBox.Size = new System.Drawing.Size(84, 21);
            this.scheduleHourComboBox.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(291, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(16, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "at";
            // 
            // SelectServicesPage
            // 
            this.Controls.Add(this.scheduleComboBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.mailCheckBox);
            this.Controls.Add(this.calendarCheckBox);
            this.Controls.Add(this.contactCheckBox);
            this.Controls.Add(this.docsCheckBox);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Name = "SelectServicesPage";
            this.Size = new System.Drawing.Size(499, 351);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.SelectServicesPage_SetActive);
            this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.SelectServicesPage_WizardFinished);
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.Controls.SetChildIndex(this.groupBox3, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.docsCheckBox, 0);
            this.Controls.SetChildIndex(this.contactCheckBox, 0);
            this.Controls.SetChildIndex(this.calendarCheckBox, 0);
            this.Controls.SetChildIndex(this.mailCheckBox, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.scheduleComboBox, 0);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        //
        // Pop up folder browse dialog to select backup location
        //
        void browseButton_Click(object sender, System.EventArgs e)
        {
            FolderBrowserDialog fbDlg = new FolderBrowserDialog();
            fbDlg.Description = "Please select location folder for backups";
            fbDlg.ShowNewFolderButton = true;
            fbDlg.RootFolder = Environment.SpecialFolder.Desktop;
            DialogResult result = fbDlg.ShowDialog();

            // Only an OK result changes the path; setting Text raises TextChanged, which updates
            // the Finish button.
            if (result == DialogResult.OK)
            {
                backupPathTextBox.Text = fbDlg.SelectedPath;
            }
            fbDlg.Dispose();
        }//End browseButton_Click

        void SelectServicesPage_SetActive(object sender, CancelEventArgs e)
        {
            // Runs on every activation so the buttons match the current path even when the page is
            // shown again.
            EnableControls();

            if (!bFirstTimeLoad) return;
            foreach (string item in GlobalVars.SchedulingOptions)
            {
                scheduleComboBox.Items.Add(item);
            }
            // Requires SchedulingOptions to be non-empty, otherwise setting index 0 throws; index
            // 11 selects 10:00 PM in the hour list.
            scheduleComboBox.SelectedIndex = 0;
            scheduleHourComboBox.SelectedIndex = 11;

            bFirstTimeLoad = false;

        }//End SelectServicesPage_SetActive

        void backupPathTextBox_TextChanged(object sender, System.EventArgs e)
        {
            EnableControls();
        }

        void EnableControls()
        {
            // With no path only Back is offered, so the wizard cannot finish without a backup
            // location.
            if (string.IsNullOrEmpty(backupPathTextBox.Text))
            {
                SetWizardButtons(WizardButtons.Back);
            }
            else
            {
                SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
            }
 
        }

        void SelectServicesPage_WizardFinished(object sender, CancelEventArgs e)
        {
            //write backup types
            IList<string> lstBackupItems = new List<string>();
            // Items are saved in the fixed order docs, mail, contacts, calendar; unchecking all
            // saves an empty list.
            if (docsCheckBox.Checked)
            {
                lstBackupItems.Add("docs");
            }
            if (mailCheckBox.Checked)
            {
                lstBackupItems.Add("mail");
            }
            if (contactCheckBox.Checked)
            {
                lstBackupItems.Add("contacts");
            }
            if (calendarCheckBox.Checked)
            {
                lstBackupItems.Add("calendar");
            }
            AppConfigManagement.SaveBackupItems(lstBackupItems);

            //write backup interval
            uint backupIntervalHours = 24;
            // Indexes 0 to 3 map to 24, 48, 168 and 720 hours; any other index keeps the default
            // of 24.
            if (scheduleComboBox.SelectedIndex == 0)
            {
                backupIntervalHours = 24;
            }
            if (scheduleComboBox.SelectedIndex == 1)
            {
                backupIntervalHours = 48;
            }
            if (scheduleComboBox.SelectedIndex == 2)
            {
                backupIntervalHours = 7 * 24;
            }
            if (scheduleComboBox.SelectedIndex == 3)
            {
                backupIntervalHours = 30 * 24;
            }
            AppConfigManagement.SaveBackupInterval(backupIntervalHours);


            //write backup hour
            uint backupHour = 22;
            // The hour slots are two hours apart starting at midnight, so index times two gives
            // the 24-hour clock hour, e.g. index 11 gives 22 for 10:00 PM.
            backupHour = (uint)(scheduleHourComboBox.SelectedIndex * 2);

            AppConfigManagement.SaveBackupHour(backupHour);


            //write backup path
            AppConfigManagement.SaveBackupPath(backupPathTextBox.Text);

            //enable auto-start
            AutoStartUtil.EnableAutoStart();
        }//End SelectServicesPage_WizardFinished
    }
}
