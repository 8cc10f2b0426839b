/*
 * Mirrors an account's Google Docs tree into a local folder under GlobalVars.BackupPath, driven by
 * the change feed. DoBackup reads changes 100 at a time, starting after the last stamp saved by
 * ChangeStampManagement, and passes each live entry to BackupEntry, which sends folders to
 * UpdateLocalFolder and files to BackupFile. A SQLite store holds, for each resource id and parent
 * id, the local name, and paths read from it are joined onto the backup folder. One remote item
 * can have several parents, and each parent can have several local paths, so one item can be
 * copied to several local places. Parents that are not known locally are fetched through DocsAPI
 * and created first, through recursive calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.GData.Client;
using Google.GData.Documents;
using GoogleDocuments = Google.GData.Documents;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace PelveTra
{
    public class DocsBackup
    {
        private UserProfile m_userProfile;

        /// <summary>
        /// Root of this account's docs backup, BackupPath\&lt;normalized account&gt;\docs. Every
        /// relative path read from the database is joined onto it with a backslash, and an empty
        /// path stands for this folder itself.
        /// </summary>
        private string m_docsBackupFolder;

        /// <summary>
        /// Holds the local name, type and status of each entry for each parent. The methods here
        /// ask it for the local paths of an entry, of a relation, or of an entry's parents.
        /// </summary>
        private SqliteDBForDocs m_sqliteDB;

        private DocsAPI m_docsAPI;

        public DocsBackup(UserProfile up)
        {
            m_userProfile = up;
            m_docsBackupFolder = GlobalVars.BackupPath + "\\" + HelperUtilities.GetNormalizedFileName(up.account) + "\\docs";
            m_sqliteDB = new SqliteDBForDocs(up.account);

            m_docsAPI = new DocsAPI(up);
        }

        /// <summary>
        /// Runs one incremental pass. It first makes sure the backup folder, the database and the
        /// stamp file exist, then pages through the change feed until a page comes back empty or a
        /// fetch throws. backupForm may be null, and then no progress is sent to the UI.
        /// </summary>
        public void DoBackup(BackupForm backupForm)
        {
            //Create local cloud docs backup folder if not exist
            if (!Directory.Exists(m_docsBackupFolder))
            {
                Directory.CreateDirectory(m_docsBackupFolder);
            }

            //Create sqlite database if not exist
            m_sqliteDB.CreateSQLiteDBIfNotExist();

            ChangeStampManagement changeStampMgmt = new ChangeStampManagement(m_userProfile.account);
            changeStampMgmt.CreateFileIfNotExist();

            ChangesFeed feed = null;
            do
            {
                // Resumes after the last saved stamp. For example, with 1500 saved the next page
                // starts at 1501, and after a page whose last entry has stamp 1600 the next page
                // starts at 1601.
                int startChangeStamp = changeStampMgmt.GetLastChangeStamp() + 1;
                try
                {
                    if (backupForm != null)
                    {
                        BackupForm.SynContext.Send(backupForm.UpdateDocsProcessUI, "Retrieving file list ...");
                    }
                    feed = m_docsAPI.GetChangeEntries(startChangeStamp, 100);
                }
                catch (Exception e)
                {
                    string errorMsg = "     Error message:" + e.Message;
                    if (e.InnerException != null)
                    {
                        errorMsg = errorMsg + "    " + e.InnerException.Message;
                    }
                    GlobalVars.ErrorLogger.Error("Error happened during getting change entries." + errorMsg);

                    // A fetch error is logged and ends the pass. feed still holds the previous
                    // page here, so the break, not the while condition, is what stops the loop.
                    break;
                }

                foreach (ChangeEntry changeEntry in feed.Entries)
                {
                    // Stopping returns before this entry's stamp is saved, so the next run starts
                    // again from this entry.
                    if (GlobalVars.ShouldStop)
                    {
                        return;
                    }

                    // Trashed or removed entries are skipped, so no local copy is touched on this
                    // path, but their stamp is still saved below.
                    if (!DocsBackupUtility.IsEntryTrashed(changeEntry) && !DocsBackupUtility.IsEntryRemoved(changeEntry))
                    {
                        if (backupForm != null)
                        {
                            BackupForm.SynContext.Send(backupForm.UpdateDocsProcessUI, changeEntry.Title.Text);
                        }

                        // A failure on one entry is logged, followed by a 5-second pause, and the
                        // pass moves on. Its stamp is still saved, so later runs start after it.
                        try
                        {
                            BackupEntry(changeEntry);
                        }
                        catch(Exception e)
                        {
                            string errorMsg = "     Error message:" + e.Message;
                            if (e.InnerException != null)
                            {
                                errorMsg = errorMsg + "    " + e.InnerException.Message;
                            }
                            GlobalVars.ErrorLogger.Error("Failed on backup of Google Docs entry:  " + changeEntry.Title.Text + errorMsg);
                            Thread.Sleep(5000);
                        }
                    }

                    //Save the change stamp to the local file
                    changeStampMgmt.SaveLastChangeStamp(int.Parse(changeEntry.Changestamp));
                }
            }
            while (feed != null && feed.Entries.Count > 0);
        }

        /// <summary>
        /// Routes by IsFolder; both branches work from the entry's parent links.
        /// </summary>
        public void BackupEntry(ChangeEntry changeEntry)
        {
            if (changeEntry.IsFolder)
            {
                UpdateLocalFolder(changeEntry);
            }
            else
            {
                BackupFile(changeEntry);
            }
        }

        /// <summary>
        /// Applies a folder change in a fixed order: rename existing local copies to the current
        /// title, clear their hidden flag, add copies under any new parents, then delete copies
        /// under parents the folder no longer has. Renaming first means the copy step starts from
        /// the renamed paths. Removing last means a copy can still be taken from an old location
        /// before that location is deleted.
        /// </summary>
        public void UpdateLocalFolder(ChangeEntry folderEntry)
        {
            UpdateLocalFolderName(folderEntry);

            UnhideLocalFolders(folderEntry);

            CreateLocalFolders(folderEntry);

            RemoveLocalFolder(folderEntry);
        }

        /// <summary>
        /// For each database relation of the folder, it keeps the local name if that name is the
        /// normalized title with an optional numeric suffix. Otherwise it renames every local path
        /// of that relation and stores the final name.
        /// </summary>
        private void UpdateLocalFolderName(DocumentEntry folderEntry)
        {
            IList<DocsRelationEntity> relations = m_sqliteDB.GetEntryRelations(folderEntry.ResourceId);
            foreach (DocsRelationEntity relation in relations)
            {
                string localFileName = HelperUtilities.GetNormalizedFileName(folderEntry.Title.Text);
                // For title "Work", the names "Work" and "Work_3" match and are left alone, while
                // "Work old" or "Projects" lead to a rename. Regex.Escape keeps dots or brackets
                // in the title literal.
                string pattern = "^" + Regex.Escape(localFileName) + "(_\\d+){0,1}$"; //for example: /folder_name(_0) or /folder_name
                if (!Regex.IsMatch(relation.LocalName, pattern))
                {
                    IList<string> localPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(relation);
                    string newName = localFileName;
                    foreach (string path in localPaths)
                    {
                        string oldFullPath = m_docsBackupFolder + "\\" + path;
                        // newName is carried from one rename to the next. Once a clash gives
                        // "Work_1", later paths of the same relation are renamed starting from
                        // "Work_1" and may gain a further suffix.
                        newName = DocsBackupUtility.RenameFolder(oldFullPath, newName);
                    }

                    m_sqliteDB.RenameRelationLocalName(relation, newName);
                }
            }
        }

        /// <summary>
        /// For a live folder, it clears the Hidden attribute on each of its local directories that
        /// still exist and sets its database status to Normal. Trashed or removed folders are left
        /// unchanged.
        /// </summary>
        private void UnhideLocalFolders(ChangeEntry folderEntry)
        {
            if (!DocsBackupUtility.IsEntryTrashed(folderEntry) && !DocsBackupUtility.IsEntryRemoved(folderEntry))
            {
                IList<string> localPaths = m_sqliteDB.GetLocalPathsForOneEntry(folderEntry.ResourceId);
                foreach (string p in localPaths)
                {
                    string path = m_docsBackupFolder + "\\" + p;
                    DirectoryInfo dir = new DirectoryInfo(path);
                    if (dir.Exists)
                    {
                        // Only the Hidden bit is cleared; the AND with its complement keeps every
                        // other attribute.
                        dir.Attributes &= ~FileAttributes.Hidden;
                    }
                }

                m_sqliteDB.UpdateEntryStatus(folderEntry.ResourceId, DocStatus.Normal);
            }
        }

        /// <summary>
        /// Makes the folder exist locally under each of its remote parents. A parent that is the
        /// root, or already a recorded local parent, only needs a relation row if one is missing.
        /// Any other parent is fetched by id, given its own local folders by a recursive call, and
        /// then used. When the folder already existed locally, each new folder is filled with a
        /// copy of its first old local path, and otherwise new folders start empty.
        /// </summary>
        private void CreateLocalFolders(DocumentEntry folderEntry)
        {
            IList<string> docParentsResourceIds = DocsBackupUtility.GetParentsResourceIds(folderEntry);
            IList<string> localParentResourceIds = m_sqliteDB.GetLocalParentResourceIds(folderEntry.ResourceId);
            foreach (string id in docParentsResourceIds)
            {
                // The root needs no fetch, because CreateFoldersAndWriteDB reads its local paths
                // from the database like any other parent.
                if (id == "folder:root" || localParentResourceIds.Contains(id))
                {
                    if (!m_sqliteDB.IsRelationExistInDB(folderEntry.ResourceId, id))
                    {
                        if (m_sqliteDB.IsEntryExistInDB(folderEntry.ResourceId))
                        {
                            //This is a new parent of original folder
                            IList<string> localPaths = m_sqliteDB.GetLocalPathsForOneEntry(folderEntry.ResourceId);
                            // The old paths were read before this call creates new ones, so
                            // localPaths[0] is an existing copy and not a folder that was just
                            // created.
                            IList<string> localFolderPaths = CreateFoldersAndWriteDB(folderEntry, id);

                            //Copy is better than Move
                            foreach (string destPath in localFolderPaths)
                            {
                                if (localPaths.Count > 0)
                                {
                                    string sourcePath = m_docsBackupFolder + "\\" + localPaths[0];
                                    DocsBackupUtility.CopyFolder(sourcePath, destPath);
                                }
                            }
                        }
                        else
                        {
                            CreateFoldersAndWriteDB(folderEntry, id);
                        }
                    }
                }
                else
                {
                    if (m_sqliteDB.IsEntryExistInDB(folderEntry.ResourceId))
                    {
                        //This is a new parent of original folder
                        IList<string> localPaths = m_sqliteDB.GetLocalPathsForOneEntry(folderEntry.ResourceId);

                        DocumentEntry tempEntry = m_docsAPI.GetDocumentEntry(id);
                        if (tempEntry != null)
                        {
                            CreateLocalFolders(tempEntry);
                            IList<string> localFolderPaths = CreateFoldersAndWriteDB(folderEntry, id);

                            //Copy is better than Move
                            foreach (string destPath in localFolderPaths)
                            {
                                if (localPaths.Count > 0)
                                {
                                    string sourcePath = m_docsBackupFolder + "\\" + localPaths[0];
                                    DocsBackupUtility.CopyFolder(sourcePath, destPath);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A parent that cannot be fetched returns null and is skipped, leaving the
                        // folder without a local copy under it.
                        DocumentEntry tempEntry = m_docsAPI.GetDocumentEntry(id);
                        if (tempEntry != null)
                        {
                            CreateLocalFolders(tempEntry);
                            CreateFoldersAndWriteDB(folderEntry, id);
                        }
                    }
                }
            }
        }

        /*
         * Create folders in the local and update the DB
         * 
         * Note: One folder could have multi-parents and multi-local directories;
         *       So CreateFoldersAndWriteDB() will return all the created local directories.
         */
        private IList<string> CreateFoldersAndWriteDB(DocumentEntry folderEntry, string parentResourceId)
        {
            string folderPath;
            string folderName = HelperUtilities.GetNormalizedFileName(folderEntry.Title.Text);

            IList<string> localFolderPaths = new List<string>();

            // One directory is made for each local path of the parent, and an empty path puts the
            // folder straight under the backup folder. If the parent has no local paths, no
            // directory is made, but the row below is still inserted.
            IList<string> localParentsPaths = m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId);

            foreach (string path in localParentsPaths)
            {
                if (string.IsNullOrEmpty(path))
                {
                    folderPath = m_docsBackupFolder + "\\" + folderName;
                }
                else
                {
                    folderPath = m_docsBackupFolder + "\\" + path + "\\" + folderName;
                }

                if (!Directory.Exists(folderPath) && !File.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                else
                {
                    // On a clash with a file or a directory, it tries _1, _2 and so on and takes
                    // the first free name. For example, with "Reports" and "Reports_1" present,
                    // the folder becomes "Reports_2".
                    int symbol = 1;
                    while (Directory.Exists(folderPath + "_" + symbol.ToString()) || File.Exists(folderPath + "_" + symbol.ToString()))
                    {
                        symbol++;
                    }

                    folderPath = folderPath + "_" + symbol.ToString();
                    // folderName keeps the suffix, so later parent paths start from "Reports_2",
                    // and the database row stores the name used last.
                    folderName = folderName + "_" + symbol.ToString();

                    Directory.CreateDirectory(folderPath);
                }

                localFolderPaths.Add(folderPath);
            }

            m_sqliteDB.InsertEntryToDB(folderEntry.ResourceId, parentResourceId, folderName, DocType.Folder, DocStatus.Normal);

            return localFolderPaths;
        }

        /// <summary>
        /// Deletes local copies under parents the folder no longer has remotely. For each parent in
        /// the database that is missing from the entry's parent links, every local path of that
        /// relation is deleted with its contents, and then the relation row is removed.
        /// Directory.Delete throws if a path is already gone, and that leaves the row in place.
        /// </summary>
        private void RemoveLocalFolder(DocumentEntry folderEntry)
        {
            IList<string> docParentsResourceIds = DocsBackupUtility.GetParentsResourceIds(folderEntry);
            IList<string> localParentResourceIds = m_sqliteDB.GetLocalParentResourceIds(folderEntry.ResourceId);
            foreach (string id in localParentResourceIds)
            {
                if (!docParentsResourceIds.Contains(id))
                {
                    IList<string> oldLocalFolders = m_sqliteDB.GetAllLocalPathsForOneRelation(folderEntry.ResourceId, id);
                    foreach (string p in oldLocalFolders)
                    {
                        string path = m_docsBackupFolder + "\\" + p;
                        Directory.Delete(path, true);
                    }

                    m_sqliteDB.RemoveRelationEntry(folderEntry.ResourceId, id);
                }
            }
        }

        /// <summary>
        /// Brings one file up to date. It first deletes all existing local copies, then, for each
        /// remote parent, either downloads again into the paths already recorded for that relation
        /// or downloads fresh under the parent's local folders. A parent not yet known locally is
        /// fetched, created with CreateLocalFolders, and then used.
        /// </summary>
        public void BackupFile(DocumentEntry fileEntry)
        {
            //Delete the old local file if this file is an updated one
            DeleteOldLocalFiles(fileEntry);

            IList<string> parentResourceIds = DocsBackupUtility.GetParentsResourceIds(fileEntry);
            foreach (string parentId in parentResourceIds)
            {
                IList<string> localParentPaths = m_sqliteDB.GetLocalPathsForOneEntry(parentId);
                // A parent counts as present when it is the root or has at least one local path in
                // the database.
                if (parentId == "folder:root" || localParentPaths.Count > 0)
                {
                    IList<string> oldLocalPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(fileEntry.ResourceId, parentId);
                    if (oldLocalPaths.Count > 0)
                    {
                        UpdateLocalFile(fileEntry, parentId);
                    }
                    else
                    {
                        DownloadFileAndWriteDB(fileEntry, parentId);
                    }
                }
                else
                {
                    // As in CreateLocalFolders, a parent that cannot be fetched is skipped.
                    DocumentEntry parentEntry = m_docsAPI.GetDocumentEntry(parentId);
                    if (parentEntry != null)
                    {
                        CreateLocalFolders(parentEntry);
                        DownloadFileAndWriteDB(fileEntry, parentId);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every local copy of the entry that exists as a file, ignoring delete errors, and
        /// then drops the entry from the database. An entry with no recorded paths is left
        /// untouched.
        /// </summary>
        private void DeleteOldLocalFiles(DocumentEntry fileEntry)
        {
            IList<string> oldLocalPaths = m_sqliteDB.GetLocalPathsForOneEntry(fileEntry.ResourceId);
            if (oldLocalPaths.Count > 0)
            {
                foreach (string p in oldLocalPaths)
                {
                    string path = m_docsBackupFolder + "\\" + p;
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.Delete(m_docsBackupFolder + "\\" + p);
                        }
                        catch
                        {
                        }
                    }
                }

                m_sqliteDB.DeleteOneEntry(fileEntry.ResourceId);
            }
        }

        /// <summary>
        /// Downloads the file into each local folder of the parent and then inserts one database
        /// row for the file under that parent. Folders, scripts, invalid ids and entries without a
        /// content source return before any row is written.
        /// </summary>
        private void DownloadFileAndWriteDB(DocumentEntry fileEntry, string parentResourceId)
        {
            DocType docType = DocsBackupUtility.GetDocType(fileEntry.ResourceId);
            if (docType == DocType.Folder || docType == DocType.Script || docType == DocType.Invalid)
            {
                return;
            }

            if (fileEntry.Content.Src == null)
            {
                return;
            }

            string fileName = HelperUtilities.GetNormalizedFileName(fileEntry.Title.Text);
            // The export extension is added only when the title lacks it, so a document titled
            // "Notes" is saved as "Notes.doc", while "Notes.doc" is kept as it is.
            string extension = DocsBackupUtility.GetFileExtForGoogleFile(fileEntry);
            if (extension != null)
            {
                fileName = fileName + "." + extension;
            }

            IList<string> localParentsPaths = m_sqliteDB.GetLocalPathsForOneEntry(parentResourceId);

            foreach (string path in localParentsPaths)
            {
                string locaPath;
                if (string.IsNullOrEmpty(path))
                {
                    locaPath = m_docsBackupFolder;
                }
                else
                {
                    locaPath = m_docsBackupFolder + "\\" + path;
                }

                string localFullPath = locaPath + "\\" + fileName;

                // Paths of 260 characters or more, the Windows MAX_PATH limit, are not downloaded,
                // yet the database row below is still written for them.
                if (localFullPath.Length < 260)
                {
                    if (!File.Exists(localFullPath) && !Directory.Exists(localFullPath))
                    {
                        m_docsAPI.DownloadFile(fileEntry, localFullPath);
                    }
                    else
                    {
                        //check if the res_id of local file is null which means it should be empty and be overwritten; otherwise, we create a new file name for it
                        string resId = m_sqliteDB.GetResourceIdOfLocalFile(localFullPath, m_userProfile.account);
                        if (string.IsNullOrEmpty(resId))
                        {
                            if (System.IO.File.Exists(localFullPath))
                            {
                                System.IO.File.Delete(localFullPath);

                                m_docsAPI.DownloadFile(fileEntry, localFullPath);
                            }
                        }
                        else
                        {
                            // A clash with a tracked file adds a numeric suffix before the
                            // extension. For example, "Budget.xls" with "Budget_1.xls" present
                            // becomes "Budget_2.xls", and fileName keeps this suffix for the
                            // remaining parent paths and for the database row.
                            int symbol = 1;
                            string firstPart = HelperUtilities.GetFileNameWithoutExt(fileName);
                            string lastPart = System.IO.Path.GetExtension(fileName);

                            string newLocalFullPath = locaPath + "\\" + firstPart;
                            while (File.Exists(newLocalFullPath + "_" + symbol.ToString() + lastPart)
                                || Directory.Exists(newLocalFullPath + "_" + symbol.ToString() + lastPart))
                            {
                                symbol++;
                            }

                            localFullPath = newLocalFullPath + "_" + symbol.ToString() + lastPart;
                            fileName = firstPart + "_" + symbol.ToString() + lastPart;

                            m_docsAPI.DownloadFile(fileEntry, localFullPath);
                        }
                    }
                }
            }

            m_sqliteDB.InsertEntryToDB(fileEntry.ResourceId, parentResourceId, fileName, docType, DocStatus.Normal);
        }

        /// <summary>
        /// Downloads a fresh copy over every local path already recorded for this file under this
        /// parent. DownloadFile opens each path with FileMode.Create, so the old content is
        /// replaced.
        /// </summary>
        private void UpdateLocalFile(DocumentEntry fileEntry, string parentResourceId)
        {
            IList<string> oldLocalPaths = m_sqliteDB.GetAllLocalPathsForOneRelation(fileEntry.ResourceId, parentResourceId);
            foreach (string oldPath in oldLocalPaths)
            {
                string fullPath = m_docsBackupFolder + "\\" + oldPath;

                m_docsAPI.DownloadFile(fileEntry, fullPath);
            }
        }
    }
}
