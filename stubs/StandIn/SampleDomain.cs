// Stand-in for Google's servers: the example domains that `GoogleStandIn.exe seed` writes
// (README). Each area adds its own data in a partial file.
using System.Collections.Generic;

namespace GoogleStandIn
{
    public static partial class SampleDomain
    {
        public const string Domain = "example.com";
        public const string Secret = "standin-secret";
        public const string SecondDomain = "example.org";

        public static void Seed()
        {
            SeedDirectory();
            SeedMail();
            SeedCalendar();
            SeedContacts();
            SeedDrive();
        }

        static partial void SeedMail();
        static partial void SeedCalendar();
        static partial void SeedContacts();
        static partial void SeedDrive();

        private static void SeedDirectory()
        {
            var d = new DomainData { domain = Domain, consumerSecret = Secret };
            d.orgUnits.Add(new OrgUnitData { name = "Sales", orgUnitPath = "/Sales", parentOrgUnitPath = "/" });
            d.orgUnits.Add(new OrgUnitData { name = "Engineering", orgUnitPath = "/Engineering", parentOrgUnitPath = "/" });
            d.users.Add(new DirectoryUserData { id = "100", primaryEmail = "admin@" + Domain, fullName = "Ada Admin", orgUnitPath = "/", isAdmin = true });
            d.users.Add(new DirectoryUserData { id = "101", primaryEmail = "alice@" + Domain, fullName = "Alice Archer", orgUnitPath = "/Sales" });
            d.users.Add(new DirectoryUserData { id = "102", primaryEmail = "bob@" + Domain, fullName = "Bob Baker", orgUnitPath = "/Sales" });
            d.users.Add(new DirectoryUserData { id = "103", primaryEmail = "carol@" + Domain, fullName = "Carol Cooper", orgUnitPath = "/Engineering" });
            d.users.Add(new DirectoryUserData { id = "104", primaryEmail = "dave@" + Domain, fullName = "Dave Dalton", orgUnitPath = "/Engineering", suspended = true });
            StandInData.SaveDomain(d);

            var d2 = new DomainData { domain = SecondDomain, consumerSecret = "standin-secret-2" };
            d2.orgUnits.Add(new OrgUnitData { name = "Staff", orgUnitPath = "/Staff", parentOrgUnitPath = "/" });
            d2.users.Add(new DirectoryUserData { id = "200", primaryEmail = "root@" + SecondDomain, fullName = "Rita Root", orgUnitPath = "/", isAdmin = true });
            d2.users.Add(new DirectoryUserData { id = "201", primaryEmail = "erin@" + SecondDomain, fullName = "Erin Ellis", orgUnitPath = "/Staff" });
            d2.users.Add(new DirectoryUserData { id = "202", primaryEmail = "frank@" + SecondDomain, fullName = "Frank Ford", orgUnitPath = "/Staff" });
            StandInData.SaveDomain(d2);
        }
    }
}
