/*
 * Keeps a per-account SQLite catalogue that maps remote document resource IDs to the names they
 * were saved under locally, and converts between resource IDs and paths relative to the backup
 * docs folder. Table entry holds one row per resource with its type and status; table relation
 * holds one row per (resource, parent) pair with its local name, so one resource can sit under
 * several parents. Each method opens its own connection to the file chosen in the constructor, and
 * CreateSQLiteDBIfNotExist has to run before the others. Paths are built by walking relation rows
 * upward until the parent is "folder:root", and local files are mapped back to IDs by matching
 * names level by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Windows.Forms;

namespace PelveTra
{
    public class SqliteDBForDocs
    {
        private string m_docsSqliteDBPath;
         public SqliteDBForDocs(string userAccount)
        {
            // For account a the file is BackupPath\<normalized a>\_config\docs.sdb; every
            // connection in this class points at this one file.
            m_docsSqliteDBPath = GlobalVars.BackupPath + "\\" + HelperUtilities.GetNormalizedFileName(userAccount) + "\\_config\\docs.sdb";
        }

        public void CreateSQLiteDBIfNotExist()
        {
            // Runs only when the file is missing; an existing file is used as it is, whatever it
            // contains.
            if (!System.IO.File.Exists(m_docsSqliteDBPath))
            {
                SQLiteConnection.CreateFile(m_docsSqliteDBPath);

                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
                {
                    conn.Open();

                    // resourceid is the primary key, so a second insert of the same ID fails;
                    // doctype and status store the integer values of DocType and DocStatus.
                    string createEntryTblSql = "CREATE TABLE entry (resourceid TEXT PRIMARY KEY,   doctype INTEGER, status INTEGER)";
                    using (SQLiteCommand cmd = new SQLiteCommand(createEntryTblSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // The composite key allows one resource under many parents but one row per
                    // (resource, parent) pair. SQLite checks the REFERENCES clauses only when
                    // foreign key enforcement is turned on, which the connection strings here do
                    // not request.
                    string createRelationTblSql = "CREATE TABLE relation (resourceid TEXT REFERENCES entry(resourceid), parentresourceid TEXT REFERENCES entry(resourceid), localname TEXT, PRIMARY KEY(resourceid, parentresourceid))";
                    using (SQLiteCommand cmd = new SQLiteCommand(createRelationTblSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // Supports the lookups by localname that map local file names back to resource
                    // IDs.
                    string createIndexSql = "CREATE INDEX localname_idx on relation(localname)";

                    using (SQLiteCommand cmd = new SQLiteCommand(createIndexSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                }
            }
        }

        /// <summary>
        /// True when a relation row links resourceId under parentResourceId; with the composite key
        /// the count is 0 or 1.
        /// </summary>
        public bool IsRelationExistInDB(string resourceId, string parentResourceId)
        {
            bool bFound = false;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                string selectRelationRowCountSql = "SELECT count(*) FROM relation WHERE resourceid =@ResourceId AND parentresourceid=@ParentResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(selectRelationRowCountSql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResourceId));
                    bFound = (Convert.ToInt32(cmd.ExecuteScalar()) > 0);
                }
            }

            return bFound;
        }


        /// <summary>
        /// Adds the entry row only for a new ID, then always tries the relation row, so a second
        /// call with another parent records an extra location for a known resource while its stored
        /// type and status stay unchanged. Failures are logged and not thrown: repeating an
        /// existing (resource, parent) pair breaks the relation key and only produces a logged
        /// error.
        /// </summary>
        public void InsertEntryToDB(string resourceId, string parentid, string filename,DocType docType, DocStatus docStatus)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                bool bFoundEntry = false;
                string sql = "SELECT count(*) FROM entry WHERE resourceid = @resourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@resourceId", resourceId);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        bFoundEntry = true;
                    }
                }

                if (!bFoundEntry)
                {
                    sql = "INSERT INTO entry(resourceid, doctype, status) VALUES(@resourceId, @docType, @status)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@resourceId", resourceId);
                        cmd.Parameters.AddWithValue("@docType", (int)docType);
                        cmd.Parameters.AddWithValue("@status", (int)docStatus);

                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            GlobalVars.ErrorLogger.Warn("ResourceId is not successfully saved in sqlite.  Warning Message:" + ex.Message);
                        }
                    }
                }

                sql = "INSERT INTO relation(resourceid, parentresourceid, localname) VALUES(@resourceId, @parentResourceId, @localName)";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@resourceId", resourceId);
                    cmd.Parameters.AddWithValue("@parentResourceId", parentid);
                    cmd.Parameters.AddWithValue("@localName", filename);

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        GlobalVars.ErrorLogger.Error(filename + " Failed in saving into local sqlite, Error Message:" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Changes the status of the entry row alone; an unknown ID updates no rows and raises
        /// nothing.
        /// </summary>
        public void UpdateEntryStatus(string resourceId, DocStatus docStatus)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                string sql = "UPDATE entry SET status= @Status  WHERE resourceid= @ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@Status", (int)docStatus));
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes the resource's own links, then links of children that name it as parent, then
        /// its entry row. The children's own entry rows are kept.
        /// </summary>
        public void DeleteOneEntry(string resourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                string sql = "DELETE FROM relation WHERE resourceid= @ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.ExecuteNonQuery();
                }

                sql = "DELETE FROM relation WHERE parentresourceid= @ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.ExecuteNonQuery();
                }

                sql = "DELETE FROM entry  WHERE resourceid= @ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns every parent ID recorded for the resource; an empty list when it has no relation
        /// rows.
        /// </summary>
        public IList<string> GetLocalParentResourceIds(string resourceId)
        {
            IList<string> idList = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                string sql = "SELECT parentresourceid FROM  relation  WHERE resourceid= @ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        idList.Add(reader["parentresourceid"].ToString());
                    }
                    reader.Close();
                }
            }

            return idList;
        }

        /// <summary>
        /// Opens a connection and hands it to the private overload, which the recursive path walk
        /// calls directly to reuse one connection.
        /// </summary>
        public IList<DocsRelationEntity> GetEntryRelations(string resourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                return GetEntryRelations(resourceId,conn);
            }
        
        }

        /// <summary>
        /// Yields one DocsRelationEntity per relation row of resourceId, that is one per parent it
        /// is filed under.
        /// </summary>
        private IList<DocsRelationEntity> GetEntryRelations(string resourceId,SQLiteConnection conn)
        {
            IList<DocsRelationEntity> relationList = new List<DocsRelationEntity>();


            string sql = "SELECT resourceid, parentresourceid, localname  FROM  relation  WHERE resourceid= @ResourceId";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    DocsRelationEntity entity = new DocsRelationEntity();
                    entity.ResourceId = reader["resourceid"].ToString();
                    entity.ParentResourceId = reader["parentresourceid"].ToString();
                    entity.LocalName = reader["localname"].ToString();

                    relationList.Add(entity);
                }
                reader.Close();
            }

            return relationList;
        }

        /// <summary>
        /// Obtain all local Paths for one relation
        /// </summary>
        public IList<string> GetAllLocalPathsForOneRelation(DocsRelationEntity relationEntity)
        {
            // The result holds one relative path per chain of parents leading from this relation
            // up to the root.
            IList<string> localPaths = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                localPaths = QueryAllLocalPathsForOneRelation(relationEntity, conn);
            }
            return localPaths;
        }

        public IList<string> GetAllLocalPathsForOneRelation(string resourceId, string parentResourceId)
        {
            // Reads the stored row so its current local name is used; with no such row the result
            // is an empty list.
            DocsRelationEntity localRelation = GetLocalRelation(resourceId, parentResourceId);
            if (localRelation != null)
            {
                return GetAllLocalPathsForOneRelation(localRelation);
            }

            return new List<String>();          
        }


        /// <summary>
        /// Get the local entry that has resourceId and parentResourceId in local sqlite.
        /// </summary>
        private DocsRelationEntity GetLocalRelation(string resourceId, string parentResouceId)
        {
            // Returns the one matching row, or null when the (resource, parent) pair is not
            // stored.
            DocsRelationEntity localRelation = new DocsRelationEntity();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                string sql = "SELECT resourceid, parentresourceid, localname FROM  relation  WHERE resourceid= @ResourceId AND parentresourceid=@ParentResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResouceId));

                    SQLiteDataReader reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {
                        localRelation.ResourceId = reader["resourceid"].ToString();
                        localRelation.ParentResourceId = reader["parentresourceid"].ToString();
                        localRelation.LocalName = reader["localname"].ToString();
                    }
                    else
                    {
                        reader.Close();
                        return null;
                    }
                    reader.Close();
                }
            }

            return localRelation;
        }

        /// <summary>
        /// Look up the parent relations to obtain all the local paths
        /// </summary>
        private IList<string> QueryAllLocalPathsForOneRelation(DocsRelationEntity localRelation, SQLiteConnection conn)
        {
            IList<string> localPaths = new List<string>();
            // Base case: a relation directly under the root gives just its local name, already a
            // path relative to the docs folder.
            if (localRelation.ParentResourceId == "folder:root")
            {
                localPaths.Add(localRelation.LocalName);
            }
            else
            {

                // Otherwise every relation of the parent is expanded recursively and this name is
                // appended to each parent path. Example: f.txt under folder P, where P is in the
                // root as "A" and also inside folder Q (in the root as "B") as "A2", gives
                // "A\f.txt" and "B\A2\f.txt". A parent with no relation rows adds no paths; parent
                // chains have to end at folder:root without a cycle, since nothing here stops the
                // recursion otherwise.
                IList<DocsRelationEntity> localRelationList = this.GetEntryRelations(localRelation.ParentResourceId, conn);

                foreach (DocsRelationEntity parentRelation in localRelationList)
                {
                    IList<string> localPathSuffixList = QueryAllLocalPathsForOneRelation(parentRelation, conn);
                    foreach (string pathSuffix in localPathSuffixList)
                    {
                        localPaths.Add(pathSuffix + "\\" + localRelation.LocalName);
                    }
                }
            }
            return localPaths;
        }

        /// <summary>
        /// Renames exactly the given (resource, parent) row; names under the resource's other
        /// parents stay as they are, and paths built later use the new name.
        /// </summary>
        public void RenameRelationLocalName(DocsRelationEntity localRelation, string newLocalName)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                string sql = "UPDATE relation SET localname=@NewLocalName   WHERE resourceid=@ResourceId AND parentresourceid=@ParentResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@NewLocalName", newLocalName));
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", localRelation.ResourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", localRelation.ParentResourceId));

                    cmd.ExecuteNonQuery();
                }
            }
        }
      
        /// <summary>
        /// Get all local file relative Paths for one entry through resource Id
        /// </summary>
        public IList<string> GetLocalPathsForOneEntry(string resourceId)
        {
            IList<string> localPathList = new List<string>();
            // The root itself maps to a single empty relative path.
            if (resourceId == "folder:root")
            {
                localPathList.Add(String.Empty);
                return localPathList;
            }

            // Relations are read on their own connection first, then a second connection serves
            // the upward walk; paths from all parents are joined into one list, so a resource
            // filed in two folders yields two paths.
            IList<DocsRelationEntity> localEntryRelations = GetEntryRelations(resourceId);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                foreach (DocsRelationEntity localEntry in localEntryRelations)
                {
                    IList<string> localPathSuffixList = QueryAllLocalPathsForOneRelation(localEntry, conn);
                    foreach (String pathSuffix in localPathSuffixList)
                    {
                        localPathList.Add(pathSuffix);
                    }
                }
            }
            return localPathList;
        }

        /// <summary>
        /// Whether the entry exist in the local DB
        /// </summary>
        public bool IsEntryExistInDB(string resourceId)
        {
            // Looks only at the entry table, so an entry whose links were all removed by
            // RemoveRelationEntry still counts as present.
            bool bFound = false;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                string sql = "SELECT count(*) FROM entry WHERE resourceid =@ResourceId";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    bFound = (Convert.ToInt32(cmd.ExecuteScalar()) > 0);
                }
            }

            return bFound;
        }


        public void RemoveRelationEntry(string resourceId, string parentResourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();

                // Deletes just this one link; the entry row and links to other parents remain.
                string sql = "DELETE FROM relation  WHERE resourceid=@ResourceId AND parentresourceid=@ParentResourceId ";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Find the full resourceId stored locally that ends with the given partial resourceId.
        /// </summary>
        public string GetOriginalResourceId(string partialResourceId)
        {
            if (String.IsNullOrEmpty(partialResourceId))
            {
                return null;
            }

            String fullResourceId = null;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                string sql = "SELECT resourceid FROM entry WHERE resourceid like @ResourceIdPattern";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {

                    // The pattern is "%" plus the partial ID, matching IDs that end with it, e.g.
                    // "abc" matches "document:abc". A "%" or "_" inside the partial ID acts as a
                    // LIKE wildcard, and SQLite's LIKE ignores ASCII case by default.
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceIdPattern", "%" +partialResourceId));
                    
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    // When several IDs match, the first row SQLite returns is used; null when none
                    // match.
                    if(reader.Read())
                    {
                        fullResourceId = reader["resourceid"].ToString();
                    }

                    reader.Close();
                }
            }

            return fullResourceId;
        }


        /// <summary>
        /// Obtain the resourceIds of a local file that lies directly in the root folder.
        /// </summary>
        public IList<string> GetResourceIdOfLocalFileInRoot(string fileName)
        {
            IList<string> resourceIds = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                // Matches the exact name among relations whose parent is the root; DISTINCT keeps
                // each resource once.
                string sql = "SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName  AND parentresourceid = 'folder:root' ";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    SQLiteDataReader reader = cmd.ExecuteReader();

                    while(reader.Read())
                    {
                        string resourceId = reader["resourceid"].ToString();
                        // IDs starting with "folder:" are skipped, so only non-folder resources
                        // are returned.
                        if (!resourceId.StartsWith("folder:"))
                        {
                            resourceIds.Add(resourceId);
                        }
                    }
                    reader.Close();
                }
            }

            return resourceIds;
        }

        /// <summary>
        /// Same lookup as the root variant but across all parents, counting every non-folder
        /// resource stored under this name anywhere.
        /// </summary>
        private IList<string> GetAllResourceIdsOfLocalFile(string fileName)
        {
            IList<string> resourceIds = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                string sql = "SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    SQLiteDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        string resourceId = reader["resourceid"].ToString();
                        if (!resourceId.StartsWith("folder:"))
                        {
                            resourceIds.Add(resourceId);
                        }
                    }
                    reader.Close();
                }
            }

            return resourceIds;
        }


        /// <summary>
        /// Obtain resourceId for local file
        /// </summary>
        public IList<string> GetResourceIdOfLocalFileInSpecificFolder(string fileName, IList<string> parentFolderList)
        {
            IList<string> resourceIds = new List<string>();

            if (String.IsNullOrEmpty(fileName))
            {
                return resourceIds;
            }

            // An empty folder list would mean a file in the root, which
            // GetResourceIdOfLocalFileInRoot handles; here it gives an empty result.
            if (parentFolderList == null || parentFolderList.Count <= 0)
            {
                return resourceIds;
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + m_docsSqliteDBPath + "; Version=3"))
            {
                conn.Open();
                //Obtain the target folder 
                string targetFolderSql = "(SELECT DISTINCT resourceid FROM relation WHERE parentresourceid='folder:root'  AND localname=@Folder0)";

                // Wraps one subquery per folder level: level 0 picks root children named @Folder0,
                // and each later level picks children of the previous set named @Folder{index}.
                // For ["A","B"] the file's parent must be a folder B inside a root folder A. Only
                // parameter names go into the SQL text; the folder names are bound as values.
                for (int index = 1; index < parentFolderList.Count; index++)
                {
                    targetFolderSql = "(SELECT DISTINCT resourceid FROM relation WHERE parentresourceid IN " + targetFolderSql + " AND localname=@Folder" + index + ")";
                }

                string sql = "SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName  AND parentresourceid IN " + targetFolderSql;
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    // Binds one value per level, matching the @Folder0 to @Folder{n-1}
                    // placeholders built above.
                    for (int index = 0; index < parentFolderList.Count; index++)
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@Folder" + index, parentFolderList[index]));
                    }

                    SQLiteDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        string resourceId = reader["resourceid"].ToString();
                        if (!resourceId.StartsWith("folder:"))
                        {
                            resourceIds.Add(resourceId);
                        }
                    }
                    reader.Close();
                }
            }

            return resourceIds;
        }



        /// <summary>
        /// Maps an existing file inside BackupPath\&lt;normalized account&gt;\docs to the resource
        /// ID it was saved from, or null when no single ID fits.
        /// </summary>
        public string GetResourceIdOfLocalFile(string filePath, string userAccount)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }

            if (!System.IO.File.Exists(filePath))
            {
 
                return null;
            }


            string backupFolder = GlobalVars.BackupPath +"\\" + HelperUtilities.GetNormalizedFileName(userAccount) + "\\docs";
            string fileName = System.IO.Path.GetFileName(filePath);

            string localParentFolder = System.IO.Path.GetDirectoryName(filePath);

            // Compared ignoring case, as Windows compares paths.
            if (string.Equals(localParentFolder, backupFolder, StringComparison.OrdinalIgnoreCase))
            {
                // Exactly one non-folder resource with this name in the root is accepted; zero or
                // several give null.
                IList<string> resourceIds = GetResourceIdOfLocalFileInRoot(fileName);

                if (resourceIds.Count == 1)
                {
                    return resourceIds[0];

                }
                else
                {
                    return null;
                }

            }
            else
            {
                IList<string> resourceIds = new List<string>();
                string relativePathOfLocalParentFolder = localParentFolder.Substring(backupFolder.Length + 1);
                string[] parentDirectoryNames = relativePathOfLocalParentFolder.Split(new char[] { '\\', '/' });

                // Every non-folder ID stored under this name is read first, before the nested
                // folder query runs.
                IList<string> resourceIdsOfThisFileName = GetAllResourceIdsOfLocalFile(fileName);
                if (resourceIdsOfThisFileName.Count == 0)
                {
                    //Cannot find any entry in the local sqlite about this file.
                    return null;
                }

                // A name that is unique anywhere is accepted only when it is recorded at this
                // file's path.
                if (resourceIdsOfThisFileName.Count == 1)
                {
                    // The substring is the file's path relative to the docs folder, e.g.
                    // "A\B\f.txt", and Contains compares it with the stored paths
                    // case-sensitively.
                    return GetLocalPathsForOneEntry(resourceIdsOfThisFileName[0]).Contains(filePath.Substring(backupFolder.Length + 1)) ? resourceIdsOfThisFileName[0] : null;
                }

                //Travser all file relation in local sqlite, find those with the same entity name/relative name and parent folder
                IList<string> parentFolderList = new List<string>(parentDirectoryNames);

                // Several resources share the name, so the folder chain decides; if more than one
                // still matches at the same location, null is returned.
                resourceIds = GetResourceIdOfLocalFileInSpecificFolder(fileName, parentFolderList);

                if (resourceIds.Count == 1)
                {
                    return resourceIds[0];

                }

                return null;

            }

        }
    }
}
