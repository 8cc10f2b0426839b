// Stands in for Google's contacts servers: each user's contacts and groups in the stand-in data folder
// (users/<email>/contacts/groups.json and contacts.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GoogleStandIn
{
    public class StoredContactGroup
    {
        public string id;
        public string title;
        // Set for system groups ("Contacts" for My Contacts), null for the user's own groups.
        public string systemGroup;
        public DateTime updated;
    }

    public class StoredEmail
    {
        public string address;
        public string rel;
        public bool primary;
    }

    public class StoredPhone
    {
        public string value;
        public string rel;
    }

    public class StoredContact
    {
        public string id;
        public string givenName;
        public string familyName;
        public string fullName;
        public List<StoredEmail> emails = new List<StoredEmail>();
        public List<StoredPhone> phones = new List<StoredPhone>();
        // Ids of the groups the contact belongs to.
        public List<string> groups = new List<string>();
        public DateTime updated;
    }

    public static class ContactsStore
    {
        public const string Rel = "http://schemas.google.com/g/2005#";

        private static string Dir(string user)
        {
            return Path.Combine(StandInData.UserDir(user), "contacts");
        }

        public static List<StoredContactGroup> LoadGroups(string user)
        {
            return StandInData.ReadJson<List<StoredContactGroup>>(Path.Combine(Dir(user), "groups.json")) ?? new List<StoredContactGroup>();
        }

        public static List<StoredContact> LoadContacts(string user)
        {
            return StandInData.ReadJson<List<StoredContact>>(Path.Combine(Dir(user), "contacts.json")) ?? new List<StoredContact>();
        }

        public static void SaveGroups(string user, List<StoredContactGroup> groups)
        {
            StandInData.WriteJson(Path.Combine(Dir(user), "groups.json"), groups);
        }

        public static void SaveContacts(string user, List<StoredContact> contacts)
        {
            StandInData.WriteJson(Path.Combine(Dir(user), "contacts.json"), contacts);
        }

        /// <summary>Adds a group and returns its id.</summary>
        public static string AddGroup(string user, string title, string systemGroup = null, string id = null)
        {
            var groups = LoadGroups(user);
            var g = new StoredContactGroup { id = id ?? Guid.NewGuid().ToString("N").Substring(0, 12), title = title, systemGroup = systemGroup, updated = DateTime.UtcNow };
            groups.Add(g);
            SaveGroups(user, groups);
            return g.id;
        }

        /// <summary>Adds or replaces a contact (matched by id), stamping it as updated now.</summary>
        public static StoredContact PutContact(string user, StoredContact contact)
        {
            var contacts = LoadContacts(user);
            if (String.IsNullOrEmpty(contact.id))
                contact.id = Guid.NewGuid().ToString("N").Substring(0, 16);
            contact.updated = DateTime.UtcNow;
            contacts.RemoveAll(c => c.id == contact.id);
            contacts.Add(contact);
            SaveContacts(user, contacts);
            return contact;
        }

        public static string ContactUri(string user, string id)
        {
            return "http://www.google.com/m8/feeds/contacts/" + Uri.EscapeDataString(user) + "/base/" + id;
        }

        public static string GroupUri(string user, string id)
        {
            return "http://www.google.com/m8/feeds/groups/" + Uri.EscapeDataString(user) + "/base/" + id;
        }
    }
}
