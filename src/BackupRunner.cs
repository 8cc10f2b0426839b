using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Drive.v3.Data;

namespace PelveTra
{
    /// <summary>
    /// One backup run: refreshes the user lists, then backs up the configured items of every
    /// current backup user of each domain, then the domain's shared drives.
    /// </summary>
    public static class BackupRunner
    {
        /// <summary>
        /// Reads throttle.json into GlobalVars: the per-thread limit is the current limit (Mbps)
        /// in bytes per second, shared by the parallel backups.
        /// </summary>
        public static void LoadThrottling()
        {
            uint parallelBackupNum = ThrottlingConfig.GetParallelBackupNum();
            uint speedLimit = ThrottlingConfig.GetCurrentSpeedLimit();

            GlobalVars.SHOULD_THROTTLE_NOW = ThrottlingConfig.ShouldThrottleNow();
            if (speedLimit == ThrottlingConfig.UNLIMITSPEED_Mbps)
            {
                GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD = ThrottlingConfig.UNLIMITSPEED_Bps;
            }
            else
            {
                GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD = (uint)((ulong)speedLimit * 1000000 / 8 / parallelBackupNum);
            }
        }

        public static void Run(ConfigJsonStruct config, CancellationToken ct)
        {
            AdminDirectoryAPI.RefreshAllUsersForAllDomains().GetAwaiter().GetResult();

            List<string> domainNames = new List<string>();
            domainNames.Add(GlobalVars.AppsDomain);
            if (GlobalVars.AdditionalDomains != null)
            {
                foreach (DomainInfo domain in GlobalVars.AdditionalDomains)
                {
                    domainNames.Add(domain.domainName);
                }
            }

            List<string> backupItems = config.backupItems ?? new List<string>();
            foreach (string domainName in domainNames)
            {
                ct.ThrowIfCancellationRequested();
                BackupUsersInOneDomain(domainName, backupItems, ct);

                if (config.disableTeamDrivesBackup == 0)
                {
                    BackupTeamDrivesInOneDomain(domainName, ct);
                }
            }
        }

        private static ParallelOptions GetParallelOptions(CancellationToken ct)
        {
            return new ParallelOptions()
            {
                MaxDegreeOfParallelism = (int)ThrottlingConfig.GetParallelBackupNum(),
                CancellationToken = ct
            };
        }

        /// <summary>
        /// The users whose backup status is Active and who are not suspended.
        /// </summary>
        public static void BackupUsersInOneDomain(string domainName, List<string> backupItems, CancellationToken ct)
        {
            List<UserProfile> bkUsers = new UserDBManagement().GetCurrentBkUsersForOneDomain(domainName)
                .Where(u => u.CloudStatus == UserCloudStatus.Normal).ToList();

            Parallel.ForEach(bkUsers, GetParallelOptions(ct), up => BackupOneUser(up, backupItems, ct));
        }

        /// <summary>
        /// A failed item is logged and the next one goes on; cancellation ends this user.
        /// </summary>
        public static void BackupOneUser(UserProfile up, List<string> backupItems, CancellationToken ct)
        {
            string userFolder = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account));
            string configDir = Path.Combine(userFolder, "_config");
            if (!Directory.Exists(configDir))
            {
                DirectoryInfo configDirInfo = Directory.CreateDirectory(configDir);
                configDirInfo.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
            }

            GlobalVars.RunningUsersAndSpeed[up.Account] = 0;
            try
            {
                foreach (string item in backupItems)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        switch (item)
                        {
                            case "docs":
                                new MyDriveBackup(up).DoBackup(ct);
                                new MyDriveFileFixer(up, Path.Combine(userFolder, "docs")).Run();
                                break;
                            case "mail":
                                new MailBackup(up).DoBackup(ct);
                                break;
                            case "contacts":
                                new ContactsBackup(up).DoBackup(ct);
                                break;
                            case "calendar":
                                new CalendarBackup(up).DoBackup(ct);
                                break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogFailure(up.Account, "Failed on backup of " + item + ".", ex);
                    }
                }
            }
            finally
            {
                uint speed;
                GlobalVars.RunningUsersAndSpeed.TryRemove(up.Account, out speed);
            }
        }

        /// <summary>
        /// Each shared drive is backed up by one of its members among the domain's users that are
        /// not suspended; the drives of one member run one after another.
        /// </summary>
        public static void BackupTeamDrivesInOneDomain(string domainName, CancellationToken ct)
        {
            TeamDriveInOneDomain teamDrivesInDomain = new TeamDriveInOneDomain(domainName);
            List<Drive> allTeamDrives = teamDrivesInDomain.GetAllTeamDrives();

            TeamDriveDB teamDriveDB = new TeamDriveDB();
            teamDriveDB.CreateSqliteDBIfNotExist();
            teamDriveDB.SaveTeamDrives(allTeamDrives, domainName);

            List<UserProfile> allActiveUsersInDomain = new UserDBManagement().GetAllUsersForOneDomain(domainName)
                .Where(u => u.CloudStatus == UserCloudStatus.Normal).ToList();
            List<UserProfileWithTeamDrives> usersAndTeamDrives = teamDrivesInDomain.GetUsersAndTeamDrivesDict(allActiveUsersInDomain, allTeamDrives);

            Parallel.ForEach(usersAndTeamDrives, GetParallelOptions(ct), userWithTeamDrives =>
            {
                foreach (Drive teamDrive in userWithTeamDrives.teamDrives)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    BackupOneTeamDrive(userWithTeamDrives.usrProfile, teamDrive, ct);
                }
            });
        }

        private static void BackupOneTeamDrive(UserProfile up, Drive teamDrive, CancellationToken ct)
        {
            try
            {
                new TeamDriveBackup(up, teamDrive).DoBackup(ct);

                TeamDriveDB teamDriveDB = new TeamDriveDB();
                string localDir = teamDriveDB.GetLocalBackupDirForTeamDrive(teamDrive.Id);
                TeamDriveProfile teamDriveProfile = teamDriveDB.GetTeamDriveFromDB(up.Domain, localDir);
                string teamDrivePath = Path.Combine(GlobalVars.BackupPath, "TEAMDRIVES@" + up.Domain, localDir);
                new TeamDriveFileFixer(teamDriveProfile, up.Account, teamDrivePath).Run();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                LogFailure(teamDrive.Name, "Failed on backup of Shared Drive.", ex);
            }
        }

        private static void LogFailure(string account, string msg, Exception ex)
        {
            string extraMsg = "     Error message:" + ex.Message;
            if (ex.InnerException != null)
                extraMsg += "    " + ex.InnerException.Message;

            GlobalVars.ErrorLogger.LogError(account, msg + extraMsg);
        }
    }
}
