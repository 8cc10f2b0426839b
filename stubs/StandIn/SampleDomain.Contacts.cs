// Stand-in for Google's servers: the sample contacts (alice@example.com: five contacts in My Contacts,
// two of them also in the user group "Customers").
using System.Collections.Generic;

namespace GoogleStandIn
{
    public static partial class SampleDomain
    {
        static partial void SeedContacts()
        {
            string user = "alice@" + Domain;
            string myContacts = ContactsStore.AddGroup(user, "My Contacts", "Contacts", "6");
            string customers = ContactsStore.AddGroup(user, "Customers");
            string[,] people =
            {
                { "Greta", "Green", "greta@green.example", "+1 555 0101" },
                { "Hugo", "Hill", "hugo@hill.example", "+1 555 0102" },
                { "Ivy", "Irwin", "ivy@irwin.example", "+1 555 0103" },
                { "Jack", "Jones", "jack@jones.example", "+1 555 0104" },
                { "Kim", "Kent", "kim@kent.example", "+1 555 0105" },
            };
            for (int i = 0; i < people.GetLength(0); i++)
            {
                var c = new StoredContact { givenName = people[i, 0], familyName = people[i, 1], fullName = people[i, 0] + " " + people[i, 1] };
                c.emails.Add(new StoredEmail { address = people[i, 2], rel = ContactsStore.Rel + "work", primary = true });
                c.phones.Add(new StoredPhone { value = people[i, 3], rel = ContactsStore.Rel + "mobile" });
                c.groups.Add(myContacts);
                if (i < 2)
                    c.groups.Add(customers);
                ContactsStore.PutContact(user, c);
            }
        }
    }
}
