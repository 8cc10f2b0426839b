// Stand-in for Gmail's mail store: a user's messages (raw .eml) with their Gmail labels, kept in
// users/<email>/mail/ of the stand-in data folder (mailbox.json and <id>.eml), and the IMAP
// folders computed from the labels, each with its UIDVALIDITY and stable UIDs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GoogleStandIn
{
    public class StoredMessage
    {
        public int id;
        public List<string> labels = new List<string>();
    }

    public class StoredFolder
    {
        public long uidValidity;
        public long uidNext = 1;
        /// <summary>Message id -> UID in this folder; a UID once given is kept.</summary>
        public Dictionary<int, long> uids = new Dictionary<int, long>();
    }

    public class MailboxData
    {
        public int nextId = 1;
        public List<StoredMessage> messages = new List<StoredMessage>();
        /// <summary>Labels created without a message (CreateFolder).</summary>
        public List<string> labels = new List<string>();
        public Dictionary<string, StoredFolder> folders = new Dictionary<string, StoredFolder>();
    }

    /// <summary>One IMAP folder: its name, special-use flag and the system label it shows.</summary>
    public class MailFolderSpec
    {
        public string Name;
        public string Flag;
        public string Label;
        public bool CanSelect = true;
    }

    public static class MailStore
    {
        public const string Inbox = "INBOX";
        public const string AllMail = "[Gmail]/All Mail";
        private static readonly object s_lock = new object();

        /// <summary>The [Gmail] folders: name, special-use flag, the label that puts a message there.</summary>
        private static readonly MailFolderSpec[] s_systemFolders =
        {
            new MailFolderSpec { Name = "[Gmail]", Flag = "\\Noselect", CanSelect = false },
            new MailFolderSpec { Name = AllMail, Flag = "\\All" },
            new MailFolderSpec { Name = "[Gmail]/Drafts", Flag = "\\Drafts", Label = "\\Draft" },
            new MailFolderSpec { Name = "[Gmail]/Important", Flag = "\\Important", Label = "\\Important" },
            new MailFolderSpec { Name = "[Gmail]/Sent Mail", Flag = "\\Sent", Label = "\\Sent" },
            new MailFolderSpec { Name = "[Gmail]/Spam", Flag = "\\Junk", Label = "\\Spam" },
            new MailFolderSpec { Name = "[Gmail]/Starred", Flag = "\\Flagged", Label = "\\Starred" },
            new MailFolderSpec { Name = "[Gmail]/Trash", Flag = "\\Trash", Label = "\\Trash" },
        };

        private static string MailDir(string user)
        {
            string dir = Path.Combine(StandInData.UserDir(user), "mail");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static T Update<T>(string user, Func<MailboxData, T> change, bool save = true)
        {
            lock (s_lock)
            {
                string file = Path.Combine(MailDir(user), "mailbox.json");
                MailboxData data = StandInData.ReadJson<MailboxData>(file) ?? new MailboxData();
                T result = change(data);
                if (save)
                    StandInData.WriteJson(file, data);
                return result;
            }
        }

        /// <summary>Stores a message (raw .eml) with Gmail labels (\Inbox, \Sent, \Spam, \Trash, user labels...); returns its id.</summary>
        public static int AddMessage(string user, byte[] eml, params string[] labels)
        {
            return Update(user, d =>
            {
                var m = new StoredMessage { id = d.nextId++ };
                m.labels.AddRange(labels);
                File.WriteAllBytes(Path.Combine(MailDir(user), m.id + ".eml"), eml);
                d.messages.Add(m);
                return m.id;
            });
        }

        public static int AddMessage(string user, string eml, params string[] labels)
        {
            return AddMessage(user, Encoding.UTF8.GetBytes(eml), labels);
        }

        /// <summary>The user's messages with their labels.</summary>
        public static List<StoredMessage> Messages(string user)
        {
            return Update(user, d => d.messages, false);
        }

        public static byte[] ReadMessage(string user, int id)
        {
            string file = Path.Combine(MailDir(user), id + ".eml");
            if (!File.Exists(file))
                throw new FileNotFoundException("No message " + id);
            return File.ReadAllBytes(file);
        }

        /// <summary>Adds a label without a message; false when the folder already exists.</summary>
        public static bool CreateLabel(string user, string label)
        {
            return Update(user, d =>
            {
                if (Folders(d).Any(f => String.Equals(f.Name, label, StringComparison.OrdinalIgnoreCase)))
                    return false;
                d.labels.Add(label);
                return true;
            });
        }

        public static void AddLabels(string user, int id, IEnumerable<string> labels)
        {
            Update(user, d =>
            {
                StoredMessage m = d.messages.First(x => x.id == id);
                foreach (string l in labels)
                    if (!m.labels.Contains(l))
                        m.labels.Add(l);
                return 0;
            });
        }

        public static List<MailFolderSpec> Folders(string user)
        {
            return Update(user, d => Folders(d), false);
        }

        /// <summary>INBOX, the user labels (with their parents) and the [Gmail] folders.</summary>
        private static List<MailFolderSpec> Folders(MailboxData d)
        {
            var userLabels = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string l in d.labels.Concat(d.messages.SelectMany(m => m.labels)).Where(l => !l.StartsWith("\\")))
            {
                string[] parts = l.Split('/');
                for (int i = 1; i <= parts.Length; i++)
                    userLabels.Add(String.Join("/", parts, 0, i));
            }
            var list = new List<MailFolderSpec> { new MailFolderSpec { Name = Inbox, Label = "\\Inbox" } };
            list.AddRange(userLabels.Select(l => new MailFolderSpec { Name = l, Label = l }));
            list.AddRange(s_systemFolders);
            return list;
        }

        /// <summary>The folder of that name (INBOX in any case), or null.</summary>
        public static MailFolderSpec FindFolder(string user, string name)
        {
            return Folders(user).FirstOrDefault(f => f.Name == name || (f.Name == Inbox && String.Equals(name, Inbox, StringComparison.OrdinalIgnoreCase)));
        }

        private static bool InFolder(StoredMessage m, MailFolderSpec folder)
        {
            bool deleted = m.labels.Contains("\\Spam") || m.labels.Contains("\\Trash");
            if (folder.Name == AllMail)
                return !deleted;
            if (folder.Label == "\\Spam" || folder.Label == "\\Trash")
                return m.labels.Contains(folder.Label);
            return !deleted && folder.Label != null && m.labels.Contains(folder.Label);
        }

        /// <summary>
        /// The folder's UIDVALIDITY and its messages as UID -> message id, ascending. Messages new to
        /// the folder get the next UIDs, in the order they were stored.
        /// </summary>
        public static SortedList<long, int> Members(string user, MailFolderSpec folder, out long uidValidity)
        {
            long validity = 0;
            SortedList<long, int> result = Update(user, d =>
            {
                StoredFolder f;
                if (!d.folders.TryGetValue(folder.Name, out f))
                {
                    f = new StoredFolder { uidValidity = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + d.folders.Count };
                    d.folders[folder.Name] = f;
                }
                var members = new SortedList<long, int>();
                foreach (StoredMessage m in d.messages.Where(m => InFolder(m, folder)).OrderBy(m => m.id))
                {
                    long uid;
                    if (!f.uids.TryGetValue(m.id, out uid))
                    {
                        uid = f.uidNext++;
                        f.uids[m.id] = uid;
                    }
                    members.Add(uid, m.id);
                }
                validity = f.uidValidity;
                return members;
            });
            uidValidity = validity;
            return result;
        }

        /// <summary>Stores a message appended to a folder: it gets the label of that folder.</summary>
        public static int Append(string user, MailFolderSpec folder, byte[] eml)
        {
            return folder.Label == null ? AddMessage(user, eml) : AddMessage(user, eml, folder.Label);
        }
    }
}
