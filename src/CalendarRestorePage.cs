/*
 * Lets a user browse dated calendar backups on disk and restore chosen events.
 * InitializeCalendarPage sets the account, scans its calendar backup folder and bolds every date
 * that has a backup; picking a date lists that day's JSON files, and picking a file loads its
 * events into a checkable list. Restore copies the checked events into a list and hands it to a
 * BackgroundWorker, which restores them one by one through CalendarRestoreAPI, logs each result
 * and counts failures in a shared field. Progress and completion handlers run on the UI thread and
 * drive a message form, shown modally when the worker signals the start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;

namespace PelveTra
{
    public class CalendarRestorePage : TabPage
    {
        /// <summary>
        /// Dates parsed from backup folder names, sorted ascending and shown bold in the month
        /// calendar.
        /// </summary>
        List<DateTime> m_backupDateList = new List<DateTime>();
        /// <summary>
        /// Day whose backup folder is listed; set by a date pick or by the newest backup found.
        /// </summary>
        DateTime m_currentSelectedDate = DateTime.Today;
        /// <summary>
        /// Account whose backups are browsed and restored; null or empty means nothing is scanned
        /// or restored.
        /// </summary>
        string m_selectedUserAccount;
        UserListViewColumnSorter m_lvColumnSorter;
        /// <summary>
        /// Created on the first restore and kept across runs; it is disposed and reset only after a
        /// run without errors.
        /// </summary>
        RestoreMsgForm m_msgForm = null;
        /// <summary>
        /// Written from the worker thread and read on the UI thread, so updates go through
        /// Interlocked.
        /// </summary>
        int m_errorCount = 0;

        private IContainer components;
        private ListView eventListView;
        private Panel leftPanel;
        private MonthCalendar backupMonthCalendar;
        private Panel toolBarBottomPanel;
        private Button restoreBtn;
        private Panel toolbarPanel;
        private Label label1;
        private Label label2;
        private Panel leftMainPanel;
        private Panel leftTopPanel;
        private Panel leftBottomPanel;
        private ListView calendarListView;
        private ImageList calImageList;
        private ColumnHeader columnHeader1;
        private ColumnHeader titleColumnHeader;
        private ColumnHeader startColumnHeader;
        private ColumnHeader endColumnHeader;
        private ColumnHeader addressColumnHeader;
        private GroupBox hLineGroupBox;
        private GroupBox vLineGroupbox;

        public CalendarRestorePage()
        {
            InitializeComponent();
            this.ImageIndex = 2;
            this.Text = "   Calendar   ";
            backupMonthCalendar.SetDate(DateTime.Today);

            m_lvColumnSorter = new UserListViewColumnSorter();
            eventListView.ListViewItemSorter = m_lvColumnSorter;
            eventListView.ItemChecked -= new ItemCheckedEventHandler(eventListView_ItemChecked);
        }

        /// <summary>
        /// Public entry point: clears both lists and the bold dates before anything else, so
        /// switching accounts never shows the previous account's data.
        /// </summary>
        public void InitializeCalendarPage(string userAccount)
        {
            m_selectedUserAccount = userAccount;

            calendarListView.Items.Clear();
            eventListView.Items.Clear();
            backupMonthCalendar.BoldedDates = new DateTime[] { };
            backupMonthCalendar.SetDate(DateTime.Today);

            // No account: the restore button is disabled and no folder is scanned.
            if (string.IsNullOrEmpty(userAccount))
            {
                restoreBtn.Enabled = false;
                return;
            }
            InitBackupCalendar();
        }

        private void InitBackupCalendar()
        {
            // Backups live under BackupPath, then the normalized account name, then a "calendar"
            // folder.
            var restoreRootPath = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(m_selectedUserAccount));
            var calendarPath = Path.Combine(restoreRootPath, "calendar");
            m_backupDateList.Clear();

            if (Directory.Exists(calendarPath))
            {
                var dirInfo = new DirectoryInfo(calendarPath);
                // Tracks the newest parsed date so the calendar can jump to it afterwards.
                var lastDate = DateTime.MinValue;
                foreach (var subDir in dirInfo.GetDirectories())
                {
                    var subDirName = subDir.Name;
                    try
                    {
                        // Offsets match the "Backup_yyyy-MM-dd" folder names built in
                        // ShowCalendarsInListbox: "Backup_" is 7 characters, so the year is at 7
                        // to 10, the month at 12 to 13 and the day at 15 to 16. Folders that are
                        // too short or not numeric throw and are skipped by the empty catch.
                        var year = Convert.ToInt32(subDirName.Substring(7, 4));
                        var month = Convert.ToInt32(subDirName.Substring(12, 2));
                        var day = Convert.ToInt32(subDirName.Substring(15, 2));
                        var currDate = new DateTime(year, month, day);
                        m_backupDateList.Add(currDate);
                        if (lastDate < currDate)
                            lastDate = currDate;
                    }
                    catch { }
                }
                m_backupDateList.Sort();
                // Bold dates show the user which days can be picked.
                backupMonthCalendar.BoldedDates = m_backupDateList.ToArray();
                // With no dated backup folder the calendar stays on today: MinValue lies below
                // its MinDate.
                if (m_backupDateList.Count > 0)
                {
                    m_currentSelectedDate = lastDate;
                    backupMonthCalendar.SetDate(lastDate);
                }
            }
        }

        /// <summary>
        /// A new date invalidates both lists, so the restore button is disabled until events are
        /// checked again.
        /// </summary>
        private void backupMonthCalendar_DateSelected(object sender, DateRangeEventArgs e)
        {
            m_currentSelectedDate = e.Start;
            calendarListView.Items.Clear();
            eventListView.Items.Clear();
            restoreBtn.Enabled = false;

            ShowCalendarsInListbox();
        }

        private void ShowCalendarsInListbox()
        {
            var backupPath = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(m_selectedUserAccount));
            // The folder for the picked day is built the same way InitBackupCalendar parses it.
            var fileDir = Path.Combine(backupPath, "calendar", "Backup_" + m_currentSelectedDate.ToString("yyyy-MM-dd"));
            if (Directory.Exists(fileDir))
            {
                var dirInfo = new DirectoryInfo(fileDir);
                foreach (var file in dirInfo.GetFiles())
                {
                    // Lower-casing makes the extension check case-insensitive, so ".JSON" files
                    // are listed too.
                    if (file.Extension.ToLower() == ".json")
                    {
                        var calendarName = Path.GetFileNameWithoutExtension(file.FullName);
                        var item = new ListViewItem(calendarName);
                        // The full path in Tag is what calendarListView_SelectedIndexChanged reads
                        // back.
                        item.Tag = file.FullName;
                        // A file named exactly like the account is moved to the top of the list.
                        if (calendarName == m_selectedUserAccount)
                            calendarListView.Items.Insert(0, item);
                        else
                            calendarListView.Items.Add(item);
                    }
                }
            }
        }

        private void calendarListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event list is rebuilt, so restore stays disabled until eventListView_ItemChecked
            // sees a checked item.
            restoreBtn.Enabled = false;
            eventListView.Items.Clear();
            if (calendarListView.SelectedItems.Count > 0)
            {
                var jsonFilePath = (string)calendarListView.SelectedItems[0].Tag;
                LoadEvents(jsonFilePath);
            }
        }

        private void LoadEvents(string calendarFilePath)
        {
            if (!File.Exists(calendarFilePath))
                return;

            var eventList = GetEventsFromJson(calendarFilePath);
            if (eventList == null)
                return;
            AddEventsToListView(eventList);
        }

        /// <summary>
        /// Returns null on any read or deserialize error, so LoadEvents simply leaves the event
        /// list empty.
        /// </summary>
        public List<Event> GetEventsFromJson(string jsonFilePath)
        {
            try
            {
                string jsonText = File.ReadAllText(jsonFilePath);
                return JsonConvert.DeserializeObject<List<Event>>(jsonText);
            }
            catch (Exception) { }
            return null;
        }

        private void AddEventsToListView(List<Event> eventList)
        {
            // The sorter is taken off during the bulk add so items are not sorted as they arrive.
            eventListView.ListViewItemSorter = null;
            // ItemChecked is detached so adding items cannot toggle the restore button halfway.
            eventListView.ItemChecked -= new ItemCheckedEventHandler(eventListView_ItemChecked);
            eventListView.BeginUpdate();
            eventListView.Items.Clear();
            var lvItemsToAdd = new List<ListViewItem>();
            foreach (var e in eventList)
            {
                lvItemsToAdd.Add(ConvertEventToLVItem(e));
            }
            eventListView.Items.AddRange(lvItemsToAdd.ToArray());
            eventListView.EndUpdate();
            // Removing before adding keeps exactly one ItemChecked subscription however often
            // events are loaded.
            eventListView.ItemChecked -= new ItemCheckedEventHandler(eventListView_ItemChecked);
            eventListView.ItemChecked += new ItemCheckedEventHandler(eventListView_ItemChecked);
            eventListView.ListViewItemSorter = m_lvColumnSorter;
        }

        /// <summary>
        /// Builds a row whose sub-items follow the column order: title, start, end, location. An
        /// all-day event has a null DateTime, and a null nullable prints as an empty string.
        /// </summary>
        private ListViewItem ConvertEventToLVItem(Event eventEntry)
        {
            // Get the Event name 
            ListViewItem item = new ListViewItem(eventEntry.Summary);
            // Get the Event's start time
            if (eventEntry.Start != null)
                item.SubItems.Add(eventEntry.Start.DateTime.ToString());
            else
                item.SubItems.Add(string.Empty);

            if (eventEntry.End != null)
            {
                // For a recurring event only the end's time of day is shown, prefixed with
                // "(RecurringEvent)".
                if (eventEntry.Recurrence != null && eventEntry.Recurrence.Count > 0)
                {
                    //Recurring event
                    if (eventEntry.End != null && (eventEntry.End.DateTime) != null)
                    {
                        item.SubItems.Add("(RecurringEvent)" + eventEntry.End.DateTime.Value.ToShortTimeString());
                    }
                    else
                        item.SubItems.Add("(RecurringEvent)");
                }
                else
                    item.SubItems.Add(eventEntry.End.DateTime.ToString());
            }
            else
                item.SubItems.Add(string.Empty);

            item.SubItems.Add(eventEntry.Location);

            // The Event object in Tag is what StartRestoreThread collects for the worker.
            item.Tag = eventEntry;
            return item;
        }

        private void restoreBtn_Click(object sender, EventArgs e)
        {
            if (eventListView.CheckedItems.Count <= 0)
                return;
            if (m_msgForm == null)
                m_msgForm = new RestoreMsgForm();
            // Disabled so a second restore cannot start while one is running; the completion
            // handler enables it again.
            restoreBtn.Enabled = false;
            StartRestoreThread();
        }

        private void StartRestoreThread()
        {
            // Checked items are read here on the UI thread, because the worker thread must not
            // touch the controls.
            var eventsToRestore = new List<Event>();
            foreach (var item in eventListView.CheckedItems)
            {
                var eventEntry = (Event)(((ListViewItem)item).Tag);
                eventsToRestore.Add(eventEntry);
            }

            var myWorker = new BackgroundWorker();
            myWorker.DoWork += new DoWorkEventHandler(calendarRestoreWorker_DoWork);
            myWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(calendarRestoreWorker_RunWorkerCompleted);
            myWorker.WorkerReportsProgress = true;
            myWorker.ProgressChanged += new ProgressChangedEventHandler(calendarRestoreWorker_ProgressChanged);

            if (!myWorker.IsBusy)
            {
                // The event list goes to DoWork as its argument, so the worker never reads the
                // ListView.
                myWorker.RunWorkerAsync(eventsToRestore);
            }
        }

        private void calendarRestoreWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reset at the start so failures from an earlier run are not counted again.
            Interlocked.Exchange(ref m_errorCount, 0);
            var worker = (BackgroundWorker)sender;
            // -1 is the start marker: calendarRestoreWorker_ProgressChanged shows the message form
            // modally for it.
            worker.ReportProgress(-1);
            var eventsToRestore = (List<Event>)e.Argument;

            if (!string.IsNullOrEmpty(m_selectedUserAccount))
            {
                // An empty account skips the whole loop, so the run ends with zero errors and the
                // form is disposed.
                var restoreAPIWrapper = new CalendarRestoreAPI(m_selectedUserAccount);

                /// Attempt to create a "Restored Calendar" calendar entry
                var newCalendarId = restoreAPIWrapper.CreateRestoreCalendarIfNotExist();

                /// Restore events
                foreach (var eventEntry in eventsToRestore)
                {
                    var statusStr = "Restoring  " + eventEntry.Summary + " ...";
                    worker.ReportProgress(0, statusStr);
                    // Every event goes to the same calendar id returned by
                    // CreateRestoreCalendarIfNotExist; a false result counts as one error.
                    var restored = restoreAPIWrapper.RestoreEvent(eventEntry, newCalendarId);
                    if (!restored)
                        Interlocked.Increment(ref m_errorCount);

                    var logMsg = string.Empty;
                    if (restored)
                        logMsg = "Calendar event:  " + eventEntry.Summary + "  was successfully restored. " + Environment.NewLine;
                    else
                        logMsg = "Calendar event:  " + eventEntry.Summary + "  restore failed. " + Environment.NewLine;
                    // One log line per event, whether it succeeded or failed.
                    ExtensionMethods.LogInfo(GlobalVars.RestoreLogger, m_selectedUserAccount, logMsg);
                }
            }
        }

        private void calendarRestoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // After errors the form stays with a pointer to the log; after success it is disposed
            // and recreated on the next run. An exception that ended the worker is logged and
            // counted as an error.
            if (e.Error != null)
            {
                ExtensionMethods.LogError(GlobalVars.RestoreLogger, m_selectedUserAccount, "Calendar restore failed: " + e.Error.Message);
                Interlocked.Increment(ref m_errorCount);
            }
            if (m_errorCount > 0)
            {
                if (m_msgForm != null)
                {
                    var errMsg = "Restore finished, but error happened. Get more information from the log file.";
                    m_msgForm.UpdateMsg(errMsg);
                }
                // Reset so the next run's completion does not see stale failures.
                Interlocked.Exchange(ref m_errorCount, 0);
            }
            else
            {
                if (m_msgForm != null)
                {
                    m_msgForm.Dispose();
                    m_msgForm = null;
                }
            }
            // The button comes back only if items are still checked; otherwise ItemChecked enables
            // it later.
            if (eventListView.CheckedItems.Count > 0)
                restoreBtn.Enabled = true;
        }

        /// <summary>
        /// Runs on the UI thread; does nothing when no message form exists.
        /// </summary>
        private void calendarRestoreWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (m_msgForm != null)
            {
                // The start marker shows the form modally; later reports just update its text with
                // the status string from UserState.
                if (e.ProgressPercentage == -1)
                {
                    m_msgForm.UpdateMsg("Restore is starting...");
                    m_msgForm.ShowDialog();
                }
                else
                    m_msgForm.UpdateMsg(e.UserState.ToString());
            }
        }

        /// <summary>
        /// Keeps the restore button enabled exactly while at least one event is checked.
        /// </summary>
        private void eventListView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (eventListView.CheckedItems.Count > 0)
                restoreBtn.Enabled = true;
            else
                restoreBtn.Enabled = false;
        }

        private void eventListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (e.Column == m_lvColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (m_lvColumnSorter.order == SortOrder.Ascending)
                    m_lvColumnSorter.order = SortOrder.Descending;
                else
                    m_lvColumnSorter.order = SortOrder.Ascending;
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                m_lvColumnSorter.SortColumn = e.Column;
                m_lvColumnSorter.order = SortOrder.Ascending;
            }
            // Perform the sort with these new sort options.
            this.eventListView.Sort();
        }

        /// <summary>
        /// components owns the image list created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The last docked control added is docked first, so the toolbar takes the top, the left
        /// panel the left edge and the event list fills the rest. The 2-pixel group boxes, 2000
        /// pixels long, draw as divider lines at any window size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.eventListView = new ListView();
            this.titleColumnHeader = new ColumnHeader();
            this.startColumnHeader = new ColumnHeader();
            this.endColumnHeader = new ColumnHeader();
            this.addressColumnHeader = new ColumnHeader();
            this.leftPanel = new Panel();
            this.leftMainPanel = new Panel();
            this.leftBottomPanel = new Panel();
            this.calendarListView = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.calImageList = new ImageList(this.components);
            this.leftTopPanel = new Panel();
            this.label1 = new Label();
            this.label2 = new Label();
            this.backupMonthCalendar = new MonthCalendar();
            this.toolBarBottomPanel = new Panel();
            this.restoreBtn = new Button();
            this.toolbarPanel = new Panel();
            this.hLineGroupBox = new GroupBox();
            this.vLineGroupbox = new GroupBox();
            this.leftPanel.SuspendLayout();
            this.leftMainPanel.SuspendLayout();
            this.leftBottomPanel.SuspendLayout();
            this.leftTopPanel.SuspendLayout();
            this.toolBarBottomPanel.SuspendLayout();
            this.toolbarPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // eventListView
            // 
            this.eventListView.BorderStyle = BorderStyle.None;
            this.eventListView.CheckBoxes = true;
            this.eventListView.Columns.AddRange(new ColumnHeader[] {
            this.titleColumnHeader,
            this.startColumnHeader,
            this.endColumnHeader,
            this.addressColumnHeader});
            this.eventListView.Dock = DockStyle.Fill;
            this.eventListView.FullRowSelect = true;
            this.eventListView.Location = new Point(239, 45);
            this.eventListView.Name = "eventListView";
            this.eventListView.Size = new Size(478, 478);
            this.eventListView.TabIndex = 13;
            this.eventListView.UseCompatibleStateImageBehavior = false;
            this.eventListView.View = View.Details;
            this.eventListView.ColumnClick += new ColumnClickEventHandler(this.eventListView_ColumnClick);
            // 
            // titleColumnHeader
            // 
            this.titleColumnHeader.Text = "Event title";
            this.titleColumnHeader.Width = 140;
            // 
            // startColumnHeader
            // 
            this.startColumnHeader.Text = "Start time";
            this.startColumnHeader.Width = 150;
            // 
            // endColumnHeader
            // 
            this.endColumnHeader.Text = "End time";
            this.endColumnHeader.Width = 150;
            // 
            // addressColumnHeader
            // 
            this.addressColumnHeader.Text = "Location";
            this.addressColumnHeader.Width = 180;
            // 
            // leftPanel
            // 
            this.leftPanel.BackColor = Color.White;
            this.leftPanel.Controls.Add(this.vLineGroupbox);
            this.leftPanel.Controls.Add(this.leftMainPanel);
            this.leftPanel.Dock = DockStyle.Left;
            this.leftPanel.Location = new Point(0, 45);
            this.leftPanel.Name = "leftPanel";
            this.leftPanel.Size = new Size(239, 478);
            this.leftPanel.TabIndex = 12;
            // 
            // leftMainPanel
            // 
            this.leftMainPanel.Controls.Add(this.leftBottomPanel);
            this.leftMainPanel.Controls.Add(this.leftTopPanel);
            this.leftMainPanel.Dock = DockStyle.Left;
            this.leftMainPanel.Location = new Point(0, 0);
            this.leftMainPanel.Name = "leftMainPanel";
            this.leftMainPanel.Size = new Size(231, 478);
            this.leftMainPanel.TabIndex = 13;
            // 
            // leftBottomPanel
            // 
            this.leftBottomPanel.Controls.Add(this.calendarListView);
            this.leftBottomPanel.Dock = DockStyle.Fill;
            this.leftBottomPanel.Font = new Font("Verdana", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.leftBottomPanel.Location = new Point(0, 223);
            this.leftBottomPanel.Name = "leftBottomPanel";
            this.leftBottomPanel.Size = new Size(231, 255);
            this.leftBottomPanel.TabIndex = 13;
            // 
            // calendarListView
            // 
            this.calendarListView.BorderStyle = BorderStyle.None;
            this.calendarListView.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader1});
            this.calendarListView.Dock = DockStyle.Fill;
            this.calendarListView.ForeColor = SystemColors.HotTrack;
            this.calendarListView.HeaderStyle = ColumnHeaderStyle.None;
            this.calendarListView.LargeImageList = this.calImageList;
            this.calendarListView.Location = new Point(0, 0);
            this.calendarListView.MultiSelect = false;
            this.calendarListView.Name = "calendarListView";
            this.calendarListView.Size = new Size(231, 255);
            this.calendarListView.SmallImageList = this.calImageList;
            this.calendarListView.TabIndex = 0;
            this.calendarListView.UseCompatibleStateImageBehavior = false;
            this.calendarListView.View = View.Details;
            this.calendarListView.SelectedIndexChanged += new EventHandler(this.calendarListView_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Calendar";
            this.columnHeader1.Width = 600;
            // 
            // calImageList
            // 
            this.calImageList.ColorDepth = ColorDepth.Depth8Bit;
            this.calImageList.ImageSize = new Size(12, 24);
            this.calImageList.TransparentColor = Color.Transparent;
            // 
            // leftTopPanel
            // 
            this.leftTopPanel.Controls.Add(this.label1);
            this.leftTopPanel.Controls.Add(this.label2);
            this.leftTopPanel.Controls.Add(this.backupMonthCalendar);
            this.leftTopPanel.Dock = DockStyle.Top;
            this.leftTopPanel.Location = new Point(0, 0);
            this.leftTopPanel.Name = "leftTopPanel";
            this.leftTopPanel.Size = new Size(231, 223);
            this.leftTopPanel.TabIndex = 12;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(3, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(200, 16);
            this.label1.TabIndex = 10;
            this.label1.Text = "Select date of backup to restore:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(3, 200);
            this.label2.Name = "label2";
            this.label2.Size = new Size(175, 16);
            this.label2.TabIndex = 11;
            this.label2.Text = "Select a calendar to restore:";
            // 
            // backupMonthCalendar
            // 
            this.backupMonthCalendar.ForeColor = Color.Silver;
            this.backupMonthCalendar.Location = new Point(3, 30);
            this.backupMonthCalendar.MaxSelectionCount = 1;
            this.backupMonthCalendar.Name = "backupMonthCalendar";
            this.backupMonthCalendar.ShowToday = false;
            this.backupMonthCalendar.ShowTodayCircle = false;
            this.backupMonthCalendar.TabIndex = 8;
            this.backupMonthCalendar.DateSelected += new DateRangeEventHandler(this.backupMonthCalendar_DateSelected);
            // 
            // toolBarBottomPanel
            // 
            this.toolBarBottomPanel.BackColor = Color.Transparent;
            this.toolBarBottomPanel.Controls.Add(this.hLineGroupBox);
            this.toolBarBottomPanel.Dock = DockStyle.Bottom;
            this.toolBarBottomPanel.Location = new Point(0, 37);
            this.toolBarBottomPanel.Name = "toolBarBottomPanel";
            this.toolBarBottomPanel.Size = new Size(717, 8);
            this.toolBarBottomPanel.TabIndex = 16;
            // 
            // restoreBtn
            // 
            this.restoreBtn.Enabled = false;
            this.restoreBtn.Location = new Point(16, 8);
            this.restoreBtn.Name = "restoreBtn";
            this.restoreBtn.Size = new Size(75, 23);
            this.restoreBtn.TabIndex = 1;
            this.restoreBtn.Text = "Restore";
            this.restoreBtn.UseVisualStyleBackColor = true;
            this.restoreBtn.Click += new EventHandler(this.restoreBtn_Click);
            // 
            // toolbarPanel
            // 
            this.toolbarPanel.BackColor = Color.White;
            this.toolbarPanel.Controls.Add(this.restoreBtn);
            this.toolbarPanel.Controls.Add(this.toolBarBottomPanel);
            this.toolbarPanel.Dock = DockStyle.Top;
            this.toolbarPanel.Location = new Point(0, 0);
            this.toolbarPanel.Name = "toolbarPanel";
            this.toolbarPanel.Size = new Size(717, 45);
            this.toolbarPanel.TabIndex = 11;
            // 
            // hLineGroupBox
            // 
            this.hLineGroupBox.Location = new Point(-20, 6);
            this.hLineGroupBox.Name = "hLineGroupBox";
            this.hLineGroupBox.Size = new Size(2000, 2);
            this.hLineGroupBox.TabIndex = 14;
            this.hLineGroupBox.TabStop = false;
            // 
            // vLineGroupbox
            // 
            this.vLineGroupbox.Location = new Point(234, -18);
            this.vLineGroupbox.Name = "vLineGroupbox";
            this.vLineGroupbox.Size = new Size(2, 2000);
            this.vLineGroupbox.TabIndex = 14;
            this.vLineGroupbox.TabStop = false;
            // 
            // CalendarRestorePage
            // 
            this.BackColor = Color.WhiteSmoke;
            this.ClientSize = new Size(717, 523);
            this.Controls.Add(this.eventListView);
            this.Controls.Add(this.leftPanel);
            this.Controls.Add(this.toolbarPanel);
            this.Name = "CalendarRestorePage";
            this.leftPanel.ResumeLayout(false);
            this.leftMainPanel.ResumeLayout(false);
            this.leftBottomPanel.ResumeLayout(false);
            this.leftTopPanel.ResumeLayout(false);
            this.leftTopPanel.PerformLayout();
            this.toolBarBottomPanel.ResumeLayout(false);
            this.toolbarPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
