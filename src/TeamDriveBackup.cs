using System;
using System.Collections.Generic;
using System.Linq;
using ZetaLongPaths;
using Google.Apis.Drive.v3.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace PelveTra
{
    /// <summary>
    /// Mirrors one shared drive into its own local folder and applies the drive's change feed to
    /// that folder and to a per-drive SQLite database of entries and parent relations.
    /// </summary>
    class TeamDriveBackup
    {
        DriveAPI m_driveAPI;
        Drive m_teamDrive;
        string m_teamDriveFolder;
        SqliteDBForTeamDrive m_sqliteDB;

        public TeamDriveBackup(UserProfile up, Drive teamDrive)
        {
            m_driveAPI = new DriveAPI(up);
            m_teamDrive = teamDrive;

            TeamDriveDB teamDriveDB = new TeamDriveDB();
            string driveDirInTDDir = Path.Combine(GlobalVars.BackupPath, "TEAMDRIVES@" + up.Domain);
            // The directory name stored for this drive id wins over the current drive name, so
            // renaming the drive in the cloud keeps backing up into the same local folder.
            string localBackupDir = teamDriveDB.GetLocalBackupDirForTeamDrive(teamDrive.Id);
            if (!string.IsNullOrEmpty(localBackupDir))
            {                
                m_teamDriveFolder = Path.Combine(driveDirInTDDir, localBackupDir);
                CreateFoldersForTeamDriveIfNotExist();
            }
            else
            {
                // No stored name yet: start from the normalized drive name and store whatever name
                // is finally picked, so the choice is made only once per drive id.
                string localBackupDirNew = HelperUtilities.GetNormalizedFileName(teamDrive.Name);
                m_teamDriveFolder = Path.Combine(driveDirInTDDir, localBackupDirNew);                

                // No local name has been used
                if (!ZlpIOHelper.DirectoryExists(m_teamDriveFolder))
                {
                    CreateFoldersForTeamDriveIfNotExist();
                    teamDriveDB.SaveLocalBackupDirForTeamDrive(teamDrive.Id, localBackupDirNew);
                }
                else
                {
                    // Another drive already uses this name, so the first free numeric suffix is
                    // taken: with "Sales" and "Sales_1" present the drive gets "Sales_2".
                    int index = 1;
                    while (ZlpIOHelper.DirectoryExists(m_teamDriveFolder + "_" + index.ToString()))
                    {
                        index++;
                    }                            

                    localBackupDirNew = localBackupDirNew + "_" + index.ToString();
                    m_teamDriveFolder = Path.Combine(driveDirInTDDir, localBackupDirNew);
                    CreateFoldersForTeamDriveIfNotExist();
                    teamDriveDB.SaveLocalBackupDirForTeamDrive(teamDrive.Id, localBackupDirNew);
                }            

            }

            // The database is opened only after the folder has been decided, because it is keyed
            // by that folder and the drive id.
            m_sqliteDB = new SqliteDBForTeamDrive(m_teamDriveFolder, teamDrive.Id);

        }

        private void CreateFoldersForTeamDriveIfNotExist()
        {
            // Hide config file
            string configDir = Path.Combine(m_teamDriveFolder, "_config");
            if (!Directory.Exists(configDir))
            {
                // CreateDirectory also creates the missing drive folder above _config, so this one
                // call makes sure the whole backup path exists.
                DirectoryInfo configDirInfo = Directory.CreateDirectory(configDir);
                configDirInfo.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
            }
        }

        public void DoBackup(CancellationToken ct)
        {
            // Check Whether SQLite DB exists, if not, create one for this teamDrive
            m_sqliteDB.CreateSQLiteDBIfNotExist();

            ChangeStampManagement csm = new ChangeStampManagement(m_teamDriveFolder);
            csm.CreateFileIfNotExist();

            ChangeList changes = null;
            // Resumes from the token saved by the previous run; the page size of 500 is the number
            // of changes requested per call.
            string currentToken = csm.GetStartPageToken();

            do
            {
                try
                {
                    // A failed call is retried once after 8 to 10 seconds; a rate-limit failure on
                    // that retry earns one more try after 64 to 88 seconds. Any other outcome logs
                    // the error and breaks out of the paging loop, ending this run with the tokens
                    // saved so far.
                    changes = m_driveAPI.GetTeamDriveChanges(m_teamDrive.Id, currentToken, 500);
                }
                catch (Exception)
                {
                    Thread.Sleep(new Random().Next(8000, 10000));
                    try
                    {
                        changes = m_driveAPI.GetTeamDriveChanges(m_teamDrive.Id, currentToken, 500);
                    }
                    catch (Exception ee)
                    {
                        if (ee.Message.Contains("User Rate Limit Exceeded"))
                        {
                            Thread.Sleep(new Random().Next(64000, 88000));
                            try
                            {
                                changes = m_driveAPI.GetTeamDriveChanges(m_teamDrive.Id, currentToken, 500);
                            }
                            catch (Exception eee)
                            {
                                string error = "Error happened during getting Shared Drive entries. Error:" + eee.Message;
                                GlobalVars.ErrorLogger.LogError(m_teamDrive.Name, error);
                                break;
                            }
                        }
                        else
                        {
                            string errorMessage = "     Error message:" + ee.Message;
                            if (ee.InnerException != null)
                            {
                                errorMessage += ("    " + ee.InnerException.Message);
                            }

                            string error = "Error happened during getting Shared Drive entries." + errorMessage;
                            GlobalVars.ErrorLogger.LogError(m_teamDrive.Name, error);
                            break;
                        }
                    }
                }

                // TOTH: Even after the files are moved to a different shared drive, they may remain as a change entry in this one. In this case, we just ignore that event.
                foreach (Change ce in changes.Changes)
                {
                    // Cancellation is checked outside the per-entry try, so it reaches the caller
                    // instead of being logged as an entry failure.
                    ct.ThrowIfCancellationRequested();
                    if (ce.File != null && ce.File.TeamDriveId == m_teamDrive.Id)
                    {
                        // Removed entries are only skipped here; nothing is deleted locally for
                        // them.
                        if (!DriveBackupUtility.IsEntryRemoved(ce))
                        {
                            try
                            {
                                BackupEntry(ce);
                            }
                            catch (Exception ee1)
                            {
                                string errorMessage = "     Error message:" + ee1.Message;
                                if (ee1.InnerException != null)
                                {
                                    errorMessage += ("    " + ee1.InnerException.Message);
                                }

                                // A full disk makes every further entry fail, so the run stops at
                                // once and no further tokens are saved.
                                if (errorMessage.Contains("database or disk is full"))
                                {
                                    string error = "Disk is full. Team Drive backup is aborted. Error Message:" + errorMessage;
                                    GlobalVars.ErrorLogger.LogError(m_teamDrive.Name, error);
                                    return;
                                }
                                else
                                {
                                    string error = "Failed on backup of Team Drive entry:  " + ce.File.Name + errorMessage;
                                    GlobalVars.ErrorLogger.LogError(m_teamDrive.Name, error);
                                    // Any other failure is logged and the loop goes on with the
                                    // next change.
                                    Thread.Sleep(100);
                                }
                            }
                        }
                    }
                }

                // The paging tokens are saved once every entry of the page has been handled,
                // failed ones included, so an abort or cancellation partway through the page
                // leaves the token on this page and the next run handles the page again.
                csm.SaveNextStartPageToken(changes.NextPageToken, changes.NewStartPageToken);

                // Only a non-empty next-page token advances the cursor; the last page carries no
                // next-page token, which ends the loop.
                if (!string.IsNullOrEmpty(changes.NextPageToken))
                {
                    currentToken = changes.NextPageToken;
                }

            } while (changes != null && changes.NextPageToken != null);
        }

        /// <summary>
        /// Folders and files follow different paths: folders only change local directories and
        /// relations, files are downloaded.
        /// </summary>
        public void BackupEntry(Change changeEntry)
        {
            if (changeEntry.File.MimeType == "application/vnd.google-apps.folder")
            {
                UpdateLocalFolder(changeEntry);
            }
            else
            {
                BackupFile(changeEntry);
            }
        }

        /// <summary>
        /// The order matters: existing copies are renamed first, then directories for new parents
        /// are created, and only then are directories under parents the folder has left deleted.
        /// </summary>
        public void UpdateLocalFolder(Change folderChangeEntry)
        {
            UpdateLocalFolderName(folderChangeEntry);
            CreateLocalFolders(folderChangeEntry.File);
            RemoveLocalFolder(folderChangeEntry);
        }

        private void UpdateLocalFolderName(Change folderChangeEntry)
        {
            IList<DocsRelationEntity> entries = m_sqliteDB.GetEntryRelations(folderChangeEntry.FileId);
            foreach (DocsRelationEntity entry in entries)
            {
                // Trailing dots and spaces are trimmed because Windows drops them from directory
                // names, so the comparison is made with the name as it can exist on disk.
                string targetString = HelperUtilities.GetNormalizedFileName(folderChangeEntry.File.Name).TrimEnd(new char[]{ '.', ' ' }) ;
                // Accepts the name with or without a numeric suffix: for cloud name "Reports" the
                // local names "Reports" and "Reports_2" both count as unchanged, "Old" does not.
                string searchRegex = @"^" + Regex.Escape(targetString) + @"(_\d+){0,1}$";

                // If the directory/file name doesn't match the original one.
                if (!Regex.IsMatch(entry.LocalName, searchRegex))
                {
                    IList<string> paths = m_sqliteDB.GetAllLocalPathsForOneRelation(entry);

                    string finalName = targetString;
                    foreach (string path in paths)
                    {
                        // Each rename returns the name actually used, which may carry a suffix;
                        // that name seeds the next rename and is the one stored for the relation.
                        finalName = DriveBackupUtility.RenameFolder(m_teamDriveFolder + Path.DirectorySeparatorChar + path, finalName);
                    }

                    m_sqliteDB.RenameRelationLocalName(entry, finalName);
                }
            }
        }


        // Create the new added folders, if the folder is newly added to the team drive.
        private void CreateLocalFolders(Google.Apis.Drive.v3.Data.File folderResource)
        {
            IList<string> parentResourceIds = folderResource.Parents;
            IList<string> localParentResourceIds = m_sqliteDB.GetLocalParentResourceIds(folderResource.Id);
            foreach (string parentResourceId in parentResourceIds)
            {
                // The parent is either the drive root or a folder already known locally, so only
                // the relation row and directory may be missing.
                if (parentResourceId == m_teamDrive.Id || localParentResourceIds.Contains(parentResourceId))
                {
                    if (!m_sqliteDB.IsRelationExistInDB(folderResource.Id, parentResourceId))
                    {
                        CreateFoldersAndWriteDB(folderResource, parentResourceId);
                    }
                }
                // If the Google drive this user has no permission through the folder ancestor link, we have to create the folder.
                else
                {
                    // Unknown parent: its ancestors are built first by recursion, one level per
                    // unknown ancestor, before this folder is created under it.
                    Google.Apis.Drive.v3.Data.File parentFolder = m_driveAPI.GetFileResource(parentResourceId);

                    // TOTH: Sometimes the folder could be moved outside of the Team Drive. Then this folder no longer belongs to Team Drive. So we don't sync this folder here.
                    if (parentFolder != null)
                    {
                        CreateLocalFolders(parentFolder);
                        CreateFoldersAndWriteDB(folderResource, parentResourceId);
                    }                    
                }
            }
        }

        // Note: The relation must not exist in DB.
        private IList<string> CreateFoldersAndWriteDB(Google.Apis.Drive.v3.Data.File folderResource, string parentResourceId)
        {
            string folder;
            string localDocName = HelperUtilities.GetNormalizedFileName(folderResource.Name);
            IList<string> allFolders = new List<string>();
            string parentPath = null;
            // For the drive root there is no stored path, and the folder goes straight under the
            // drive folder; a parent without any stored path ends up there as well.
            if (parentResourceId != m_teamDrive.Id)
            {
                // Since if the folder is added to a drive, the parent directory should've been created. 
                // Importantly, we use index 0 for picking up paths, because we create the folders just before we write this entry into DB. This path is originally added for the new created.
                IList<string> Paths = m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId);
                if (Paths.Count > 0)
                {
                    parentPath = Paths[0];
                }
            }

            if (string.IsNullOrEmpty(parentPath))
            {
                folder = m_teamDriveFolder + Path.DirectorySeparatorChar + localDocName;
            }
            else
            {
                folder = m_teamDriveFolder + Path.DirectorySeparatorChar + parentPath + Path.DirectorySeparatorChar + localDocName;
            }

            if (!ZlpIOHelper.DirectoryExists(folder) && !ZlpIOHelper.FileExists(folder))
            {
                new ZlpDirectoryInfo(folder).Create();
            }
            else
            {
                int index = 1;
                // Both files and directories block a name, because the two share one namespace on
                // disk: with "Docs" taken the folder becomes "Docs_1".
                while (ZlpIOHelper.DirectoryExists(folder + "_" + index.ToString()) || ZlpIOHelper.FileExists(folder + "_" + index.ToString()))
                {
                    index++;
                }

                folder = folder + "_" + index.ToString();
                // The suffixed name is what goes into the database, so later path lookups find the
                // directory actually created.
                localDocName = localDocName + "_" + index.ToString();
                new ZlpDirectoryInfo(folder).Create();
            }

            IList<string> oldPaths = m_sqliteDB.GetLocalPathsForOneEntry(folderResource.Id);
            if (oldPaths.Count > 0)
                DriveBackupUtility.CopyFolder(m_teamDriveFolder + Path.DirectorySeparatorChar + oldPaths[0], folder);
            m_sqliteDB.InsertEntryToDB(folderResource.Id, parentResourceId, localDocName, DocType.Folder, DocStatus.Normal);

            allFolders.Add(folder);
            return allFolders;
        }

        // This method will only conduct when a 'changed' event has a file's parent list updated. 
        // In the folder parent list, at most one parent will be removed at one time.
        // Note. files/folders residing in this folder will not be changed in this process.
        private void RemoveLocalFolder(Change folderChangeEntry)
        {
            IList<string> cloudParentResourceIds = folderChangeEntry.File.Parents;
            IList<string> localParentResourceIds = m_sqliteDB.GetLocalParentResourceIds(folderChangeEntry.FileId);
            
            foreach (string localParentResourceId in localParentResourceIds)
            {
                // A parent known locally but absent from the cloud list means the folder was taken
                // out of that parent.
                if (!cloudParentResourceIds.Contains(localParentResourceId))
                {
                    IList<string> allLocalPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(folderChangeEntry.FileId, localParentResourceId);
                    foreach (string path in allLocalPaths)
                    {                        
                        try
                        {
                            ZlpDirectoryInfo dir = new ZlpDirectoryInfo(m_teamDriveFolder + Path.DirectorySeparatorChar + path);
                            // Delete(true) removes the directory together with its content; errors
                            // are swallowed so the relation row below is removed either way.
                            dir.Delete(true);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    m_sqliteDB.RemoveRelationEntry(folderChangeEntry.FileId, localParentResourceId);
                }
            }
        }

        public void BackupFile(Change fileChangeEntry)
        {
            DocType docType = DriveBackupUtility.GetDocType(fileChangeEntry.File.MimeType);
            // These types are never downloaded, so they get no local file and no database row.
            if (docType == DocType.Folder || 
                docType == DocType.Unknown || 
                docType == DocType.Invalid || 
                docType == DocType.Form || 
                docType == DocType.Script ||
                docType == DocType.Map ||
                docType == DocType.Site)
            {
                return;
            }

            if (fileChangeEntry.File.Capabilities.CanDownload == false)
            {
                return;
            }

            // TOTH: Remove files that will be sure to be updated or overwritten. 
            // We remove the records first, in case there are errors happened halfway and the error occurred again and again.
            DeleteOldLocalFiles(fileChangeEntry);

            
            IList<string> cloudFileParentResourceIds = fileChangeEntry.File.Parents;
            // A file can sit in several parents; each parent relation is handled on its own.
            foreach (string cloudParentResourceId in cloudFileParentResourceIds)
            {
                IList<string> localParentDirs = m_sqliteDB.GetLocalPathsForOneEntry(cloudParentResourceId);

                // TOTH: We could find the path of file's parent folder from DB -- localParentDirs 
                // OR, if the parent is the top-level directory -- cloudParentResourceId == m_teamDrive.Id.
                // If not, it means the parent folder doesn't exist -- this may due to the fact that they're new created. 
                // So we go recursively up to create upper-level folders.
                if (cloudParentResourceId == m_teamDrive.Id || localParentDirs.Count > 0)
                {
                    IList<string> allLocalPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(fileChangeEntry.FileId, cloudParentResourceId);
                    if (allLocalPaths.Count > 0)
                    {
                        UpdateLocalFile(fileChangeEntry, cloudParentResourceId);
                    }
                    else
                    {
                        DownloadFileAndWriteDB(fileChangeEntry, cloudParentResourceId);
                    }
                }
                else
                {
                    // Why re-query cloud resource here? because *.parents will only list IDs of parent folders
                    Google.Apis.Drive.v3.Data.File cloudParentFolderResource = m_driveAPI.GetFileResource(cloudParentResourceId);
                    // As for folders: a parent moved out of the shared drive is not synced here.
                    if (cloudParentFolderResource != null)
                    {
                        CreateLocalFolders(cloudParentFolderResource);
                        DownloadFileAndWriteDB(fileChangeEntry, cloudParentResourceId);
                    }
                }
            }
        }

        // When this file is updated, sometimes its name can also be updated.

        private void DeleteOldLocalFiles(Change fileChangeEntry)
        {
            IList<string> oldPathes = m_sqliteDB.GetLocalPathsForOneEntry(fileChangeEntry.FileId);
            if (oldPathes.Count > 0)
            {
                foreach (string oldpath in oldPathes)
                {
                    if (ZlpIOHelper.FileExists(m_teamDriveFolder + Path.DirectorySeparatorChar + oldpath))
                    {
                        try {
                            ZlpFileInfo fileInfo = new ZlpFileInfo(m_teamDriveFolder + Path.DirectorySeparatorChar + oldpath);
                            fileInfo.Delete();
                        }
                        catch {                            
                        }
                    }
                }

                m_sqliteDB.DeleteOneEntry(fileChangeEntry.FileId);
            }
        }

        // Create a local copy for the file.
        private void DownloadFileAndWriteDB(Change fileChangeEntry, string parentResourceId)
        {
            DocType docType = DriveBackupUtility.GetDocType(fileChangeEntry.File.MimeType);
            if (docType == DocType.Folder || 
                docType == DocType.Unknown || 
                docType == DocType.Invalid || 
                docType == DocType.Form || 
                docType == DocType.Script ||
                docType == DocType.Map ||
                docType == DocType.Site)
            {
                return;
            }

            if (fileChangeEntry.File == null)
            {
                return;
            }

            if (fileChangeEntry.File.Capabilities.CanDownload == false)
            {
                return;
            }

            string localFileName = HelperUtilities.GetNormalizedFileName(fileChangeEntry.File.Name);
            // Google-native documents are exported, so the extension for the exported format is
            // appended; other files keep their own name.
            string fileExt = DriveBackupUtility.GetFileExtForGoogleFile(fileChangeEntry);
            if (fileExt != null)
            {
                localFileName = localFileName + "." + fileExt;
            }

            // Sometimes a file/folder could be added to multiple folders at the same time.
            IList<string> allParentsDirs = m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId);
            string cloudFileName = localFileName;
            foreach (string parentDir in allParentsDirs)
            {
                // Each parent path starts again from the unsuffixed name.
                localFileName = cloudFileName;
                string path;
                string folderPath;
                // An empty stored parent path stands for the drive folder itself.
                if (string.IsNullOrEmpty(parentDir))
                {
                    folderPath = m_teamDriveFolder;
                }
                else
                {
                    folderPath = m_teamDriveFolder + Path.DirectorySeparatorChar + parentDir;
                }

                path = folderPath + Path.DirectorySeparatorChar + localFileName;

                // No same file/folder exists. Just download
                if (!ZlpIOHelper.FileExists(path) && !ZlpIOHelper.DirectoryExists(path))
                {
                    m_driveAPI.DownloadFile(fileChangeEntry.File, path);
                }
                // If the file has existed, then use different local file name.
                else
                {
                    // Name collisions with a file or directory get a numeric suffix before the
                    // extension: with "Report.pdf" taken the copy becomes "Report_1.pdf".
                    int index = 1;
                    string fileNameWithoutExt = HelperUtilities.GetFileNameWithoutExt(localFileName);
                    string ext = Path.GetExtension(localFileName);

                    while (ZlpIOHelper.FileExists(folderPath + Path.DirectorySeparatorChar + fileNameWithoutExt + "_" + index.ToString() + ext) ||
                        ZlpIOHelper.DirectoryExists(folderPath + Path.DirectorySeparatorChar + fileNameWithoutExt + "_" + index.ToString() + ext))
                    {
                        index++;
                    }
                    path = folderPath + Path.DirectorySeparatorChar + fileNameWithoutExt + "_" + index.ToString() + ext;
                    localFileName = fileNameWithoutExt + "_" + index.ToString() + ext;
                    m_driveAPI.DownloadFile(fileChangeEntry.File, path);
                }
            }

            // A single row is written per relation, holding the local name used for the last
            // parent path.
            m_sqliteDB.InsertEntryToDB(fileChangeEntry.FileId, parentResourceId, localFileName, docType, DocStatus.Normal);
        }

        /// <summary>
        /// Overwrites each existing local copy under this parent in place, keeping the local names
        /// already recorded.
        /// </summary>
        private void UpdateLocalFile(Change fileChangeEntry, string parentResourceId)
        {
            IList<string> localPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(fileChangeEntry.FileId, parentResourceId);

            foreach (string p in localPaths)
            {
                string localPath = m_teamDriveFolder + Path.DirectorySeparatorChar + p;
                m_driveAPI.DownloadFile(fileChangeEntry.File, localPath);
            }
        }

    }
}
