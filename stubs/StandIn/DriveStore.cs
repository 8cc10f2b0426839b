// Stand-in for Google's servers: the Drive store in the data folder's drive/ folder (files and
// folders, shared drives with members, a change log, contents), and the calls that change it as
// Google's web UI would (for seeding and tests). Every change appends to the change log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GoogleStandIn
{
    /// <summary>One file or folder. Google-native files keep their text as content.</summary>
    public class DriveFileData
    {
        public string id;
        public string name;
        public string mimeType;
        /// <summary>The owner (My Drive) or the creator (shared drive).</summary>
        public string owner;
        /// <summary>The shared drive holding the item; null for My Drive items.</summary>
        public string driveId;
        public List<string> parents = new List<string>();
        public List<string> sharedWith = new List<string>();
        public bool trashed;
        /// <summary>Deleted for good: kept only so that the change log can report the removal.</summary>
        public bool deleted;
        /// <summary>A user's My Drive root folder.</summary>
        public bool isRoot;
        public long size;
        public string md5Checksum;
        public DateTime createdTime;
        public DateTime modifiedTime;
        public long version;
    }

    public class DriveMemberData
    {
        public string email;
        /// <summary>organizer, fileOrganizer, writer, commenter or reader.</summary>
        public string role;
    }

    public class SharedDriveData
    {
        public string id;
        public string name;
        public string domain;
        public DateTime createdTime;
        public List<DriveMemberData> members = new List<DriveMemberData>();
    }

    public class DriveChangeData
    {
        public long seq;
        public string fileId;
        public DateTime time;
    }

    /// <summary>drive/store.json.</summary>
    public class DriveState
    {
        public List<DriveFileData> files = new List<DriveFileData>();
        public List<SharedDriveData> drives = new List<SharedDriveData>();
        public List<DriveChangeData> changes = new List<DriveChangeData>();
    }

    public static class DriveStore
    {
        public const string Folder = "application/vnd.google-apps.folder";
        public const string Document = "application/vnd.google-apps.document";
        public const string Spreadsheet = "application/vnd.google-apps.spreadsheet";
        public const string Presentation = "application/vnd.google-apps.presentation";
        public const string Drawing = "application/vnd.google-apps.drawing";
        /// <summary>As a parent id: the item is in no folder at all (null means the root).</summary>
        public const string NoFolder = "";

        private static readonly object s_lock = new object();

        private static string Dir
        {
            get { return Path.Combine(StandInData.Root, "drive"); }
        }

        private static string StorePath
        {
            get { return Path.Combine(Dir, "store.json"); }
        }

        private static string ContentPath(string id)
        {
            return Path.Combine(Dir, "content", id);
        }

        internal static string UploadDir
        {
            get { return Path.Combine(Dir, "uploads"); }
        }

        /// <summary>Reads the store under the lock, runs f and writes the store back.</summary>
        internal static T Update<T>(Func<DriveState, T> f)
        {
            lock (s_lock)
            {
                DriveState s = StandInData.ReadJson<DriveState>(StorePath) ?? new DriveState();
                T result = f(s);
                StandInData.WriteJson(StorePath, s);
                return result;
            }
        }

        // ---- the calls Google's UI would make ----

        /// <summary>The id of the user's My Drive root folder (made on first use).</summary>
        public static string RootId(string user)
        {
            return Update(s => Root(s, user).id);
        }

        /// <summary>A new folder; parentId null = the owner's root (or pass a drive id), NoFolder = none.</summary>
        public static string CreateFolder(string user, string name, string parentId = null)
        {
            return CreateFile(user, name, Folder, new byte[0], parentId);
        }

        /// <summary>A new Google document, spreadsheet, presentation or drawing holding the text.</summary>
        public static string CreateGoogleFile(string user, string name, string googleMimeType, string text, string parentId = null)
        {
            return CreateFile(user, name, googleMimeType, Encoding.UTF8.GetBytes(text), parentId);
        }

        /// <summary>A new file with the content; parentId as for CreateFolder.</summary>
        public static string CreateFile(string user, string name, string mimeType, byte[] content, string parentId = null)
        {
            return Update(s =>
            {
                var f = AddFile(s, user, name, mimeType, parentId);
                SetContent(f, content);
                Log(s, f);
                return f.id;
            });
        }

        public static void Rename(string id, string name)
        {
            Change(id, f => f.name = name);
        }

        /// <summary>Moves the item; newParentId as for CreateFolder.</summary>
        public static void Move(string id, string newParentId)
        {
            Update(s =>
            {
                var f = Find(s, id);
                f.parents = ParentsFor(s, f.owner, newParentId, out f.driveId);
                Log(s, f);
                return f;
            });
        }

        public static void Trash(string id)
        {
            Change(id, f => f.trashed = true);
        }

        /// <summary>Deletes for good: the change log then reports the item as removed.</summary>
        public static void Delete(string id)
        {
            Change(id, f => f.deleted = true);
        }

        /// <summary>Shares the item with another user (it shows in their changes, not owned by them).</summary>
        public static void Share(string id, string email)
        {
            Change(id, f => f.sharedWith.Add(email.ToLowerInvariant()));
        }

        public static void UpdateContent(string id, byte[] content)
        {
            Change(id, f => SetContent(f, content));
        }

        /// <summary>A new shared drive in the organizer's domain, with the organizer as member.</summary>
        public static string CreateSharedDrive(string name, string organizer)
        {
            return Update(s =>
            {
                var d = new SharedDriveData { id = "0A" + NewId().Substring(0, 17).ToUpperInvariant(), name = name, domain = StandInData.DomainOf(organizer), createdTime = DateTime.UtcNow };
                d.members.Add(new DriveMemberData { email = organizer.ToLowerInvariant(), role = "organizer" });
                s.drives.Add(d);
                return d.id;
            });
        }

        /// <summary>Adds a member (role organizer, writer, reader, ...) to a shared drive.</summary>
        public static void AddMember(string driveId, string email, string role)
        {
            Update(s =>
            {
                s.drives.First(d => d.id == driveId).members.Add(new DriveMemberData { email = email.ToLowerInvariant(), role = role });
                return driveId;
            });
        }

        /// <summary>The stored item, or null.</summary>
        public static DriveFileData Get(string id)
        {
            return Update(s => s.files.FirstOrDefault(f => f.id == id));
        }

        /// <summary>The items (not deleted) directly in a folder or shared drive.</summary>
        public static List<DriveFileData> Children(string parentId)
        {
            return Update(s => s.files.Where(f => !f.deleted && f.parents.Contains(parentId)).ToList());
        }

        /// <summary>The stored bytes; the text of a Google-native file.</summary>
        public static byte[] Content(string id)
        {
            string path = ContentPath(id);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : new byte[0];
        }

        // ---- used by DriveHandler ----

        internal static string NewId()
        {
            return "1" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        internal static bool Same(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsGoogleType(string mimeType)
        {
            return mimeType != null && mimeType.StartsWith("application/vnd.google-apps.");
        }

        internal static DriveFileData Root(DriveState s, string user)
        {
            var root = s.files.FirstOrDefault(f => f.isRoot && Same(f.owner, user));
            if (root == null)
            {
                root = new DriveFileData { id = "0A" + NewId().Substring(1, 20), name = "My Drive", mimeType = Folder, owner = user.ToLowerInvariant(), isRoot = true, createdTime = DateTime.UtcNow, modifiedTime = DateTime.UtcNow, version = 1 };
                s.files.Add(root);
            }
            return root;
        }

        /// <summary>A stored item, or a shared drive's root folder (id = drive id), or null.</summary>
        internal static DriveFileData Find(DriveState s, string id)
        {
            var f = s.files.FirstOrDefault(x => x.id == id);
            if (f != null)
                return f;
            var d = s.drives.FirstOrDefault(x => x.id == id);
            if (d == null)
                return null;
            return new DriveFileData { id = d.id, name = d.name, mimeType = Folder, driveId = d.id, isRoot = true, createdTime = d.createdTime, modifiedTime = d.createdTime, version = 1 };
        }

        internal static string RoleIn(SharedDriveData d, string user)
        {
            var m = d == null ? null : d.members.FirstOrDefault(x => Same(x.email, user));
            return m == null ? null : m.role;
        }

        /// <summary>Whether the user sees the item: owner, shared with them (or a folder above it is), or a member of its drive.</summary>
        internal static bool CanSee(DriveState s, string user, DriveFileData f)
        {
            if (f == null || f.deleted)
                return false;
            if (f.driveId != null)
                return RoleIn(s.drives.FirstOrDefault(d => d.id == f.driveId), user) != null;
            for (int depth = 0; f != null && depth < 100; depth++)
            {
                if (Same(f.owner, user) || f.sharedWith.Any(e => Same(e, user)))
                    return true;
                f = f.parents.Count > 0 ? s.files.FirstOrDefault(x => x.id == f.parents[0]) : null;
            }
            return false;
        }

        /// <summary>Whether the user may add items under the folder or change the item.</summary>
        internal static bool CanWrite(DriveState s, string user, DriveFileData f)
        {
            if (f.driveId != null)
                return new[] { "organizer", "fileOrganizer", "writer" }.Contains(RoleIn(s.drives.FirstOrDefault(d => d.id == f.driveId), user));
            return CanSee(s, user, f);
        }

        /// <summary>A new item (not yet logged) under parentId: null = the user's root, NoFolder = none.</summary>
        internal static DriveFileData AddFile(DriveState s, string user, string name, string mimeType, string parentId)
        {
            var f = new DriveFileData { id = NewId(), name = name, mimeType = mimeType, owner = user.ToLowerInvariant(), createdTime = DateTime.UtcNow };
            f.parents = ParentsFor(s, user, parentId, out f.driveId);
            s.files.Add(f);
            return f;
        }

        private static List<string> ParentsFor(DriveState s, string user, string parentId, out string driveId)
        {
            driveId = null;
            if (parentId == NoFolder)
                return new List<string>();
            var parent = parentId == null ? Root(s, user) : Find(s, parentId);
            if (parent == null)
                throw new ArgumentException("File not found: " + parentId + ".");
            driveId = parent.driveId;
            return new List<string> { parent.id };
        }

        internal static void SetContent(DriveFileData f, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ContentPath(f.id)));
            System.IO.File.WriteAllBytes(ContentPath(f.id), content);
            bool binary = !IsGoogleType(f.mimeType);
            f.size = binary ? content.LongLength : 0;
            using (var md5 = MD5.Create())
                f.md5Checksum = binary ? BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant() : null;
        }

        /// <summary>Marks the item changed now and appends it to the change log.</summary>
        internal static void Log(DriveState s, DriveFileData f)
        {
            f.modifiedTime = DateTime.UtcNow;
            f.version++;
            long seq = s.changes.Count == 0 ? 1 : s.changes[s.changes.Count - 1].seq + 1;
            s.changes.Add(new DriveChangeData { seq = seq, fileId = f.id, time = f.modifiedTime });
        }

        private static void Change(string id, Action<DriveFileData> change)
        {
            Update(s =>
            {
                var f = Find(s, id);
                change(f);
                Log(s, f);
                return f;
            });
        }
    }
}
