// Stands in for the GData client library's contacts feeds: RequestSettings, Feed<T> and its Atom feed,
// the groups feed, the contacts query and the gd: extension elements of a contact.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Google.Contacts;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        public RequestSettings(string applicationName, string oAuth2Token)
        {
            Application = applicationName;
            Token = oAuth2Token;
        }

        public string Application { get; private set; }

        public string Token { get; private set; }
    }

    public class Feed<T> where T : Contact
    {
        internal Feed(List<T> entries, AtomFeed atomFeed)
        {
            Entries = entries;
            AtomFeed = atomFeed;
        }

        public IEnumerable<T> Entries { get; private set; }

        public AtomFeed AtomFeed { get; private set; }
    }

    /// <summary>The Atom form of a contacts feed, as the GData contacts API sends it.</summary>
    public class AtomFeed
    {
        internal const string AtomNs = "http://www.w3.org/2005/Atom";
        internal const string GdNs = "http://schemas.google.com/g/2005";
        internal const string GContactNs = "http://schemas.google.com/contact/2008";
        internal const string OpenSearchNs = "http://a9.com/-/spec/opensearch/1.1/";

        private string m_id;
        private string m_title;
        private string m_author;
        private IEnumerable<Contact> m_entries;
        private int m_count;

        internal AtomFeed(string id, string title, string author, DateTime updated, IEnumerable<Contact> entries, int count)
        {
            m_id = id;
            m_title = title;
            m_author = author;
            Updated = updated;
            m_entries = entries;
            m_count = count;
        }

        public DateTime Updated { get; private set; }

        public void SaveToXml(Stream stream)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartDocument();
                w.WriteStartElement("feed", AtomNs);
                w.WriteAttributeString("xmlns", "openSearch", null, OpenSearchNs);
                w.WriteAttributeString("xmlns", "gContact", null, GContactNs);
                w.WriteAttributeString("xmlns", "gd", null, GdNs);
                w.WriteElementString("id", AtomNs, m_id);
                w.WriteElementString("updated", AtomNs, FormatTime(Updated));
                WriteCategory(w);
                w.WriteStartElement("title", AtomNs);
                w.WriteAttributeString("type", "text");
                w.WriteString(m_title);
                w.WriteEndElement();
                w.WriteStartElement("author", AtomNs);
                w.WriteElementString("name", AtomNs, m_author);
                w.WriteElementString("email", AtomNs, m_id);
                w.WriteEndElement();
                w.WriteElementString("totalResults", OpenSearchNs, m_count.ToString());
                foreach (Contact c in m_entries)
                {
                    c.WriteAtom(w);
                }
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        internal static void WriteCategory(XmlWriter w)
        {
            w.WriteStartElement("category", AtomNs);
            w.WriteAttributeString("scheme", "http://schemas.google.com/g/2005#kind");
            w.WriteAttributeString("term", "http://schemas.google.com/contact/2008#contact");
            w.WriteEndElement();
        }

        internal static string FormatTime(DateTime time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Google.GData.Contacts
{
    public class GroupsFeed
    {
        internal GroupsFeed(List<Group> entries)
        {
            Entries = entries;
        }

        public IEnumerable<Group> Entries { get; private set; }
    }

    public class ContactsQuery
    {
        public ContactsQuery(string uri)
        {
            Uri = uri;
            StartDate = DateTime.MinValue;
        }

        public string Uri { get; private set; }

        /// <summary>The Atom id of a group: only its members are returned.</summary>
        public string Group { get; set; }

        /// <summary>Only contacts updated at or after this time are returned (updated-min).</summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Zero, the default, returns every matching contact in one feed in this stub; Google's
        /// contacts feed falls back to 25 entries a page, and this stub has no start index for
        /// later pages.
        /// </summary>
        public int NumberToRetrieve { get; set; }

        public static string CreateContactsUri(string userEmail)
        {
            return "https://www.google.com/m8/feeds/contacts/" + System.Uri.EscapeDataString(userEmail) + "/full";
        }
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }

        public string GivenName { get; set; }

        public string FamilyName { get; set; }
    }

    public class EMail
    {
        public string Address { get; set; }

        public string Rel { get; set; }

        public bool Primary { get; set; }
    }

    public class PhoneNumber
    {
        public string Value { get; set; }

        public string Rel { get; set; }
    }

    public class GroupMembership
    {
        public string HRef { get; set; }
    }
}
