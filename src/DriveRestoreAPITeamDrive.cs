/*
 * Restores into one shared drive by impersonating a domain user who can write to it, chosen among
 * the domain's users whose cloud status is Normal. The constructor builds the Drive service for
 * that user and points the local root and the metadata database at the drive's backup directory.
 * GetOrCreateRestoreRoot places each run's folder at the shared drive's top level.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Auth.OAuth2;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace PelveTra
{
    public class DriveRestoreAPITeamDrive : DriveRestoreAPIBase
    {
        private TeamDriveProfile m_teamDrive;

        public DriveRestoreAPITeamDrive(TeamDriveProfile teamDrive)
        {
            m_teamDrive = teamDrive;
            string domain = m_teamDrive.Domain;

            // 1. Get a user who has write permission on this shared drive
            UserDBManagement db = new UserDBManagement();
            // Only users in Normal status are candidates for impersonation.
            List<UserProfile> allUsersOnDomain = db.GetAllUsersForOneDomain(domain).Where(u => u.CloudStatus == UserCloudStatus.Normal).ToList();

            TeamDriveInOneDomain teamDrivesInDomain = new TeamDriveInOneDomain(domain);
            UserProfile restorer = teamDrivesInDomain.GetRestorerForTeamDrive(m_teamDrive.Id, allUsersOnDomain);
            if (restorer == null)
            {
                // Throwing makes construction fail, so no instance exists without a user to act
                // as.
                throw new System.Exception("Cannot find a valid user for Shared Drive:" + teamDrive.Name + " when restoring. There must be a active user who has write permission on this team drive.");
            }

            // 2. Create the drive API service
            X509Certificate2 certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential = new ServiceAccountCredential(
                new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, PelveTra.Properties.Settings.Default.TokenServer)
                {
                    Scopes = new[] { Google.Apis.Drive.v3.DriveService.Scope.Drive },
                    User = restorer.Account
                }.FromCertificate(certificate));

            m_driveService = new Google.Apis.Drive.v3.DriveService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = PelveTra.Properties.Settings.Default.DriveBaseUri,
                ApplicationName = "PelveTra"
            });

            // 3. Get local disk path
            TeamDriveDB teamDriveDB = new TeamDriveDB();
            // Backups of all shared drives in one domain sit under a single TEAMDRIVES@domain
            // directory.
            string myBackupPath = Path.Combine(GlobalVars.BackupPath, "TEAMDRIVES@" + domain);
            string teamDriveLocalPath = teamDriveDB.GetLocalBackupDirForTeamDrive(teamDrive.Id);
            // When no local directory is recorded for the drive, both m_driveRootFolder and
            // m_sqliteDB stay null.
            if (!string.IsNullOrEmpty(teamDriveLocalPath))
            {
                m_driveRootFolder = Path.Combine(myBackupPath, teamDriveLocalPath);
                m_sqliteDB = new SqliteDBForTeamDrive(m_driveRootFolder, teamDrive.Id);
            }
        }

        public override Google.Apis.Drive.v3.Data.File GetOrCreateRestoreRoot()
        {
            // A new timestamp-named folder is created on every call. Runs within the same second
            // get the same name, but Drive keeps them as separate folders.
            string folderName = "PelveTraRestore" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return CreateFolder(folderName, m_teamDrive.Id);
        }
    }
}
