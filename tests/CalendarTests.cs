using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelveTra.Tests
{
    public class CalendarTests : StandInTest
    {
        private const string Alice = "alice@example.com";

        private string BackupFile(string calendar)
        {
            // The folder name is built from today's date in the Backup_yyyy-MM-dd form, so this
            // finds a file only on the day the backup ran. Each calendar gets its own file named
            // after it, and the primary calendar's file is named after the account address.
            return Path.Combine(BackupDir, Alice, "calendar", DateTime.Now.ToString("Backup_yyyy-MM-dd"), calendar + ".json");
        }

        /// <summary>Summaries of the events in each of alice's "PelveTraRestore" calendars in the stand-in.</summary>
        private List<string[]> RestoreCalendars()
        {
            var calendars = JArray.Parse(File.ReadAllText(Path.Combine(DataDir, "users", Alice, "calendar", "calendars.json")));
            // Events are sorted by summary so the assertions don't depend on insertion order. An
            // empty list means no restore calendar exists, and .Single() in the tests asserts that
            // exactly one was made.
            return calendars.Where(c => (string)c["summary"] == "PelveTraRestore")
                .Select(c => c["events"].Select(e => (string)e["summary"]).OrderBy(s => s).ToArray()).ToList();
        }

        [Fact]
        public void BackupWritesEachCalendarAsAListOfEvents()
        {
            new CalendarBackup(new UserProfile { Account = Alice }).DoBackup(CancellationToken.None);

            var primary = JsonConvert.DeserializeObject<List<Event>>(File.ReadAllText(BackupFile(Alice)));
            var team = JsonConvert.DeserializeObject<List<Event>>(File.ReadAllText(BackupFile("Sales Team")));
            // The order is asserted as written to the file, not sorted, so the backup keeps the
            // order the events were listed in.
            Assert.Equal(new[] { "Weekly sales review", "Lunch with Bob", "Company holiday" }, primary.Select(e => e.Summary));
            Assert.Equal(new[] { "Quarter planning", "Customer visit" }, team.Select(e => e.Summary));
            // The first event must keep its recurrence rules, and the third is all-day: it has
            // Start.Date and no Start.DateTime, so the date-only form survives serialisation.
            Assert.NotEmpty(primary[0].Recurrence);
            Assert.Null(primary[2].Start.DateTime);
            Assert.NotNull(primary[2].Start.Date);
        }

        [Fact]
        public void ARepeatedRestoreFindsTheRestoreCalendarAndCountsTheEventAsRestored()
        {
            new CalendarBackup(new UserProfile { Account = Alice }).DoBackup(CancellationToken.None);
            // Index 2 is the all-day event from the primary calendar's backup file.
            var holiday = JsonConvert.DeserializeObject<List<Event>>(File.ReadAllText(BackupFile(Alice)))[2];
            var first = new CalendarRestoreAPI(Alice);
            string id = first.CreateRestoreCalendarIfNotExist();
            Assert.True(first.RestoreEvent(holiday, id));

            // A new instance has to look the calendar up for itself; getting the same id shows it
            // found the existing calendar rather than creating a second one.
            var second = new CalendarRestoreAPI(Alice);
            Assert.Equal(id, second.CreateRestoreCalendarIfNotExist());
            // The stand-in answers 409: the event is already in the calendar.
            Assert.True(second.RestoreEvent(holiday, id));
            // One restore calendar holding the event once shows that the 409 counted as restored
            // without adding a copy.
            Assert.Equal(new[] { "Company holiday" }, RestoreCalendars().Single());
        }

        [Fact]
        public void RestorePageRestoresTheTickedEvents()
        {
            new CalendarBackup(new UserProfile { Account = Alice }).DoBackup(CancellationToken.None);
            // Null means no message form was left open, so the run reported no errors.
            Assert.Null(RestoreTwoEvents());
            // Both ticked events arrive, sorted by RestoreCalendars; the unticked recurring event
            // is not restored.
            Assert.Equal(new[] { "Company holiday", "Lunch with Bob" }, RestoreCalendars().Single());
        }

        [Fact]
        public void ARestoreThatThrowsKeepsTheMessageFormOpen()
        {
            new CalendarBackup(new UserProfile { Account = Alice }).DoBackup(CancellationToken.None);
            // With the credential path set to moved.p12 in DataDir, the restore run is expected to
            // throw. The non-null form shows the error stayed on screen, and the empty list shows
            // no restore calendar was made.
            GlobalVars.P12FilePath = Path.Combine(DataDir, "moved.p12");
            Assert.NotNull(RestoreTwoEvents());
            Assert.Empty(RestoreCalendars());
        }

        [Fact]
        public void ACalendarFolderWithNoDatedBackupLeavesThePageOnToday()
        {
            // The account's calendar folder has a subfolder, but its name has no Backup_ date in
            // it.
            Directory.CreateDirectory(Path.Combine(BackupDir, Alice, "calendar", "old"));
            UiThread.Run(() =>
            {
                using (var page = new CalendarRestorePage())
                {
                    page.InitializeCalendarPage(Alice);
                    // With no dated backup to select, the month calendar stays on today.
                    Assert.Equal(DateTime.Today, WizardDriver.Field<MonthCalendar>(page, "backupMonthCalendar").SelectionStart);
                }
            });
        }

        /// <summary>
        /// Ticks two events on the page and restores them; returns the message form left at the
        /// end of the run, null after a run without errors.
        /// </summary>
        private static Form RestoreTwoEvents()
        {
            // Locals captured by the lambdas carry the form and page from the UI thread back to
            // this thread.
            Form form = null, msgForm = null;
            CalendarRestorePage page = null;
            // The page is a TabPage, so it is put in a TabControl on a shown form before it is
            // driven.
            UiThread.Run(() =>
            {
                form = new Form();
                page = new CalendarRestorePage();
                var tabs = new TabControl { Dock = DockStyle.Fill };
                tabs.TabPages.Add(page);
                form.Controls.Add(tabs);
                form.Show();
                TickTwoEventsAndRestore(page);
            });
            // Done when the message form is gone and Restore is enabled again, or the form shows
            // the closing message (the UI thread answers from within the form's modal loop).
            bool done = UiThread.WaitUntil(() =>
            {
                msgForm = WizardDriver.Field<Form>(page, "m_msgForm");
                // With no message form, the run is done once restoreBtn is enabled again;
                // otherwise it is done once the form's first control shows the closing text.
                return msgForm == null ? WizardDriver.Field<Button>(page, "restoreBtn").Enabled : msgForm.Controls[0].Text.StartsWith("Restore finished");
            });
            // The forms are disposed on the UI thread that made them, before the assertion, so a
            // timeout still cleans up.
            UiThread.Run(() =>
            {
                if (msgForm != null)
                    msgForm.Dispose();
                form.Dispose();
            });
            Assert.True(done);
            // This is the form seen at the last check, possibly already disposed; callers only
            // compare it with null.
            return msgForm;
        }

        private static void TickTwoEventsAndRestore(CalendarRestorePage page)
        {
            page.InitializeCalendarPage(Alice);
            // Bold dates mark days that have a backup; the tests back up once, so today is the
            // only one.
            Assert.Equal(new[] { DateTime.Today }, WizardDriver.Field<MonthCalendar>(page, "backupMonthCalendar").BoldedDates);
            // The user picks the bold backup date.
            typeof(CalendarRestorePage).GetMethod("backupMonthCalendar_DateSelected", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(page, new object[] { null, new DateRangeEventArgs(DateTime.Today, DateTime.Today) });
            // The primary calendar, named by the account address, is listed before the shared one.
            Assert.Equal(new[] { Alice, "Sales Team" }, WizardDriver.Field<ListView>(page, "calendarListView").Items.Cast<ListViewItem>().Select(i => i.Text));
            // Selecting the primary calendar fills eventListView with its three backed-up events.
            WizardDriver.Field<ListView>(page, "calendarListView").Items[0].Selected = true;
            var events = WizardDriver.Field<ListView>(page, "eventListView").Items.Cast<ListViewItem>().ToList();
            Assert.Equal(3, events.Count);
            events.Single(i => i.Text == "Lunch with Bob").Checked = true;
            events.Single(i => i.Text == "Company holiday").Checked = true;
            // The click starts the restore; the caller waits for its end.
            WizardDriver.Field<Button>(page, "restoreBtn").PerformClick();
        }
    }
}
