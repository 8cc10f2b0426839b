/*
 * Walks a user's local Drive backup folder and downloads again each file whose content FileChecker
 * reports as wrong. The constructor looks up the My Drive root id through DriveAPI and opens the
 * user's SQLite record with it. TraverseDirectory maps each bad local file back to its Drive
 * resource id and hands it to downloadOrExportFileAgain. Run wraps the walk, logs any exception as
 * a warning and returns false only in that case.
 */
using System;
using ZetaLongPaths;

namespace PelveTra
{
    public class MyDriveFileFixer
    {
        //保存Backup的根目录
        private string m_driveBackupFolder;

        private string m_MyDriveRootId;

        private SqliteDBForDrive m_sqliteDB;

        private DriveAPI m_driveAPI;

        private UserProfile m_userProfile;
        
        public MyDriveFileFixer(UserProfile up, string drivePath)
        {
            m_userProfile = up;
            m_driveAPI = new DriveAPI(up);
            // If the root lookup returns null, m_MyDriveRootId stays null and is passed to the
            // SQLite record as it is.
            var driveResourceForRoot = m_driveAPI.GetFileResource("root");
            if (driveResourceForRoot != null)
                m_MyDriveRootId = driveResourceForRoot.Id;

            m_driveBackupFolder = drivePath; 

            m_sqliteDB = new SqliteDBForMyDrive(up.Account, m_MyDriveRootId);

        }
        
        public bool Run()
        {
            try
            {
                // A missing backup folder means there is nothing to check, so it counts as
                // success.
                if (!ZlpIOHelper.DirectoryExists(m_driveBackupFolder))
                    return true;

                ZlpDirectoryInfo zdi = new ZlpDirectoryInfo(m_driveBackupFolder);

                TraverseDirectory(zdi);               
            }
            catch (Exception ex)
            {
                string extraMsg = "     Error message:" + ex.Message;
                if (ex.InnerException != null)
                    extraMsg += "    " + ex.InnerException.Message;

                ExtensionMethods.LogWarn(GlobalVars.ErrorLogger, m_userProfile.Account, "Error happened on checking/verifying Drive files. " + extraMsg);
                return false;
            }
            return true;
        }

        //ensure that md5Checksum field in local sql file is not mismatched with the local downloaded user drive files
        //if mismatch found, fix it
        //mismatch means underlying file has been corrupted
        public void TraverseDirectory(ZlpDirectoryInfo driveDirectory)
        {
            ZlpFileInfo[] files = driveDirectory.GetFiles();
            foreach (ZlpFileInfo zfi in files)
            {
                string filename = zfi.FullName;
                if (FileChecker.IsFileContentWrong(filename))
                {
                    // Files the DB has no id for, or whose Drive resource can't be fetched, are
                    // left as they are.
                    string resourceId = m_sqliteDB.GetResourceIdOfLocalFile(filename, m_driveBackupFolder);
                    if (!string.IsNullOrEmpty(resourceId))
                    {
                        var driveResource = m_driveAPI.GetFileResource(resourceId);
                        if (driveResource != null)
                        {
                            m_driveAPI.downloadOrExportFileAgain(driveResource, filename);
                        }
                    }
                }
            }

            // Subfolders are handled after the folder's own files, recursing depth first.
            ZlpDirectoryInfo[] subDirs = driveDirectory.GetDirectories();
            foreach (ZlpDirectoryInfo subDir in subDirs)
            {
                TraverseDirectory(subDir);
            }
        }
    }
}
