/*
 * Keeps per-account mail backup metadata in a SQLite file: message rows, mailbox rows holding a
 * UID validity and a last UID, and links from messages to the mailboxes they carry. The abstract
 * base holds the database path and account name and handles mailbox bookkeeping and
 * pathname/fullname lookups, while the derived class creates the schema, stores message batches,
 * pages through, searches and counts messages, and registers mailboxes. Most methods open a
 * connection of their own from the stored path. The overload of SaveLastUID that takes a
 * connection lets a batch insert update the last UID inside the same transaction. The file must
 * first be created with CreateSQLiteDBIfNotExist, and a mailbox row must be inserted by
 * InsertMailBoxToDBIfNotExist before the UPDATE-based setters have a row to change. Query errors
 * are mostly swallowed and turned into 0, null or a silent return.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Base class for mail database manipulation.
    /// </summary>
    public abstract class SqliteDBForMailBase
    {
        /* `mails` table:
        ----------------------------
        | messageid(PK) |  uid     |
        -----------------|-----------
        |  messageid1   |  uid1    |
        |  messageid2   |  uid2    |
        -----------------|------------

             
        `mailbox` table:
        ---------------------------------------------------------------
        | fullname(PK) |  pathname |  uidvalidity  | lastuid          |
        ----------------|-----------------------------------------------|
        |  mailbox1    |  DirPath  |  uidvalidity1 |   last uid1      |
        ---------------------------------------------------------------|
        */

        protected string m_mailSqliteDBPath;
        /// <summary>
        /// Account name passed to the error logger with each logged failure; m_mailSqliteDBPath
        /// above must be set by the derived constructor before any method opens a connection.
        /// </summary>
        protected string m_userAccount;

        /// <summary>
        /// startIdx is a zero-based offset and count a page size, bound straight into SQLite's
        /// "LIMIT offset, count" clause in the derived implementation.
        /// </summary>
        public abstract IList<MailEntity> GetMails(string mailboxFullName, int startIdx, int count);
        public abstract IList<MailEntity> SearchMails(string queryText, int startIdx, int count);
        /// <summary>
        /// A null or empty queryText means no text filter; the derived class also treats a null or
        /// empty mailbox name as the whole mails table.
        /// </summary>
        public abstract int GetCountNumOfMails(string mailboxFullName, string queryText = null);
        public abstract void InsertMailBoxToDBIfNotExist(Limilabs.Client.IMAP.FolderInfo mailboxFolder);
        #region Public methods/function entries available to call from other classes

        /// <summary>
        /// Opens its own connection. An empty name or a UID of 0 or below is ignored, so this
        /// method can never reset a last UID to 0; only InsertMailBoxToDBIfNotExist writes 0.
        /// </summary>
        public void SaveLastUID(string mailboxFullName, int mailLastUID)
        {
            if (string.IsNullOrEmpty(mailboxFullName))
                return;

            if (mailLastUID <= 0)
                return;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                SaveLastUID(mailboxFullName, mailLastUID, conn);
            }
        }

        /// <summary>
        /// Runs on the caller's connection so the write can join the caller's transaction. If no
        /// mailbox row has this fullname, the UPDATE changes nothing and raises no error. Failures
        /// are logged rather than thrown to the caller.
        /// </summary>
        public void SaveLastUID(string mailboxFullName, int mailLastUID, SQLiteConnection conn)
        {
            if (string.IsNullOrEmpty(mailboxFullName))
                return;

            if (mailLastUID <= 0)
                return;

            if (conn == null)
                return;

            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE mailbox set  lastuid=@LASTUID WHERE fullname=@MAILBOXFULLNAME ", conn))
            {
                cmd.Parameters.AddWithValue("@LASTUID", mailLastUID);
                cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFullName);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    GlobalVars.ErrorLogger.LogError(m_userAccount, "LastUID update failed.  Error Message: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Returns 0 for an empty name, a missing row or any failure. With no row, ExecuteScalar
        /// yields null and Convert.ToInt32(null) gives 0. A NULL lastuid comes back as DBNull,
        /// which makes the conversion throw, so the catch also returns 0.
        /// </summary>
        public int GetLastUID(string mailboxFullName)
        {
            if (string.IsNullOrEmpty(mailboxFullName))
                return 0;

            Int32 lastUID = 0;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT lastuid FROM mailbox WHERE fullname=@MAILBOXFULLNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFullName);
                    try
                    {
                        lastUID = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                }
            }

            return lastUID;
        }

        /// <summary>
        /// Unlike SaveLastUID, any value is written, including 0 or a negative number. Only an
        /// empty mailbox name is rejected.
        /// </summary>
        public void SaveUIDValidity(string mailboxFullName, long uidValidity)
        {
            if (string.IsNullOrEmpty(mailboxFullName))
                return;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE mailbox set uidvalidity=@UIDVALIDITY WHERE fullname=@MAILBOXFULLNAME ", conn))
                {
                    cmd.Parameters.AddWithValue("@UIDVALIDITY", uidValidity);
                    cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFullName);

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        GlobalVars.ErrorLogger.LogError(m_userAccount, "UIDValidity update failed.  Error Message: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Read as long so that values above Int32.MaxValue fit. Returns 0 for a missing row, an
        /// empty name or a failure, which is the same value InsertMailBoxToDBIfNotExist stores for
        /// a new mailbox, so 0 cannot tell "never set" from "not found".
        /// </summary>
        public long GetUIDValidity(string mailboxFullName)
        {
            if (string.IsNullOrEmpty(mailboxFullName))
                return 0;

            long uidValidity = 0;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT uidvalidity FROM mailbox WHERE fullname=@MAILBOXFULLNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFullName);
                    try
                    {
                        uidValidity = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                }
            }

            return uidValidity;

        }


        /// <summary>
        /// Looks up the mailbox fullname stored for a local directory name. When no row matches,
        /// ExecuteScalar returns null, the ToString call throws, and the catch turns this into
        /// null. A failure to open the connection happens outside the try and propagates.
        /// </summary>
        public string GetFullNameFromPathName(string pathName)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT fullname FROM mailbox WHERE pathname=@PATHNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@PATHNAME", pathName);

                    try
                    {
                        return cmd.ExecuteScalar().ToString();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Static form of the same lookup for callers with no instance; it runs against whatever
        /// database file path is passed in.
        /// </summary>
        public static string GetFullNameFromPathName(string pathName, string mailDBPath)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + mailDBPath + "; Version=3", true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT fullname FROM mailbox WHERE pathname=@PATHNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@PATHNAME", pathName);

                    try
                    {
                        return cmd.ExecuteScalar().ToString();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of GetFullNameFromPathName, with the same null result for no match or a failed
        /// query. InsertMailBoxToDBIfNotExist calls it while its own connection is still open, so
        /// two connections to the file are open at once.
        /// </summary>
        public string GetPathNameFromFullName(string fullName)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT pathname FROM mailbox WHERE fullname=@FULLNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@FULLNAME", fullName);

                    try
                    {
                        return cmd.ExecuteScalar().ToString();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// Manipulation on mail database
    /// </summary>
    public class SqliteDBForMailNew : SqliteDBForMailBase
    {
        /// <summary>
        /// Folder whose listing and count read the whole mails table instead of joining through
        /// mailtofolder. When this is null, every mailbox name goes through the join.
        /// </summary>
        private Limilabs.Client.IMAP.FolderInfo m_allMailFolder;

        public SqliteDBForMailNew(string userAccount, Limilabs.Client.IMAP.FolderInfo allMailFolder)
        {
            m_userAccount = userAccount;
            m_allMailFolder = allMailFolder;
            // Resolves to BackupPath/<normalized account name>/_config/mail3.sdb.
            m_mailSqliteDBPath = Path.Combine(Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(userAccount)), Path.Combine("_config", "mail3.sdb"));
        }

        /// <summary>
        /// Checks only whether the file exists. If the file is present but its tables are missing,
        /// nothing is created. A new file gets three tables: mails keyed by messageid, mailbox
        /// keyed by fullname, and mailtofolder with no key, which can therefore hold repeated
        /// message/mailbox pairs.
        /// </summary>
        public void CreateSQLiteDBIfNotExist()
        {
            if (!File.Exists(m_mailSqliteDBPath))
            {
                SQLiteConnection.CreateFile(m_mailSqliteDBPath);
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(
                       "CREATE TABLE mails (messageid TEXT PRIMARY KEY, " +
                                                "uid INTEGER NOT NULL, " +
                                                "sender TEXT, " +
                                                "receivers TEXT, " +
                                                "subject TEXT, " +
                                                "date TEXT, " +
                                                "localpath TEXT )",
                       conn))
                    {
                        cmd.ExecuteNonQuery();
                    }


                    // uidvalidity is NOT NULL, which is why InsertMailBoxToDBIfNotExist always
                    // supplies 0 for it.
                    using (SQLiteCommand cmd = new SQLiteCommand(
                       "CREATE TABLE mailbox (fullname TEXT PRIMARY KEY,  " +
                                                 "pathname TEXT, " +
                                                 "uidvalidity INTEGER NOT NULL, " +
                                                 "lastuid INTEGER )",
                       conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // One row per message-to-mailbox label. A message in three folders has three
                    // rows here but one row in mails.
                    using (SQLiteCommand cmd = new SQLiteCommand(
                       "CREATE TABLE mailtofolder (messageid TEXT NOT NULL,  " +
                                                    "mailbox TEXT)",
                       conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }


        #region mail insertion

        /// <summary>
        /// Stores a whole fetched batch in one transaction, so message rows, folder links and the
        /// new last UID are committed together. An empty or null message list returns at once, and
        /// then neither labels nor lastUid are saved. Example: 3 messages with lastUid 120 for
        /// "INBOX" commit the 3 rows, their links, and lastuid=120 in a single commit.
        /// </summary>
        public void SaveMsgsAndLabelsToDB(List<MailMsgDBRecord> mailMsgList, List<MailMsgLabels> mailMsgLabelsList, long lastUid, string mailFolderFullName)
        {
            if (mailMsgList == null || mailMsgList.Count == 0)
                return;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                // One transaction gives one commit for the whole batch instead of one implicit
                // commit per INSERT.
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    foreach (MailMsgDBRecord mailMsg in mailMsgList)
                        InsertMailMsgToDB(mailMsg, conn);

                    foreach (MailMsgLabels mailMsgLabel in mailMsgLabelsList)
                        InsertMailToFolderRelationToDB(mailMsgLabel.MessageId, mailMsgLabel.Labels, conn);

                    // SaveLastUID repeats this check. The value is cast to int because the column
                    // is read back through GetLastUID as Int32.
                    if (lastUid > 0)
                        SaveLastUID(mailFolderFullName, (int)lastUid, conn);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// messageid is the primary key, so a message already stored, for example one met earlier
        /// in another folder, fails to insert. The exception is swallowed, so the first stored row
        /// is kept and the rest of the batch goes on.
        /// </summary>
        private void InsertMailMsgToDB(MailMsgDBRecord mailMsg, SQLiteConnection conn)
        {
            if (mailMsg == null)
                return;

            if (string.IsNullOrEmpty(mailMsg.MessageId))
                return;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO mails( messageid, uid, sender, receivers, subject, date, localpath) VALUES(@MessageID, @UID, @From, @To, @Subject, @Date, @LocalPath)";
                cmd.Parameters.AddWithValue("@MessageID", mailMsg.MessageId);
                cmd.Parameters.AddWithValue("@UID", mailMsg.Uid);
                cmd.Parameters.AddWithValue("@From", mailMsg.From);
                cmd.Parameters.AddWithValue("@To", mailMsg.To);
                cmd.Parameters.AddWithValue("@Subject", mailMsg.Subject);
                cmd.Parameters.AddWithValue("@Date", mailMsg.Date);
                cmd.Parameters.AddWithValue("@LocalPath", mailMsg.RelativeFilePath);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    return;
                }
            }

        }

        /// <summary>
        /// Adds one mailtofolder row per label for the message. A failing row is skipped so the
        /// remaining labels are still tried.
        /// </summary>
        private void InsertMailToFolderRelationToDB(string messageId, List<string> folders, SQLiteConnection conn)
        {
            if (folders == null || folders.Count == 0)
                return;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO mailtofolder(messageid, mailbox) VALUES(@MessageID,  @Mailbox)";
                foreach (string folder in folders)
                {
                    cmd.Parameters.AddWithValue("@MessageID", messageId);
                    cmd.Parameters.AddWithValue("@Mailbox", folder);

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }
        #endregion

        #region methods to retrive emails

        /// <summary>
        /// Returns newest messages first, ordered by uid descending. For the all-mail folder, every
        /// row in mails is listed and the requested name is echoed as the mailbox column; otherwise
        /// only messages linked to that mailbox are listed. Example: startIdx 20 and count 10
        /// return the 21st to 30th newest. Returns null if the query cannot run and an empty list
        /// if nothing matches, so callers must handle both.
        /// </summary>
        public override IList<MailEntity> GetMails(string mailboxFullName, int startIdx, int count)
        {
            IList<MailEntity> mailEntities = new List<MailEntity>();

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                string sql = null;

                // Exact, case-sensitive string comparison against the folder's Name.
                if (m_allMailFolder != null && mailboxFullName == m_allMailFolder.Name)
                {
                    sql = "SELECT mails.messageid as messageid, uid, sender, receivers, subject, date, localpath, @Mailbox as mailbox " +
                        "FROM  mails  " +
                        "ORDER BY mails.uid DESC  " +
                        "LIMIT @StartIdx, @Count ";
                }
                else
                {
                    sql = "SELECT mails.messageid as messageid, uid, sender, receivers, subject, date, localpath, mailtofolder.mailbox as mailbox " +
                        "FROM  mails INNER JOIN mailtofolder ON mails.messageid = mailtofolder.messageid  " +
                        "WHERE mailtofolder.mailbox= @Mailbox   " +
                        "ORDER BY mails.uid DESC  " +
                        "LIMIT @StartIdx, @Count ";
                }

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    // Bound in both branches; in the all-mail branch it only fills the selected
                    // mailbox column, which is not copied into MailEntity.
                    cmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxFullName));
                    cmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));
                    cmd.Parameters.Add(new SQLiteParameter("@Count", count));

                    SQLiteDataReader reader;
                    try
                    {
                        reader = cmd.ExecuteReader();
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                    using (reader)
                    {
                        while (reader.Read())
                        {
                            MailEntity entity = new MailEntity();
                            entity.MessageId = reader["messageid"].ToString();
                            entity.Uid = Convert.ToInt32(reader["uid"]);
                            entity.From = reader["sender"].ToString();
                            entity.To = reader["receivers"].ToString();
                            entity.Subject = reader["subject"].ToString();
                            entity.Date = reader["date"].ToString();
                            entity.LocalPath = reader["localpath"].ToString();
                            mailEntities.Add(entity);
                        }
                    }
                }
            }

            return mailEntities;
        }

        /// <summary>
        /// Substring search over subject, sender and receivers across all stored mail, not limited
        /// to any mailbox. A null query becomes an empty string, so the pattern is '%%' and matches
        /// every row whose searched columns are not NULL. Characters % and _ in the query act as
        /// LIKE wildcards. Errors are not caught here and reach the caller.
        /// </summary>
        public override IList<MailEntity> SearchMails(string queryText, int startIdx, int count)
        {
            IList<MailEntity> mailEntities = new List<MailEntity>();

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                string sql = "SELECT messageid, uid, sender, receivers, subject, date, localpath " +
                            " FROM  mails " +
                            " WHERE " +
                            " (subject LIKE '%' || @QueryText || '%'  OR " +
                            " sender LIKE '%' || @QueryText || '%'  OR " +
                            "  receivers LIKE '%' || @QueryText || '%') " +
                            "ORDER BY uid " +
                            " DESC  " +
                            "LIMIT  @StartIdx, @Count ";

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@QueryText", queryText ?? string.Empty));
                    cmd.Parameters.Add(new SQLiteParameter("@Count", count));
                    cmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            MailEntity entity = new MailEntity();
                            entity.MessageId = reader["messageid"].ToString();
                            entity.Uid = Convert.ToInt32(reader["uid"]);
                            entity.From = reader["sender"].ToString();
                            entity.To = reader["receivers"].ToString();
                            entity.Subject = reader["subject"].ToString();
                            entity.Date = reader["date"].ToString();
                            entity.LocalPath = reader["localpath"].ToString();
                            mailEntities.Add(entity);
                        }
                    }
                }
            }

            return mailEntities;
        }

        /// <summary>
        /// Counts rows for paging alongside GetMails and SearchMails. A null or empty mailbox name,
        /// or the all-mail folder, counts the whole mails table; any other name counts through the
        /// mailtofolder join. The text filter is appended only when queryText is non-empty.
        /// </summary>
        public override int GetCountNumOfMails(string mailboxFullName, string queryText = null)
        {
            int count = 0;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();
                string sql = string.Empty;

                if (string.IsNullOrEmpty(mailboxFullName) || (m_allMailFolder != null && mailboxFullName == m_allMailFolder.Name))
                {
                    // "WHERE 1=1" lets the optional text filter be appended with a plain AND in
                    // either case.
                    sql = "SELECT count(*) FROM mails WHERE 1=1 ";
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        sql += (" AND  (subject LIKE '%' || @QueryText || '%'  OR " +
                            " sender LIKE '%' || @QueryText || '%'  OR " +
                            "  receivers LIKE '%' || @QueryText || '%')");
                    }
                }
                else
                {
                    sql = "SELECT count(*) " +
                     " FROM mails INNER JOIN mailtofolder on mails.messageid=mailtofolder.messageid " +
                     " WHERE mailtofolder.mailbox=@Mailbox ";
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        sql += (" AND  (subject LIKE '%' || @QueryText || '%'  OR " +
                            " sender LIKE '%' || @QueryText || '%'  OR " +
                            "  receivers LIKE '%' || @QueryText || '%')");
                    }
                }


                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxFullName));
                    cmd.Parameters.Add(new SQLiteParameter("@QueryText", queryText ?? string.Empty));
                    // count(*) always returns one row, so ExecuteScalar is never null here; query
                    // errors are not caught.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }


            return count;
        }

        #endregion

        #region mailbox
        /// <summary>
        /// insert the mail folder record if it doesn't exist.
        /// </summary>
        public override void InsertMailBoxToDBIfNotExist(Limilabs.Client.IMAP.FolderInfo mailboxFolder)
        {
            // Folders that cannot be selected are skipped. A new mailbox row starts with
            // uidvalidity 0 and lastuid 0. For an existing row whose name contains "/" and does
            // not start with "[Gmail]", the pathname is recomputed. If it differs from the stored
            // one, the pathname is replaced and lastuid goes back to 0, so GetLastUID reports 0
            // for it again. Example: "Work/Projects" whose normalized path no longer matches the
            // stored one gets the new path and lastuid 0.
            if (!mailboxFolder.CanSelect)
                return;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3", true))
            {
                conn.Open();

                bool exists = false;

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM mailbox WHERE fullname = @MAILBOXFULLNAME", conn))
                {
                    cmd.Parameters.AddWithValue("@MAILBOXFULLNAME", mailboxFolder.Name);

                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                        exists = true;
                }

                if (!exists)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO mailbox(fullname, pathname, uidvalidity, lastuid ) VALUES(@FULLNAME, @PATHNAME, @UIDVALIDITY, @LASTUID )", conn))
                    {
                        cmd.Parameters.AddWithValue("@FULLNAME", mailboxFolder.Name);
                        cmd.Parameters.AddWithValue("@PATHNAME", MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder));
                        cmd.Parameters.AddWithValue("@UIDVALIDITY", 0);
                        cmd.Parameters.AddWithValue("@LASTUID", 0);

                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            GlobalVars.ErrorLogger.LogWarn(m_userAccount, "Mail record is not successfully saved in sqlite database.  Warning Message:" + ex.Message);
                        }
                    }

                    // A freshly inserted row skips the pathname comparison below.
                    return;
                }

                // only update `pathname` column for non-Gmail labels
                if (!mailboxFolder.Name.StartsWith("[Gmail]") && mailboxFolder.Name.Contains("/"))
                {
                    // If the stored lookup fails, it returns null, which never equals the computed
                    // path, so the UPDATE runs.
                    if (GetPathNameFromFullName(mailboxFolder.Name) != MailBoxName.GetNormalizedPathNameForMailbox(mailboxFolder))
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
                                GlobalVars.ErrorLogger.LogWarn(m_userAccount, "Mail folder message is not succeessfully updated.  Warning Message:" + ex.Message);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
