// Stand-in for Mail.dll's message classes (Limilabs.Mail, Limilabs.Mail.Headers): a parsed .eml
// message, read with MimeKit, keeping its original bytes.
using System;
using System.Collections.Generic;
using System.IO;
using Limilabs.Mail.Headers;
using MimeKit;

namespace Limilabs.Mail.Headers
{
    /// <summary>An address of a header: a single mailbox or a named group.</summary>
    public abstract class MailAddress
    {
        public string Name { get; set; }
    }

    public class MailBox : MailAddress
    {
        public string Address { get; set; }

        public MailBox(string address, string name)
        {
            Address = address;
            Name = name;
        }
    }

    public class MailGroup : MailAddress
    {
        private readonly List<MailBox> m_addresses = new List<MailBox>();

        public MailGroup(string name)
        {
            Name = name;
        }

        public IList<MailBox> Addresses
        {
            get { return m_addresses; }
        }
    }
}

namespace Limilabs.Mail
{
    public interface IMail
    {
        /// <summary>The Date header as written in the message; null when it is missing or unreadable.</summary>
        DateTime? Date { get; set; }
        string MessageID { get; }
        string Subject { get; }
        IList<MailBox> From { get; }
        IList<MailAddress> To { get; }
        /// <summary>Writes the message as received; a Date that was set replaces the Date header.</summary>
        void Save(string path);
    }

    public class MailBuilder
    {
        public IMail CreateFromEml(byte[] eml)
        {
            return new MimeMail(eml);
        }

        /// <summary>Throws when the file can't be read or holds no message.</summary>
        public IMail CreateFromEmlFile(string path)
        {
            return new MimeMail(File.ReadAllBytes(path));
        }
    }

    internal class MimeMail : IMail
    {
        private readonly byte[] m_raw;
        private readonly MimeMessage m_message;
        private bool m_dateChanged;

        public MimeMail(byte[] eml)
        {
            if (eml == null || eml.Length == 0)
                throw new FormatException("The message is empty.");
            m_raw = eml;
            using (var stream = new MemoryStream(eml))
                m_message = MimeMessage.Load(stream);
            if (m_message.Headers.Count == 0)
                throw new FormatException("The message has no headers.");
        }

        public DateTime? Date
        {
            get
            {
                if (!m_message.Headers.Contains(HeaderId.Date) || m_message.Date == DateTimeOffset.MinValue)
                    return null;
                return m_message.Date.DateTime;
            }
            set
            {
                if (value == null)
                    m_message.Headers.Remove(HeaderId.Date);
                else
                    m_message.Date = new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(value.Value));
                m_dateChanged = true;
            }
        }

        public string MessageID
        {
            get { return m_message.MessageId; }
        }

        public string Subject
        {
            get { return m_message.Subject; }
        }

        public IList<MailBox> From
        {
            get
            {
                var list = new List<MailBox>();
                foreach (MailboxAddress m in m_message.From.Mailboxes)
                    list.Add(new MailBox(m.Address, m.Name));
                return list;
            }
        }

        public IList<MailAddress> To
        {
            get
            {
                var list = new List<MailAddress>();
                foreach (InternetAddress a in m_message.To)
                {
                    var group = a as GroupAddress;
                    if (group != null)
                    {
                        var g = new MailGroup(group.Name);
                        foreach (MailboxAddress m in group.Members.Mailboxes)
                            g.Addresses.Add(new MailBox(m.Address, m.Name));
                        list.Add(g);
                    }
                    else
                    {
                        var m = (MailboxAddress)a;
                        list.Add(new MailBox(m.Address, m.Name));
                    }
                }
                return list;
            }
        }

        /// <summary>The bytes to store or upload: the original ones unless the Date was set.</summary>
        internal byte[] GetBytes()
        {
            if (!m_dateChanged)
                return m_raw;
            using (var stream = new MemoryStream())
            {
                m_message.WriteTo(stream);
                return stream.ToArray();
            }
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, GetBytes());
        }
    }
}
