/*
 * Keeps a local SQLite list of shared drives per domain in teamdrives.sdb under the common
 * application data folder, and records the local folder each one is backed up into.
 * CreateSqliteDBIfNotExist makes the file and the teamdrives table, and must run before the other
 * methods, each of which opens a new connection to that file. SaveTeamDrives syncs the table with
 * a fresh list for a domain: it marks every row deleted, then revives or inserts each listed
 * drive, so readers filtering on deleted=0 see only the drives of the last sync. Backup folders
 * are set and read by drive id, and a drive can be found again by its folder name.
 */
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Plain holder for one teamdrives row. Values read from NULL columns arrive as empty strings,
    /// since DBNull.ToString() returns an empty string.
    /// </summary>
    public class TeamDriveProfile
    {
        public string Id
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string Domain
        {
            get;
            set;
        }
        public string LocalDir
        {
            get;
            set;
        }
        public string BackupUser
        {
            get;
            set;
        }
    }

    public class TeamDriveDB
    {
        private string m_teamdriveDBFilePath;
        /// <summary>
        /// The path is fixed, and the PelveTra folder itself is not created here.
        /// </summary>
        public TeamDriveDB()
        {
            string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            m_teamdriveDBFilePath = Path.Combine(appDataPath, "PelveTra", "teamdrives.sdb");
        }

        /// <summary>
        /// Does nothing when the file exists, whether or not it holds the table.
        /// </summary>
        public void CreateSqliteDBIfNotExist()
        {
            if (System.IO.File.Exists(m_teamdriveDBFilePath))
            {
                return;
            }
            // tdid is the primary key, so each drive id has at most one row across all domains.
            // The deleted column holds 0 or 1.
            const string BACKUPTABLE_QUERY = "CREATE TABLE teamdrives (tdid TEXT PRIMARY KEY,  name TEXT, domain TEXT, localdir TEXT, backupuser TEXT, deleted INTEGER)";

            // CreateFile writes an empty database file, which the table command below then fills.
            SQLiteConnection.CreateFile(m_teamdriveDBFilePath);

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                conn.Open();
                using (SQLiteCommand loginfoTableCommand = new SQLiteCommand(BACKUPTABLE_QUERY, conn))
                {
                    loginfoTableCommand.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// A null list or an empty domain returns with no change. An empty list marks every drive
        /// of the domain deleted.
        /// </summary>
        public void SaveTeamDrives(List<Google.Apis.Drive.v3.Data.Drive> teamDriveList, string domainName)
        {
            if (teamDriveList == null
                || string.IsNullOrEmpty(domainName))
            {
                return;
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                conn.Open();

                // All steps run in one transaction. If a step throws before Commit, disposing the
                // transaction rolls back, so the deleted marks set first are not left behind on
                // their own.
                using (SQLiteTransaction tran = conn.BeginTransaction())
                {
                    // Every drive of the domain is marked deleted first, and the loop below clears
                    // the mark only for listed drives. A drive no longer returned stays at
                    // deleted=1 but keeps its row and localdir.
                    const string SET_TDS_OUTOFDATE = "UPDATE teamdrives SET deleted=@DELETED  WHERE domain=@DOMAIN";
                    using (SQLiteCommand command = new SQLiteCommand(SET_TDS_OUTOFDATE, conn))
                    {
                        command.Parameters.AddWithValue("@DELETED", 1);
                        command.Parameters.AddWithValue("@DOMAIN", domainName);
                        command.ExecuteNonQuery();
                    }

                    //update
                    foreach (Google.Apis.Drive.v3.Data.Drive myTeamDriveInfo in teamDriveList)
                    {
                        bool bTDIDInDB = false;
                        // The check is by id only, not by domain. A row already stored under
                        // another domain is therefore updated in place and keeps its old domain.
                        const string TDIDQUERY = "SELECT count(*) FROM teamdrives WHERE tdid=@TDID";
                        using (SQLiteCommand command = new SQLiteCommand(TDIDQUERY, conn))
                        {
                            command.Parameters.AddWithValue("@TDID", myTeamDriveInfo.Id);
                            bTDIDInDB = Convert.ToInt32(command.ExecuteScalar()) > 0;
                        }
                        if (!bTDIDInDB)
                        {
                            const string INSERTNEWTDSQL = "INSERT INTO teamdrives (tdid, name, domain, localdir, backupuser, deleted) VALUES (@TDID, @NAME, @DOMAIN, @LOCALDIR, @BACKUPUSER, @DELETED)";
                            using (SQLiteCommand command = new SQLiteCommand(INSERTNEWTDSQL, conn))
                            {
                                command.Parameters.AddWithValue("@TDID", myTeamDriveInfo.Id);
                                command.Parameters.AddWithValue("@NAME", myTeamDriveInfo.Name);
                                command.Parameters.AddWithValue("@DOMAIN", domainName);
                                // New rows start without a backup folder or backup user.
                                command.Parameters.AddWithValue("@LOCALDIR", null);
                                command.Parameters.AddWithValue("@BACKUPUSER", null);
                                command.Parameters.AddWithValue("@DELETED", 0);
                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // A failed insert is logged and the loop goes on, so one bad
                                    // row does not stop the sync or the commit.
                                    GlobalVars.ErrorLogger.Error("Save Shared Drive :" + myTeamDriveInfo.Name + "@" + domainName + " to Sqlite DB failed. Error:" + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            // Only name and deleted change, so a localdir and backupuser set
                            // earlier survive a resync.
                            const string UPDATETDSQL = "UPDATE teamdrives SET name=@NAME, deleted=@DELETED   WHERE tdid=@TDID";
                            using (SQLiteCommand command = new SQLiteCommand(UPDATETDSQL, conn))
                            {
                                command.Parameters.AddWithValue("@NAME", myTeamDriveInfo.Name);
                                command.Parameters.AddWithValue("@DELETED", 0);
                                command.Parameters.AddWithValue("@TDID", myTeamDriveInfo.Id);
                                command.ExecuteNonQuery();
                            }
                        }
                    }

                    // None of the changes above are visible to other connections until this
                    // commit.
                    tran.Commit();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Returns the domain's drives whose deleted flag is 0, or an empty list if there are none.
        /// </summary>
        public List<TeamDriveProfile> GetAllActiveTeamDrivesFromDB(string domainName)
        {
            List<TeamDriveProfile> teamDriveProfileList = new List<TeamDriveProfile>();

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                connection.Open();

                const string QUERY_TDs = "SELECT tdid, name, domain, localdir, backupuser FROM teamdrives WHERE domain=@DOMAIN AND deleted=0";
                using (SQLiteCommand command = new SQLiteCommand(QUERY_TDs, connection))
                {
                    command.Parameters.AddWithValue("@DOMAIN", domainName);

                    SQLiteDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        TeamDriveProfile profile = new TeamDriveProfile()
                        {
                            Id = reader["tdid"].ToString(),
                            Name = reader["name"].ToString(),
                            Domain = reader["domain"].ToString(),
                            LocalDir = reader["localdir"].ToString(),
                            BackupUser = reader["backupuser"].ToString(),
                        };
                        teamDriveProfileList.Add(profile);
                    }
                    reader.Close();
                }

                connection.Close();
            }

            return teamDriveProfileList;
        }

        /// <summary>
        /// An empty id or folder name returns without writing. An id with no row updates nothing
        /// and raises no error.
        /// </summary>
        public void SaveLocalBackupDirForTeamDrive(string teamDriveId, string dirName)
        {
            if (string.IsNullOrEmpty(teamDriveId)
                || string.IsNullOrEmpty(dirName))
            {
                return;
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                conn.Open();

                const string SET_TD_LOCALDIR = "UPDATE teamdrives SET localdir= @LOCALDIR  WHERE tdid= @TDID";
                using (SQLiteCommand command = new SQLiteCommand(SET_TD_LOCALDIR, conn))
                {
                    command.Parameters.Add(new SQLiteParameter("@LOCALDIR", dirName));
                    command.Parameters.Add(new SQLiteParameter("@TDID", teamDriveId));
                    command.ExecuteNonQuery();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Returns null for an empty or unknown id. Returns an empty string when the row exists but
        /// localdir is NULL.
        /// </summary>
        public string GetLocalBackupDirForTeamDrive(string teamDriveId)
        {
            if (string.IsNullOrEmpty(teamDriveId))
            {
                return null;
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                conn.Open();

                const string GET_TD_LOCALDIR = "SELECT localdir FROM teamdrives WHERE tdid= @TDID";
                using (SQLiteCommand command = new SQLiteCommand(GET_TD_LOCALDIR, conn))
                {
                    command.Parameters.Add(new SQLiteParameter("@TDID", teamDriveId));

                    SQLiteDataReader reader = command.ExecuteReader();

                    string localDir = null;

                    if (reader.Read())
                    {
                        localDir = reader["localdir"].ToString();
                    }
                    reader.Close();
                    return localDir;
                }
            }
        }

        /// <summary>
        /// Finds a drive by the folder it is backed up into, not by its name. Deleted rows are not
        /// filtered out, and only the first matching row is returned. Returns null when either
        /// argument is empty or nothing matches.
        /// </summary>
        public TeamDriveProfile GetTeamDriveFromDB(string domainName, string teamDriveLocalName)
        {
            if (string.IsNullOrEmpty(domainName)
                || string.IsNullOrEmpty(teamDriveLocalName))
            {
                return null;
            }
            TeamDriveProfile teamDriveProfile = null;
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + m_teamdriveDBFilePath + "; Version=3", true))
            {
                connection.Open();

                const string QUERY_TDs = "SELECT tdid, name, domain, localdir, backupuser FROM teamdrives WHERE domain=@DOMAIN AND localdir=@TDLOCALNAME";
                using (SQLiteCommand command = new SQLiteCommand(QUERY_TDs, connection))
                {
                    command.Parameters.AddWithValue("@DOMAIN", domainName);
                    command.Parameters.AddWithValue("@TDLOCALNAME", teamDriveLocalName);

                    SQLiteDataReader reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        teamDriveProfile = new TeamDriveProfile()
                        {
                            Id = reader["tdid"].ToString(),
                            Name = reader["name"].ToString(),
                            Domain = reader["domain"].ToString(),
                            LocalDir = reader["localdir"].ToString(),
                            BackupUser = reader["backupuser"].ToString(),
                        };
                    }
                    reader.Close();
                }

                connection.Close();
            }

            return teamDriveProfile;
        }
    }
}
