// Stands in for the GData contacts API (Google.Contacts): ContactsRequest answering from the stand-in
// data folder, Contact and Group.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using GoogleStandIn;

namespace Google.Contacts
{
    public class ContactsRequest
    {
        private RequestSettings m_settings;

        public ContactsRequest(RequestSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>The user whose contacts a feed URI names ("default" = the token's user).</summary>
        private string UserOf(string uri)
        {
            string user = StandInData.UserOfToken(m_settings.Token);
            // Failures are thrown here as InvalidOperationException wrapping a WebException with
            // the status, whereas the GData library throws GDataRequestException, so handlers
            // written for that type do not catch these.
            if (user == null)
                throw new InvalidOperationException("Execution of request failed: " + uri,
                    new WebException("The remote server returned an error: (401) Unauthorized."));

            string[] parts = uri.Split('/');
            string named = Uri.UnescapeDataString(parts[parts.Length - 2]);
            if (named != "default" && !String.Equals(named, user, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Execution of request failed: " + uri,
                    new WebException("The remote server returned an error: (403) Forbidden."));
            return user;
        }

        public GroupsFeed GetGroups()
        {
            string user = UserOf("https://www.google.com/m8/feeds/groups/default/full");
            return new GroupsFeed(ContactsStore.LoadGroups(user).Select(g => new Group(user, g)).ToList());
        }

        public Feed<T> Get<T>(ContactsQuery query) where T : Contact
        {
            string user = UserOf(query.Uri);
            DateTime now = DateTime.UtcNow;
            IEnumerable<StoredContact> found = ContactsStore.LoadContacts(user);
            if (!String.IsNullOrEmpty(query.Group))
                found = found.Where(c => c.groups.Any(g => ContactsStore.GroupUri(user, g) == query.Group));
            if (query.StartDate > DateTime.MinValue)
            {
                DateTime start = query.StartDate.Kind == DateTimeKind.Local ? query.StartDate.ToUniversalTime() : query.StartDate;
                found = found.Where(c => c.updated.ToUniversalTime().Ticks >= start.Ticks);
            }
            List<StoredContact> list = found.OrderBy(c => c.updated).ToList();
            int total = list.Count;
            if (query.NumberToRetrieve > 0)
                list = list.Take(query.NumberToRetrieve).ToList();

            List<T> entries = list.Select(c => (T)new Contact(user, c)).ToList();
            DirectoryUserData owner = StandInData.FindUser(user);
            string ownerName = owner == null ? user : owner.fullName;
            AtomFeed atom = new AtomFeed(user, ownerName + "'s Contacts", ownerName, now, entries, total);
            return new Feed<T>(entries, atom);
        }
    }

    public class Group
    {
        internal Group(string user, StoredContactGroup g)
        {
            Id = ContactsStore.GroupUri(user, g.id);
            Title = g.systemGroup != null ? "System Group: " + g.title : g.title;
            SystemGroup = g.systemGroup;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }

        /// <summary>The system group's name (e.g. "Contacts"), null for a user's own group.</summary>
        public string SystemGroup { get; private set; }
    }

    public class Contact
    {
        public Contact()
        {
            Name = new Name();
            Emails = new List<EMail>();
            Phonenumbers = new List<PhoneNumber>();
            GroupMembership = new List<GroupMembership>();
        }

        internal Contact(string user, StoredContact c) : this()
        {
            Id = ContactsStore.ContactUri(user, c.id);
            Updated = c.updated;
            Name = new Name { FullName = c.fullName, GivenName = c.givenName, FamilyName = c.familyName };
            foreach (StoredEmail e in c.emails)
                Emails.Add(new EMail { Address = e.address, Rel = e.rel, Primary = e.primary });
            foreach (StoredPhone p in c.phones)
                Phonenumbers.Add(new PhoneNumber { Value = p.value, Rel = p.rel });
            foreach (string g in c.groups)
                GroupMembership.Add(new GroupMembership { HRef = ContactsStore.GroupUri(user, g) });
        }

        public string Id { get; set; }

        public DateTime Updated { get; set; }

        public Name Name { get; set; }

        public List<EMail> Emails { get; private set; }

        public List<PhoneNumber> Phonenumbers { get; private set; }

        public List<GroupMembership> GroupMembership { get; private set; }

        internal void WriteAtom(XmlWriter w)
        {
            const string atom = AtomFeed.AtomNs, gd = AtomFeed.GdNs;
            w.WriteStartElement("entry", atom);
            w.WriteElementString("id", atom, Id);
            w.WriteElementString("updated", atom, AtomFeed.FormatTime(Updated));
            AtomFeed.WriteCategory(w);
            w.WriteStartElement("title", atom);
            w.WriteAttributeString("type", "text");
            w.WriteString(Name.FullName ?? "");
            w.WriteEndElement();
            w.WriteStartElement("name", gd);
            if (Name.FullName != null)
                w.WriteElementString("fullName", gd, Name.FullName);
            if (Name.GivenName != null)
                w.WriteElementString("givenName", gd, Name.GivenName);
            if (Name.FamilyName != null)
                w.WriteElementString("familyName", gd, Name.FamilyName);
            w.WriteEndElement();
            foreach (EMail e in Emails)
            {
                w.WriteStartElement("email", gd);
                w.WriteAttributeString("rel", e.Rel);
                w.WriteAttributeString("address", e.Address);
                if (e.Primary)
                    w.WriteAttributeString("primary", "true");
                w.WriteEndElement();
            }
            foreach (PhoneNumber p in Phonenumbers)
            {
                w.WriteStartElement("phoneNumber", gd);
                w.WriteAttributeString("rel", p.Rel);
                w.WriteString(p.Value);
                w.WriteEndElement();
            }
            foreach (GroupMembership g in GroupMembership)
            {
                w.WriteStartElement("groupMembershipInfo", AtomFeed.GContactNs);
                w.WriteAttributeString("deleted", "false");
                w.WriteAttributeString("href", g.HRef);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
    }
}
