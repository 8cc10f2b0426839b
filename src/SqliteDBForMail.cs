/*
 * Keeps a per-account index of backed-up mail in a SQLite file, mapping each message's uid and
 * mailbox to its sender, receivers, subject, date and local file path. The only shared state is
 * the database path fixed in the constructor; each public method opens and disposes its own
 * connection to that path. CreateSQLiteDBIfNotExist has to run first, since the other methods
 * assume the mails table exists. InsertEntryToDB writes rows as an insert-or-update keyed by uid
 * and mailbox. GetMails and SearchMails return pages ordered newest uid first, and
 * GetCountNumOfMails counts matching rows so callers can work out how many pages there are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;

namespace PelveTra
{
    public class SqliteDBForMail
    {
        /// <summary>
        /// Full path of this account's mail.sdb file; it is set once in the constructor and used by
        /// every method.
        /// </summary>
        private string m_mailSqliteDBPath;

        public SqliteDBForMail(string userAccount)
        {
            // The path is BackupPath, then the normalized account name, then "_config", then
            // "mail.sdb". This constructor does not create that folder or the file.
            m_mailSqliteDBPath = Path.Combine(GlobalVars.BackupPath,
                HelperUtilities.GetNormalizedFileName(userAccount), "_config", "mail.sdb");

        }

        // create mail database file and table if not exist
        public void CreateSQLiteDBIfNotExist()
        {
            // Only the file's existence is checked, so an existing file that lacks the mails table
            // is left as it is and the CREATE statements do not run.
            if (!File.Exists(m_mailSqliteDBPath))
            {
                // CreateFile makes an empty database file, and the schema is then built on a new
                // connection to it.
                SQLiteConnection.CreateFile(m_mailSqliteDBPath);

                using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3"))
                {
                    cnn.Open();

                    //create "mails" table for mail database 
                    string createMailTableContent = "CREATE TABLE mails (uid INTEGER NOT NULL, "
                        + " sender TEXT, receivers TEXT, subject TEXT, date TEXT, mailbox TEXT NOT NULL, localpath TEXT, "
                        + " PRIMARY KEY (uid, mailbox))";  // create mail table

                    // The composite primary key (uid, mailbox) lets the same uid appear once per
                    // mailbox. For example, uid 5 in INBOX and uid 5 in Sent are two separate
                    // rows.
                    using (SQLiteCommand cmd = new SQLiteCommand(createMailTableContent, cnn))
                    {
                        cmd.ExecuteNonQuery();
                    }


                    // Create mailbox index
                    string createMailBoxIndex = "CREATE INDEX mailbox_idx on mails(mailbox)";

                    // Supports the mailbox equality filters used by the paging, search and count
                    // queries.
                    using (SQLiteCommand cmd = new SQLiteCommand(createMailBoxIndex, cnn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // create uid index
                    string createUidIndex = "CREATE INDEX uid_idx on mails(uid)";

                    // Supports the ORDER BY uid DESC used by both paging queries.
                    using (SQLiteCommand cmd = new SQLiteCommand(createUidIndex, cnn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        // insert a new mail entry to database
        public void InsertEntryToDB(int uid, string from, string to, string subject, string date, string mailbox, string localpath)
        {
            // The existence check and the following write run on one connection but with no
            // transaction around them.
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3"))
            {
                cnn.Open();

                bool fExist = false;
                // Counts rows with the same (uid, mailbox) key, and that count decides between an
                // insert and an update.
                string existCheck = @"SELECT count(*) FROM mails WHERE uid = @UID AND mailbox = @MAILBOX";

                using (SQLiteCommand cmd = new SQLiteCommand(existCheck, cnn))
                {
                    cmd.Parameters.AddWithValue("@UID", uid);
                    cmd.Parameters.AddWithValue("@MAILBOX", mailbox);

                    // The count comes back as an object, and Convert.ToInt32 turns it into an int
                    // before it is compared with zero.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        fExist = true;
                    }
                }

                // A new key inserts all seven columns.
                if (!fExist)
                {
                    // insert
                    string insertSQL = @"INSERT INTO mails(uid, sender, receivers, subject, date, mailbox, localpath)"
                        + " VALUES(@UID, @From, @To, @Subject, @Date, @Mailbox, @LocalPath)";

                    using (SQLiteCommand cmd = new SQLiteCommand(insertSQL, cnn))
                    {
                        cmd.Parameters.AddWithValue("@UID", uid);
                        cmd.Parameters.AddWithValue("@From", from);
                        cmd.Parameters.AddWithValue("@To", to);
                        cmd.Parameters.AddWithValue("@Subject", subject);
                        cmd.Parameters.AddWithValue("@Date", date);
                        cmd.Parameters.AddWithValue("@Mailbox", mailbox);
                        cmd.Parameters.AddWithValue("@LocalPath", localpath);

                        // Only the write itself is guarded. A failure while opening the connection
                        // or running the existence check still throws to the caller.
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A failed insert is logged as a warning and swallowed, so the caller
                            // cannot tell whether the row was saved.
                            GlobalVars.ErrorLogger.Warn("Mail record is not successfully saved in sqlite database.  Warning Message:"
                                + ex.Message);
                        }
                    }
                }
                else
                {
                    // update
                    string updateSQL = @"UPDATE mails " 
                        + " SET sender=@From, receivers=@To, subject=@Subject, date=@Date, localpath=@LocalPath"
                        + " WHERE uid = @UID AND mailbox = @Mailbox ";

                    // An existing row has all of its non-key columns overwritten; uid and mailbox
                    // appear only in the WHERE clause.
                    using (SQLiteCommand cmd = new SQLiteCommand(updateSQL, cnn))
                    {
                        cmd.Parameters.AddWithValue("@From", from);
                        cmd.Parameters.AddWithValue("@To", to);
                        cmd.Parameters.AddWithValue("@Subject", subject);
                        cmd.Parameters.AddWithValue("@Date", date);
                        cmd.Parameters.AddWithValue("@LocalPath", localpath);
                        cmd.Parameters.AddWithValue("@UID", uid);
                        cmd.Parameters.AddWithValue("@Mailbox", mailbox);

                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A failed update is also only logged, the same way as a failed
                            // insert.
                            GlobalVars.ErrorLogger.Warn("Mail record is not successfully updated in sqlite database.  Warning Message:"
                                + ex.Message);
                        }
                    }
                }
            }
        
        }

        // get mail entities
        public IList<MailEntity> GetMails(string mailboxName, int startIdx, int count)
        {
            IList<MailEntity> mailEntities = new List<MailEntity>();

            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3"))
            {
                cnn.Open();

                // SQLite reads LIMIT a, b as offset a, count b. For example, startIdx 20 with
                // count 10 returns the 21st to 30th newest mails in the mailbox.
                string selectSQL = "SELECT * FROM  mails "
                    + " WHERE mailbox= @Mailbox " + " ORDER BY uid DESC " + " LIMIT @StartIdx, @Count ";
                using (SQLiteCommand queryCmd = new SQLiteCommand(selectSQL, cnn))
                {
                    queryCmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxName));
                    queryCmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));
                    queryCmd.Parameters.Add(new SQLiteParameter("@Count", count));

                    SQLiteDataReader sqlReader;
                    try
                    {
                        // If ExecuteReader throws, the method returns null rather than an empty
                        // list, so callers have to handle both null and an empty result.
                        sqlReader = queryCmd.ExecuteReader();
                    }
                    catch
                    {
                        return null;
                    }

                    // Columns are read by name. A NULL text column becomes an empty string,
                    // because DBNull.ToString() returns "".
                    while (sqlReader.Read())
                    {
                        MailEntity entity = new MailEntity();

                        entity.Uid = Convert.ToInt32(sqlReader["uid"]);
                        entity.From = sqlReader["sender"].ToString();
                        entity.To = sqlReader["receivers"].ToString();
                        entity.Subject = sqlReader["subject"].ToString();
                        entity.Date = sqlReader["date"].ToString();
                        entity.Mailbox = sqlReader["mailbox"].ToString();
                        entity.LocalPath = sqlReader["localpath"].ToString();

                        mailEntities.Add(entity);
                    }

                    sqlReader.Close();
                }
            }

            return mailEntities;
        }

        // search mail entities
        public IList<MailEntity> SearchMails(string queryText, string mailbox, int startIdx, int count)
        {
            IList<MailEntity> mailEntities = new List<MailEntity>();

            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3"))
            {
                cnn.Open();

                string selectSQL = null;
                // A null or empty mailbox drops the mailbox filter, so the search covers every
                // mailbox.
                if (!String.IsNullOrEmpty(mailbox))
                {
                    selectSQL = "SELECT * FROM  mails "
                       + " WHERE mailbox= @Mailbox " + "  AND  (subject LIKE '%' || @Query || '%'"
                       + "  OR  sender LIKE '%' || @Query || '%'  OR   receivers LIKE '%' || @Query || '%') "
                       + "ORDER BY uid  DESC " + " LIMIT  @StartIdx, @Count ";
                }
                else
                {
                    selectSQL = "SELECT * FROM  mails "
                         + " WHERE  (subject LIKE '%' || @Query || '%'"
                         + "  OR  sender LIKE '%' || @Query || '%'  OR   receivers LIKE '%' || @Query || '%') "
                         + "ORDER BY uid  DESC " + " LIMIT  @StartIdx, @Count ";
                }

                using (SQLiteCommand queryCmd = new SQLiteCommand(selectSQL, cnn))
                {
                    // @Mailbox is bound only when the SQL text contains that placeholder.
                    if (!String.IsNullOrEmpty(mailbox))
                    {
                        queryCmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailbox));
                    }
                    // A null query is bound as an empty string, which gives '%%'. That matches
                    // every row where at least one of the three columns is non-null.
                    queryCmd.Parameters.Add(new SQLiteParameter("@Query", queryText ?? string.Empty));
                    queryCmd.Parameters.Add(new SQLiteParameter("@Count", count));
                    queryCmd.Parameters.Add(new SQLiteParameter("@StartIdx", startIdx));

                    // Unlike GetMails, this method does not catch exceptions from the query; they
                    // reach the caller.
                    SQLiteDataReader sqlReader = queryCmd.ExecuteReader();

                    while (sqlReader.Read())
                    {
                        MailEntity entity = new MailEntity();

                        entity.Uid = Convert.ToInt32(sqlReader["uid"]);
                        entity.From = sqlReader["sender"].ToString();
                        entity.To = sqlReader["receivers"].ToString();
                        entity.Subject = sqlReader["subject"].ToString();
                        entity.Date = sqlReader["date"].ToString();
                        entity.Mailbox = sqlReader["mailbox"].ToString();
                        entity.LocalPath = sqlReader["localpath"].ToString();

                        mailEntities.Add(entity);
                    }

                    sqlReader.Close();
                }
            }

            return mailEntities;
        }

        // get count of total number of mails
        public int GetCountNumOfMails(string mailboxName, string queryText = null)
        {
            int sum = 0;

            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + m_mailSqliteDBPath + "; Version=3"))
            {
                cnn.Open();

                string selectSQL = string.Empty;
                // The filter is assembled to match the search conditions: the mailbox clause is
                // added only for a non-empty mailboxName, and the LIKE clause only for a non-empty
                // queryText.
                if (string.IsNullOrEmpty(mailboxName))
                {
                    // With no mailbox and no query, this counts every mail in the database.
                    selectSQL = "SELECT count(*) FROM mails  ";
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        selectSQL += " WHERE  (subject LIKE '%' || @Query || '%'"
                            + "  OR  sender LIKE '%' || @Query || '%'  OR   receivers LIKE '%' || @Query || '%')";
                    }
                }
                else
                {
                    // When a query is given, it is joined with AND to the mailbox filter, so only
                    // mails that are in that mailbox and match the text are counted.
                    selectSQL = "SELECT count(*) FROM mails  WHERE mailbox=@Mailbox";

                    if (!string.IsNullOrEmpty(queryText))
                    {
                        selectSQL += " AND  (subject LIKE '%' || @Query || '%'"
                            + "  OR  sender LIKE '%' || @Query || '%'  OR   receivers LIKE '%' || @Query || '%')";
                    }
                }


                using (SQLiteCommand cmd = new SQLiteCommand(selectSQL, cnn))
                {
                    // @Mailbox is bound in every case, including when the SQL built above has no
                    // @Mailbox placeholder.
                    cmd.Parameters.Add(new SQLiteParameter("@Mailbox", mailboxName));
                    if (!string.IsNullOrEmpty(queryText))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@Query", queryText));
                    }

                    // SQLite returns count(*) as a 64-bit value, and Convert.ToInt32 narrows it to
                    // an int.
                    sum = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            return sum;
        }
    }
}
