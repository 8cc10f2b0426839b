/*
 * Maps entries in a shared drive's local SQLite metadata database to local relative paths, and
 * maps local names back to entry ids. Unlike a plain drive, the root here is the shared drive's id
 * as well as 'root'. Path building walks relation rows upward: each relation's parent is looked up
 * and its paths are built recursively until a relation whose parent is the drive id is reached,
 * then each level's local name is appended. The reverse lookups build SQL that matches a file name
 * under the root, or under a chain of folder names starting at the root, and return ids of entry
 * rows with doctype above zero. Each public method opens its own connection, and the path walk
 * passes that one connection down through the recursion.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace PelveTra
{
    public class SqliteDBForTeamDrive : SqliteDBForDrive
    {
        /// <summary>
        /// Id of the shared drive. Relations whose parent equals it sit at the top level, and the
        /// id itself maps to the empty path.
        /// </summary>
        private string m_teamDriveId;
        public SqliteDBForTeamDrive(string teamDriveFolder, string teamDriveId)
        {
            m_teamDriveId = teamDriveId;
            // The metadata database is docs2.sdb in the _config folder of the shared drive's local
            // folder. The path goes into the base-class field m_driveSqliteDBPath.
            m_driveSqliteDBPath = Path.Combine(teamDriveFolder, "_config", "docs2.sdb");
        }

        /// <summary>
        /// Returns one local path per chain of parents up to the drive root, so an entry with two
        /// parent relations yields two paths. Example: relation "a.txt " lies under folder F, and
        /// F's relation "Docs" lies under the drive id. The call for F returns "Docs", which gives
        /// "Docs\a.txt" on Windows. A parent with no relations gives an empty list.
        /// </summary>
        protected override IList<string> QueryAllLocalPathsForOneRelation(DocsRelationEntity localRelation, SQLiteConnection conn)
        {
            IList<string> allPaths = new List<string>();
            if (localRelation.ParentResourceId == m_teamDriveId)
            {
                // Trailing dots and spaces are cut from each name, so "report. " becomes "report".
                allPaths.Add(localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
                return allPaths;
            }

            IList<DocsRelationEntity> parentRelationList = GetEntryRelations(localRelation.ParentResourceId, conn);
            foreach (DocsRelationEntity parentRelation in parentRelationList)
            {
                IList<string> listOnePath = QueryAllLocalPathsForOneRelation(parentRelation, conn);
                foreach (string path in listOnePath)
                {
                    allPaths.Add(path + Path.DirectorySeparatorChar + localRelation.LocalName.TrimEnd(new char[] { '.', ' ' }));
                }
            }

            return allPaths;
        }

        public override IList<string> GetLocalPathsForOneEntry(string resourceId)
        {
            IList<string> localPaths = new List<string>();

            // The drive root maps to the empty relative path.
            if (resourceId == m_teamDriveId)
            {
                localPaths.Add(string.Empty);
                return localPaths;
            }

            IList<DocsRelationEntity> localRelations = GetEntryRelations(resourceId);
            // One connection is opened here and reused for every recursive parent lookup.
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                foreach (DocsRelationEntity localRelation in localRelations)
                {
                    IList<string> pathList = QueryAllLocalPathsForOneRelation(localRelation, conn);
                    foreach (string path in pathList)
                    {
                        localPaths.Add(path);
                    }
                }
            }

            return localPaths;
        }

        public override IList<string> GetResourceIdOfLocalFileInRoot(string fileName)
        {
            IList<string> resourceIdList = new List<string>();
            using (SQLiteConnection connection = new SQLiteConnection(GetDBConnectionString(), true))
            {
                connection.Open();

                // The name must match localname exactly here, with no rtrim as in the folder
                // lookup. The parent may be either the literal 'root' or the drive id.
                const string QUERY_RESOURCEID = "SELECT resourceid FROM entry WHERE doctype > 0   AND  resourceid in  " +
                    "(SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName  AND (parentresourceid = 'root' OR parentresourceid=@RootId) )";

                using (SQLiteCommand command = new SQLiteCommand(QUERY_RESOURCEID, connection))
                {
                    command.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    command.Parameters.Add(new SQLiteParameter("@RootId", m_teamDriveId));

                    SQLiteDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        string resourceId = reader["resourceid"].ToString();
                        resourceIdList.Add(resourceId);
                    }
                    reader.Close();
                }
            }

            return resourceIdList;
        }


        /// <summary>
        /// Finds entries named fileName in the folder path given by parentFolderList, whose first
        /// element lies directly under the root. A null or empty fileName, or a null or empty
        /// folder list, returns an empty list without opening the database.
        /// </summary>
        public override IList<string> GetResourceIdOfLocalFileInSpecificFolder(string fileName, IList<string> parentFolderList)
        {
            IList<string> resourceIdList = new List<string>();
            if (string.IsNullOrEmpty(fileName))
            {
                return resourceIdList;
            }

            if (parentFolderList == null || parentFolderList.Count <= 0)
            {
                return resourceIdList;
            }

            using (SQLiteConnection connection = new SQLiteConnection(GetDBConnectionString(), true))
            {
                connection.Open();

                string strParentIdConditions = "(SELECT DISTINCT resourceid FROM relation WHERE (parentresourceid='root' OR parentresourceid=@RootId)  AND rtrim(localname)=@Parent0)";

                // Each pass wraps the previous subquery. For ["A","B"], the final condition
                // selects ids of relations named B whose parent is among the relations named A
                // under the root.
                for (int i = 1; i < parentFolderList.Count; i++)
                {
                    strParentIdConditions = "(SELECT DISTINCT resourceid FROM relation WHERE parentresourceid IN " + strParentIdConditions + " AND rtrim(localname)=@Parent" + i + ")";
                }

                // rtrim drops trailing spaces from the stored names only, not from the parameters.
                string QUERY_RESOURCEID = "SELECT resourceid FROM entry WHERE doctype > 0   AND  resourceid in  (SELECT DISTINCT resourceid FROM relation WHERE rtrim(localname) = @FileName  AND parentresourceid IN " + strParentIdConditions + ")";

                using (SQLiteCommand command = new SQLiteCommand(QUERY_RESOURCEID, connection))
                {
                    command.Parameters.Add(new SQLiteParameter("@RootId", m_teamDriveId));
                    command.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    for (int i = 0; i < parentFolderList.Count; i++)
                    {
                        // Adds one parameter per folder level, @Parent0 up to @Parent(N-1),
                        // matching the names built into the query above.
                        command.Parameters.Add(new SQLiteParameter("@Parent" + i, parentFolderList[i]));
                    }

                    try
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                while (reader.Read())
                                {
                                    string resourceId = reader["resourceid"].ToString();
                                    resourceIdList.Add(resourceId);
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        // A failed query reaches the caller, as in the other lookups, instead of
                        // looking like a file without a record.
                        throw;
                    }
                }
            }

            return resourceIdList;
        }
    }
}
