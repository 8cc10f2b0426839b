/*
 * Keeps user profiles in a SQLite file named users.sdb under the common application data folder,
 * with one row per user keyed by uid. Each public method opens its own connection to that path,
 * does its work and disposes of it, so the path field is the only state shared between calls.
 * CreateSQLiteDBIfNotExist builds the table and the account index and must run before the other
 * queries. MigrateFromJsonToDBIfOldJsonFileExist calls it first, then moves an older users.json
 * list into the table through SaveUsers. The readers turn each row back into a UserProfile,
 * casting the stored integers to the status enums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Collections;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace PelveTra
{
    public class UserDBManagement
    {
        /// <summary>
        /// Full path of the SQLite file, set once in the constructor and read by every method.
        /// </summary>
        private string m_usersDBFilePath;

        /// <summary>
        /// Only computes the path; neither the folder nor the file is created here.
        /// </summary>
        public UserDBManagement()
        {
            String folderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            m_usersDBFilePath = Path.Combine(folderPath, "PelveTra", "users.sdb");
        }

        /// <summary>
        /// Existence is judged by the file alone: if users.sdb is present, the table and index are
        /// assumed to be there, and nothing is checked or created.
        /// </summary>
        public void CreateSQLiteDBIfNotExist()
        {
            if (File.Exists(m_usersDBFilePath))
            {
                return;
            }

            // The PelveTra folder is not created here, so it has to exist before this call.
            SQLiteConnection.CreateFile(m_usersDBFilePath);
            // Every method builds the same connection string from the path, and the using block
            // disposes of the connection even when a command throws.
            using (var m_dbConnection = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                m_dbConnection.Open();

                // Create table users
                String sql = "CREATE TABLE users (uid TEXT PRIMARY KEY, " + 
                    " account TEXT NOT NULL, " +
                    " name TEXT," +
                    " domain TEXT," +
                    " orgunitpath TEXT," +
                    " backupstatus INTEGER," +
                    " cloudstatus INTEGER)";
                using (SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection))
                {
                    command.ExecuteNonQuery();
                }

                // Create index on account column
                String sqlIndex = "CREATE INDEX account_idx on users(account)";
                using (SQLiteCommand command = new SQLiteCommand(sqlIndex, m_dbConnection))
                {
                    command.ExecuteNonQuery();
                }

                m_dbConnection.Close();
            }
        }

        /// <summary>
        /// Returns false only when reading, parsing or saving the old list throws, and the JSON
        /// file is then left in place so a later call can retry. Returns true when there was no
        /// JSON file or when the move succeeded.
        /// </summary>
        public Boolean MigrateFromJsonToDBIfOldJsonFileExist()
        {
            // move list from users.json to users.sdb if has
            this.CreateSQLiteDBIfNotExist();    // create db if not exist first
            String folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            String oldStorageFilePath = Path.Combine(folderPath, "PelveTra", "users.json");
            if (File.Exists(oldStorageFilePath))
            {
                try
                {
                    String content = File.ReadAllText(oldStorageFilePath);
                    // A file holding the JSON literal null gives a null list, which SaveUsers
                    // ignores, so the old file is still removed.
                    List<UserProfile> userList = JsonConvert.DeserializeObject<List<UserProfile>>(content);
                    SaveUsers(userList);
                }
                catch (Exception)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(1009);
                // If deleting fails, the file is renamed to users.json.old so it is not found and
                // migrated again next time; a failure of the rename is not caught and reaches the
                // caller.
                try
                {
                    File.Delete(oldStorageFilePath);
                }
                catch
                {
                    File.Move(oldStorageFilePath, oldStorageFilePath + ".old");
                }

                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Upserts each profile by uid, using a count query to choose between INSERT and UPDATE.
        /// Rows are written one by one without a transaction, so rows saved before an exception
        /// stay saved. A null list does nothing, and an empty list only opens and closes the
        /// connection.
        /// </summary>
        public void SaveUsers(IList<UserProfile> userList)
        {
            if (userList == null)
            {
                return;
            }

            using (var m_dbConnection = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                m_dbConnection.Open();
                foreach (var user in userList)
                {
                    if (String.IsNullOrEmpty(user.Domain))
                    {
                        user.Domain = user.Account.Substring(user.Account.LastIndexOf('@') + 1);
                    }

                    Boolean isExists = false;
                    using (var cmdCheck = new SQLiteCommand("SELECT count(*) FROM users WHERE uid=@UID", m_dbConnection))
                    {
                        cmdCheck.Parameters.AddWithValue("@UID", user.UId);
                        isExists = (Convert.ToInt32(cmdCheck.ExecuteScalar()) > 0);
                    }

                    if (!isExists)
                    {
                        using (var cmdInsert = new SQLiteCommand("INSERT INTO users (uid, account, name, domain, orgunitpath, backupstatus, cloudstatus) " +
                            "VALUES (@UID, @ACCOUNT, @NAME, @DOMAIN, @ORGUNITPATH, @BACKUPSTATUS, @CLOUDSTATUS)", m_dbConnection))
                        {
                            cmdInsert.Parameters.AddWithValue("@UID", user.UId);
                            cmdInsert.Parameters.AddWithValue("@ACCOUNT", user.Account);
                            cmdInsert.Parameters.AddWithValue("@NAME", user.Name);
                            cmdInsert.Parameters.AddWithValue("@DOMAIN", user.Domain);
                            cmdInsert.Parameters.AddWithValue("@ORGUNITPATH", user.OrgUnitPath);
                            cmdInsert.Parameters.AddWithValue("@BACKUPSTATUS", user.BackupStatus);
                            cmdInsert.Parameters.AddWithValue("@CLOUDSTATUS", user.CloudStatus);

                            // A failed insert skips only that user and the loop goes on, while a
                            // failed update below is not caught and stops the whole save.
                            try
                            {
                                cmdInsert.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                    else // update
                    {
                        using (var cmdUpdate = new SQLiteCommand("UPDATE users SET account=@ACCOUNT, name=@NAME, domain=@DOMAIN, orgunitpath=@ORGUNITPATH, " +
                            "backupstatus=@BACKUPSTATUS, cloudstatus=@CLOUDSTATUS " +
                            "  WHERE uid=@UID", m_dbConnection))
                        {
                            cmdUpdate.Parameters.AddWithValue("@UID", user.UId);
                            cmdUpdate.Parameters.AddWithValue("@ACCOUNT", user.Account);
                            cmdUpdate.Parameters.AddWithValue("@NAME", user.Name);
                            cmdUpdate.Parameters.AddWithValue("@DOMAIN", user.Domain);
                            cmdUpdate.Parameters.AddWithValue("@ORGUNITPATH", user.OrgUnitPath);
                            cmdUpdate.Parameters.AddWithValue("@BACKUPSTATUS", user.BackupStatus);
                            cmdUpdate.Parameters.AddWithValue("@CLOUDSTATUS", user.CloudStatus);
                            cmdUpdate.ExecuteNonQuery();
                        }
                    }
                }

                m_dbConnection.Close();
            }
        }

        /// <summary>
        /// Removes every row whose domain equals the name exactly; a null or empty name returns
        /// without touching the database.
        /// </summary>
        public void DeleteUsersForOneDomain(String domainName)
        {
            if (String.IsNullOrEmpty(domainName))
            {
                return;
            }

            using (var m_dbConnection = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                m_dbConnection.Open();
                using (var cmdDelete = new SQLiteCommand("DELETE FROM users WHERE domain=@DOMAIN", m_dbConnection))
                {
                    cmdDelete.Parameters.AddWithValue("@DOMAIN", domainName);
                    cmdDelete.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Counts the users in all domains whose backupstatus matches UserBackupStatus.Active.
        /// </summary>
        public int GetBkUserCount()
        {
            int count = 0;
            using (var conn = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                conn.Open();
                String sql = "SELECT count(*) FROM users WHERE backupstatus = @Status ";
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                {
                    command.Parameters.Add(new SQLiteParameter("@Status", UserBackupStatus.Active));
                    count = Convert.ToInt32(command.ExecuteScalar());
                }
                conn.Close();
            }
            return count;
        }

        /// <summary>
        /// Returns a new list, which is empty when no row matches. A null name compares as SQL NULL
        /// and matches no rows. NULL text columns come back as empty strings, because
        /// DBNull.ToString gives "".
        /// </summary>
        public List<UserProfile> GetAllUsersForOneDomain(String domainName)
        {
            List<UserProfile> userList = new List<UserProfile>();
            using (var m_dbConnection = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                m_dbConnection.Open();
                using (var command = new SQLiteCommand("SELECT uid, account, name, domain, orgunitpath, backupstatus, cloudstatus FROM users WHERE domain = @DOMAIN", m_dbConnection))
                {
                    command.Parameters.AddWithValue("@DOMAIN", domainName);
                    
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        UserProfile profile = new UserProfile
                        {
                            UId = reader["uid"].ToString(),
                            Account = reader["account"].ToString(),
                            Name = reader["name"].ToString(),
                            Domain = reader["domain"].ToString(),
                            OrgUnitPath = reader["orgunitpath"].ToString(),
                            BackupStatus = (UserBackupStatus)(Convert.ToInt32(reader["backupstatus"])),
                            CloudStatus = (UserCloudStatus)(Convert.ToInt32(reader["cloudstatus"]))
                        };
                        userList.Add(profile);
                    }
                    reader.Close();
                }
                m_dbConnection.Close();
            }
            return userList;
        }

        /// <summary>
        /// Account is not unique in the schema, so when several rows share it, only the first row
        /// the reader returns is used; no match gives null.
        /// </summary>
        public UserProfile GetUserProfile(String userAccount)
        {
            UserProfile user = null;
            using (var m_dbConnection = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                m_dbConnection.Open();
                using (var command = new SQLiteCommand("SELECT uid, account, name, domain, orgunitpath, backupstatus, cloudstatus FROM users WHERE account = @USRACCOUNT", m_dbConnection))
                {
                    command.Parameters.AddWithValue("@USRACCOUNT", userAccount);
                    SQLiteDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        user = new UserProfile
                        {
                            UId = reader["uid"].ToString(),
                            Account = reader["account"].ToString(),
                            Name = reader["name"].ToString(),
                            Domain = reader["domain"].ToString(),
                            OrgUnitPath = reader["orgunitpath"].ToString(),
                            BackupStatus = (UserBackupStatus)(Convert.ToInt32(reader["backupstatus"])),
                            CloudStatus = (UserCloudStatus)(Convert.ToInt32(reader["cloudstatus"]))
                        };
                    }
                    reader.Close();
                }
                m_dbConnection.Close();
            }
            return user;
        }

        /// <summary>
        /// Loads every user of the domain, then keeps in memory only those whose backup status is
        /// Active.
        /// </summary>
        public List<UserProfile> GetCurrentBkUsersForOneDomain(String domainName)
        {
            List<UserProfile> userList = GetAllUsersForOneDomain(domainName);
            return userList.Where(u => u.BackupStatus == UserBackupStatus.Active).ToList();
        }

        /// <summary>
        /// Changes only the backupstatus of the row with the given uid and stores the enum as its
        /// integer; an unknown uid leaves every row unchanged.
        /// </summary>
        public void ResetUserStatus(String uId, UserBackupStatus newStatus)
        {
            using (var conn = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                conn.Open();
                String sql = "UPDATE users SET backupstatus = @STATUS " +
                                " WHERE uid = @UID";
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                {
                    command.Parameters.AddWithValue("@STATUS", (int)newStatus);
                    command.Parameters.AddWithValue("UID", uId);
                    command.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Returns null for a null or empty account or when no row matches. A row whose domain is
        /// NULL gives an empty string, because the scalar is then DBNull.
        /// </summary>
        public String GetDomainNameOfUser(String userAccount)
        {
            if (String.IsNullOrEmpty(userAccount))
            {
                return null;
            }

            using (var conn = new SQLiteConnection("Data Source=" + m_usersDBFilePath + "; Version=3", true))
            {
                conn.Open();
                String sql = "SELECT domain " +
                             " FROM users WHERE account = @ACCOUNT";
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                {
                    command.Parameters.AddWithValue("@ACCOUNT", userAccount);
                    Object result = command.ExecuteScalar();

                    if (result == null)
                    {
                        return null;
                    }
                    
                    return result.ToString();
                }
            }
        }
    }
}
