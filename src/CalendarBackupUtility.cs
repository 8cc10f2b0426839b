/*
 * Builds calendar backup paths: a per-user, per-day folder and a file-safe calendar name.
 */
using System;

namespace PelveTra
{
    public class CalendarBackupUtility
    {
        public static string GetCurrentCalendarBackupFolder(UserProfile up)
        {
            // Gives BackupPath, then the normalized account, then "calendar", then Backup_ plus
            // today's local date as yyyy-MM-dd.
            string backupFolder = System.IO.Path.Combine(
                System.IO.Path.Combine(
                System.IO.Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account)),
                "calendar"),
                DateTime.Now.ToString("Backup_yyyy-MM-dd"));

            return backupFolder;
        }

        public static string GetNormalizedCalendarName(string calendarTitle)
        {
            if (string.IsNullOrEmpty(calendarTitle))
                return "Untitled Calendar";
            else
                return HelperUtilities.GetNormalizedFileName(calendarTitle);
        }
    }
}
