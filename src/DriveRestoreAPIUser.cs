/*
 * Restores into one user's My Drive by impersonating that account through a service-account
 * certificate. The constructor builds the Drive service, resolves the My Drive root id, sets the
 * local backup root under the account's normalized name and opens the metadata database. Each
 * restore run then goes into a new folder at the top level of My Drive.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using System;
using System.Security.Cryptography.X509Certificates;


namespace PelveTra
{
    public class DriveRestoreAPIUser : DriveRestoreAPIBase
    {
        string m_userAccount;
        string m_MyDriveRootId;

        public DriveRestoreAPIUser(string userAccount)
        {
            m_userAccount = userAccount;

            // 1. Create the drive API service
            X509Certificate2 certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential = new ServiceAccountCredential(
                new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, PelveTra.Properties.Settings.Default.TokenServer)
                {
                    Scopes = new[] { Google.Apis.Drive.v3.DriveService.Scope.Drive },
                    User = m_userAccount
                }.FromCertificate(certificate));

            m_driveService = new Google.Apis.Drive.v3.DriveService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = PelveTra.Properties.Settings.Default.DriveBaseUri,
                ApplicationName = "PelveTra"
            });

            // Get root folder
            Google.Apis.Drive.v3.Data.File driveRoot = GetFileResource("root");
            // GetFileResource needs m_driveService to be set already, and "root" is Drive's alias
            // for the My Drive root folder. On failure m_MyDriveRootId stays null and is still
            // passed to the database below.
            if (driveRoot != null)
            {
                m_MyDriveRootId = driveRoot.Id;
            }
            // 6. set datamember 
            string userFilesPath = HelperUtilities.GetNormalizedFileName(userAccount);
            // Local files mirror the drive under BackupPath, then the normalized account name,
            // then docs.
            m_driveRootFolder = System.IO.Path.Combine(System.IO.Path.Combine(GlobalVars.BackupPath, userFilesPath), "docs");

            m_sqliteDB = new SqliteDBForMyDrive(userAccount, m_MyDriveRootId);
        }

        public override Google.Apis.Drive.v3.Data.File GetOrCreateRestoreRoot()
        {
            string folderName = "PelveTraRestore" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // No parent is sent, so Drive creates the folder at the impersonated user's My Drive
            // root, and each call creates a new one.
            return CreateFolder(folderName, null);
        }
    }
}
