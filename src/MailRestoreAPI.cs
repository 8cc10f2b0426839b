using System;
using System.Collections.Generic;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using System.Security.Cryptography.X509Certificates;
using Limilabs.Mail;
using Limilabs.Client.IMAP;
using System.Linq;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Restores .eml files into a Gmail mailbox over IMAP. Authenticate must succeed first, because
    /// the IMAP client is null until then.
    /// </summary>
    public class MailRestoreAPI
    {
        private string m_userAccount;
        private Limilabs.Client.IMAP.Imap m_imapClient;

        public MailRestoreAPI(string userAccount)
        {
            m_userAccount = userAccount;
            m_imapClient = null;
        }

        /// <summary>
        /// Returns false if the token request or the login fails. A connection failure from
        /// ConnectSSL is not caught and propagates.
        /// </summary>
        public bool Authenticate()
        {
            // create imap client
            m_imapClient = new Limilabs.Client.IMAP.Imap();

            // create access token
            X509Certificate2 certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential = new ServiceAccountCredential(
                new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
                {
                    Scopes = new[] { "https://mail.google.com" },
                    User = m_userAccount
                }.FromCertificate(certificate));
            // .Result blocks until the token arrives. Task failures surface wrapped in an
            // AggregateException.
            bool success = credential.RequestAccessTokenAsync(CancellationToken.None).Result;
            if (!success)
            {
                return false;
            }

            // Connect to gmail imap server and login with access token
            m_imapClient.ConnectSSL("imap.gmail.com");
            try
            {
                m_imapClient.LoginOAUTH2(m_userAccount, credential.Token.AccessToken);
            }
            catch (System.Exception ex)
            {
                GlobalVars.ErrorLogger.LogError(m_userAccount, "Gmail Restore - Gmail Authentication failed. Error message: " + ex.Message);
                m_imapClient.Dispose();
                return false;
            }

            return true;
        }

        // Fetch all folders on gmail server, and filter out all invalid folders
        public List<FolderInfo> GetAllValidFolders()
        {
            // Folders that cannot be selected are dropped, because an upload goes into the
            // currently selected folder.
            List<FolderInfo> folders = m_imapClient.GetFolders();

            // Remove all Invalid folders, like allmail folder
            folders.RemoveAll(f => !f.CanSelect);

            return folders;
        }

        public void CreateBackupRestoreFolderIfNotExist(List<FolderInfo> allValidFolderList)
        {
            // SingleOrDefault throws if more than one folder has this exact name. The list passed
            // in is not refreshed after creation.
            FolderInfo backupRestoreFolder = allValidFolderList.SingleOrDefault(f => f.Name == "PelveTraRestore");
            if (backupRestoreFolder == null)
            {
                m_imapClient.CreateFolder("PelveTraRestore");
            }
        }

        // restore a mail on gmail cloud
        // localMailFilePath - local file path of eml file
        public bool RestoreMail(string localMailFilePath)
        {
            // Null or empty input returns false without logging.
            if (string.IsNullOrEmpty(localMailFilePath))
            {
                return false;
            }
            if (!File.Exists(localMailFilePath))
            {
                GlobalVars.ErrorLogger.LogError(m_userAccount, "Restoring mail failed on : " + localMailFilePath + "   Error message : file does not exist");
                return false;
            }

            // Step 1.  무슨폴더에 올려야 하는지 결정
            // 1.1 eml 파일로부터 mail 이 원래 들어있던 folder 폴더 추출
            string imMailBoxPathName = GetMailBoxPathNameFromFile(localMailFilePath);

            // 1.2 mail2.sdb 와 mail3.sdb 에서 원래 hierarchy foler name 와 full name을 돌리자.
            string imNormalizedName = HelperUtilities.GetNormalizedFileName(m_userAccount);
            string accMetaDataFolder = Path.Combine(Path.Combine(GlobalVars.BackupPath, imNormalizedName), "_config");

            // Check if mail2.sdb exist or not
            string mail2FilePath = Path.Combine(accMetaDataFolder, "mail2.sdb");
            string mail3FilePath = Path.Combine(accMetaDataFolder, "mail3.sdb");
            string sqlitePath = null;
            // mail2.sdb wins when both databases exist. With neither, the mail is not restored and
            // nothing is logged.
            if (File.Exists(mail2FilePath))
            {
                sqlitePath = mail2FilePath;
            }
            else if (File.Exists(mail3FilePath))
            {
                sqlitePath = mail3FilePath;
            }

            if (sqlitePath == null)
            {
                return false;
            }


            // Step 2.   select a destination folder on gmail server base on the mailbox name from mail2.sdb
            List<FolderInfo> allValidFolderList = GetAllValidFolders();

            // Step 2.1:  If sdb file has this mail folder, upload mail to that folder    
            CommonFolders cmFolder = new CommonFolders(allValidFolderList);
            // The folder list is fetched again for every mail restored.
            string imDestCloudFolderFullName = SqliteDBForMailBase.GetFullNameFromPathName(imMailBoxPathName, sqlitePath);
            // Spam and Trash are never used as destinations. Mail from them, or from an unknown
            // folder, goes to the restore folder.
            if (string.IsNullOrEmpty(imDestCloudFolderFullName)) // cannot find full name from hier path name. use the restore folder
            {
                CreateBackupRestoreFolderIfNotExist(allValidFolderList);
                m_imapClient.Select("PelveTraRestore");
            }
            else if (cmFolder.Spam != null && imDestCloudFolderFullName == cmFolder.Spam.Name) // Mail has been deleted from spam folder
            {
                CreateBackupRestoreFolderIfNotExist(allValidFolderList);
                m_imapClient.Select("PelveTraRestore");
            }
            else if (cmFolder.Trash != null && imDestCloudFolderFullName == cmFolder.Trash.Name)  // Mail has been deleted from trash folder
            {
                CreateBackupRestoreFolderIfNotExist(allValidFolderList);
                m_imapClient.Select("PelveTraRestore");
            }
            else   // Not spam and trash folder
            {
                try   // select this backup folder
                {
                    // Fallback order is original folder, then Inbox, then the restore folder. A
                    // failure of the last Select propagates out of RestoreMail.
                    m_imapClient.Select(imDestCloudFolderFullName);
                }
                catch (System.Exception)  // if failed to select, then use Inbox folder
                {
                    try
                    {
                        m_imapClient.Select("Inbox");
                    }
                    catch (System.Exception)  // if inbox folder could not be selected, use a temporary folder.  This occurs when UI Letters is set
                    {
                        CreateBackupRestoreFolderIfNotExist(allValidFolderList);
                        m_imapClient.Select("PelveTraRestore");
                    }
                }
            }

            // Step 3. try uploading mail to the destination folder
            long? newMailUid = null;
            try
            {
                MailBuilder builder = new MailBuilder();
                IMail mail = builder.CreateFromEmlFile(localMailFilePath);
                // UploadMessage appends to the selected folder, so the Select steps above must run
                // first.
                newMailUid = m_imapClient.UploadMessage(mail);
            }
            catch (System.Exception ex)
            {
                GlobalVars.ErrorLogger.LogError(m_userAccount, "Restoring mail failed on : " + localMailFilePath + "   Error message : " + ex.Message);
                return false;
            }

            // add label: PelveTraRestore
            if (newMailUid != null)
            {
                // X-GM-LABELS is Gmail's IMAP extension, and "+" adds the label without removing
                // existing ones. The server reply is not checked.
                m_imapClient.SendCommand("UID Store " + newMailUid + " +X-GM-LABELS (PelveTraRestore)");
            }

            return true;
        }

        #region private functions

        // example of IMAP fullname:  [Gmail]/All Mail
        private string GetMailBoxPathNameFromFile(string mailFilePath)
        {
            if (string.IsNullOrEmpty(mailFilePath))
            {
                return string.Empty;
            }

            // For mail file path like :    D:\backup\LocalData\user@example.com\mail\inbox\201810\(Sender) Subject.eml
            // Need to get inbox
            try
            {
                //transfer to forward slash;
                string imPathName = Directory.GetParent(Directory.GetParent(mailFilePath).FullName).FullName;
                // The prefix is BackupPath\<normalized account>\mail\ with a trailing separator.
                // Backslashes become "/" to match IMAP hierarchy names.
                string accMailFolder = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(m_userAccount), "mail") + Path.DirectorySeparatorChar;
                string trimPathName = imPathName.Substring(accMailFolder.Length).Replace(@"\", "/");
                return trimPathName;
            }
            catch (System.Exception)
            {
                // Any failure, including a path shorter than the prefix, yields an empty string.
                return string.Empty;
            }
        }

        #endregion
    }
}
