/*
 * Stores mail metadata for one account in a SQLite file under the backup folder. A mails table is
 * keyed by uid and mailbox, and a mailbox table is keyed by the folder's full name with its path
 * name, uidvalidity, last uid and backup flag. CreateSQLiteDBIfNotExist must run first; every
 * other method opens its own connection to m_mailSqliteDBPath. InsertMailMsgToDB writes or
 * refreshes message rows in one transaction, GetMails, SearchMails and GetCountNumOfMails page
 * through and count them, and InsertMailBoxToDBIfNotExist registers a folder or refreshes its path
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Limilabs.Client;
using Limilabs.Client.IMAP;

namespace PelveTra
{
    public class SqliteDBForMailOld : SqliteDBForMailBase
    {

        /// <summary>
        /// The database path is built from BackupPath, then the account name normalized by
        /// GetNormalizedFileName, then _config and mail2.sdb. The file itself is not created here.
        /// </summary>
        public SqliteDBForMailOld(string userAccount)
        {
            m_userAccount = userAccount;

            string UserIdFolderName = HelperUtilities.GetNormalizedFileName(userAccount);
            m_mailSqliteDBPath = Path.Combine(Path.Combine(GlobalVars.BackupPath, UserIdFolderName), Path.Combine("_config", "mail2.sdb"));

        }

        public void CreateSQLiteDBIfNotExist()
        {
            // The schema is created only for a missing file; an existing file is used as it is.
            if (!File.Exists(m_mailSqliteDBPath))
            {
                SQLiteConnection.CreateFile(m_mailSqliteDBPath);
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
                {
                    conn.Open();
                    // The key (uid, mailbox) lets the same uid appear in several mailboxes. A
                    // repeat of the pair makes the insert in InsertMailMsgToDB fail, which sends
                    // it to the update path.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE mails (uid INTEGER NOT NULL,  sender TEXT, receivers TEXT, subject TEXT, date TEXT, mailbox TEXT NOT NULL, localpath TEXT, PRIMARY KEY (uid, mailbox))", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // mailbox_idx serves the per-mailbox filter in GetMails and
                    // GetCountNumOfMails; a second index on uid alone follows.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE INDEX mailbox_idx on mails(mailbox)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE INDEX uid_idx on mails(uid)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // One row per folder full name. isbackup defaults to 1, and
                    // InsertMailBoxToDBIfNotExist also sets it to 1 explicitly and starts
                    // uidvalidity and lastuid at 0.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE mailbox (fullname TEXT PRIMARY KEY,  pathname TEXT, uidvalidity INTEGER NOT NULL, lastuid INTEGER NOT NULL, isbackup INTEGER DEFAULT 1)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                }
            }

        }
       


        /// <summary>
        /// Writes the whole batch in one transaction with a single reused command. Each message is
        /// first tried as an insert. If that throws, for any reason, the same values are written as
        /// an update of the row with that uid and mailbox.
        /// </summary>
        public void InsertMailMsgToDB(List<MailMsgDBRecord> mailMsgList)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        string insertCommandText = "INSERT INTO mails(uid, sender, receivers, subject, date, mailbox, localpath) VALUES(@UID, @From, @To, @Subject, @Date, @Mailbox, @LocalPath)";
                        
                        foreach (MailMsgDBRecord mailMsg in mailMsgList)
                        {
                            // The text and parameters are reset for every message, because the
                            // catch below may have switched the command to the update statement
                            // and added more parameters.
                            cmd.CommandText = insertCommandText;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@UID", mailMsg.Uid);
                            cmd.Parameters.AddWithValue("@From", mailMsg.From);
                            cmd.Parameters.AddWithValue("@To", mailMsg.To);
                            cmd.Parameters.AddWithValue("@Subject", mailMsg.Subject);
                            cmd.Parameters.AddWithValue("@Date", mailMsg.Date);
                            cmd.Parameters.AddWithValue("@Mailbox", mailMsg.Mailbox);
                            cmd.Parameters.AddWithValue("@LocalPath", mailMsg.RelativeFilePath);
                            try
                            {
                                
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                // swallow exception when dealing with "uid/mailbox Already Exist"
                                cmd.CommandText = "UPDATE mails  SET sender=@From, receivers=@To, subject=@Subject, date=@Date, localpath=@LocalPath WHERE uid = @UID AND mailbox = @Mailbox ";
                                cmd.Parameters.AddWithValue("@From", mailMsg.From);
                                cmd.Parameters.AddWithValue("@To", mailMsg.To);
                                cmd.Parameters.AddWithValue("@Subject", mailMsg.Subject);
                                cmd.Parameters.AddWithValue("@Date", mailMsg.Date);
                                cmd.Parameters.AddWithValue("@LocalPath", mailMsg.RelativeFilePath);
                                cmd.Parameters.AddWithValue("@UID", mailMsg.Uid);
                                cmd.Parameters.AddWithValue("@Mailbox", mailMsg.Mailbox);
                                // A failed update is only logged, so the loop moves on and the
                                // rows already written are still committed below.
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex1)
                                {
                                    // if we do not succesfully save the metainformation in sqlite database, we just log the warning instead of throw excetpion 
                                    ExtensionMethods.LogWarn(GlobalVars.ErrorLogger, m_userAccount, "The mail message is backed up, but its meta information is not successfully stored in sqlite database.  Warning Message:" + ex1.Message);

                                }
                            }


                        }
                    }
                    // Nothing reaches the file until this commit; an exception that escapes the
                    // loop leaves the whole batch unwritten.
                    transaction.Commit();
                }
            }
           
        }


        public override IList<MailEntity> GetMails(string mailboxFullName, int startIdx, int count)
        {
            IList<MailEntity> result = new List<MailEntity>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM  mails  WHERE mailbox= @Mailbox  ORDER BY uid DESC  LIMIT @StartIdx, @Count ", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxFullName));
                    cmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));
                    cmd.Parameters.Add(new SQLiteParameter("@Count", count));
                    SQLiteDataReader reader;
                    // A query failure returns null rather than an empty list, so callers must
                    // handle both results.
                    try
                    {
                        reader = cmd.ExecuteReader();
                    }
                    catch
                    {
                        return null;
                    }

                    while (reader.Read())
                    {
                        MailEntity entity = new MailEntity();
                        entity.Uid = Convert.ToInt32(reader["uid"]);
                        entity.From = reader["sender"].ToString();
                        entity.To = reader["receivers"].ToString();
                        entity.Subject = reader["subject"].ToString();
                        entity.Date = reader["date"].ToString();                        
                        entity.LocalPath = reader["localpath"].ToString();

                        result.Add(entity);
                    }
                    reader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Searches every mailbox, so unlike GetMails each entity carries its Mailbox. The text is
        /// wrapped in '%' for a substring match on subject, sender or receivers. SQLite's LIKE
        /// ignores case for ASCII letters, and a '%' or '_' inside queryText acts as a wildcard.
        /// </summary>
        public override IList<MailEntity> SearchMails(string queryText, int startIdx, int count)
        {
            IList<MailEntity> result = new List<MailEntity>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM  mails  WHERE  (subject LIKE @QueryText  OR  sender LIKE @QueryText  OR   receivers LIKE @QueryText) ORDER BY uid  DESC  LIMIT  @StartIdx, @Count ", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@QueryText", "%" + queryText + "%"));
                    // Parameters bind by name, so their order here does not need to follow the
                    // SQL.
                    cmd.Parameters.Add(new SQLiteParameter("@Count", count));
                    cmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        MailEntity entity = new MailEntity();
                        entity.Uid = Convert.ToInt32(reader["uid"]);
                        entity.From = reader["sender"].ToString();
                        entity.To = reader["receivers"].ToString();
                        entity.Subject = reader["subject"].ToString();
                        entity.Date = reader["date"].ToString();
                        entity.Mailbox = reader["mailbox"].ToString();
                        entity.LocalPath = reader["localpath"].ToString();

                        result.Add(entity);
                    }
                    reader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the rows of one mailbox. When mailboxFullName is null or empty, it counts the
        /// fixed '[Gmail]/All Mail' mailbox instead. A non-empty queryText adds the same substring
        /// filter that SearchMails uses.
        /// </summary>
        public override int GetCountNumOfMails(string mailboxFullName, string queryText = null)
        {
            int count = 0;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                string query = string.Empty;
                if (string.IsNullOrEmpty(mailboxFullName))
                {
                    query = "SELECT count(*) FROM mails WHERE mailbox='[Gmail]/All Mail' ";
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        query = query + " AND  (subject LIKE @QueryText  OR  sender LIKE @QueryText  OR   receivers LIKE @QueryText)";
                    }
                }
                else
                {
                    query = "SELECT count(*) FROM mails  WHERE mailbox=@Mailbox";
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        query = query + " AND  (subject LIKE @QueryText  OR  sender LIKE @QueryText  OR   receivers LIKE @QueryText)";
                    }
                }

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxFullName));
                    // @QueryText is bound only when the filter was added to the query above, which
                    // keeps the placeholders and parameters in step.
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@QueryText", "%" + queryText + "%"));
                    }
                    count = Convert.ToInt32(cmd.ExecuteScalar());

                }
            }
            return count;
        }


        /// <summary>
        /// Registers a folder by its full name if it is not yet stored; for a known folder it may
        /// refresh the stored path name. The existence check and the insert or update run on one
        /// connection without a transaction.
        /// </summary>
        public override void InsertMailBoxToDBIfNotExist(FolderInfo mailboxFolder)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                bool isMailBoxExist = false;
                // check whether the mailbox exists 
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM mailbox WHERE fullname = @MAILBOXFULLNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFolder.Name);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        isMailBoxExist = true;
                    }
                }

                if (!isMailBoxExist)
                {
                    // insert the mailbox if the mailbox fullname is not found 
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO mailbox(fullname, pathname, uidvalidity, lastuid, isbackup) VALUES(@FULLNAME, @PATHNAME, @UIDVALIDITY, @LASTUID, @ISBACKUP)", conn))
                    {
                        cmd.Parameters.AddWithValue("@FULLNAME", mailboxFolder.Name);
                        cmd.Parameters.AddWithValue("@PATHNAME", MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder));
                        cmd.Parameters.AddWithValue("@UIDVALIDITY", 0);
                        cmd.Parameters.AddWithValue("@LASTUID", 0);
                        // A new folder starts with uidvalidity and lastuid at 0 and is marked for
                        // backup; a failed insert is logged, not thrown.
                        int isBackup = 1;
                        cmd.Parameters.AddWithValue("@ISBACKUP", isBackup);
                        
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            ExtensionMethods.LogWarn(GlobalVars.ErrorLogger, m_userAccount, "Mail record is not successfully saved in sqlite database.  Warning Message:" + ex.Message);                           
                        }
                    }
                }
                else
                {
                    // A known folder whose name starts with '[Gmail]' or contains no '/' is left
                    // unchanged; only nested folders have their path name checked.
                    if (mailboxFolder.Name.StartsWith("[Gmail]") || !mailboxFolder.Name.Contains("/"))
                    {
                        return;
                    }
                    else
                    {
                        string pathName =  GetPathNameFromFullName(mailboxFolder.Name);
                        // If the stored path name differs from the one normalized now, the path is
                        // rewritten and lastuid is set back to 0. For example, a folder
                        // 'Work/Reports' whose normalized path changed gets the new path and
                        // lastuid 0. An update failure is only logged.
                        if (pathName != MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder))
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE mailbox SET pathname=@PATHNAME, lastuid=@LASTUID WHERE fullname = @FULLNAME", conn))
                            {
                                cmd.Parameters.AddWithValue("@PATHNAME", MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder));
                                cmd.Parameters.AddWithValue("@LASTUID", 0);
                                cmd.Parameters.AddWithValue("@FULLNAME", mailboxFolder.Name);
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    ExtensionMethods.LogWarn(GlobalVars.ErrorLogger, m_userAccount, "Mail folder message is not succeessfully updated.  Warning Message:" + ex.Message);   
                                }
                            }
                        }
                    }
                }
            }
        }
        
    }
}
