/*
 * Tests mail backup, restore and search against the StandIn mail store that the base fixture
 * seeds, with a fresh backup folder for each test. The helpers run one user's backup, read the
 * SQLite catalogues it leaves under that user's _config folder, list the saved .eml files and
 * collect log4net messages. Expected paths use '/' separators and the form folder/yyyyMM/(sender)
 * subject.eml. Tests that change the static throttling values or the token server URL put the
 * throttling values back themselves; the base constructor resets the URL for the next test.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using GoogleStandIn;
using Limilabs.Client.IMAP;
using log4net.Appender;
using Xunit;

namespace PelveTra.Tests
{
    public class MailTests : StandInTest
    {
        private const string Alice = "alice@example.com";
        private const string Bob = "bob@example.com";

        /// <summary>Runs the mail backup of one user as the backup runner does (its _config first).</summary>
        private void Backup(string account)
        {
            // Query later opens the catalogue databases inside this _config folder.
            Directory.CreateDirectory(Path.Combine(BackupDir, account, "_config"));
            new MailBackup(new UserProfile { Account = account }).DoBackup(CancellationToken.None);
        }

        /// <summary>
        /// Each result row becomes its columns' text joined by '|', so a row of fullname, pathname
        /// and lastuid reads as "[Gmail]/Spam|spam|2". An empty result gives an empty list.
        /// </summary>
        private List<string> Query(string account, string db, string sql)
        {
            var rows = new List<string>();
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(BackupDir, account, "_config", db) + "; Version=3", true))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(String.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
            }
            return rows;
        }

        private string MailDir(string account)
        {
            return Path.Combine(BackupDir, account, "mail");
        }

        private string[] EmlFiles(string account)
        {
            // Each path is made relative by cutting off the mail folder and the separator after
            // it. Files in subfolders of any depth are included, and the list is sorted so
            // assertions can compare whole arrays.
            return Directory.GetFiles(MailDir(account), "*.eml", SearchOption.AllDirectories)
                .Select(f => f.Substring(MailDir(account).Length + 1)).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// An in-memory appender is attached to the root logger for the run and removed in finally,
        /// so later tests log nothing into it. If run throws, the exception propagates and no
        /// messages are returned.
        /// </summary>
        private string[] ErrorsLoggedBy(Action run)
        {
            var memory = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(memory);
            try
            {
                run();
            }
            finally
            {
                ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(memory);
            }
            return memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
        }

        [Fact]
        public void BackupWritesEveryMessageWithItsLabelsAndLastUids()
        {
            Backup(Alice);

            string[] files = EmlFiles(Alice);
            Assert.Equal(12, files.Length);
            // Messages from All Mail, Spam and Trash land in allmail, spam and trash. Each goes
            // under a yyyyMM folder for its date and is named after the sender's display name, or
            // the address when there is none, followed by the subject.
            Assert.Contains("allmail/202401/(Bob Baker) Quarterly numbers.eml", files);
            Assert.Contains("spam/202401/(winner@lottery.example) You have won.eml", files);
            Assert.Contains("trash/202401/(Carol Cooper) Old reminder.eml", files);

            Assert.Equal(12, Query(Alice, "mail3.sdb", "SELECT messageid FROM mails").Count);
            // sample-7 has three labels, one mailtofolder row each, while sent and spam messages
            // keep their Gmail system folder names.
            Assert.Equal(new[] { "Clients/Acme", "INBOX", "Projects" },
                Query(Alice, "mail3.sdb", "SELECT mailbox FROM mailtofolder WHERE messageid='sample-7@example.com' ORDER BY mailbox"));
            Assert.Equal(new[] { "[Gmail]/Sent Mail" }, Query(Alice, "mail3.sdb", "SELECT mailbox FROM mailtofolder WHERE messageid='sample-5@example.com'"));
            Assert.Equal(new[] { "[Gmail]/Spam" }, Query(Alice, "mail3.sdb", "SELECT mailbox FROM mailtofolder WHERE messageid='sample-10@example.com'"));
            // The lastuids 9, 2 and 1 of All Mail, Spam and Trash add up to the 12 saved files.
            // Clients/Acme stays at 0, yet its message sample-7 is recorded there as a label.
            Assert.Equal(new[] { "Clients/Acme|Clients/Acme|0", "[Gmail]/All Mail|allmail|9", "[Gmail]/Spam|spam|2", "[Gmail]/Trash|trash|1" },
                Query(Alice, "mail3.sdb", "SELECT fullname, pathname, lastuid FROM mailbox WHERE fullname IN ('[Gmail]/All Mail', '[Gmail]/Spam', '[Gmail]/Trash', 'Clients/Acme') ORDER BY fullname"));
        }

        [Fact]
        public void SecondRunDownloadsOnlyTheNewMessage()
        {
            Backup(Alice);
            // Once the saved files are deleted, only the catalogue remains, so any .eml present
            // after the second run was downloaded by that run.
            foreach (string f in Directory.GetFiles(MailDir(Alice), "*.eml", SearchOption.AllDirectories))
                File.Delete(f);
            MailStore.AddMessage(Alice, SampleDomain.SampleEml(13, "Bob Baker <bob@example.com>", Alice, "New offer", "Mon, 06 May 2024 10:00:00 +0000"), "\\Inbox");

            Backup(Alice);

            Assert.Equal(new[] { "allmail/202405/(Bob Baker) New offer.eml" }, EmlFiles(Alice));
            Assert.Equal(13, Query(Alice, "mail3.sdb", "SELECT messageid FROM mails").Count);
            // One new message takes the catalogue from 12 to 13 rows and All Mail's lastuid from 9
            // to 10.
            Assert.Equal("10", Query(Alice, "mail3.sdb", "SELECT lastuid FROM mailbox WHERE fullname='[Gmail]/All Mail'").Single());
        }

        [Fact]
        public void RestorePutsABackedUpMessageIntoAnotherMailboxWithTheRestoreLabel()
        {
            Backup(Alice);
            // Backing up Bob as well gives him a mail folder and catalogue, and the copied file
            // then sits in his tree like a backed-up file.
            Backup(Bob);
            string target = Path.Combine(MailDir(Bob), "allmail", "202402");
            Directory.CreateDirectory(target);
            string eml = Path.Combine(target, "(Carol Cooper) Acme project plan.eml");
            File.Copy(Path.Combine(MailDir(Alice), "allmail", "202402", "(Carol Cooper) Acme project plan.eml"), eml);

            var api = new MailRestoreAPI(Bob);
            Assert.True(api.Authenticate());
            Assert.True(api.RestoreMail(eml));

            // Single also proves Bob's mailbox holds no other message. The restored copy carries
            // only the PelveTraRestore label and keeps Message-ID sample-7.
            StoredMessage restored = MailStore.Messages(Bob).Single();
            Assert.Equal(new[] { "PelveTraRestore" }, restored.labels);
            Assert.Contains("Message-ID: <sample-7@example.com>", Encoding.UTF8.GetString(MailStore.ReadMessage(Bob, restored.id)));
        }

        [Fact]
        public void LoginWithATokenNotIssuedForTheUserIsRefused()
        {
            // A token server that hands out a genuine token, but one issued for bob.
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + StandInServer.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener answers a single request, then the thread ends. Exceptions are
            // swallowed so that a GetContext cut short by Close does not fault the thread.
            var thread = new Thread(() =>
            {
                try
                {
                    HttpListenerContext ctx = listener.GetContext();
                    StandInServer.SendJson(ctx, 200, new Newtonsoft.Json.Linq.JObject { ["access_token"] = StandInData.IssueToken(Bob, "https://mail.google.com"), ["token_type"] = "Bearer", ["expires_in"] = 3600 });
                }
                catch (Exception)
                {
                }
            });
            thread.Start();
            PelveTra.Properties.Settings.Default.TokenServerUrl = url + "token";
            try
            {
                // Authenticate must return false rather than throw when the token was issued for a
                // different user.
                Assert.False(new MailRestoreAPI(Alice).Authenticate());
            }
            finally
            {
                // Join waits at most 5 s in case no request ever came, and Close then ends the
                // listener either way.
                thread.Join(5000);
                listener.Close();
            }
        }

        [Fact]
        public void UserWithTheOlderDatabaseIsBackedUpFolderByFolder()
        {
            Directory.CreateDirectory(Path.Combine(BackupDir, Alice, "_config"));
            // An existing older catalogue (mail2.sdb) makes the backup export folder by folder. No
            // mail3.sdb is created, files go under inbox, sentmail and label paths such as
            // Clients/Acme, and sent messages are named after the recipient with a To_ prefix.
            new SqliteDBForMailOld(Alice).CreateSQLiteDBIfNotExist();

            Backup(Alice);

            Assert.False(File.Exists(Path.Combine(BackupDir, Alice, "_config", "mail3.sdb")));
            string[] files = EmlFiles(Alice);
            Assert.Contains("inbox/202401/(Bob Baker) Quarterly numbers.eml", files);
            Assert.Contains("sentmail/202401/(To_Bob Baker) Draft of the offer.eml", files);
            Assert.Contains("Clients/Acme/202402/(Carol Cooper) Acme project plan.eml", files);
            // Uids count per folder: the Acme message has uid 1 there, while Sent Mail's lastuid
            // is 2.
            Assert.Equal(new[] { "1|Acme project plan|Clients/Acme/202402/(Carol Cooper) Acme project plan.eml" },
                Query(Alice, "mail2.sdb", "SELECT uid, subject, localpath FROM mails WHERE mailbox='Clients/Acme'"));
            Assert.Equal("2", Query(Alice, "mail2.sdb", "SELECT lastuid FROM mailbox WHERE fullname='[Gmail]/Sent Mail'").Single());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMessageThatCannotBeFetchedIsLogged(bool olderDatabase)
        {
            Directory.CreateDirectory(Path.Combine(BackupDir, Alice, "_config"));
            if (olderDatabase)
                new SqliteDBForMailOld(Alice).CreateSQLiteDBIfNotExist();
            // Deleting message 2's file from the StandIn data makes its fetch fail. With either
            // catalogue kind, the backup must log an error that names the message.
            File.Delete(Path.Combine(StandInData.UserDir(Alice), "mail", "2.eml"));

            Assert.Contains(ErrorsLoggedBy(() => Backup(Alice)), e => e.Contains("No message 2"));
        }

        [Fact]
        public void CancelledOlderExportResumesWithTheMessagesItDidNotDownload()
        {
            Directory.CreateDirectory(Path.Combine(BackupDir, Alice, "_config"));
            // 8000 lines of 78 bytes (76 'x' plus CRLF) make about 624,000 bytes. At 300,000 bytes
            // per second that takes about 2 s, well past the 500 ms cancellation.
            string body = String.Concat(Enumerable.Repeat(new string('x', 76) + "\r\n", 8000));
            MailStore.AddMessage(Alice, SampleDomain.SampleEml(13, Bob, Alice, "Big report", "Mon, 06 May 2024 10:00:00 +0000") + body, "Reports");
            MailStore.AddMessage(Alice, SampleDomain.SampleEml(14, Bob, Alice, "Small note", "Tue, 07 May 2024 10:00:00 +0000"), "Reports");
            MailStore.AddMessage(Alice, SampleDomain.SampleEml(15, Bob, Alice, "Last note", "Wed, 08 May 2024 10:00:00 +0000"), "Reports");
            var api = new MailAPI(new UserProfile { Account = Alice });
            Assert.True(api.Authenticate());
            FolderInfo reports = api.GetAllFolders().Single(f => f.Name == "Reports");

            // The big message is throttled to about 2 s; the run is cancelled meanwhile.
            uint limit = GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD;
            bool throttling = GlobalVars.SHOULD_THROTTLE_NOW;
            GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD = 300000;
            GlobalVars.SHOULD_THROTTLE_NOW = true;
            // The limit and the switch are static and shared with every later test, so finally
            // restores them even when the assertion fails.
            try
            {
                Assert.ThrowsAny<OperationCanceledException>(() => api.ExportMailsForOldUser(reports, new CancellationTokenSource(500).Token));
            }
            finally
            {
                GlobalVars.SHOULD_THROTTLE_NOW = throttling;
                GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD = limit;
            }
            // An uncancelled second export must fetch the rest, leaving exactly 3 Reports rows:
            // none missing and none twice.
            api.ExportMailsForOldUser(reports, CancellationToken.None);

            Assert.Equal(3, Query(Alice, "mail2.sdb", "SELECT uid FROM mails WHERE mailbox='Reports'").Count);
        }

        [Fact]
        public void SearchGivesTheMessageIdOfAFoundMessage()
        {
            Backup(Alice);

            // "Acme" matches only sample-7 in the newer catalogue that the backup built.
            Assert.Equal("sample-7@example.com", new SqliteDBForMailNew(Alice, null).SearchMails("Acme", 0, 10).Single().MessageId);
        }
    }
}
