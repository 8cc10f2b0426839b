using System;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Keeps the start date of the next incremental contacts backup of one account, as ticks in
    /// BackupPath\&lt;account&gt;\_config\contacts_startdate.txt.
    /// </summary>
    public class ContactsStartDateManagement
    {
        private string m_startDateFile;

        public ContactsStartDateManagement(string account)
        {
            m_startDateFile = Path.Combine(Path.Combine(Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(account)), "_config"), "contacts_startdate.txt");
        }

        //DateTime.MinValue means no backup yet, so a full backup is made
        public DateTime GetLastBackupDate()
        {
            long ticks;
            if (File.Exists(m_startDateFile) && long.TryParse(File.ReadAllText(m_startDateFile).Trim(), out ticks))
            {
                return new DateTime(ticks);
            }
            return DateTime.MinValue;
        }

        public void SaveLastBackupDate(long ticks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_startDateFile));
            File.WriteAllText(m_startDateFile, ticks.ToString());
        }
    }
}
