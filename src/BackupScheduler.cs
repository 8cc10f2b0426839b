using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PelveTra
{
    /// <summary>
    /// Starts the scheduled backup run while the program is running: started by the main window
    /// when it loads, stopped when it closes. A timer checks every minute whether the configured
    /// hour and interval are due; one run at a time goes on the timer's background thread. The
    /// start time of the last run is kept in lastbackup.txt beside config.json.
    /// </summary>
    public static class BackupScheduler
    {
        private static Timer m_timer;
        private static CancellationTokenSource m_cancellation = new CancellationTokenSource();
        private static int m_isRunning;

        public static string LastBackupFilePath
        {
            get { return Path.Combine(AppConfigManagement.AppDataFolder, "lastbackup.txt"); }
        }

        public static void Start()
        {
            if (m_timer != null)
            {
                return;
            }
            m_cancellation = new CancellationTokenSource();
            m_timer = new Timer(OnTimer, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Stops the checks and cancels the run going on, if any.
        /// </summary>
        public static void Stop()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
            m_cancellation.Cancel();
        }

        /// <summary>
        /// Due once the configured hour has come on the day of the first run; after that, once the
        /// interval has passed since the configured hour that came last before the last run.
        /// </summary>
        public static bool IsBackupDue(DateTime? lastRun, DateTime now, int intervalHours, int hour)
        {
            if (lastRun == null)
            {
                return now >= now.Date.AddHours(hour);
            }

            DateTime lastSlot = lastRun.Value.Date.AddHours(hour);
            if (lastSlot > lastRun.Value)
            {
                lastSlot = lastSlot.AddDays(-1);
            }
            return now >= lastSlot.AddHours(intervalHours);
        }

        public static DateTime? GetLastBackupTime()
        {
            if (!File.Exists(LastBackupFilePath))
            {
                return null;
            }
            DateTime lastRun;
            if (DateTime.TryParse(File.ReadAllText(LastBackupFilePath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastRun))
            {
                return lastRun;
            }
            return null;
        }

        private static void SaveLastBackupTime(DateTime time)
        {
            Directory.CreateDirectory(AppConfigManagement.AppDataFolder);
            File.WriteAllText(LastBackupFilePath, time.ToString("o", CultureInfo.InvariantCulture));
        }

        private static void OnTimer(object state)
        {
            try
            {
                RunIfDue(DateTime.Now);
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Scheduled backup failed. Error message: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one backup when it is due and no other run is going on; the run is recorded when it
        /// starts. Returns whether a run took place. The throttling is loaded on every check, so it
        /// stays current while a long run goes on.
        /// </summary>
        public static bool RunIfDue(DateTime now)
        {
            BackupRunner.LoadThrottling();
            ConfigJsonStruct config = AppConfigManagement.ReadConfig();
            if (config == null)
            {
                return false;
            }
            if (!IsBackupDue(GetLastBackupTime(), now, config.backupInterval, config.backupHour))
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref m_isRunning, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                SaveLastBackupTime(now);
                BackupRunner.Run(config, m_cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Interlocked.Exchange(ref m_isRunning, 0);
            }
            return true;
        }
    }
}
