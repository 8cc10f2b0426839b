// Stand-in for Mail.dll's IMAP client (Limilabs.Client, Limilabs.Client.IMAP): plays Gmail's IMAP
// in-process over the user's mailbox in the stand-in data folder (GoogleStandIn.MailStore). No
// network is used; only the Gmail host is accepted and only tokens the stand-in issued.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GoogleStandIn;
using Limilabs.Mail;

namespace Limilabs.Client
{
    /// <summary>A refusal or error reported by the server.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }
}

namespace Limilabs.Client.IMAP
{
    public class FolderInfo
    {
        public string Name { get; private set; }
        public List<string> Flags { get; private set; }

        public bool CanSelect
        {
            get { return !Flags.Contains("\\Noselect"); }
        }

        public FolderInfo(string name, IEnumerable<string> flags)
        {
            Name = name;
            Flags = new List<string>(flags);
        }
    }

    /// <summary>The selected folder.</summary>
    public class FolderStatus
    {
        public string Name { get; internal set; }
        public long UIDValidity { get; internal set; }
        public int MessageCount { get; internal set; }
    }

    /// <summary>Finds the special folders of a folder list by their flags; null when absent.</summary>
    public class CommonFolders
    {
        private readonly List<FolderInfo> m_folders;

        public CommonFolders(List<FolderInfo> folders)
        {
            m_folders = folders;
        }

        private FolderInfo ByFlag(string flag)
        {
            return m_folders.FirstOrDefault(f => f.Flags.Contains(flag));
        }

        public FolderInfo AllMail { get { return ByFlag("\\All"); } }
        public FolderInfo Inbox { get { return ByFlag("\\Inbox") ?? m_folders.FirstOrDefault(f => String.Equals(f.Name, "INBOX", StringComparison.OrdinalIgnoreCase)); } }
        public FolderInfo Spam { get { return ByFlag("\\Junk"); } }
        public FolderInfo Trash { get { return ByFlag("\\Trash"); } }
        public FolderInfo Sent { get { return ByFlag("\\Sent"); } }
        public FolderInfo Drafts { get { return ByFlag("\\Drafts"); } }
        public FolderInfo Flagged { get { return ByFlag("\\Flagged"); } }
        public FolderInfo Important { get { return ByFlag("\\Important"); } }
        public FolderInfo Archive { get { return ByFlag("\\Archive"); } }
    }

    public class MessageInfo
    {
        /// <summary>X-GM-LABELS: system labels with their backslash (\Inbox, \Sent...), user labels by name.</summary>
        public List<string> GmailLabels { get; internal set; }
    }

    public class ImapResponse
    {
        public List<string> Lines { get; internal set; }
    }

    public class Range
    {
        public long Start { get; private set; }
        public long End { get; private set; }

        public Range(long start, long end)
        {
            Start = start;
            End = end;
        }
    }

    public interface ICriterion
    {
        bool Matches(long uid);
    }

    public static class Expression
    {
        private class UidCriterion : ICriterion
        {
            public Range Range;

            public bool Matches(long uid)
            {
                return uid >= Math.Min(Range.Start, Range.End) && uid <= Math.Max(Range.Start, Range.End);
            }
        }

        public static ICriterion UID(Range range)
        {
            return new UidCriterion { Range = range };
        }
    }

    public class SearchQuery
    {
        private readonly Imap m_client;

        internal SearchQuery(Imap client)
        {
            m_client = client;
        }

        /// <summary>UIDs of the selected folder that match, ascending.</summary>
        public List<long> Where(ICriterion criterion)
        {
            return m_client.SelectedUids().Where(criterion.Matches).ToList();
        }
    }

    public class Imap : IDisposable
    {
        public const string GmailHost = "imap.gmail.com";

        private bool m_connected;
        private string m_user;
        private MailFolderSpec m_selected;

        public FolderStatus CurrentFolder { get; private set; }

        public void ConnectSSL(string host)
        {
            // Any letter case of the Gmail host name is accepted, and no socket or port is used.
            // Mail.dll's ConnectSSL instead opens a TLS connection to whatever server the host
            // names.
            if (!String.Equals(host, GmailHost, StringComparison.OrdinalIgnoreCase))
                throw new ServerException("Connection failed: no IMAP server at " + host);
            m_connected = true;
        }

        /// <summary>XOAUTH2: the access token must be one the token server issued for this user.</summary>
        public void LoginOAUTH2(string user, string accessToken)
        {
            if (!m_connected)
                throw new ServerException("Not connected.");
            string owner = StandInData.UserOfToken(accessToken);
            if (owner == null || !String.Equals(owner, user, StringComparison.OrdinalIgnoreCase))
                throw new ServerException("[AUTHENTICATIONFAILED] Invalid credentials (Failure)");
            m_user = owner;
        }

        private string User
        {
            get
            {
                if (m_user == null)
                    throw new ServerException("Not logged in.");
                return m_user;
            }
        }

        public List<FolderInfo> GetFolders()
        {
            return MailStore.Folders(User).Select(f => new FolderInfo(f.Name, f.Flag == null ? new string[0] : new[] { f.Flag })).ToList();
        }

        public FolderStatus Select(FolderInfo folder)
        {
            return Select(folder.Name);
        }

        public FolderStatus Select(string name)
        {
            MailFolderSpec folder = MailStore.FindFolder(User, name);
            if (folder == null || !folder.CanSelect)
                throw new ServerException("[NONEXISTENT] Unknown Mailbox: " + name + " (Failure)");
            long validity;
            int count = MailStore.Members(m_user, folder, out validity).Count;
            m_selected = folder;
            CurrentFolder = new FolderStatus { Name = folder.Name, UIDValidity = validity, MessageCount = count };
            return CurrentFolder;
        }

        private SortedList<long, int> Selected()
        {
            if (m_selected == null)
                throw new ServerException("No folder selected.");
            long validity;
            return MailStore.Members(User, m_selected, out validity);
        }

        internal IList<long> SelectedUids()
        {
            return Selected().Keys;
        }

        private int MessageOf(long uid)
        {
            int id;
            if (!Selected().TryGetValue(uid, out id))
                throw new ServerException("No message with UID " + uid + " in " + m_selected.Name);
            return id;
        }

        public SearchQuery Search()
        {
            return new SearchQuery(this);
        }

        public byte[] PeekMessageByUID(long uid)
        {
            return MailStore.ReadMessage(User, MessageOf(uid));
        }

        public MessageInfo GetMessageInfoByUID(long uid)
        {
            int id = MessageOf(uid);
            StoredMessage m = MailStore.Messages(User).First(x => x.id == id);
            return new MessageInfo { GmailLabels = new List<string>(m.labels) };
        }

        /// <summary>APPEND to the selected folder; returns the new message's UID there.</summary>
        public long UploadMessage(IMail mail)
        {
            Selected();
            int id = MailStore.Append(User, m_selected, ((MimeMail)mail).GetBytes());
            return Selected().First(p => p.Value == id).Key;
        }

        public void CreateFolder(string name)
        {
            if (!MailStore.CreateLabel(User, name))
                throw new ServerException("[ALREADYEXISTS] Folder name conflicts with existing folder name. (Failure)");
        }

        /// <summary>
        /// Raw commands on the selected folder: "UID SEARCH UID set" and
        /// "UID STORE set +X-GM-LABELS (labels)". Other commands get a BAD line.
        /// </summary>
        public ImapResponse SendCommand(string command)
        {
            var lines = new List<string>();
            Match search = Regex.Match(command, @"^UID SEARCH UID (\S+)$", RegexOptions.IgnoreCase);
            Match store = Regex.Match(command, @"^UID STORE (\S+) \+X-GM-LABELS \((.*)\)$", RegexOptions.IgnoreCase);
            if (search.Success)
            {
                IList<long> uids = SelectedUids();
                lines.Add(("* SEARCH " + String.Join(" ", uids.Where(u => InSet(search.Groups[1].Value, u, uids)))).TrimEnd());
                lines.Add("OK SEARCH completed (Success)");
            }
            else if (store.Success)
            {
                SortedList<long, int> members = Selected();
                List<string> labels = Regex.Matches(store.Groups[2].Value, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                foreach (var p in members.Where(p => InSet(store.Groups[1].Value, p.Key, members.Keys)))
                {
                    MailStore.AddLabels(User, p.Value, labels);
                    lines.Add("* FETCH (UID " + p.Key + ")");
                }
                lines.Add("OK Success");
            }
            else
            {
                lines.Add("BAD Unknown command");
            }
            return new ImapResponse { Lines = lines };
        }

        /// <summary>IMAP sequence set of UIDs (n, n:m, n:*, comma lists); * is the highest UID.</summary>
        private static bool InSet(string set, long uid, IList<long> uids)
        {
            long max = uids.Count == 0 ? 0 : uids[uids.Count - 1];
            foreach (string part in set.Split(','))
            {
                string[] ends = part.Split(':');
                long a = ends[0] == "*" ? max : long.Parse(ends[0]);
                long b = ends.Length > 1 ? (ends[1] == "*" ? max : long.Parse(ends[1])) : a;
                if (uid >= Math.Min(a, b) && uid <= Math.Max(a, b))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This stub only clears the connected flag, the login and the selected folder, so the same
        /// object can connect again. Mail.dll's Close instead logs out and closes the network
        /// connection.
        /// </summary>
        public void Close()
        {
            m_connected = false;
            m_user = null;
            m_selected = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
