/*
 * Uploads a user's locally backed-up documents back to Google Docs through the GData Documents
 * API. GetOrCreateRestoreRoot finds or creates a top-level restore folder that can serve as a
 * destination entry. RestoreFolderToCloud creates a matching cloud folder with CreateFolder,
 * uploads that folder's files with RestoreFileToCloud, then recurses depth-first into each
 * subfolder. RestoreFileToCloud looks up the file's stored resource id in the SQLite store to
 * decide whether the server should convert it, and falls back to RestoreFileToCloudWithoutConvert
 * when a converting upload throws. Folder queries and inserts go through one shared
 * DocumentsService signed with the app's consumer key and secret, while uploads build their own
 * two-legged OAuth authenticator per file.
 */
using System;
using Google.GData.Client;
using Google.GData.Client.ResumableUpload;
using Google.GData.Documents;
using Google.GData.Extensions;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace PelveTra
{
    public class DocsRestoreAPI
    {      
        private string m_userAccount;
        /// <summary>
        /// Per-account SQLite store consulted only for the resource id recorded when a file was
        /// backed up.
        /// </summary>
        private SqliteDBForDocs m_sqliteDB;
        /// <summary>
        /// Local root under which every path passed to the restore methods must lie, because
        /// progress messages cut this prefix plus one separator off the path.
        /// </summary>
        private string m_docsRootFolder;

        private GOAuthRequestFactory m_requestFactory;
        private DocumentsService m_docsService;

        /// <summary>
        /// Builds the shared OAuth request factory and Documents service, and derives the docs root
        /// as BackupPath\&lt;normalized account&gt;\docs, so it must match the layout the backup
        /// side writes.
        /// </summary>
        public DocsRestoreAPI(string userAccount)
        {
             m_userAccount = userAccount;

            m_requestFactory = new GOAuthRequestFactory("apps", "PelveTra");
            m_requestFactory.ConsumerKey = GlobalVars.AppsDomain;
            m_requestFactory.ConsumerSecret = GlobalVars.ConsumerSecret;
            m_docsService = new DocumentsService("PelveTra");
            m_docsService.RequestFactory = m_requestFactory;

            m_docsRootFolder = GlobalVars.BackupPath + @"\" + 
                HelperUtilities.GetNormalizedFileName(userAccount) + @"\docs";
            m_sqliteDB = new SqliteDBForDocs(userAccount);
        }

        public bool RestoreFolderToCloud(string folderLocalPath, DocumentEntry destEntry, BackgroundWorker bkWorker)
        {
            // An empty path is treated as nothing to restore and counts as success.
            if (string.IsNullOrEmpty(folderLocalPath)) return true;

            string folderClientPath = folderLocalPath.Substring(m_docsRootFolder.Length + 1);
            string progressMessage = "Creating folder:  " + folderClientPath + " ...";
            bkWorker.ReportProgress(0, progressMessage);

            string folderName = HelperUtilities.GetFolderNameFromPath(folderLocalPath);
            DocumentEntry newFolderEntry = null;
            // Without a destination entry the folder is created at the top level of the account's
            // Docs; any failure here aborts this branch and returns false.
            try
            {
                if (destEntry != null)
                {
                    newFolderEntry = CreateFolder(folderName, destEntry.ResourceId);
                }
                else
                {
                    newFolderEntry = CreateFolder(folderName, null);                    
                }
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Failed to create folder '" + folderName + "' on Google Docs.  Error Message: " + ex.Message);                             
                return false;
            }

            // CreateFolder returns null only for an empty folder name, in which case nothing below
            // is uploaded but true is still returned.
            if (newFolderEntry != null)
            {
                // Files go first, then subfolders recurse into the new cloud folder; child results
                // are not checked, so the return value reflects only this folder's creation.
                string[] fileNames = Directory.GetFiles(folderLocalPath);
                foreach (string fileName in fileNames)
                {
                    this.RestoreFileToCloud(fileName, newFolderEntry, bkWorker);
                }

                string[] subfolderPaths = Directory.GetDirectories(folderLocalPath);
                foreach (string subfolderPath in subfolderPaths)
                {
                    RestoreFolderToCloud(subfolderPath, newFolderEntry, bkWorker);
                }                            
            }

            return true;
        } //End RestoreFolderToCloud

        public bool RestoreFileToCloud(string fileLocalPath, DocumentEntry destEntry, BackgroundWorker bkWorker)
        {
            if (!File.Exists(fileLocalPath))
            {
                GlobalVars.ErrorLogger.Error("Restoring file '" + fileLocalPath + "' does not exist in local file system.");                             
                return false;
            }

            string fileClientPath = fileLocalPath.Substring(m_docsRootFolder.Length + 1);
            string progressMessage = "Restoring  " + fileClientPath + " ...";
            bkWorker.ReportProgress(0, progressMessage);

            DocumentEntry cloudDocEntry = new DocumentEntry();
            cloudDocEntry.Title.Text = Path.GetFileName(fileLocalPath);

            string contentType = HelperUtilities.GetMimeTypeFromFileName(fileLocalPath);
            cloudDocEntry.MediaSource = new MediaFileSource(fileLocalPath, contentType);


            //Decide to convert or not
            bool bConvert = false;
            // A recorded id with a native-format prefix means the file was exported from a Google
            // document, spreadsheet or presentation, so it is uploaded with conversion; a null,
            // empty or other id uploads as-is.
            string resourceId = m_sqliteDB.GetResourceIdOfLocalFile(fileLocalPath, m_userAccount);
            if (!string.IsNullOrEmpty(resourceId))
            {
                if (resourceId.StartsWith("document:"))
                {
                    bConvert = true;
                }
                else if (resourceId.StartsWith("spreadsheet:"))
                {
                    bConvert = true;
                }
                else if (resourceId.StartsWith("presentation:"))
                {
                    bConvert = true;
                }
            }

            string uploadLink;
            // Without a destination the upload session targets the account's top level; otherwise
            // the encoded resource id selects that folder's contents.
            if (destEntry == null)
            {
                uploadLink = "https://docs.google.com/feeds/upload/create-session/default/private/full"; 
            }
            else
            {
                uploadLink = "https://docs.google.com/feeds/upload/create-session/default/private/full" +
                    "/" + HelperUtilities.UrlEncode(destEntry.ResourceId) + @"/contents";
            }

            //Upload without conversion
            if (!bConvert)
            {
                uploadLink = uploadLink + "?convert=false";
            }


            Uri resumableEditUri = new Uri(uploadLink);
            AtomLink link = new AtomLink(resumableEditUri.AbsoluteUri);
            link.Rel = ResumableUploader.CreateMediaRelation;
            cloudDocEntry.Links.Add(link);
            cloudDocEntry.Service = m_docsService;

            // The account must contain '@'; otherwise IndexOf returns -1 and Substring throws
            // outside the try, so the exception reaches the caller.
            int indexAt = m_userAccount.IndexOf('@');
            string emailPart = m_userAccount.Substring(0, indexAt);

            // Two-legged OAuth acting as the account's local part within the apps domain, signed
            // with HMAC-SHA1.
            OAuth2LeggedAuthenticator auth = new OAuth2LeggedAuthenticator(
              "CubeBakcup", GlobalVars.AppsDomain, GlobalVars.ConsumerSecret, emailPart, GlobalVars.AppsDomain, "HMAC-SHA1");
            ResumableUploader uploader = new ResumableUploader();
            try
            {
                // The response is disposed at once; success here means only that Insert did not
                // throw.
                using (HttpWebResponse resp = uploader.Insert(auth, cloudDocEntry) as HttpWebResponse)
                { }
            }
            catch (Exception e)
            {
                // A failed converting upload is retried once without conversion, and the error is
                // logged and false returned only if no conversion was tried or that retry also
                // fails.
                if (!bConvert || !RestoreFileToCloudWithoutConvert(fileLocalPath, destEntry))
                {
                    string errMsg = "     Error message:" + e.Message;
                    if (e.InnerException != null)
                    {
                        errMsg = errMsg + "    " + e.InnerException.Message;
                    }
                    GlobalVars.ErrorLogger.Error("Restoring file '" + fileLocalPath + "' failed.  " + errMsg);
                    return false;
                }

            }

            return true;
        } //End RestoreFileToCloud


        /// <summary>
        /// Same upload as RestoreFileToCloud but always with convert=false; it does no logging or
        /// progress reporting and reports failure solely by returning false on any exception or an
        /// HTTP status of 400 or above.
        /// </summary>
        public bool RestoreFileToCloudWithoutConvert(string fileLocalPath, DocumentEntry destEntry)
        {
            DocumentEntry cloudDocEntry = new DocumentEntry();
            cloudDocEntry.Title.Text = Path.GetFileName(fileLocalPath);

            string contentType = HelperUtilities.GetMimeTypeFromFileName(fileLocalPath);
            cloudDocEntry.MediaSource = new MediaFileSource(fileLocalPath, contentType);

            string uploadLink;
            if (destEntry == null)
            {
                uploadLink = "https://docs.google.com/feeds/upload/create-session/default/private/full" + "?convert=false";
            }
            else
            {
                uploadLink = "https://docs.google.com/feeds/upload/create-session/default/private/full" +
                    "/" + HelperUtilities.UrlEncode(destEntry.ResourceId) + @"/contents" + "?convert=false";
            }

            Uri resumableEditUri = new Uri(uploadLink);
            AtomLink link = new AtomLink(resumableEditUri.AbsoluteUri);
            link.Rel = ResumableUploader.CreateMediaRelation;
            cloudDocEntry.Links.Add(link);
            cloudDocEntry.Service = m_docsService;

            int indexAt = m_userAccount.IndexOf('@');
            string emailPart = m_userAccount.Substring(0, indexAt);

            OAuth2LeggedAuthenticator auth = new OAuth2LeggedAuthenticator(
              "CubeBakcup", GlobalVars.AppsDomain, GlobalVars.ConsumerSecret, emailPart, GlobalVars.AppsDomain, "HMAC-SHA1");
            ResumableUploader uploader = new ResumableUploader();
            try
            {
                using (HttpWebResponse resp = uploader.Insert(auth, cloudDocEntry) as HttpWebResponse)
                {
                    // Status codes compare numerically, so any 4xx or 5xx response counts as
                    // failure.
                    if (resp.StatusCode >= System.Net.HttpStatusCode.BadRequest)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        } //End RestoreFileToCloudWithoutConvert

        /// <summary>
        /// Queries folders titled exactly PelveTraRestore with showroot=true so parent links reveal
        /// top-level placement; query exceptions propagate to the caller.
        /// </summary>
        public DocumentEntry GetOrCreateRestoreRoot()
        {
            FolderQuery query = new FolderQuery();
            query.Uri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(m_userAccount) + "/private/full/-/folder?showroot=true&xoauth_requestor_id=" + HelperUtilities.UrlEncode(m_userAccount));
            query.ShowFolders = true;
            query.Title = "PelveTraRestore";
            query.TitleExact = true;
            DocumentsFeed folderFeed = m_docsService.Query(query);
            

            //if restore folder deos not exist, create new one
            if (folderFeed.Entries.Count == 0)
            {
               return CreateFolder("PelveTraRestore", null);
            }

            //use the restore folder that sits directly under the root
            foreach (DocumentEntry entry in folderFeed.Entries)
            {
                // The first match whose parent link points at the root wins; a same-titled folder
                // nested elsewhere is ignored and a new top-level one is created below.
                foreach (AtomLink link in entry.ParentFolders)
                {
                    if (link.AbsoluteUri.Contains("private/full/folder%3Aroot"))
                    {
                        return entry;
                    }
                }
            }

            //Create a restore folder 
            return CreateFolder("PelveTraRestore", null); 

        }//End GetOrCreateRestoreRoot


        /// <summary>
        /// Inserts a folder entry either at the account's top level or inside the parent's contents
        /// feed; an empty name returns null, and Insert exceptions propagate to the caller.
        /// </summary>
        public DocumentEntry CreateFolder(string folderName, string parentResourceId)
        {
            if (string.IsNullOrEmpty(folderName)) return null;

            DocumentEntry resultingFolderEntry;
            DocumentEntry newEntry = new DocumentEntry();
            newEntry.IsFolder = true;
            newEntry.Title.Text = folderName;
            Uri destinationUri = null;
            if (string.IsNullOrEmpty(parentResourceId))
                destinationUri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(m_userAccount) + "/private/full/?xoauth_requestor_id=" + HelperUtilities.UrlEncode(m_userAccount));
            else
                destinationUri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(m_userAccount) + "/private/full/" + HelperUtilities.UrlEncode(parentResourceId) + "/contents?xoauth_requestor_id=" + HelperUtilities.UrlEncode(m_userAccount));
            resultingFolderEntry = m_docsService.Insert<DocumentEntry>(destinationUri, newEntry);

            return resultingFolderEntry;

        }//End CreateFolder

    }//End DocsRestoreAPI
}
