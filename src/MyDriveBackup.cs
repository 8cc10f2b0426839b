/*
 * Mirrors one user's Google Drive into a local folder tree by reading Drive change pages from a
 * stored start token and replaying each change. Folders become local directories, and downloadable
 * files are fetched into every local path of their parent. A SQLite store keeps each entry's
 * relation to a parent and its local name, and local paths are looked up from it, so the folder
 * and file steps change the disk and the store together. Entries without parents go under a
 * "SharedWithMe" or "ORPHANED" pseudo-parent, depending on ownership. Clashing local names get a
 * "_N" suffix. DoBackup drives the whole run after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using Google.Apis.Drive.v3.Data;
using ZetaLongPaths;
using File = Google.Apis.Drive.v3.Data.File;

namespace PelveTra
{
    public class MyDriveBackup
    {
        /// <summary>
        /// Drive client built for this user; every metadata lookup and download goes through it.
        /// </summary>
        private DriveAPI m_driveAPI;
        private UserProfile m_userProfile;
        /// <summary>
        /// Base for every relative path the store returns; the code joins them to it with the
        /// directory separator.
        /// </summary>
        private string m_driveBackupFolder;
        private SqliteDBForMyDrive m_sqliteDB;
        /// <summary>
        /// Real id of the Drive root. It stays null if the root lookup in the constructor returns
        /// nothing.
        /// </summary>
        private string m_MyDriveRootId;

        public MyDriveBackup(UserProfile up)
        {
            m_userProfile = up;
            m_driveAPI = new DriveAPI(up);
            // Fetched once here so that later parent checks can recognise the top of the tree by
            // id.
            var root = m_driveAPI.GetFileResource("root");
            if (root != null)
            {
                m_MyDriveRootId = root.Id;
            }
            // Local layout is BackupPath, then the normalized account name, then "docs".
            m_driveBackupFolder = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account), "docs");
            // The store is opened per account and is given the resolved root id, which may be
            // null.
            m_sqliteDB = new SqliteDBForMyDrive(up.Account, m_MyDriveRootId);
        }

        /// <summary>
        /// Processes Drive changes in pages of up to 500 from the stored token, saving the new
        /// position after each full page. It returns early on disk-full and throws on cancellation.
        /// </summary>
        public void DoBackup(CancellationToken ct)
        {

            if (!Directory.Exists(m_driveBackupFolder))
            {
                Directory.CreateDirectory(m_driveBackupFolder);
            }

            // Only the shared pseudo-folder is made up front. "ORPHANED" is created lazily when an
            // orphan is first met.
            if (GlobalVars.ShouldBackupSharedWithMe)
            {
                var sharedWithMeFolder = Path.Combine(m_driveBackupFolder, "SharedWithMe");
                if (!Directory.Exists(sharedWithMeFolder))
                {
                    Directory.CreateDirectory(sharedWithMeFolder);
                }
            }


            // The store must exist before its relations are rewritten and before any change is
            // applied.
            m_sqliteDB.CreateSQLiteDBIfNotExist();
            m_sqliteDB.ReplaceRootWithRealIdInRelation();

            var changeStampManager = new ChangeStampManagement(m_userProfile);
            changeStampManager.CreateFileIfNotExist();

            ChangeList driveChangeMetadata = null;
            // Position left by the previous run, or by the last finished page of it.
            var startPageToken = changeStampManager.GetStartPageToken();

            do
            {
                try
                {
                    driveChangeMetadata = m_driveAPI.GetMyDriveChanges(startPageToken, 500);
                }
                catch (Exception)
                {
                    // The first failure gets one retry after a random pause of 8 to 10 seconds. If
                    // that retry fails with the rate-limit message, a last try follows after 64 to
                    // 80 seconds. Any final failure is logged and ends the run, leaving the stored
                    // position where the last finished page put it.
                    Thread.Sleep(new Random().Next(8000, 10000));
                    try
                    {
                        driveChangeMetadata = m_driveAPI.GetMyDriveChanges(startPageToken, 500);
                    }
                    catch (Exception ex2)
                    {
                        // Rate limiting is recognised only by message text, and only it earns the
                        // longer third attempt.
                        if (ex2.Message.Contains("User Rate Limit Exceeded"))
                        {
                            Thread.Sleep(new Random().Next(64000, 80000));
                            try
                            {
                                driveChangeMetadata = m_driveAPI.GetMyDriveChanges(startPageToken, 500);
                            }
                            catch (Exception ex3)
                            {
                                GlobalVars.ErrorLogger.LogError(m_userProfile.Account, "Error happened during getting file entries. Error：" + ex3.Message);
                                break;
                            }
                        }
                        else
                        {
                            // Any other failure on the retry is logged with the inner message, if
                            // there is one, and gets no further attempt.
                            var m = "     Error message:" + ex2.Message;
                            if (ex2.InnerException != null)
                            {
                                m += "    " + ex2.InnerException.Message;
                            }
                            GlobalVars.ErrorLogger.LogError(m_userProfile.Account, "Error happened during getting file entries." + m);
                            break;
                        }
                    }

                }

                // Reached only after a fetch succeeded, because every failed fetch path breaks out
                // of the loop first.
                foreach(var entry in driveChangeMetadata.Changes)
                {

                    // Cancellation throws out of DoBackup, and the position saved for the previous
                    // page stays.
                    ct.ThrowIfCancellationRequested();

                    // With shared items switched off, entries owned by someone else are skipped.
                    // An entry with no File gives null here, which is not false, so it is not
                    // skipped.
                    if (GlobalVars.ShouldBackupSharedWithMe == false)
                    {
                        if (entry.File?.OwnedByMe == false)
                            continue;
                    }

                    // Removed entries get no local action in this loop.
                    if (!DriveBackupUtility.IsEntryRemoved(entry))
                    {
                        try
                        {
                            BackupEntry(entry);
                        }
                        catch (Exception e)
                        {
                            var m = "     Error message:" + e.Message;
                            if (e.InnerException != null)
                            {
                                m += "    " + e.InnerException.Message;
                            }
                            // Disk-full is recognised by the message text. The run stops before
                            // the position is saved for this page.
                            if (m.Contains("database or disk is full"))
                            {
                                GlobalVars.ErrorLogger.LogError(m_userProfile.Account, "Disk is full. Drive backup is aborted. Error Message:" + m);
                                return;
                            }
                            else
                            {
                                // Other per-entry errors are logged and the page carries on after
                                // a short pause.
                                GlobalVars.ErrorLogger.LogError(m_userProfile.Account, $"Failed on backup of Google Drive entry:  {entry.File.Name}" + m);
                                Thread.Sleep(100);
                            }
                        }
                    }
                }
                // This runs once the whole page is worked through, so a run stopped inside a page
                // starts that page again. On the last page NextPageToken is null and
                // NewStartPageToken holds the position for the next run.
                changeStampManager.SaveNextStartPageToken(driveChangeMetadata.NextPageToken, driveChangeMetadata.NewStartPageToken);
                //to get next change page
                if (!string.IsNullOrEmpty(driveChangeMetadata.NextPageToken))
                {
                    startPageToken = driveChangeMetadata.NextPageToken;
                }

            } while (driveChangeMetadata != null && driveChangeMetadata.NextPageToken != null);
        }


        /// <summary>
        /// Sends one change to the folder or the file path. Shared items not owned by the user are
        /// filtered again here, using the sharing flag and an ownership check rather than
        /// OwnedByMe.
        /// </summary>
        public void BackupEntry(Change changeEntry)
        {

            if (GlobalVars.ShouldBackupSharedWithMe == false)
            {
                if (changeEntry.File.Shared == true &&  DriveBackupUtility.IsUserOwnsThisFile(changeEntry.File,m_userProfile) == false)
                        return;
            }

            if (changeEntry.File.MimeType == "application/vnd.google-apps.folder")
            {
                UpdateLocalFolder(changeEntry);
                return;
            }

            BackupFile(changeEntry);

        }

        /// <summary>
        /// The order matters. Renaming comes first, so the existing copy has its current name. New
        /// parent relations come next and copy from that existing copy. Old relations are removed
        /// last, because removing them first would delete the source of that copy.
        /// </summary>
        public void UpdateLocalFolder(Change folderChangeEntry)
        {
            UpdateLocalFolderName(folderChangeEntry);
            CreateLocalFolders(folderChangeEntry.File);
            RemoveLocalFolder(folderChangeEntry);
        }

        /// <summary>
        /// Renames every local copy of the folder whose stored name no longer matches the Drive
        /// name, then records the new name in the store.
        /// </summary>
        private void UpdateLocalFolderName(Change folderChangeEntry)
        {
            var relations = m_sqliteDB.GetEntryRelations(folderChangeEntry.FileId);
            foreach (var relation in relations)
            {
                // Trailing dots and spaces are trimmed after normalizing, so "Report. " is
                // compared as "Report".
                var fileName = HelperUtilities.GetNormalizedFileName(folderChangeEntry.File.Name).TrimEnd('.',' ');
                // Accepts the bare name or the name with one numeric clash suffix. For "Report",
                // both "Report" and "Report_2" match and are left alone, but "Old" causes a
                // rename.
                string pattern = "^" + Regex.Escape(fileName) + @"(_\d+){0,1}$";
                if (!Regex.IsMatch(relation.LocalName, pattern))
                {
                    var localFolderPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(relation);
                    string newLocalFolderName = fileName;
                    foreach (var localFolderPath in localFolderPaths)
                    {
                        // Each rename returns the name it actually used, which is fed into the
                        // next rename, so all copies end up sharing one name.
                        newLocalFolderName = DriveBackupUtility.RenameFolder(m_driveBackupFolder + Path.DirectorySeparatorChar + localFolderPath, newLocalFolderName);
                    }
                    m_sqliteDB.RenameRelationLocalName(relation, newLocalFolderName);

                }
            }

        }

        /*
         * During the backup, all changes for one file will be backuped in several batches.But file folder relationships are got on the fly. For isntance, if a file is owned by user and first moved from Folder A to Folder B, then shared to others. Since moving the folder is earlier than sharing, in this batch, file folder relationship in Drive is File in Folder B, and being shared to others.But we haven't got the sharing event.
         
         * When file is being shared to my account prior to moving the file, the file is orphaned.But then it is moved to somewhere, and the sharing event is deleted. But old parent folder is SharedWithMeFolder, and all its parents are backuped to ORPHANED, should remove orphaned folder of Folders.
         
         * When files is being shared by others, and moved to somewhere else, and  first strit sharing it removed. The backup first back it up to ORPHANED folder，then when backuped to where it is，then also a fodler in SharedwithMe shouldbe removed.

         * there is time lag before server APP push notification to client APP. therefore, the sharing removal may happen after file or folder moving. Even a file is not shared to user A. because it may be shared to user A then user A first move it then remove sharing.

         * Basic idea on removing orphaned file/folder relationship is to remove relationship with oldest parent folder of the file/folder

         */
        private void CreateLocalFolders(File folderResource)
        {
            // Uses the same parent choice as RemoveLocalFolder: no parents and not owned by the
            // user gives SharedWithMe, and no parents, owned and not the root gives ORPHANED.
            var changeParentIds = folderResource.Parents;
            if ((changeParentIds== null) && (folderResource.OwnedByMe==false)) 
            {
                changeParentIds = new List<string>();
                changeParentIds.Add("SharedWithMe");
            }

            if ((changeParentIds == null) && (folderResource.OwnedByMe == true) && (folderResource.Id != m_MyDriveRootId))
            {
                var orphanedFolderPath = Path.Combine(m_driveBackupFolder, "ORPHANED");
                if (ZlpIOHelper.DirectoryExists(orphanedFolderPath) == false)
                {
                    new ZlpDirectoryInfo(orphanedFolderPath).Create();
                }
                changeParentIds = new List<string>();
                changeParentIds.Add("ORPHANED");
            }
            // The root itself has no parent to be placed under.
            if (changeParentIds == null)
                changeParentIds = new List<string>();

            
            // Parents under which this folder is already recorded. Together with the root and the
            // pseudo-parents, they count as parents whose local folder can be used directly.
            var localParentIds = m_sqliteDB.GetLocalParentResourceIds(folderResource.Id);
            foreach(var parentId in changeParentIds)
            {
                if((parentId == m_MyDriveRootId)|| (parentId=="SharedWithMe") || (parentId== "ORPHANED") || (localParentIds.Contains(parentId)))
                {
                    if (m_sqliteDB.IsRelationExistInDB(folderResource.Id, parentId) == false)
                    {
                        // A folder already backed up elsewhere gets its new copy filled from its
                        // first existing local path, so its contents appear without being
                        // downloaded again.
                        if (m_sqliteDB.IsEntryExistInDB(folderResource.Id))
                        {
                            var localpaths = m_sqliteDB.GetLocalPathsForOneEntry(folderResource.Id);
                            var newPaths = CreateFoldersAndWriteDB(folderResource, parentId);
                            foreach (var newPath in newPaths)
                            {
                                if (localpaths.Count > 0)
                                {
                                    DriveBackupUtility.CopyFolder(m_driveBackupFolder + Path.DirectorySeparatorChar + localpaths[0], newPath);
                                }
                            }
                        }
                        else
                            CreateFoldersAndWriteDB(folderResource, parentId);
                    }

                }//if parentId is a guid
                else
                {
                    // Unknown parent: the parent's own record is built first by recursion, which
                    // climbs until it reaches the root, a pseudo-parent or an already recorded
                    // parent, and then this folder is placed under it.
                    if(m_sqliteDB.IsEntryExistInDB(folderResource.Id))
                    {
                        var localpaths = m_sqliteDB.GetLocalPathsForOneEntry(folderResource.Id);
                        var pfolderResource = m_driveAPI.GetFileResource(parentId);
                        // A parent that cannot be fetched is skipped, and no relation is written
                        // for it.
                        if (pfolderResource != null)
                        {
                            CreateLocalFolders(pfolderResource);
                            var newPaths =CreateFoldersAndWriteDB(folderResource, parentId);
                            foreach (var newPath in newPaths)
                            {
                                if (localpaths.Count > 0)
                                {
                                    DriveBackupUtility.CopyFolder(m_driveBackupFolder + Path.DirectorySeparatorChar + localpaths[0], newPath);
                                }
                            }
                        }
                    }
                    else
                    {
                        var pfolderResource = m_driveAPI.GetFileResource(parentId);
                        if (pfolderResource != null)
                        {
                            CreateLocalFolders(pfolderResource);
                            CreateFoldersAndWriteDB(folderResource, parentId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes one directory under each local path of the parent, records a single folder
        /// relation, and returns the full paths it created. A parent with no local paths gets none,
        /// but the relation row is still inserted.
        /// </summary>
        private IList<string> CreateFoldersAndWriteDB(File folderResource, string parentResourceId)
        {
            string path;
            string foldername = HelperUtilities.GetNormalizedFileName(folderResource.Name);
            var localFolderPaths = new List<string>();
            foreach(var parentPath in m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId))
            {
                // An empty parent path means the parent is the backup base itself, as the root is.
                if (string.IsNullOrEmpty(parentPath))
                {
                    path = m_driveBackupFolder + Path.DirectorySeparatorChar + foldername;
                }
                else
                {
                    path = m_driveBackupFolder + Path.DirectorySeparatorChar + parentPath + Path.DirectorySeparatorChar + foldername;
                }

                // A file with the same name also counts as a clash, because a directory cannot
                // take its place.
                if (ZlpIOHelper.DirectoryExists(path) == false && (ZlpIOHelper.FileExists(path)==false))
                {
                    new ZlpDirectoryInfo(path).Create();
                }
                else
                {
                    // Picks the first free suffix. If "Docs" and "Docs_1" exist, the new directory
                    // is "Docs_2".
                    int i = 1;
                    while (ZlpIOHelper.DirectoryExists(path + "_" + i.ToString()) || (ZlpIOHelper.FileExists(path + "_" + i.ToString())))
                    { i++; }

                    path = path + "_" + i.ToString();
                    // The suffixed name carries into later parent paths and is the name written to
                    // the store, so the last path's name is the one recorded.
                    foldername = foldername + "_" + i.ToString();

                    new ZlpDirectoryInfo(path).Create();
                }
                localFolderPaths.Add(path);
            }

            m_sqliteDB.InsertEntryToDB(folderResource.Id, parentResourceId, foldername, DocType.Folder, DocStatus.Normal);
            return localFolderPaths;
        }

        /// <summary>
        /// Deletes the local copies under every recorded parent that Drive no longer lists, then
        /// drops those relations. For the root, the list is empty, so every recorded parent is
        /// removed.
        /// </summary>
        private void RemoveLocalFolder(Change folderChangeEntry)
        {

            IList<string> changeParentIds;
            if (folderChangeEntry.File.Parents != null)
            {
                changeParentIds = folderChangeEntry.File.Parents;
            }
            else
            {
                if ((folderChangeEntry.File.Parents == null)&& (folderChangeEntry.File.OwnedByMe == false))
                {
                    changeParentIds = new List<string>();
                    changeParentIds.Add("SharedWithMe");
                }
                else if ((folderChangeEntry.File.Parents == null) && (folderChangeEntry.File.OwnedByMe == true)&& (folderChangeEntry.File.Id !=m_MyDriveRootId))
                {
                    changeParentIds = new List<string>();
                    changeParentIds.Add("ORPHANED");
                }
                else
                    changeParentIds = new List<string>();
            }

            //remote folder in old place
            var localParentIds = m_sqliteDB.GetLocalParentResourceIds(folderChangeEntry.FileId);
            foreach (var localParentId in localParentIds)
            {
                if (changeParentIds.Contains(localParentId) == false)
                {
                    var oldPathsForRemove = m_sqliteDB.GetAllLocalPathsForOneRelation(folderChangeEntry.FileId, localParentId);
                    foreach (var oldPath in oldPathsForRemove)
                    {
                        try
                        {
                            ZlpDirectoryInfo folder = new ZlpDirectoryInfo(m_driveBackupFolder + Path.DirectorySeparatorChar + oldPath);
                            // Recursive delete. A failure is ignored, so the relation below is
                            // still removed.
                            folder.Delete(true);
                        }
                        catch (Exception) { }

                    }
                    m_sqliteDB.RemoveRelationEntry(folderChangeEntry.FileId, localParentId);
                }

            }

        }

        /// <summary>
        /// Backs up a non-folder entry into every current parent. Types that cannot be exported are
        /// skipped, as are files Drive marks as not downloadable.
        /// </summary>
        public void BackupFile(Change fileChangeEntry)
        {
            var docType = DriveBackupUtility.GetDocType(fileChangeEntry.File.MimeType);
            switch (docType)
            {
                case DocType.Folder:
                case DocType.Unknown:
                case DocType.Invalid:
                case DocType.Form:
                case DocType.Script:
                case DocType.Map:
                case DocType.Site:
                    return;
                default:
                    break;
            }

            //何时会发生： 1）用戶有permission downlaod, 但file不能download. 这样会产生问题（https://support.google.com/a/answer/7338880?hl=en）。
            if (fileChangeEntry.File.Capabilities.CanDownload == false)
            {
                return;
            }

            // Old copies and rows are cleared first, so a file moved between folders leaves no
            // stale copy behind.
            DeleteOldLocalFiles(fileChangeEntry);

            IList<string> changeParentIds;
            if (fileChangeEntry.File.Parents!=null)
            {
                changeParentIds = fileChangeEntry.File.Parents;
            }
            else
            {
                if ((fileChangeEntry.File.Parents == null)&& fileChangeEntry.File.OwnedByMe== false)
                {
                    changeParentIds = new List<string>();
                    changeParentIds.Add("SharedWithMe");
                }
               else if ((fileChangeEntry.File.Parents == null) && (fileChangeEntry.File.OwnedByMe == true)&& (fileChangeEntry.File.Id != m_MyDriveRootId))
                {
                    var orphanedFolderPath = Path.Combine(m_driveBackupFolder, "ORPHANED");
                    if (ZlpIOHelper.DirectoryExists(orphanedFolderPath) == false)
                    {
                        new ZlpDirectoryInfo(orphanedFolderPath).Create();
                    }
                    changeParentIds = new List<string>();
                    changeParentIds.Add("ORPHANED");
                }
                else
                    changeParentIds = new List<string>();
            }

            // Unlike folders, a parent counts as known here when it has any local path in the
            // store, not only when it is already a parent of this entry.
            foreach (var parentResourceId in changeParentIds)
            {


                var localpaths = m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId);
                if ((parentResourceId == m_MyDriveRootId)|| (parentResourceId == "SharedWithMe")||(parentResourceId == "ORPHANED") || (localpaths.Count >0))
                {
                    // An existing relation means the file is rewritten in place; otherwise it is
                    // downloaded fresh under this parent.
                    if (m_sqliteDB.GetAllLocalPathsForOneRelation(fileChangeEntry.FileId, parentResourceId).Count > 0)
                        UpdateLocalFile(fileChangeEntry, parentResourceId);
                    else
                        DownloadFileAndWriteDB(fileChangeEntry, parentResourceId);
                }
                else
                {
                    //这种情况发生在rename parent folder时，有关folder parent folder的entry，文件夹没有备份过。
                    // As in CreateLocalFolders, a parent that cannot be fetched is skipped.
                    var folder = m_driveAPI.GetFileResource(parentResourceId);
                    if (folder != null)
                    {
                        // The parent chain is created before the download, so the parent has local
                        // paths to download into.
                        CreateLocalFolders(folder);
                        DownloadFileAndWriteDB(fileChangeEntry, parentResourceId);
                    }
                }
            }
        }


        /// <summary>
        /// Deletes every local copy of the entry that exists as a file, ignoring failures, and then
        /// removes all of its rows. Nothing is done when the store holds no path for it.
        /// </summary>
        private void DeleteOldLocalFiles(Change fileChangeEntry)
        {
            var localPaths = m_sqliteDB.GetLocalPathsForOneEntry(fileChangeEntry.FileId);

            //remove all rows with same fileId
            if (localPaths.Count > 0)
            {
                foreach (var localPath in localPaths)
                {
                    // Only files are deleted; a directory at the same path is left in place.
                    if (ZlpIOHelper.FileExists(m_driveBackupFolder + Path.DirectorySeparatorChar + localPath))
                    {
                        try
                        {
                            new ZlpFileInfo(m_driveBackupFolder + Path.DirectorySeparatorChar + localPath).Delete();
                        }
                        catch { }
                    }
                }
                m_sqliteDB.DeleteOneEntry(fileChangeEntry.FileId);
            }

        }

        /// <summary>
        /// Downloads the file into each local path of one parent, avoiding name clashes, and
        /// records one relation with the final name.
        /// </summary>
        private void DownloadFileAndWriteDB(Change fileChangeEntry, string parentResourceId)
        {
            
            // The same type and download checks as in BackupFile are repeated.
            var docType = DriveBackupUtility.GetDocType(fileChangeEntry.File.MimeType);
            switch (docType)
            {
                case DocType.Folder:
                case DocType.Unknown:
                case DocType.Invalid:
                case DocType.Form:
                case DocType.Script:
                case DocType.Map:
                case DocType.Site:
                    return;
                default:
                    break;
            }

            if (fileChangeEntry.File == null)
                return;

            //怎么解释这一情况： 1）用戶有permission downlaod, 但file不能download. 这样会产生问题（https://support.google.com/a/answer/7338880?hl=en）。
            if (fileChangeEntry.File.Capabilities.CanDownload == false)
            {
                return;
            }

            var filename = HelperUtilities.GetNormalizedFileName(fileChangeEntry.File.Name);

            // An extension is added only when one is returned; it is meant for Drive-native
            // documents that get exported.
            var ext = DriveBackupUtility.GetFileExtForGoogleFile(fileChangeEntry);

            if (ext != null)
            {
                filename = filename + "." + ext;
            }


            //localPaths is a list due to that we do not restrict the behaviour that one file can be in two folders connected by Google shortcut;

            //foreach localpath we will download the file seperately to each folder
            foreach (var parentPath in m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId))
            {
                string path;
                string folderPath;
                if (string.IsNullOrEmpty(parentPath))
                {
                    folderPath = m_driveBackupFolder;
                }
                else
                {
                    folderPath = m_driveBackupFolder + Path.DirectorySeparatorChar + parentPath;
                }
               
                path = folderPath + Path.DirectorySeparatorChar + filename;

                //Prevent file existing in same name
                if (ZlpIOHelper.FileExists(path) == false && (ZlpIOHelper.DirectoryExists(path) == false))
                {
                    m_driveAPI.DownloadFile(fileChangeEntry.File, path);
                }
                else
                {
                    // The suffix goes before the extension. If "Notes.docx" exists, the copy
                    // becomes "Notes_1.docx", or "Notes_2.docx" if that is taken as well.
                    int i = 1;
                    var filenameWithoutExt = HelperUtilities.GetFileNameWithoutExt(filename);
                    var fileExt = Path.GetExtension(filename);

                    var pathWithoutExt = folderPath + Path.DirectorySeparatorChar + filenameWithoutExt;
                   
                    while (ZlpIOHelper.FileExists(pathWithoutExt + "_" + i.ToString() + fileExt) || (ZlpIOHelper.DirectoryExists(pathWithoutExt + "_" + i.ToString() + fileExt)))
                    { i++; }

                    path = pathWithoutExt + "_" + i.ToString() + fileExt;
                    // Like folders, the suffixed name carries into later parent paths, and the
                    // last one is the name stored.
                    filename = filenameWithoutExt + "_" + i.ToString() + fileExt;
                   
                    m_driveAPI.DownloadFile(fileChangeEntry.File, path);
                }
                
            }
               

            // One row per parent, whatever the number of local copies written.
            m_sqliteDB.InsertEntryToDB(fileChangeEntry.FileId,parentResourceId,filename,docType, DocStatus.Normal);
        }

        /// <summary>
        /// Re-downloads over every recorded local path for this file-parent pair, keeping the
        /// existing local names and rows.
        /// </summary>
        private void UpdateLocalFile(Change fileChangeEntry, string parentResourceId)
        {
            //remote File in old place
            var localRelativePaths = m_sqliteDB.GetAllLocalPathsForOneRelation(fileChangeEntry.FileId, parentResourceId);

            foreach (var oldPath in localRelativePaths)
            {
                string path;
                path = m_driveBackupFolder + Path.DirectorySeparatorChar + oldPath;
                m_driveAPI.DownloadFile(fileChangeEntry.File, path);
            }
        }
    }
}
