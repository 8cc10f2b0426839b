/*
 * Uploads a local backup tree back into Google Drive. A subclass sets up the Drive service, the
 * local backup root and the metadata database. Callers then create a restore root folder and pass
 * local paths to RestoreFolderToCloud or RestoreFileToCloud. Folders are recreated top-down
 * through CreateFolder, and each folder's files are uploaded before its subfolders are recursed
 * into. Each upload first tries to convert files the database marks as Google Docs, Sheets or
 * Slides back into those formats, and falls back to a plain upload on any failure. Failures are
 * logged and come back as false or null rather than as exceptions.
 */
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Upload;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ZetaLongPaths;

namespace PelveTra
{
    public abstract class DriveRestoreAPIBase
    {
        /// <summary>
        /// Set by the subclass constructor. Every request in this class goes through it, with the
        /// impersonated account's permissions.
        /// </summary>
        protected DriveService m_driveService;
        /// <summary>
        /// Consulted once per file to tell whether it was exported from a Google Docs type, which
        /// decides whether the upload asks for conversion.
        /// </summary>
        protected SqliteDBForDrive m_sqliteDB;
        /// <summary>
        /// Local directory that mirrors the drive. Paths passed to the restore methods must begin
        /// with it followed by one separator, so that the relative part can be cut off for progress
        /// messages.
        /// </summary>
        protected string m_driveRootFolder;

        protected DriveRestoreAPIBase()
        { }

        /// <summary>
        /// Fetches one file's metadata, limited to the listed fields, and searches shared drives
        /// too. Returns null for an empty id and for any failure, such as a missing file or a
        /// network error, so callers cannot tell these cases apart.
        /// </summary>
        public Google.Apis.Drive.v3.Data.File GetFileResource(string fileId)
        {
            if (string.IsNullOrEmpty(fileId))
            {
                return null;
            }

            try
            {
                FilesResource.GetRequest request = m_driveService.Files.Get(fileId);
                request.SupportsAllDrives = true;
                request.Fields = "id, name, mimeType, trashed, parents, shared, ownedByMe, md5Checksum, capabilities(canDownload), size, driveId";
                Google.Apis.Drive.v3.Data.File file = request.Execute();
                return file;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each subclass creates the top-level folder that a restore run writes into.
        /// </summary>
        public abstract Google.Apis.Drive.v3.Data.File GetOrCreateRestoreRoot();

        /// <summary>
        /// Restore folder to google drive folder.
        /// </summary>
        public bool RestoreFolderToCloud(string folderLocalPath, Google.Apis.Drive.v3.Data.File destFolder, BackgroundWorker bkWorker)
        {
            // 1.  check if folder path is empty
            if (string.IsNullOrEmpty(folderLocalPath))
            {
                return true;
            }

            // With root C:\r (4 characters) and path C:\r\a\b, Substring(5) gives a\b, the path
            // shown in the progress message.
            string relativeFolderPath = folderLocalPath.Substring(m_driveRootFolder.Length + 1);
            string progressMessage = "Creating folder:  " + relativeFolderPath + " ...";
            // The progress percent is always 0 here; only the message carries information.
            bkWorker.ReportProgress(0, progressMessage);

            // 3. Create a new folder on google drive
            string folderName = HelperUtilities.GetFolderNameFromPath(folderLocalPath);
            Google.Apis.Drive.v3.Data.File newCloudFolder = null;
            // CreateFolder logs its own request failures and returns null. In that case the
            // contents below are skipped and this method returns false.
            try
            {
                if (destFolder != null)
                {
                    // A null destFolder makes CreateFolder send no parent, so Drive places the
                    // folder at the impersonated user's My Drive root.
                    newCloudFolder = CreateFolder(folderName, destFolder.Id);
                }
                else
                {
                    newCloudFolder = CreateFolder(folderName, null);
                }
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Restore: Failed to create folder '" + folderName + "' on Google Drive.  Error Message: " + ex.Message);
                return false;
            }

            // restore files under current folder
            bool isSucceed = newCloudFolder != null;
            if (newCloudFolder != null)
            {
                ZlpDirectoryInfo localFolderInfo = new ZlpDirectoryInfo(folderLocalPath);

                // Files go before subfolders, all into the new cloud folder. One failed file does
                // not stop the rest, but makes this method return false.
                foreach (ZlpFileInfo fInfo in localFolderInfo.GetFiles())
                {
                    // The non-short-circuit &= still runs RestoreFileToCloud after an earlier
                    // failure, so every file is attempted.
                    isSucceed &= RestoreFileToCloud(fInfo.FullName, newCloudFolder, bkWorker);
                }

                // recursively copy sub folders
                foreach (ZlpDirectoryInfo subF in localFolderInfo.GetDirectories())
                {
                    // Recursion gives a depth-first copy, and each subfolder becomes a child of
                    // the folder just created.
                    isSucceed &= RestoreFolderToCloud(subF.FullName, newCloudFolder, bkWorker);
                }
            }

            return isSucceed;
        }

        public bool RestoreFileToCloud(string fileLocalPath, Google.Apis.Drive.v3.Data.File destFolder, BackgroundWorker bkWorker)
        {
            // Checked through the long-path helper, so paths beyond the usual Windows length limit
            // are still found.
            if (!ZlpIOHelper.FileExists(fileLocalPath))
            {
                GlobalVars.ErrorLogger.Error("Restoring file '" + fileLocalPath + "' does not exist in local file system.");
                return false;
            }

            // 1. show progress message
            string relativeFilePath = fileLocalPath.Substring(m_driveRootFolder.Length + 1);
            string progressMessage = "Restoring  " + relativeFilePath + " ...";
            bkWorker.ReportProgress(0, progressMessage);

            // 2. get file meta data info
            Google.Apis.Drive.v3.Data.File fileMetaData = new Google.Apis.Drive.v3.Data.File();
            fileMetaData.Name = System.IO.Path.GetFileName(fileLocalPath);
            // The type guessed from the extension also becomes the media content type passed to
            // Create below.
            fileMetaData.MimeType = HelperUtilities.GetMimeTypeFromFileName(fileLocalPath);
            if (destFolder != null)
            {
                fileMetaData.Parents = new List<string>();
                fileMetaData.Parents.Add(destFolder.Id);
            }

            // 3. create files on destination folder
            DocType docType = m_sqliteDB.GetDocsTypeOfLocalFile(fileLocalPath, m_driveRootFolder);

            // The document type is looked up before the file is opened. It decides whether the
            // upload asks Drive to convert.
            using (System.IO.Stream fileStream = new ZlpFileInfo(fileLocalPath).OpenRead())
            {
                // Body is this same metadata object. The MimeType changes below therefore alter
                // only the requested target type, while the stream keeps the extension-based
                // content type.
                FilesResource.CreateMediaUpload newFileUploadRequest = m_driveService.Files.Create(fileMetaData, fileStream, fileMetaData.MimeType);
                newFileUploadRequest.SupportsAllDrives = true;
                
                // If the downloaded file is a document, it must be uploaded with convert
                if (docType == DocType.Document)
                {
                    // A Google Docs MIME type on the metadata makes Drive convert the uploaded
                    // content into that native format.
                    newFileUploadRequest.Body.MimeType = "application/vnd.google-apps.document";
                }
                if (docType == DocType.Spreadsheet)
                {
                    newFileUploadRequest.Body.MimeType = "application/vnd.google-apps.spreadsheet";
                }
                if (docType == DocType.Presentation)
                {
                    newFileUploadRequest.Body.MimeType = "application/vnd.google-apps.presentation";
                }

                try
                {
                    // Upload reports a failed request in its result, not by throwing.
                    IUploadProgress progress = newFileUploadRequest.Upload();
                    if (progress.Status != UploadStatus.Completed)
                    {
                        // Rethrowing sends a failed upload into the same fallback as an exception
                        // thrown by Upload itself.
                        throw progress.Exception;
                    }
                }
                catch (System.Exception ex)
                {
                    // Retry the upload without conversion
                    bool uploadWithoutConvert = RestoreFileToCloudWithoutConvertNoLongPathSupport(fileLocalPath, destFolder);
                    // The fallback opens the file through System.IO without conversion. If it
                    // succeeds, the first error is dropped without being logged and the method
                    // returns true.
                    if (!uploadWithoutConvert)
                    {
                        string msg = "     Error message:" + ex.Message;
                        if (ex.InnerException != null)
                            msg += ("    " + ex.InnerException.Message);
                        GlobalVars.ErrorLogger.Error("Restoring file '" + fileLocalPath + "' failed.  " + msg);
                        return false;
                    }
                }
            }
            // True means that either the converting upload or the plain fallback completed.
            return true;
        }

        /// <summary>
        /// Plain upload with no conversion through System.IO. Every exception and failed upload
        /// becomes false, and logging is left to the caller.
        /// </summary>
        public bool RestoreFileToCloudWithoutConvertNoLongPathSupport(string fileLocalPath, Google.Apis.Drive.v3.Data.File destFolder)
        {
            // 1. get file meta data info
            Google.Apis.Drive.v3.Data.File fileMetaData = new Google.Apis.Drive.v3.Data.File();
            fileMetaData.Name = System.IO.Path.GetFileName(fileLocalPath);
            fileMetaData.MimeType = HelperUtilities.GetMimeTypeFromFileName(fileLocalPath);
            if (destFolder != null)
            {
                fileMetaData.Parents = new List<string>();
                fileMetaData.Parents.Add(destFolder.Id);
            }

            // 2. create files on destination folder without convert
            try
            {
                using (System.IO.Stream fileStream = System.IO.File.OpenRead(fileLocalPath))
                {
                    FilesResource.CreateMediaUpload newFileUploadRequest = m_driveService.Files.Create(fileMetaData, fileStream, fileMetaData.MimeType);
                    newFileUploadRequest.SupportsAllDrives = true;
                    // Only the Completed status counts as success; any other final status returns
                    // false.
                    if (newFileUploadRequest.Upload().Status != UploadStatus.Completed)
                    {
                        return false;
                    }
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }


        #region folder functions

        // create a folder on destination drive
        // the destination drive could be: 1. a user's My Drive;  2. A Team drive
        public Google.Apis.Drive.v3.Data.File CreateFolder(string folderName, string parentId)
        {
            // An empty name returns null without sending a request, and RestoreFolderToCloud
            // treats that as a failure.
            if (string.IsNullOrEmpty(folderName))
            {
                return null;
            }

            Google.Apis.Drive.v3.Data.File fileMetadata = new Google.Apis.Drive.v3.Data.File();
            fileMetadata.Name = folderName;
            fileMetadata.MimeType = "application/vnd.google-apps.folder";
            // parentId may be a folder id or a shared drive id. With SupportsAllDrives set, a
            // shared drive id places the folder at that drive's top level.
            if (!string.IsNullOrEmpty(parentId))
            {
                fileMetadata.Parents = new List<string>();
                fileMetadata.Parents.Add(parentId);
            }

            try
            {
                FilesResource.CreateRequest request = m_driveService.Files.Create(fileMetadata);
                request.SupportsAllDrives = true;
                Google.Apis.Drive.v3.Data.File file = request.Execute();

                return file;
            }
            catch (System.Exception ex)
            {
                // The failure is logged here, so callers only need to check for null.
                GlobalVars.ErrorLogger.Error("Drive Restore - Folder creation failed. Folder name: " + folderName + "  Error message: " + ex.Message);
                return null;
            }
        }


        #endregion
    }
}
