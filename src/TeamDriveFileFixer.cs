/*
 * Finds backed-up shared drive files whose local content is flagged as wrong and fetches them
 * again from Drive. Run checks that the backup folder exists, then starts TraverseDirectory at its
 * root. TraverseDirectory checks every file in a directory before recursing into each
 * subdirectory. For each flagged file, the SQLite mapping gives its resource id, DriveAPI fetches
 * the current file resource, and downloadOrExportFileAgain rewrites the same local path.
 */
using System;
using System.IO;
using ZetaLongPaths;
using Google.Apis.Drive.v3.Data;

namespace PelveTra
{
    public class TeamDriveFileFixer
    {
        private DriveAPI m_driveAPI;
        private SqliteDBForTeamDrive m_sqliteDB;
        private TeamDriveProfile m_teamDriveProfile;
        private string m_teamDriveFolder;

        /// <summary>
        /// The database is opened on the same folder that is walked, so the files found on disk can
        /// be matched against its records.
        /// </summary>
        public TeamDriveFileFixer(TeamDriveProfile teamDriveProfile, string bkUserAccount, string teamDrivePath)
        {
            m_teamDriveProfile = teamDriveProfile;
            m_teamDriveFolder = teamDrivePath;

            m_driveAPI = new DriveAPI(bkUserAccount);
            m_sqliteDB = new SqliteDBForTeamDrive(teamDrivePath, m_teamDriveProfile.Id);
        }

        public bool Run()
        {
            try
            {
                // A drive with no backup folder yet has nothing to repair, so this counts as
                // success.
                if (!ZlpIOHelper.DirectoryExists(m_teamDriveFolder))
                {
                    return true;
                }

                ZlpDirectoryInfo rootDirInfo = new ZlpDirectoryInfo(m_teamDriveFolder);
                TraverseDirectory(rootDirInfo);
            }
            catch (Exception ee1)
            {
                string errorMessage = "     Error message:" + ee1.Message;
                if (ee1.InnerException != null)
                {
                    errorMessage += ("    " + ee1.InnerException.Message);
                }

                string error = "Error happened on checking/verifying Shared Drive files. " + errorMessage;
                GlobalVars.ErrorLogger.LogWarn(m_teamDriveProfile.Name, error);
                return false;
            }

            return true;
        }

        public void TraverseDirectory(ZlpDirectoryInfo driveDirectory)
        {
            ZlpFileInfo[] allFiles = driveDirectory.GetFiles();

            foreach (ZlpFileInfo file in allFiles)
            {
                string filePath = file.FullName;
                if (FileChecker.IsFileContentWrong(filePath))
                {
                    string resourceId = m_sqliteDB.GetResourceIdOfLocalFile(filePath, m_teamDriveFolder);
                    // A file that the database does not map to a resource id is left as it is, and
                    // so is one for which no resource comes back.
                    if (!string.IsNullOrEmpty(resourceId))
                    {
                        Google.Apis.Drive.v3.Data.File fileResource = m_driveAPI.GetFileResource(resourceId);
                        if (fileResource != null)
                        {
                            m_driveAPI.downloadOrExportFileAgain(fileResource, filePath);
                        }
                    }
                }
            }

            // Subdirectories are handled only after all files of this directory, so recursion
            // depth follows the folder nesting.
            ZlpDirectoryInfo[] allDirs = driveDirectory.GetDirectories();
            foreach (ZlpDirectoryInfo dir in allDirs)
            {
                TraverseDirectory(dir);
            }
        }
    }
}
