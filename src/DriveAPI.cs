using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using PelveTra.Properties;
using File = Google.Apis.Drive.v3.Data.File;

namespace PelveTra
{
    /// <summary>
    /// Drive v3 calls of the backup side and the file fixers, made as one account through the
    /// service account (domain-wide delegation, full Drive scope).
    /// </summary>
    public class DriveAPI
    {
        // The file fields the backup reads; teamDriveId is the deprecated name TeamDriveBackup compares.
        private const string FILE_FIELDS = "id, name, mimeType, parents, ownedByMe, shared, trashed, owners(emailAddress), capabilities(canDownload), teamDriveId, driveId";
        private const string CHANGES_FIELDS = "nextPageToken, newStartPageToken, changes(fileId, removed, changeType, file(" + FILE_FIELDS + "))";

        private DriveService m_driveService;
        private string m_account;

        public DriveAPI(UserProfile up) : this(up.Account)
        {
        }

        public DriveAPI(string account)
        {
            m_account = account;

            X509Certificate2 certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Settings.Default.TokenServer)
            {
                Scopes = new[] { DriveService.Scope.Drive },
                User = account
            }.FromCertificate(certificate));

            m_driveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "PelveTra",
                BaseUri = Settings.Default.DriveBaseUri,
            });
        }

        /// <summary>
        /// The file's metadata ("root" names the My Drive root), or null on any failure.
        /// </summary>
        public File GetFileResource(string id)
        {
            try
            {
                FilesResource.GetRequest request = m_driveService.Files.Get(id);
                request.SupportsAllDrives = true;
                request.Fields = FILE_FIELDS;
                return request.Execute();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One page of the user's My Drive change log, shared-drive items left out. Token "1" is
        /// the start of the log. Throws with Google's message on failure.
        /// </summary>
        public ChangeList GetMyDriveChanges(string pageToken, int pageSize)
        {
            ChangesResource.ListRequest request = m_driveService.Changes.List(pageToken);
            request.PageSize = pageSize;
            request.IncludeItemsFromAllDrives = false;
            request.Fields = CHANGES_FIELDS;
            return request.Execute();
        }

        /// <summary>
        /// One page of a shared drive's change log. Throws with Google's message on failure.
        /// </summary>
        public ChangeList GetTeamDriveChanges(string driveId, string pageToken, int pageSize)
        {
            ChangesResource.ListRequest request = m_driveService.Changes.List(pageToken);
            request.DriveId = driveId;
            request.IncludeItemsFromAllDrives = true;
            request.SupportsAllDrives = true;
            request.PageSize = pageSize;
            request.Fields = CHANGES_FIELDS;
            return request.Execute();
        }

        /// <summary>
        /// Writes the file's content to localPath, replacing what is there: Google documents,
        /// spreadsheets, presentations and drawings are exported (docx, xlsx, pptx, jpeg), other
        /// files downloaded as stored. Throws on failure and leaves no partial file.
        /// </summary>
        public void DownloadFile(File f, string localPath)
        {
            string exportMimeType = GetExportMimeType(f.MimeType);
            IDownloadProgress progress;
            using (Stream output = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                if (exportMimeType != null)
                {
                    progress = m_driveService.Files.Export(f.Id, exportMimeType).DownloadWithStatus(output);
                }
                else
                {
                    FilesResource.GetRequest request = m_driveService.Files.Get(f.Id);
                    request.SupportsAllDrives = true;
                    progress = request.DownloadWithStatus(output);
                }
            }

            if (progress.Status != DownloadStatus.Completed)
            {
                System.IO.File.Delete(localPath);
                string msg = progress.Exception != null ? progress.Exception.Message : progress.Status.ToString();
                throw new Exception("Download of '" + f.Name + "' failed: " + msg, progress.Exception);
            }
        }

        /// <summary>
        /// Replaces a damaged local copy (the file fixers).
        /// </summary>
        public void downloadOrExportFileAgain(File f, string localPath)
        {
            DownloadFile(f, localPath);
        }

        private static string GetExportMimeType(string mimeType)
        {
            // The export format is the one whose extension the backup gives the file.
            string extension = DriveBackupUtility.GetExportExtension(mimeType);
            return extension == null ? null : HelperUtilities.GetMimeTypeFromFileName("." + extension);
        }
    }
}
