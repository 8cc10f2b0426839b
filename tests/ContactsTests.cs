using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using GoogleStandIn;
using Xunit;

namespace PelveTra.Tests
{
    public class ContactsTests : StandInTest
    {
        private const string Alice = "alice@example.com";
        /// <summary>
        /// Feed elements live in the Atom namespace, so lookups need it.
        /// </summary>
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

        private string[] XmlTitles(string group)
        {
            var feed = XDocument.Load(Path.Combine(BackupDir, Alice, "contacts", "xml", group + ".xml"));
            // Titles are sorted so the order of entries in the feed doesn't matter.
            return feed.Root.Elements(Atom + "entry").Select(e => (string)e.Element(Atom + "title")).OrderBy(t => t).ToArray();
        }

        private int VcardCount(string group)
        {
            // Contacts are counted by their BEGIN:VCARD markers, so a contact written twice counts
            // twice.
            return Regex.Matches(File.ReadAllText(Path.Combine(BackupDir, Alice, "contacts", group + ".vcf")), "BEGIN:VCARD").Count;
        }

        private void Backup()
        {
            new ContactsBackup(new UserProfile { Account = Alice }).DoBackup(CancellationToken.None);
        }

        [Fact]
        public void FullRunSavesEachGroupAsAtomAndVcard()
        {
            Backup();
            // Without a kept start date the next run is a full one again.
            File.Delete(Path.Combine(BackupDir, Alice, "_config", "contacts_startdate.txt"));
            // A second full run over the existing files must give the same result as the first.
            Backup();

            Assert.Equal(new[] { "Greta Green", "Hugo Hill", "Ivy Irwin", "Jack Jones", "Kim Kent" }, XmlTitles("All Contacts"));
            Assert.Equal(XmlTitles("All Contacts"), XmlTitles("My Contacts"));
            Assert.Equal(new[] { "Greta Green", "Hugo Hill" }, XmlTitles("Customers"));
            Assert.Equal(5, VcardCount("My Contacts"));
            // The exact lines, with CRLF endings and type parameters, are checked, not just the
            // name.
            Assert.Contains("FN:Hugo Hill\r\nEMAIL;TYPE=INTERNET,WORK,PREF:hugo@hill.example\r\nTEL;TYPE=CELL:+1 555 0102",
                File.ReadAllText(Path.Combine(BackupDir, Alice, "contacts", "Customers.vcf")));
        }

        [Fact]
        public void SecondRunFetchesOnlyChangesAndMergesThem()
        {
            Backup();
            var hugo = ContactsStore.LoadContacts(Alice).Single(c => c.givenName == "Hugo");
            hugo.familyName = "Hillary";
            hugo.fullName = "Hugo Hillary";
            ContactsStore.PutContact(Alice, hugo);
            var lea = new StoredContact { givenName = "Lea", familyName = "Long", fullName = "Lea Long" };
            // She is put in group id 6; the assertions show she then appears in My Contacts and
            // All Contacts but not in Customers.
            lea.groups.Add("6");
            ContactsStore.PutContact(Alice, lea);

            Backup();

            // The vCard files are rewritten with the whole group, so Hugo is in them once.
            Assert.Equal(6, VcardCount("My Contacts"));
            // Customers stays at 2: the renamed contact replaces its old entry instead of being
            // added again.
            Assert.Equal(2, VcardCount("Customers"));
            string[] all = { "Greta Green", "Hugo Hillary", "Ivy Irwin", "Jack Jones", "Kim Kent", "Lea Long" };
            Assert.Equal(all, XmlTitles("My Contacts"));
            Assert.Equal(all, XmlTitles("All Contacts"));
            Assert.Equal(new[] { "Greta Green", "Hugo Hillary" }, XmlTitles("Customers"));
        }

        [Fact]
        public void TokenTheServerNeverIssuedIsRefused()
        {
            var backup = new ContactsBackup(new UserProfile { Account = Alice });
            // With the tokens folder removed, the server has no record of the token the backup
            // presents.
            Directory.Delete(Path.Combine(DataDir, "tokens"), true);

            var ex = Assert.Throws<InvalidOperationException>(() => backup.DoBackup(CancellationToken.None));
            // The HTTP status is in the inner exception, wrapped by an InvalidOperationException.
            Assert.Contains("(401)", ex.InnerException.Message);
            // A refused run writes no feed.
            Assert.False(File.Exists(Path.Combine(BackupDir, Alice, "contacts", "xml", "All Contacts.xml")));
        }
    }
}
