using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;

namespace PelveTra
{
    /// <summary>
    /// Settings and state shared by the whole program: loaded from config.json by
    /// AppConfigManagement, set by the setup wizard and read by the backup and restore jobs.
    /// </summary>
    public static class GlobalVars
    {
        public static string AdminAccount;
        public static string AppsDomain;
        public static string ConsumerSecret;
        public static string ServiceAccountEmail;
        public static string P12FilePath;
        /// <summary>The backup folder, without a trailing separator.</summary>
        public static string BackupPath;
        public static List<DomainInfo> AdditionalDomains = new List<DomainInfo>();
        public static bool ShouldBackupSharedWithMe;
        public static bool ShouldStop;

        /// <summary>Backup intervals offered by the wizard: 24, 48, 168 and 720 hours.</summary>
        public static readonly string[] SchedulingOptions = { "1 day", "2 days", "1 week", "1 month" };

        public static volatile bool SHOULD_THROTTLE_NOW;
        public static uint SPEEDLIMIT_Bps_EACHTHREAD;
        public static ConcurrentDictionary<string, uint> RunningUsersAndSpeed = new ConcurrentDictionary<string, uint>();

        public static readonly ILog ErrorLogger = LogManager.GetLogger("ErrorLogger");
        public static readonly ILog RestoreLogger = LogManager.GetLogger("RestoreLogger");
    }
}
