/*
 * Runs one account's mail backup: it creates the mail root, authenticates through MailAPI and then
 * takes one of two export paths. An account whose backup already has _config/mail2.sdb uses the
 * older export for every selectable folder. Otherwise the newer path creates the store keyed on
 * the All Mail folder, registers every folder in it, and backs up All Mail, then Spam and Trash.
 * When All Mail isn't selectable, a warning is logged and every selectable folder is backed up
 * instead.
 */
using Limilabs.Client.IMAP;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZetaLongPaths;

namespace PelveTra
{
    public class MailBackup
    {
        private UserProfile m_userProfile;
        /// <summary>
        /// Same root path that MailAPI builds for this account.
        /// </summary>
        private string m_mailBackupFolder;
        MailAPI m_mailAPI;

        /// <summary>
        /// Starts false and is only ever set to true, so an instance that has found the old store
        /// keeps using the old path.
        /// </summary>
        bool m_isOldUser;

        public MailBackup(UserProfile up)
        {
            m_userProfile = up;
            m_mailBackupFolder = Path.Combine(Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account)), "mail");
            m_mailAPI = new MailAPI(up);
        }


        public void DoBackup(CancellationToken ct)
        {
            if (!Directory.Exists(m_mailBackupFolder))
            {
                Directory.CreateDirectory(m_mailBackupFolder);
            }

            // A failed login returns here without exporting anything.
            if (m_mailAPI.Authenticate() == false)
            {
                return;
            }
            else
            {
                // Check old user or new user
                if (File.Exists(Path.Combine(Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(m_userProfile.Account)), Path.Combine("_config", "mail2.sdb"))))
                {
                    m_isOldUser = true;
                }

                if (m_isOldUser)
                {
                    List<FolderInfo> mailFolders = m_mailAPI.GetAllFolders();
                    foreach (FolderInfo f in mailFolders)
                    {
                        // Cancellation is checked between folders as well as inside each export.
                        ct.ThrowIfCancellationRequested();
                        if (f.CanSelect == true)
                        {
                            m_mailAPI.ExportMailsForOldUser(f, ct);
                        }
                    }
                }
                else // Using new mail downloading method.
                {
                    List<FolderInfo> mailFolders = m_mailAPI.GetAllFolders();
                    CommonFolders commonFolders = new CommonFolders(mailFolders);
                    
                    // Download AllMail messages first.
                    FolderInfo allMailfolder = commonFolders.AllMail;

                    // The store is created and filled with every folder before any export, because
                    // BackupMailMessagesV3 doesn't create it.
                    SqliteDBForMailNew mailDB = new SqliteDBForMailNew(m_userProfile.Account, allMailfolder);
                    mailDB.CreateSQLiteDBIfNotExist();

                    // Fill the 'mailboxes' table.
                    foreach (FolderInfo f in mailFolders)
                    {
                        
                        mailDB.InsertMailBoxToDBIfNotExist(f);   
                    }

                    // Gmail's All Mail doesn't include Spam or Trash, so those two are exported
                    // after it, each labeled with its own folder name.
                    if (allMailfolder != null && allMailfolder.CanSelect == true)
                    {
                        // Backup emailes and labels info from "AllMail" folder
                        m_mailAPI.BackupMailMessagesV3(allMailfolder, commonFolders, ct);
                        
                        // Backup email "Spam" and "Trash" folders
                        FolderInfo spam = commonFolders.Spam;
                        if (spam != null && spam.CanSelect == true)
                        {
                            m_mailAPI.BackupMailMessagesV3(spam, commonFolders, ct);
                        }

                        FolderInfo trash = commonFolders.Trash;
                        if (trash != null && trash.CanSelect == true)
                        {
                            m_mailAPI.BackupMailMessagesV3(trash, commonFolders, ct);
                        }
                    }
                    else  // User did not enable IMAP on 'AllMail' folder. Backup msgs on all folders. Mail msgs may be duplicated.
                    {
                        ExtensionMethods.LogWarn(GlobalVars.ErrorLogger, m_userProfile.Account, " 'All Mail' label is not IMAP enabled. Some mail messages may not be backed up. To make sure PelveTra can backup all Gmail messages, the user '" + m_userProfile.Account + "' should enable IMAP for 'All Mail' label in: GMail -> Settings -> Labels -> All Mail -> check 'Show in IMAP'. ");

                        // Each folder is exported under its own directory with its own name as
                        // label, so a message found in several folders is saved once per folder.
                        foreach (FolderInfo mailFolder in mailFolders)
                        {
                            if (mailFolder != null && mailFolder.CanSelect == true)
                            {
                                m_mailAPI.BackupMailMessagesV3(mailFolder, commonFolders, ct);
                            }
                        }
                    }
                }
            }


            
        }
    }
}
