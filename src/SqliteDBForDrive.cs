/*
 * Keeps a per-drive SQLite catalogue of remote items and where each sits locally. An entry table
 * holds one row per resource id with its doc type and status. A relation table links a resource id
 * to a parent id under a local name, so one item may sit under several parents.
 * CreateSQLiteDBIfNotExist must run before the other methods, because each opens its own
 * connection to the file at m_driveSqliteDBPath and assumes both tables exist. Writes go through
 * InsertEntryToDB, the status and name updates, and the deletions; reads turn a local file path
 * back into a resource id and doc type, leaving path building and folder-specific queries to the
 * abstract members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;

using ZetaLongPaths;
namespace PelveTra
{
    /// <summary>
    /// Subclasses supply the four abstract lookups and set the database path. Every public method
    /// here opens, uses and disposes its own connection, so no two calls share a connection or
    /// transaction.
    /// </summary>
    public abstract class SqliteDBForDrive
    {
        /// <summary>
        /// Full path of the SQLite file. The protected constructor leaves it unset, so it must be
        /// assigned before CreateSQLiteDBIfNotExist or any query runs; GetDBConnectionString reads
        /// it on every call.
        /// </summary>
        protected string m_driveSqliteDBPath;

        /// <summary>
        /// Builds the local paths for one relation on a connection the caller has already opened;
        /// GetAllLocalPathsForOneRelation opens that connection and disposes it once this returns.
        /// </summary>
        protected abstract IList<string> QueryAllLocalPathsForOneRelation(DocsRelationEntity localRelation, SQLiteConnection conn);
        /// <summary>
        /// GetResourceIdOfLocalFile uses this to confirm a single name match: the file's path
        /// relative to the drive root must appear in the returned list.
        /// </summary>
        public abstract IList<string> GetLocalPathsForOneEntry(string resourceId);
        /// <summary>
        /// Consulted only for files directly under the drive root; GetResourceIdOfLocalFile accepts
        /// the result only when it holds exactly one id.
        /// </summary>
        public abstract IList<string> GetResourceIdOfLocalFileInRoot(string fileName);
        /// <summary>
        /// Receives the file name and the folder names between the drive root and the file,
        /// outermost first. GetResourceIdOfLocalFile calls it only when the name alone matches two
        /// or more ids, and accepts the result only when it holds exactly one id.
        /// </summary>
        public abstract IList<string> GetResourceIdOfLocalFileInSpecificFolder(string fileName, IList<string> parentFolderList);

        protected SqliteDBForDrive()
        {
        }

        protected string GetDBConnectionString()
        {

            // The builder escapes the path, so a path containing ';' or '=' still forms one
            // DataSource value; Version 3 selects the SQLite 3 format.
            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder { DataSource = m_driveSqliteDBPath, Version = 3 };
            return connectionStringBuilder.ConnectionString;
        }

        public void CreateSQLiteDBIfNotExist()
        {
            // The schema is created only when the file is absent; an existing file is used as it
            // is, even if it lacks the tables.
            if (!File.Exists(m_driveSqliteDBPath))
            {
                SQLiteConnection.CreateFile(m_driveSqliteDBPath);
                using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
                {
                    conn.Open();
                    // One row per resource id; doctype and status hold the integer values of
                    // DocType and DocStatus, as InsertEntryToDB and UpdateEntryStatus write them.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE entry (resourceid TEXT PRIMARY KEY,   doctype INTEGER, status INTEGER)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // The composite key lets one item appear under several parents, each with its
                    // own localname. A second insert of the same pair fails with a constraint
                    // error, which InsertEntryToDB ignores.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE relation (resourceid TEXT REFERENCES entry(resourceid), parentresourceid TEXT REFERENCES entry(resourceid), localname TEXT, PRIMARY KEY(resourceid, parentresourceid))", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // Serves the localname equality lookup in GetAllResourceIdsOfLocalFile.
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE INDEX localname_idx on relation(localname)", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// True when a relation row links resourceId to parentResourceId; because of the composite
        /// key the count can only be 0 or 1.
        /// </summary>
        public bool IsRelationExistInDB(string resourceId, string parentResourceId)
        {
            bool isTrue = false;
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM relation WHERE resourceid =@ResourceId AND parentresourceid=@ParentResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResourceId));
                    isTrue = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            return isTrue;
        }



        /// <summary>
        /// Records one resource under one parent. The entry row is inserted only when absent, so a
        /// later call for a second parent adds just a relation, and docType and docStatus are
        /// ignored for an entry that already exists. Both steps run in one transaction that is
        /// committed at the end.
        /// </summary>
        public void InsertEntryToDB(string resourceId, string parentid, string filename, DocType docType,  DocStatus docStatus)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    bool isEntryExist = false;
                    // check whether the entry(resourceid) exists 
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM entry WHERE resourceid = @resourceId", conn))
                    {
                        cmd.Parameters.AddWithValue("@resourceId", resourceId);
                         if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                         {
                             isEntryExist = true;
                         }
                    }

                   if (!isEntryExist)
                   {
                       // insert the entry if the resource is not found 
                       using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO entry(resourceid, doctype, status) VALUES(@resourceId, @docType, @status)", conn))
                       {
                            cmd.Parameters.AddWithValue("@resourceId", resourceId);
                            cmd.Parameters.AddWithValue("@docType", (int)docType);
                            cmd.Parameters.AddWithValue("@status", (int)docStatus);
                            // A failed entry insert is logged, and the relation insert still runs.
                            // The exception is thrown again only when its message reports a full
                            // database or disk, which leaves the transaction uncommitted.
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                // swallow exception when dealing with "resuorceId Already Exist"
                                GlobalVars.ErrorLogger.Warn(filename + " resourceId is not successfully saved in sqlite.  Warning Message:" + ex.Message);
                                if (ex.Message.Contains("database or disk is full"))
                                {
                                    throw ex;
                                }
                            }
                       }
                   }

                    // filename becomes the relation's localname exactly as given; nothing is
                    // trimmed on write, though the readers below strip trailing dots and spaces.
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO relation(resourceid, parentresourceid, localname) VALUES(@resourceId, @parentResourceId, @localName)", conn))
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
                            // Only the duplicate pair is dropped; any other failure (a full disk, a
                            // busy or locked database) is thrown again, so nothing is committed.
                            if (!ex.Message.Contains("constraint failed"))
                            {
                                throw ex;
                            }
                        }
                    }

                    // Reached only when neither insert threw again; an exception above disposes
                    // the transaction without a commit, so neither row is kept.
                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// Sets the status of an existing entry; an unknown resourceId matches no row and changes
        /// nothing, without an error.
        /// </summary>
        public void UpdateEntryStatus(string resourceId, DocStatus docStatus)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE entry SET status= @Status  WHERE resourceid= @ResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@Status", (int)docStatus));
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes a resource and every relation in which it is the child or the parent, in one
        /// transaction. The relation rows go first, so no relation is left pointing at the deleted
        /// entry. Child entries whose only parent was this resource keep their entry rows.
        /// </summary>
        public void DeleteOneEntry(string resourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM relation WHERE resourceid= @ResourceId", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                        cmd.ExecuteNonQuery();
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM relation WHERE parentresourceid= @ResourceId", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                        cmd.ExecuteNonQuery();
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM entry  WHERE resourceid= @ResourceId", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Get the locl parent resourceids for a file
        /// </summary>
        /// <param name="resourceId">ResourceId of the file which needs to get LocalParentResourceIds from database</param>
        /// <returns>the list of resource ids</returns>
        public IList<string> GetLocalParentResourceIds(string resourceId)
        {
            IList<string> lstParentResourceIds = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                // Each row gives one parent, since a resource may sit under several; a resource
                // with no relations gives an empty list.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT parentresourceid FROM  relation  WHERE resourceid= @ResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        lstParentResourceIds.Add(reader["parentresourceid"].ToString());
                    }
                    reader.Close();
                }
            }
            return lstParentResourceIds;
        }


        /// <summary>
        /// Opens a connection, runs the overload below on it and disposes the connection after the
        /// list is built.
        /// </summary>
        public IList<DocsRelationEntity> GetEntryRelations(string resourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                return GetEntryRelations(resourceId, conn);
            }
        }

        /// <summary>
        /// Get a list of resourceid and localName for a Docs relation
        /// </summary>
        /// <param name="resourceId">resourceId of doc file</param>
        /// <returns>list of relation</returns>
        public IList<DocsRelationEntity> GetEntryRelations(string resourceId, SQLiteConnection conn)
        {
            // The caller owns conn, which must already be open; this method disposes only its own
            // command and reader.
            IList<DocsRelationEntity> lstRelations = new List<DocsRelationEntity>();
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT resourceid, parentresourceid, localname  FROM  relation  WHERE resourceid= @ResourceId", conn))
            {
                cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    DocsRelationEntity entity = new DocsRelationEntity();
                    entity.ResourceId = reader["resourceid"].ToString();
                    entity.ParentResourceId = reader["parentresourceid"].ToString();
                    // Trailing dots and spaces are stripped from the stored name, so a localname
                    // of 'notes. ' comes back as 'notes'; GetLocalRelation applies the same trim.
                    entity.LocalName = reader["localname"].ToString().TrimEnd(new char[] { '.', ' '});
                    lstRelations.Add(entity);
                }
                reader.Close();
            }

            return lstRelations;
        }

        /// <summary>
        /// Opens the connection that the abstract QueryAllLocalPathsForOneRelation needs and
        /// disposes it after that call returns its list.
        /// </summary>
        public IList<string> GetAllLocalPathsForOneRelation(DocsRelationEntity relationEntity)
        {
            IList<string> lstRelativeLocalPath = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                lstRelativeLocalPath = QueryAllLocalPathsForOneRelation(relationEntity, conn);
            }
            return lstRelativeLocalPath;
        }

        /// <summary>
        /// Looks up the relation first; when the pair is not recorded, an empty list is returned
        /// and the subclass query is not called.
        /// </summary>
        public IList<string> GetAllLocalPathsForOneRelation(string resourceId, string parentResourceId)
        {
            DocsRelationEntity relationEntity = GetLocalRelation(resourceId, parentResourceId);
            if (relationEntity != null)
            {
                return GetAllLocalPathsForOneRelation(relationEntity);
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Get the relation based on the resourceId and parentResourceId
        /// </summary>
        /// <returns>DocsRelationEntity</returns>
        private DocsRelationEntity GetLocalRelation(string resourceId, string parentResouceId)
        {
            DocsRelationEntity entity = new DocsRelationEntity();
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT resourceid, parentresourceid, localname FROM  relation  WHERE resourceid= @ResourceId AND parentresourceid=@ParentResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResouceId));
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    // Only the first row is read, and the composite key allows at most one. With
                    // no row the reader is closed and null is returned, which
                    // GetAllLocalPathsForOneRelation checks.
                    if (reader.Read())
                    {
                        entity.ResourceId = reader["resourceid"].ToString();
                        entity.ParentResourceId = reader["parentresourceid"].ToString();
                        entity.LocalName = reader["localname"].ToString().TrimEnd(new char[] { '.', ' '});
                    }
                    else
                    {
                        reader.Close();
                        return null;
                    }
                    reader.Close();
                }
            }
            return entity;
        }

        /// <summary>
        /// Renames the single relation identified by the entity's ResourceId and ParentResourceId;
        /// the entity's LocalName is not read, and a pair that is not stored changes nothing.
        /// </summary>
        public void RenameRelationLocalName(DocsRelationEntity localRelation, string newLocalName)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE relation SET localname=@NewLocalName   WHERE resourceid=@ResourceId AND parentresourceid=@ParentResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@NewLocalName", newLocalName));
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", localRelation.ResourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", localRelation.ParentResourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The same count test as IsRelationExistInDB, but against the entry table, so it is true
        /// even for an entry that has no relations left.
        /// </summary>
        public bool IsEntryExistInDB(string resourceId)
        {
            bool isTrue = false;
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM entry WHERE resourceid =@ResourceId", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    isTrue = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            return isTrue;
        }

        /// <summary>
        /// Deletes one relation only; the entry row stays even when this was its last relation,
        /// unlike in DeleteOneEntry.
        /// </summary>
        public void RemoveRelationEntry(string resourceId, string parentResourceId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM relation  WHERE resourceid=@ResourceId AND parentresourceid=@ParentResourceId ", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ResourceId", resourceId));
                    cmd.Parameters.Add(new SQLiteParameter("@ParentResourceId", parentResourceId));
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Finds every id with a relation named exactly fileName under any parent, keeping only
        /// entries whose doctype is above zero. The match uses SQLite's default case-sensitive
        /// equality, and DISTINCT lists an id once however many of its relations share the name.
        /// </summary>
        private IList<string> GetAllResourceIdsOfLocalFile(string fileName)
        {
            IList<string> idlist = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT resourceid FROM entry WHERE doctype > 0   AND  resourceid in  (SELECT DISTINCT resourceid FROM relation WHERE localname = @FileName)", conn))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        idlist.Add(reader["resourceid"].ToString());
                    }
                    reader.Close();
                }
            }

            return idlist;


        }


        /// <summary>
        /// Turns a local file into a resource id. It returns null whenever the answer is missing or
        /// not unique: an empty path, a file absent on disk, or zero or several matching ids.
        /// </summary>
        public string GetResourceIdOfLocalFile(string filePath, string driveRootPath)
        {

            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            if (!ZlpIOHelper.FileExists(filePath))
            {
                return null;
            }
            string fileName = System.IO.Path.GetFileName(filePath);
            string parentFullPath = System.IO.Path.GetDirectoryName(filePath);
            // This is a plain string comparison, so driveRootPath must be in the form
            // GetDirectoryName returns, with no trailing separator, and filePath must lie under
            // it.
            if (parentFullPath == driveRootPath)
            {
                // if the file is located in root, 
                IList<string> idlist = GetResourceIdOfLocalFileInRoot(fileName);
                if (idlist.Count == 1)
                {
                    return idlist[0];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // if the file is not located in root 
                string[] driveRootPathSegments = parentFullPath.Substring(driveRootPath.Length + 1).Split(new char[] { '\\', '/' });
                // The name-only lookup comes first. A single item of that name counts only when it
                // is recorded at this file's path; the folder chain is consulted when several
                // items share the file name.
                IList<string> idlist = GetAllResourceIdsOfLocalFile(fileName);
                if (idlist.Count == 0)
                {
                    return null;
                }
                else if (idlist.Count == 1)
                {
                    // Continuing the example, the id is returned only if the paths from
                    // GetLocalPathsForOneEntry include A\B\x.txt. The list's Contains is an exact
                    // match, so a difference in case or separator gives null.
                    return GetLocalPathsForOneEntry(idlist[0]).Contains(filePath.Substring(driveRootPath.Length + 1)) ? idlist[0] : null;
                }

                IList<string> parentFolderList = new List<string>(driveRootPathSegments);
                // Reached with two or more name matches; the folder chain narrows them, and any
                // result other than exactly one id gives null.
                idlist = GetResourceIdOfLocalFileInSpecificFolder(fileName, parentFolderList);
                if (idlist.Count == 1)
                {
                    return idlist[0];
                }

                return null;
            }
        }



        public DocType GetDocsTypeOfLocalFile(string filePath, string driveRootPath)
        {
            string resourceId = string.Empty;

            // Any exception from the lookup, including a database error, is absorbed here and
            // reported as DocType.File, the same as when no unique id or no entry row is found.
            try
            {
                resourceId = GetResourceIdOfLocalFile(filePath, driveRootPath);
            }
            catch (Exception)
            {
                return DocType.File;
            }

            if (string.IsNullOrEmpty(resourceId))
            {
                return DocType.File;
            }
           


            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();                   
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT doctype FROM entry WHERE resourceid =@ResourceId", conn))
                {
                    cmd.Parameters.AddWithValue("@ResourceId", resourceId);

                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DocType dt = DocType.File;

                    if (reader.Read())
                    {
                        // The stored integer is cast back to the enum, mirroring the (int) cast in
                        // InsertEntryToDB.
                        dt = (DocType) Convert.ToInt32(reader["doctype"]);
                    }
                    else
                    {
                        dt = DocType.File;
                    }
                    reader.Close();

                    return dt;
                }
            }

        }

        /// <summary>
        /// The same entry lookup as the end of GetDocsTypeOfLocalFile, for a known id; a null,
        /// empty or unknown id gives DocType.File.
        /// </summary>
        public DocType GetDocsTypeOfFile(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                return DocType.File;
            }

            using (SQLiteConnection conn = new SQLiteConnection(GetDBConnectionString(), true))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT doctype FROM entry WHERE resourceid =@ResourceId", conn))
                {
                    cmd.Parameters.AddWithValue("@ResourceId", resourceId);

                    SQLiteDataReader reader = cmd.ExecuteReader();

                    DocType dt = DocType.File;
                    if (reader.Read())
                    {
                        dt = (DocType) Convert.ToInt32(reader["doctype"]);
                    }
                    else
                    {
                        dt = DocType.File;
                    }
                    reader.Close();
                    return dt;
                }
            }
        }

    }
}
