/*
 * Maps drive entries to relative local paths under the account's backup folder, and maps local
 * names back to entry ids, using the SQLite file docs2.sdb together with GetDBConnectionString and
 * GetEntryRelations from SqliteDBForDrive. A parent id of "root" or the real root id maps to the
 * backup root, and "SharedWithMe" and "ORPHANED" map to top-level folders of those names. Any
 * other parent is resolved recursively through its own relation rows. Because an entry can have
 * several parents, one path is produced for each distinct chain. The reverse lookups walk folder
 * names from the root downward through nested subqueries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace PelveTra
{
    /// <summary>
    /// Database manipulation for files/folders in MyDrive and SharedWithMe 
    /// </summary>
    public class SqliteDBForMyDrive : SqliteDBForDrive
    {
        /// <summary>
        /// May be null or empty; then only the literal parent id 'root' is treated as the root.
        /// </summary>
        private string m_MyDriveRootId;

        public SqliteDBForMyDrive(string userAccount, string myDriveRootId)
        {
            // Resolves to BackupPath/<normalized account name>/_config/docs2.sdb.
            m_driveSqliteDBPath = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(userAccount), "_config", "docs2.sdb");
            m_MyDriveRootId = myDriveRootId;
        }

        /// <summary>
        /// Rewrites every relation row whose parent is the literal 'root' to the real root id. It
        /// does nothing when that id is unknown and swallows errors. The path and lookup methods
        /// accept both forms, so rows written before and after this call resolve alike.
        /// </summary>
        public void ReplaceRootWithRealIdInRelation()
        {
            if (!string.IsNullOrEmpty(m_MyDriveRootId))
            {
                using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE relation SET parentresourceid=@ROOTID  WHERE parentresourceid = 'root'", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ROOTID", m_MyDriveRootId));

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
            }


        }

        /// <summary>
        /// Builds every local path for one parent link by recursing up through the parent's own
        /// links. Each name has trailing dots and spaces trimmed, since Windows file names cannot
        /// end with them. Example: "a.txt" under folder F (id f1), with F under root, gives F's
        /// path "F" and then "F\a.txt". If F had two parents, two paths would come back.
        /// </summary>
        protected override IList<string> QueryAllLocalPathsForOneRelation(DocsRelationEntity localRelation, SQLiteConnection conn)
        {
            IList<string> pathList = new List<string>();

            if (localRelation.ParentResourceId == m_MyDriveRootId || localRelation.ParentResourceId == "root")
            {
                pathList.Add(localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
            }
            else if (localRelation.ParentResourceId == "SharedWithMe")
            {
                pathList.Add("SharedWithMe" + Path.DirectorySeparatorChar + localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
            }
            else if (localRelation.ParentResourceId == "ORPHANED")
            {
                pathList.Add("ORPHANED" + Path.DirectorySeparatorChar + localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
            }
            else
            {
                var relations = GetEntryRelations(localRelation.ParentResourceId, conn);

                foreach (DocsRelationEntity relation in relations)
                {
                    var paths = QueryAllLocalPathsForOneRelation(relation, conn);
                    foreach (string path in paths)
                    {
                        pathList.Add(path + Path.DirectorySeparatorChar + localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
                    }
                }
            }

            return pathList;
        }

        /// <summary>
        /// Special ids return fixed paths: the root gives an empty string, meaning the backup root
        /// itself. For other ids, the entry's relations are read first, and one connection is then
        /// shared by the whole recursive walk.
        /// </summary>
        public override IList<string> GetLocalPathsForOneEntry(string resourceId)
        {
            IList<string> pathList = new List<string>();

            if (resourceId == m_MyDriveRootId || resourceId == "root")
            {
                pathList.Add(string.Empty);
                return pathList;
            }
            else if (resourceId == "SharedWithMe")
            {
                pathList.Add("SharedWithMe");
                return pathList;
            }
            else if (resourceId == "ORPHANED")
            {
                pathList.Add("ORPHANED");
                return pathList;
            }

            var localRelations = GetEntryRelations(resourceId);

            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();

                foreach (DocsRelationEntity localRelation in localRelations)
                {
                    var paths = QueryAllLocalPathsForOneRelation(localRelation, conn);
                    foreach (var path in paths)
                    {
                        pathList.Add(path);
                    }
                }
            }

            return pathList;
        }



        /// <summary>
        /// Finds entries named fileName directly under the root, in either form of the root id,
        /// keeping only rows whose entry has doctype above 0. The name must match exactly; unlike
        /// the folder lookup below, no rtrim is applied.
        /// </summary>
        public override IList<string> GetResourceIdOfLocalFileInRoot(string fileName)
        {
            IList<string> fileResourceIdList = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand("SELECT resourceid FROM entry WHERE doctype > 0   " +
                                                             "AND  resourceid in " +
                                                             " (SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName " +
                                                             " AND (parentresourceid = 'root' OR parentresourceid=@RootId) )" 
                                                     , conn))
				{
					cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    cmd.Parameters.Add(new SQLiteParameter("@RootId", m_MyDriveRootId));

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            fileResourceIdList.Add(reader["resourceid"].ToString());
                        }
                    }
			    }
            }

            return fileResourceIdList;
        }

        /// <summary>
        /// parentFolderList runs from the top-level folder down to the file's folder. Example:
        /// ["A","B"] with "c" selects ids named A under the root, then ids named B whose parent is
        /// among them, then entries named c whose parent is among those. Names are inlined as SQL
        /// literals with single quotes doubled. rtrim drops trailing spaces from stored names.
        /// Empty inputs return an empty list.
        /// </summary>
        public override IList<string> GetResourceIdOfLocalFileInSpecificFolder(string fileName, IList<string> parentFolderList)
        {
            IList<string> fileResourceIdList = new List<string>();

            if (string.IsNullOrEmpty(fileName))
                return fileResourceIdList;

            if (parentFolderList == null || parentFolderList.Count <= 0)
                return fileResourceIdList;


            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();

                // Only the first level accepts either form of the root id; deeper levels nest the
                // previous subquery as the parent set.
                string subSQL = "(SELECT DISTINCT resourceid FROM relation WHERE (parentresourceid='root' OR parentresourceid=@RootId)" +
                                "  AND rtrim(localname)='" + parentFolderList[0].Replace("'", "''") + "')";
                for (int i = 1; i < parentFolderList.Count; i++)
                {
                    subSQL = "(SELECT DISTINCT resourceid FROM relation WHERE parentresourceid IN " +
                             subSQL +
                             " AND rtrim(localname)='" + parentFolderList[i].Replace("'", "''") + "')";
                }

                string sql = "SELECT resourceid FROM entry WHERE doctype > 0   " +
                             "AND  resourceid in " +
                             " (SELECT DISTINCT resourceid FROM relation WHERE rtrim(localname) = '" + fileName.Replace("'", "''") + "' " +
                             " AND parentresourceid IN " +
                             subSQL + ")";


                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@RootId", m_MyDriveRootId));
                    try
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                while (reader.Read())
                                {
                                    fileResourceIdList.Add(reader["resourceid"].ToString());
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed query is thrown to the caller: a partial list would read as no
                        // match.
                        throw;
                    }
                }
            }

            return fileResourceIdList;
        }
    }

}
