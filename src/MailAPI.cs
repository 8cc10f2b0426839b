/*
 * Backs up one Gmail account's mail over IMAP into .eml files under the account's backup folder,
 * and records each message in a SQLite store. Authenticate must run first: it gets an OAuth2 token
 * for a service account acting as the user and opens the shared IMAP client. Every other member
 * uses that client, and the export methods rebuild it through Authenticate when the session drops.
 * Each export method walks a selected folder in UID windows, starting after the last saved UID. It
 * passes each UID to downloadOneMessage, which throttles, fixes dates, picks a file path and saves
 * the file, and then it stores the window's records and resume point.
 */
using Google.Apis.Auth.OAuth2;
using Limilabs.Client.IMAP;
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZetaLongPaths;

namespace PelveTra
{
    /// <summary>
    /// One instance serves one account, and the IMAP client and the carried-over date below are
    /// shared by every folder it exports.
    /// </summary>
    public class MailAPI
    {
        private UserProfile m_userProfile;
        /// <summary>
        /// Null until Authenticate runs, and both export methods return at once while it is null.
        /// Authenticate replaces it with a new connection each time, which has no folder selected,
        /// so callers select the folder again after re-authenticating.
        /// </summary>
        private Imap m_imapClient;
        /// <summary>
        /// Root of this account's mail files: the backup path, then the normalized account name,
        /// then mail. downloadOneMessage strips this prefix to get the stored relative path, so it
        /// must match the prefix GetFullLocalPathOfMail builds from.
        /// </summary>
        private string m_mailBackupFolder;

        private DateTime m_currentMailDate; // In case mail message does not have Date field, we use the date in its prior message. Usually, only some old exchange mails have such problem.


        public MailAPI(UserProfile up)
        {
            m_userProfile = up;
            m_imapClient = null;
            m_mailBackupFolder = Path.Combine(Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account)), "mail");
            // MinValue marks that no message with a usable date has been seen yet, so a bad date
            // on the first message is left as it is.
            m_currentMailDate = DateTime.MinValue;
        }

        /// <summary>
        /// Returns true once the client is connected and logged in. On the first failure it waits,
        /// rebuilds the client and the token, and tries once more before logging and returning
        /// false.
        /// </summary>
        public bool Authenticate()
        {
            m_imapClient = new Imap();

            // The key in the P12 file signs the token request made below.
            X509Certificate2 cert = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential;
            // The User setting makes the token act as the account being backed up, so the IMAP
            // login below is as that user and not as the service account.
            var initializer = new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { "https://mail.google.com" },
                User = m_userProfile.Account
            };
            credential = new ServiceAccountCredential(initializer.FromCertificate(cert));
            // .Result blocks this thread until the token request finishes. A false result means no
            // token was issued and nothing has been connected yet, so nothing needs closing.
            if (!credential.RequestAccessTokenAsync(CancellationToken.None).Result)
            {
                // Failed on authentication
                return false;
            }

            // Authentication passed.
            try
            {
                // Connects over SSL to Gmail's IMAP server and logs in with the access token
                // instead of a password.
                m_imapClient.ConnectSSL("imap.gmail.com");
                m_imapClient.LoginOAUTH2(m_userProfile.Account, credential.Token.AccessToken);
            }
            catch (Exception)
            {
                // It's common that Gmail may fail with Exception 'Session expired, please login again.'.  So simply retry several time will solve the problem.
                Random rg = new Random();
                // Waits 15 seconds plus 1 to 1999 ms, and the random part keeps retries from
                // several accounts from landing together.
                int random_number = rg.Next(1, 2000);
                Thread.Sleep(15000 + random_number);
                try
                {
                    // The failed client is closed, disposed and replaced, and a fresh token is
                    // requested, so the retry reuses neither the old session nor the old token.
                    // Any exception in this block, including one from Close, goes to the catch
                    // below and ends with false.
                    m_imapClient.Close();
                    m_imapClient.Dispose();
                    m_imapClient = new Imap();
                    initializer = new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
                    {
                        Scopes = new[] { "https://mail.google.com" },
                        User = m_userProfile.Account
                    };
                    credential = new ServiceAccountCredential(initializer.FromCertificate(cert));
                    if (!credential.RequestAccessTokenAsync(CancellationToken.None).Result)
                    {
                        // Failed on authentication
                        return false;
                    }
                    m_imapClient.ConnectSSL("imap.gmail.com");
                    m_imapClient.LoginOAUTH2(m_userProfile.Account, credential.Token.AccessToken);
                }
                catch (Exception ex)
                {
                    // Only the second failure is logged; the first exception is swallowed.
                    ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Gmail Authentication failed. Error message: " + ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the account's folders minus those that can't be selected, so every folder
        /// returned can be passed to Select.
        /// </summary>
        public List<FolderInfo> GetAllFolders()
        {
            List<FolderInfo> folders = m_imapClient.GetFolders();
            // Remove all non-select IMAP folders.
            folders.RemoveAll(f => f.CanSelect == false);

            return folders;
        }

        /// <summary>
        /// Older export path: copies one folder's messages to disk and into the older SQLite store,
        /// resuming after the last UID saved for that folder. Records are written once per window
        /// of 500 UIDs.
        /// </summary>
        public void ExportMailsForOldUser(FolderInfo mailboxFolder, CancellationToken ct)
        {
            if (m_imapClient == null)
                return;

            if (mailboxFolder.CanSelect == false)
                return;

            ct.ThrowIfCancellationRequested();

            // Makes sure the store and this folder's entry exist before the folder's saved
            // UIDValidity and last UID are read.
            SqliteDBForMailOld mailDB = new SqliteDBForMailOld(m_userProfile.Account);
            mailDB.CreateSQLiteDBIfNotExist();
            mailDB.InsertMailBoxToDBIfNotExist(mailboxFolder);

            // Creates the folder's directory under the mail root; the per-month subfolders are
            // created later, message by message.
            CreateMailFolderIfNotExist(MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder));

            // Select makes this the current folder, which both the UID search and
            // CurrentFolder.UIDValidity below refer to.
            m_imapClient.Select(mailboxFolder);

            // Highest UID now in the folder, or 0 when it can't be read, in which case the loop
            // below doesn't run.
            int lastUid = GetLastUIDofMailbox();
            long dbUIDValidity = mailDB.GetUIDValidity(mailboxFolder.Name);

            int beginUID = mailDB.GetLastUID(mailboxFolder.Name) + 1;    // Checks the account's folder's backup status. Using begin_UID to record on how far current backup has progressed. begin_UID is the id of last backed-up message + 1.

            // Under IMAP, a changed UIDValidity means the server's UIDs for this folder no longer
            // match the saved ones. The export therefore restarts at UID 1 and stores the new
            // value.
            if (m_imapClient.CurrentFolder.UIDValidity != dbUIDValidity)
            {
                beginUID = 1;
                mailDB.SaveUIDValidity(mailboxFolder.Name, m_imapClient.CurrentFolder.UIDValidity);
            }

            // Windows are fixed UID ranges, not message counts. With beginUID 1201 and lastUid
            // 2500 the searches cover 1201-1700, 1701-2200 and 2201-2700, and each returns only
            // the UIDs that exist in its range, possibly none.
            int step = 500;
            for (long fromUID = beginUID; fromUID <= lastUid; fromUID += step)
            {
                List<MailMsgDBRecord> newMsgList = new List<MailMsgDBRecord>();
                List<long> uids = m_imapClient.Search().Where(Expression.UID(new Range(fromUID, fromUID + step - 1)));

                foreach (long uid in uids)
                {
                    // On cancellation, the messages already downloaded in this window are inserted
                    // and the UID before this one is saved as the resume point before the
                    // exception is thrown.
                    if (ct.IsCancellationRequested)
                    {
                        mailDB.InsertMailMsgToDB(newMsgList);
                        if (uids != null && uids.Count > 0)
                        {
                            // DefaultIfEmpty yields 0 when the current UID is the first in the
                            // window, so no resume point is saved then. For example, with uids
                            // 1201, 1205 and 1210 and cancellation at 1210, the saved UID is 1205.
                            long max_uid = uids.Take(uids.IndexOf(uid)).DefaultIfEmpty().Max();
                            if (max_uid > 0)
                            {
                                mailDB.SaveLastUID(mailboxFolder.Name, (int)max_uid);
                            }
                        }

                        ct.ThrowIfCancellationRequested();
                    }

                    MailMsgDBRecord mailMsg = null;
                    try
                    {
                        mailMsg = downloadOneMessage(uid, mailboxFolder);
                    }
                    catch (Exception ex)
                    {
                        // Session and network failures are recognized only by these message
                        // fragments. Any other exception is logged and its UID skipped.
                        if (ex.Message.Contains("Session expired, please login again") || ex.Message.Contains("Last network operation failed") || ex.Message.Contains("Tried to read a line"))
                        {
                            Random rg = new Random();
                            int random_number = rg.Next(1, 1000);

                            // Waits 2 seconds plus up to about 1 more before logging in again.
                            System.Threading.Thread.Sleep(2000 + random_number);
                            // If the new login fails, this folder's export ends at once. This
                            // window's records are not written, and the resume point stays at the
                            // last saved window.
                            if (Authenticate() == false)
                            {
                                return;
                            }
                            else
                            {
                                try
                                {
                                    // Authenticate built a new connection with no folder selected,
                                    // so the folder is selected again before the single retry.
                                    m_imapClient.Select(mailboxFolder);
                                    mailMsg = downloadOneMessage(uid, mailboxFolder);
                                }
                                catch (Exception)
                                {
                                    string exInfo1 = "     Error:" + ex.Message;
                                    if (ex.InnerException != null)
                                        exInfo1 += "    " + ex.InnerException.Message;

                                    // A failed retry is logged and the UID skipped. The next run
                                    // won't try it again, because the window's highest UID is
                                    // still saved below.
                                    ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Failed on exporting mail message:   " + DescribeMessage(mailMsg, uid, mailboxFolder) + exInfo1);

                                    continue;
                                }
                            }
                        }
                        else
                        {
                            string exInfo2 = "     Error:" + ex.Message;
                            if(ex.InnerException != null)
                                exInfo2 += "    " + ex.InnerException.Message;

                            ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Failed on exporting mail message:    " + DescribeMessage(mailMsg, uid, mailboxFolder) + exInfo2);

                            continue;
                        }
                    }

                    // Reached only after a download succeeded, either on the first try or on the
                    // retry.
                    newMsgList.Add(mailMsg);
                }

                mailDB.InsertMailMsgToDB(newMsgList);
                if (uids != null && uids.Count > 0)
                {
                    // The window's highest UID becomes the resume point even when some of its UIDs
                    // were skipped, so the next run starts after it.
                    long max_uid = uids.Max();
                    if (max_uid > 0)
                    {
                        mailDB.SaveLastUID(mailboxFolder.Name, (int)max_uid);
                    }
                }
            }

            
        }

        /// <summary>
        /// Fetches one message's raw MIME by UID, saves it as an .eml file and returns its database
        /// record, or null when no file path could be made. On the way it throttles large
        /// downloads, publishes this account's speed and replaces implausible dates with the
        /// previous message's date.
        /// </summary>
        private MailMsgDBRecord downloadOneMessage(long uid, FolderInfo mailboxFolder)
        {
            IMail mail = null;

            // Per-thread limit in bytes per second, used by the throttle below.
            uint local_speedLimit = GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD;


            // Get message size, to limit the download speed.

            Stopwatch streamDownloadTimeMonitor = new Stopwatch();
            // Timing covers the fetch, the parse and the size check. The stopwatch is stopped
            // before any throttling sleep, so the speed computed below leaves out the sleep.
            streamDownloadTimeMonitor.Start();
            byte[] msgBytes = m_imapClient.PeekMessageByUID(uid);   // Pick the Mime

            MailBuilder builder = new MailBuilder();
            mail = builder.CreateFromEml(msgBytes);

            long size = msgBytes.Length;
            if (size <= 0)
            {
                // This message matches none of the session-error fragments the callers check, so
                // an empty message is logged and skipped.
                throw new Exception("Mail message is empty!");
            }
            // Throttle the speed
            streamDownloadTimeMonitor.Stop();

            
            // Only messages over 100 KB are throttled, and only while SHOULD_THROTTLE_NOW is set.
            if (size > 100 * 1024 && GlobalVars.SHOULD_THROTTLE_NOW)
            {
                long time = streamDownloadTimeMonitor.ElapsedMilliseconds;
                if (time > 0)
                {
                    // Sleeps for the time the message should have taken at the limit, minus the
                    // time it did take. For example, 500,000 bytes at 100,000 B/s should take 5000
                    // ms, so a fetch done in 1200 ms sleeps 3800 ms. A fetch already slower than
                    // the limit gives a negative value and no sleep.
                    int sleepTime = (int)(size * 1000 / local_speedLimit - time);
                    if (sleepTime > 1)
                    {
                        Thread.Sleep(sleepTime);
                    }
                }
            }
            

            // Get the speed.
            long timeOnDownloadOneMail = streamDownloadTimeMonitor.ElapsedMilliseconds;
            // Bytes per millisecond times 8 is bits per millisecond, that is kilobits per second,
            // so 500,000 bytes in 1200 ms gives 3333. The value is stored under this account in
            // the shared table.
            uint instantSpeed = (uint)((float)size / timeOnDownloadOneMail * 8);
            GlobalVars.RunningUsersAndSpeed[m_userProfile.Account] = instantSpeed;
            

            // Setup the right time for the msg.
            if (IsDateParsingRight(mail) == false)
            {
                // When it happens a msg to have a unreason datetime, use prior mail message's time as its time.
                if (m_currentMailDate != DateTime.MinValue)     // On the very first msg, it's already problematic, so we cannot use last msg's time
                {
                    // Takes the date of the previous good message. With none yet, the bad date is
                    // kept, and if it is null the path and record below fall back to
                    // DateTime.MinValue.
                    mail.Date = m_currentMailDate;
                }
            }
            else // DateTime is reasonable.
            {
                // The cast holds because IsDateParsingRight returns true only for a non-null date.
                // The remembered date carries across folders, since the field lives as long as the
                // instance.
                m_currentMailDate = (DateTime)mail.Date;
            }


            // Get the local full path and save the corresponding mail message.
            string fullPath = GetFullLocalPathOfMail(mail, MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder));
            // A null path means the message was null or the mailbox name empty; nothing is saved
            // and null is returned.
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            // GetFullLocalPathOfMail returns an existing file's path only when that file holds the
            // same Message-ID or can't be parsed; otherwise it returns an unused name.
            mail.Save(fullPath);
            
            // Drops the mail root and its separator. For example, root B\a\mail and file
            // B\a\mail\Inbox\201503\(Bob) Hi.eml give Inbox\201503\(Bob) Hi.eml.
            string relativeFilePath = fullPath.Substring(m_mailBackupFolder.Length + 1);
            string fromValue = JoinAddresses(mail.From);
            string toValue = JoinAddresses(mail.To);

            string dateStr = string.Empty;
            if (mail.Date != null)
            {
                dateStr = ((DateTime)mail.Date).ToString("yyyy-MM-dd");
            }
            else
            {
                // A missing date is stored as 0001-01-01.
                dateStr = DateTime.MinValue.ToString("yyyy-MM-dd");
            }

            // return an object.
            MailMsgDBRecord mailmsg = new MailMsgDBRecord
            {
                MessageId = mail.MessageID,
                Uid = (int)uid,
                From = fromValue,
                To = toValue,
                Subject = mail.Subject,
                Date = dateStr,
                Mailbox = mailboxFolder.Name,
                RelativeFilePath = relativeFilePath
            };
            return mailmsg;
            
        }

        



        /// <summary>
        /// Newer export path: copies one folder in windows of 100 UIDs, writing each window's
        /// records, labels and highest UID in one SaveMsgsAndLabelsToDB call. Messages read from
        /// All Mail get their Gmail labels, and those from any other folder get that folder's name
        /// as their only label.
        /// </summary>
        public void BackupMailMessagesV3(FolderInfo mailFolder, CommonFolders commonFolders, CancellationToken ct)
        {
            if (m_imapClient == null)
                return;

            ct.ThrowIfCancellationRequested();

            // The store isn't created here; DoBackup creates it and registers the folders before
            // calling this method.
            SqliteDBForMailNew mailDB = new SqliteDBForMailNew(m_userProfile.Account, commonFolders.AllMail);
  
            CreateMailFolderIfNotExist(MailBoxName.GetNormalizedPathNameForMailbox(mailFolder));

            m_imapClient.Select(mailFolder);

            int lastUid = GetLastUIDofMailbox();
            long dbUIDValidity = mailDB.GetUIDValidity(mailFolder.Name);

            int beginUID = mailDB.GetLastUID(mailFolder.Name) + 1;    // Checks the account's folder's backup status. Using begin_UID to record on how far current backup has progressed. begin_UID is the id of last backed-up message + 1.

            // Same UIDValidity rule as the older path: a changed value restarts this folder from
            // UID 1 and stores the new value.
            if (m_imapClient.CurrentFolder.UIDValidity != dbUIDValidity)
            {
                beginUID = 1;
                mailDB.SaveUIDValidity(mailFolder.Name, m_imapClient.CurrentFolder.UIDValidity);
            }
            
            // With beginUID 1 and lastUid 250, the searches cover 1-100, 101-200 and 201-300.
            int step = 100;
            for (long fromUID = beginUID; fromUID <= lastUid; fromUID += step)
            {
                List<MailMsgDBRecord> newMsgList = new List<MailMsgDBRecord>();
                List<MailMsgLabels> labelsOnMessagesList = new List<MailMsgLabels>();
                List<long> uids = null;
                
                try
                {
                    uids = m_imapClient.Search().Where(Expression.UID(new Range(fromUID, fromUID + step - 1)));
                }
                catch (Exception ex)
                {
                    // The search is retried once after a session or network failure. Any other
                    // error is rethrown and leaves DoBackup as well.
                    if (ex.Message.Contains("Last network operation failed") || ex.Message.Contains("Session expired"))
                    {
                        // Re-authentication and continue
                        Random rg = new Random();
                        System.Threading.Thread.Sleep(rg.Next(1000, 2000));
                        if (Authenticate() == false)
                        {
                            break;  // Already downloaded messages are still saved, the continue to next mailbox
                        }
                        m_imapClient.Select(mailFolder);  // Re-select the mailFolder -- To solve ex-'out-of-order continuation line' issue.
                        // If this second search throws, the exception leaves this method.
                        uids = m_imapClient.Search().Where(Expression.UID(new Range(fromUID, fromUID + step - 1)));
                    }
                    else
                    {
                        throw ex;
                    }
                }

                foreach (long uid in uids)
                {
                    // Cancellation here throws before this window is written, so it is fetched
                    // again next run. Files already saved are written back to the same paths,
                    // because their Message-IDs match.
                    ct.ThrowIfCancellationRequested();

                    MailMsgDBRecord mailMsg = null;
                    MailMsgLabels mailLabels = null;
                    try
                    {
                        mailMsg = downloadOneMessage(uid, mailFolder);
                        // The record is added before the labels are read, so a failure in
                        // GetMailFolders can leave it in the list. The retry path below checks for
                        // that.
                        newMsgList.Add(mailMsg);

                        // Get labels from Gmail's X-GM-LABELS. 
                        List<string> mailFolders = null;    // X-GM-LABELS of gmail message only works on 'AllMail' box. Only apply on 'AllMail'
                        // All Mail is matched by name, while Spam and Trash are compared with the
                        // folder objects held by CommonFolders.
                        if (commonFolders.AllMail != null && mailFolder.Name == commonFolders.AllMail.Name)
                        {
                            mailFolders = GetMailFolders(uid, commonFolders);   // For labels with different name but for common meaning
                        }
                        else if (mailFolder == commonFolders.Spam || mailFolder == commonFolders.Trash)
                        {
                            mailFolders = new List<string>();
                            mailFolders.Add(mailFolder.Name);
                        }
                        else// use its folder name as label
                        {
                            mailFolders = new List<string>();
                            mailFolders.Add(mailFolder.Name);
                        }

                        mailLabels = new MailMsgLabels
                        {
                            MessageId = mailMsg.MessageId,
                            Labels = mailFolders
                        };

                        labelsOnMessagesList.Add(mailLabels);

                        
                    }
                    catch (Exception ex)
                    {
                        // Same fragment matching as the search retry, with a shorter wait of 0.5
                        // to 1 second.
                        if (ex.Message.Contains("Last network operation failed") || ex.Message.Contains("Session expired"))
                        {
                            Random rg = new Random();
                            System.Threading.Thread.Sleep(rg.Next(500, 1000));
                            if (Authenticate() == false)
                            {
                                return;   // Already downloaded messages are still saved, then return.
                            }
                            else
                            {
                                try
                                {
                                    m_imapClient.Select(mailFolder);

                                    mailMsg = downloadOneMessage(uid, mailFolder);
                                    // The first attempt may already have added this record before
                                    // failing in the label step. It is added only if no record
                                    // with this Message-ID is in the window yet, and the same
                                    // check guards the labels below.
                                    if (newMsgList.FirstOrDefault(m => m.MessageId == mailMsg.MessageId) == null)
                                        newMsgList.Add(mailMsg);


                                    // Get labels from Gmail's X-GM-LABELS. 
                                    List<string> mailFolders = null;    // X-GM-LABELS of gmail message only works on 'AllMail' box. Only apply on 'AllMail'
                                    if (commonFolders.AllMail != null && mailFolder.Name == commonFolders.AllMail.Name)
                                    {
                                        mailFolders = GetMailFolders(uid, commonFolders);   // For labels with different name but for common meaning
                                    }
                                    else if (mailFolder == commonFolders.Spam || mailFolder == commonFolders.Trash)
                                    {
                                        mailFolders = new List<string>();
                                        mailFolders.Add(mailFolder.Name);
                                    }
                                    else// use its folder name as label
                                    {
                                        mailFolders = new List<string>();
                                        mailFolders.Add(mailFolder.Name);
                                    }

                                    mailLabels = new MailMsgLabels
                                    {
                                        MessageId = mailMsg.MessageId,
                                        Labels = mailFolders
                                    };

                                    if (labelsOnMessagesList.FirstOrDefault(l => l.MessageId == mailLabels.MessageId) == null)
                                        labelsOnMessagesList.Add(mailLabels);
                                }
                                catch (Exception ex2)
                                {
                                    string exInfo1 = "     Error message:" + ex2.Message;
                                    if (ex2.InnerException != null)
                                        exInfo1 += "    " + ex2.InnerException.Message;

                                    // mailMsg may still hold the record from the first attempt, so
                                    // the log can name a subject even though the retry failed.
                                    ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Error occurred on exporting mail message:" + DescribeMessage(mailMsg, uid, mailFolder) + exInfo1);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            string exInfo2 = "     Error message:" + ex.Message;
                            if (ex.InnerException != null)
                                exInfo2 += "    " + ex.InnerException.Message;

                            ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Failed on exporting mail message:" + DescribeMessage(mailMsg, uid, mailFolder) + exInfo2);

                            continue;
                        }
                    }
                }

                // An empty window passes 0 as its highest UID.
                long max_uid = 0;
                if (uids != null && uids.Count > 0)
                {
                    max_uid = uids.Max();
                }

                mailDB.SaveMsgsAndLabelsToDB(newMsgList, labelsOnMessagesList, max_uid, mailFolder.Name);
            }
        }

        

        /// <summary>
        /// Reads the message's X-GM-LABELS and maps Gmail's system labels to the matching folder
        /// names from commonFolders, so a label and a folder with the same meaning share one name.
        /// For example, labels \Inbox and Work, with the inbox folder named INBOX, give INBOX and
        /// Work. A system label whose folder is missing or unnamed is dropped, and any label
        /// without a case below is kept as it is.
        /// </summary>
        private List<string> GetMailFolders(long uid, CommonFolders commonFolders) // Gmail service
        {
            List<string> gmailBackupFolders = new List<string>();
           
            MessageInfo msgItem = m_imapClient.GetMessageInfoByUID(uid);       // Get GMail X-GM-LABELS
            List<string>   gmailLabels = msgItem.GmailLabels;

            foreach (string label in gmailLabels)  // GMail X-GM-LABELS has format like:  "( \AllMail \Inbox \Muted )" 
            {
                string uniformedGmailLabel = null;
                switch (label)
                {
                    // Unify Gmail's common label to be same as folder name for future restoring. 
                    // NOT processing '\starred' '&ZeVnLIqe-' '&U,BTFw-' -- which need to be processed using other ways instead of as labels.
                    case "\\Inbox":
                        {
                            if(commonFolders.Inbox == null || string.IsNullOrEmpty(commonFolders.Inbox.Name) )
                            {
                                // This continue applies to the foreach and moves on to the next
                                // label, so this one is left out of the result.
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Inbox.Name;     // 'Inbox'
                            break;
                        }
                    case "\\Archive":
                        {
                            if (commonFolders.Archive == null || string.IsNullOrEmpty(commonFolders.Archive.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Archive.Name;     // 'Archive'
                            break;
                        }
                    case "\\Drafts":
                        {
                            if (commonFolders.Drafts == null || string.IsNullOrEmpty(commonFolders.Drafts.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Drafts.Name;
                            break;
                        }              // 'Drafts'
                    case "\\Flagged":
                        {
                            if (commonFolders.Flagged == null || string.IsNullOrEmpty(commonFolders.Flagged.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Flagged.Name;     // 'Flagged'
                            break;
                        }
                    case "\\Important":
                        {
                            if (commonFolders.Important == null || string.IsNullOrEmpty(commonFolders.Important.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Important.Name;     // 'Important'
                            break;
                        }
                    case "\\Sent":
                        {
                            if (commonFolders.Sent == null || string.IsNullOrEmpty(commonFolders.Sent.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Sent.Name;     // 'Sentmail'
                            break;
                        }
                    case "\\Spam":
                        { 
                            if (commonFolders.Spam == null || string.IsNullOrEmpty(commonFolders.Spam.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Spam.Name;     // 'Junk'
                            break;
                        }
                    case "\\Trash":
                        {
                            if (commonFolders.Trash == null || string.IsNullOrEmpty(commonFolders.Trash.Name))
                            {
                                continue;
                            }
                            uniformedGmailLabel = commonFolders.Trash.Name;     // 'Deleted'
                            break;
                        }

                    default:
                        // A lot of user defined labels and some attributes.
                        uniformedGmailLabel = label;
                        break;
                }

                gmailBackupFolders.Add(uniformedGmailLabel);
            }
            
            return gmailBackupFolders;
        }

        /// <summary>
        /// Used for the From list: each mailbox is written as Name &lt;Address&gt;, and the entries
        /// are joined by commas with no space. An empty name leaves a leading space before
        /// &lt;Address&gt;.
        /// </summary>
        private string JoinAddresses(IList<MailBox> mailboxes)
        {
            return string.Join(",", new List<MailBox>(mailboxes).ConvertAll(m => string.Format("{0} <{1}>", m.Name, m.Address)).ToArray());
        }

        /// <summary>
        /// Used for the To list, which may hold groups. A group is written as its name, a colon,
        /// its members joined recursively, and ";, ", and a single mailbox as Name &lt;Address&gt;.
        /// Every entry ends with ", ", so a non-empty result ends with that separator.
        /// </summary>
        private string JoinAddresses(IList<MailAddress> addresses)
        {
            StringBuilder all = new StringBuilder();
            foreach (MailAddress a in addresses)
            {
                var group = a as MailGroup;
                if (group != null)
                    all.AppendFormat("{0}: {1};, ", group.Name, JoinAddresses(group.Addresses));

                var box = a as MailBox;
                if (box != null)
                    all.AppendFormat("{0} <{1}>, ", box.Name, box.Address);
            }
            return all.ToString();
        }

        /// <summary>
        /// Names a message in the error log: its subject once downloaded, else its UID and folder.
        /// </summary>
        private static string DescribeMessage(MailMsgDBRecord mailMsg, long uid, FolderInfo folder)
        {
            return mailMsg != null ? mailMsg.Subject : "UID " + uid + " in " + folder.Name;
        }

        /// <summary>
        /// Uses the standard Directory API, while the per-month subfolders inside are created
        /// through the long-path library in GetFullLocalPathOfMail.
        /// </summary>
        public void CreateMailFolderIfNotExist(string mailboxPathName)
        {
            string folderStr = Path.Combine(m_mailBackupFolder, mailboxPathName);

            if (!Directory.Exists(folderStr))
            {
                Directory.CreateDirectory(folderStr);
            }
        }

        /// <summary>
        /// Builds root\mailbox\yyyyMM\(sender) subject.eml, or (To_recipient) instead of the sender
        /// for the sent mailbox, and creates the month directory. If a file holding a different
        /// message already has that name, it picks the first free _n name. Returns null for a null
        /// message or an empty mailbox name.
        /// </summary>
        private string GetFullLocalPathOfMail(IMail msg, string mailboxPathName)
        {
            if (msg == null || string.IsNullOrEmpty(mailboxPathName))
            {
                return null;
            }

            string fileNameOfMail = HelperUtilities.GetNormalizedFileName(msg.Subject);
            // The subject part is capped at 90 characters.
            if (fileNameOfMail.Length > 90)
                fileNameOfMail = fileNameOfMail.Substring(0, 90);

            string dateStr = string.Empty;
            if (msg.Date != null)
            {
                dateStr = ((DateTime)msg.Date).ToString("yyyyMM");
            }
            else
            {
                // Undated messages go into folder 000101.
                dateStr = DateTime.MinValue.ToString("yyyyMM");
            }

            string locationStr = Path.Combine(m_mailBackupFolder, mailboxPathName, dateStr) + Path.DirectorySeparatorChar;

            // For a directory path of 126 to 229 characters, the subject part is cut so the two
            // together stay within 230. A 200-character directory leaves 30 characters before the
            // sender prefix and .eml are added. Outside that range only the 90-character cap
            // applies.
            if (locationStr.Length > 125 && locationStr.Length < 230)  // Folder path is longer than 125 and shorter than 230, trim the file name.
            {
                int trim_length = 230 - locationStr.Length;
                if(fileNameOfMail.Length > trim_length)
                    fileNameOfMail = fileNameOfMail.Substring(0, trim_length);
            }

            if (!ZlpIOHelper.DirectoryExists(locationStr))
            {
                ZlpDirectoryInfo di = new ZlpDirectoryInfo(locationStr);
                di.Create();
            }

            // Sent mail is named by its first recipient and everything else by its sender, both
            // cut to 26 characters by MailBackupUtility.
            if (mailboxPathName == RestoreMailBoxName.SENTMAIL)
            {
                string toAddr = MailBackupUtility.GetToNameOfMsg(msg);
                locationStr += "(To_" + toAddr + ") " + fileNameOfMail + ".eml";
            }
            else
            {
                string fromAddr = MailBackupUtility.GetFromNameOfMsg(msg);
                locationStr += "(" + fromAddr + ") " + fileNameOfMail + ".eml";
            }

            // Duplicating mail name at local disk! Rename one.
            if (ZlpIOHelper.FileExists(locationStr))
            {
                IMail mail = null;
                try
                {
                    // The existing file is parsed to compare Message-IDs, and a file that can't be
                    // parsed is reused and overwritten.
                    mail = new MailBuilder().CreateFromEmlFile(locationStr);
                }
                catch 
                {
                    // Local file is cropted!  Overwrite it with new mail!
                    return locationStr;
                }
                
                // The same Message-ID means this message was saved before, so the path is reused.
                // A different one gets the first free suffix, so if _1 is taken the result ends in
                // _2.eml.
                if (mail != null && mail.MessageID != msg.MessageID)
                {
                    int order = 1;
                    string strPre = HelperUtilities.GetFileNameWithoutExt(locationStr);
                    while (ZlpIOHelper.FileExists(strPre + "_" + order.ToString() +".eml"))
                    {
                        order++;
                    }
                    locationStr = strPre + "_" + order.ToString() + ".eml";
                }
            }

            return locationStr;
        }

        /// <summary>
        /// Searches for UIDs in 99999999:*. Since * stands for the highest UID in use and an IMAP
        /// range covers both ends in either order, the result is only the highest UID while every
        /// UID is below 99999999. Returns 0 when there is no response or no lines.
        /// </summary>
        private int GetLastUIDofMailbox()
        {
            ImapResponse res = m_imapClient.SendCommand("UID SEARCH UID 99999999:*");
            if (res == null)
            {
                return 0;
            }
            // MailKitClient     "* SEARCH 97095"
            // Limilabs          "BEGIN Command Response\r\n*: SEARCH 97095"

            int lastUID = 0;
            if (res.Lines.Count > 0)
            {
                string[] words = res.Lines[0].Split(' ');
                try
                {
                    // Parses the third space-separated token of the first line, so '* SEARCH
                    // 97095' gives 97095. A line without that token, as for an empty folder,
                    // throws and gives 0.
                    lastUID = Int32.Parse(words[2]);
                }
                catch
                {
                    lastUID = 0;
                }
            }

            return lastUID;
        }

        /// <summary>
        /// Returns false for a missing or MinValue date. A date more than 30 days past the local
        /// clock is checked against network time and rejected only if it is more than 2 days past
        /// that. If network time can't be read, the date is accepted.
        /// </summary>
        private bool IsDateParsingRight(IMail msg)
        {
            if (msg.Date == null)
            {
                return false;
            }

            if (msg.Date == DateTime.MinValue)
            {
                return false;
            }

            // For example, a message dated 40 days after the local clock triggers a network time
            // check. If network time agrees with the local clock, the date is rejected; if the
            // local clock was 40 days slow, the date is kept.
            if (msg.Date > DateTime.Now + TimeSpan.FromDays(30))
            {
                // Get online time.
                DateTime UTCTime = DateTime.MinValue;
                try
                {
                    UTCTime = HelperUtilities.GetNTPTime();
                }
                catch
                {
                    return true;
                }
                
                
                // If GetNTPTime returns MinValue, the check is skipped and the date accepted.
                if (UTCTime > DateTime.MinValue)
                {
                    if (msg.Date > UTCTime + TimeSpan.FromDays(2)) // Allow message to be 2 days earlier.
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
