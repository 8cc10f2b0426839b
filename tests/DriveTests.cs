using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Google.Apis.Drive.v3.Data;
using GoogleStandIn;
using Xunit;
using File = System.IO.File;

namespace PelveTra.Tests
{
    public class DriveTests : StandInTest
    {
        private const string Alice = "alice@example.com";
        /// <summary>
        /// These profiles are reused across runs; the shared drive restore test sets their
        /// CloudStatus.
        /// </summary>
        private readonly UserProfile m_alice = new UserProfile { UId = "101", Account = Alice, Domain = "example.com" };
        private readonly UserProfile m_bob = new UserProfile { UId = "102", Account = "bob@example.com", Domain = "example.com" };

        private string Docs
        {
            get { return Path.Combine(BackupDir, Alice, "docs"); }
        }

        private static DriveFileData Child(string parentId, string name)
        {
            // Single throws when the name is missing or duplicated, so it also works as an
            // assertion.
            return DriveStore.Children(parentId).Single(f => f.name == name);
        }

        private DriveState Store()
        {
            return StandInData.ReadJson<DriveState>(Path.Combine(DataDir, "drive", "store.json"));
        }

        /// <summary>Every file under the folder, as relative path -> content.</summary>
        private static Dictionary<string, byte[]> Tree(string folder)
        {
            // Keys are paths relative to the folder; the +1 drops the leading separator.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .ToDictionary(p => p.Substring(folder.Length + 1), File.ReadAllBytes);
        }

        private void BackupMyDrive(bool sharedWithMe = true, CancellationToken ct = default(CancellationToken))
        {
            // The flag is global, so each call sets it; it defaults to including shared items.
            GlobalVars.ShouldBackupSharedWithMe = sharedWithMe;
            Directory.CreateDirectory(Path.Combine(BackupDir, Alice, "_config")); // as the backup run does
            new MyDriveBackup(m_alice).DoBackup(ct);
        }

        /// <summary>As the backup run does it for a domain's shared drives.</summary>
        private void BackupTeamDrives()
        {
            var teamDrives = new TeamDriveInOneDomain("example.com");
            // One listing feeds both the database and the pairing, so the two agree.
            List<Drive> all = teamDrives.GetAllTeamDrives();
            var db = new TeamDriveDB();
            db.CreateSqliteDBIfNotExist();
            db.SaveTeamDrives(all, "example.com");
            foreach (UserProfileWithTeamDrives u in teamDrives.GetUsersAndTeamDrivesDict(new List<UserProfile> { m_alice, m_bob }, all))
            {
                foreach (Drive d in u.teamDrives)
                    new TeamDriveBackup(u.usrProfile, d).DoBackup(CancellationToken.None);
            }
        }

        [Fact]
        public void MyDriveFirstRunWritesTheTreeDatabaseAndPageToken()
        {
            BackupMyDrive();

            Dictionary<string, byte[]> tree = Tree(Docs);
            string sep = Path.DirectorySeparatorChar.ToString();
            // Ordinal order keeps the comparison stable. The orphaned file lands under ORPHANED
            // and the shared item under SharedWithMe, and the Google document is exported as
            // .docx.
            Assert.Equal(new[] { "ORPHANED" + sep + "Loose Note.txt", "Projects" + sep + "Plans" + sep + "Meeting Notes.docx", "Projects" + sep + "Price List.pdf", "SharedWithMe" + sep + "Team Budget.xlsx" },
                tree.Keys.OrderBy(k => k, System.StringComparer.Ordinal));
            Assert.Contains("quarterly plan", DriveExport.TextOf(tree["Projects" + sep + "Plans" + sep + "Meeting Notes.docx"]));
            Assert.Equal("A note in no folder.", System.Text.Encoding.UTF8.GetString(tree["ORPHANED" + sep + "Loose Note.txt"]));
            Assert.True(File.Exists(Path.Combine(BackupDir, Alice, "_config", "docs2.sdb")));
            string token = File.ReadAllText(Path.Combine(BackupDir, Alice, "_config", "docs2.pagetoken"));
            // The token is the last change's seq plus one. For example, a last seq of 41 gives
            // "42", so the next run starts after every change already seen.
            Assert.Equal((Store().changes.Last().seq + 1).ToString(), token);
        }

        [Fact]
        public void MyDriveIncrementalRunRenamesMovesAndAddsExactlyWhatChanged()
        {
            BackupMyDrive();
            string projects = Child(DriveStore.RootId(Alice), "Projects").id;
            DriveStore.Rename(Child(projects, "Plans").id, "Roadmaps");
            // A null parent moves the file to the top of My Drive.
            DriveStore.Move(Child(projects, "Price List.pdf").id, null);
            DriveStore.CreateFile(Alice, "Agenda.txt", "text/plain", System.Text.Encoding.UTF8.GetBytes("Agenda"), projects);
            // Deleted for good: a removed change without file, skipped (also with shared items off).
            DriveStore.Delete(Store().files.Single(f => f.name == "Loose Note.txt").id);
            Dictionary<string, byte[]> before = Tree(Docs);
            // This timestamp shows the unchanged shared file is not written again.
            DateTime unchangedTime = File.GetLastWriteTimeUtc(Path.Combine(Docs, "SharedWithMe", "Team Budget.xlsx"));

            // Shared items are off for this run, yet the SharedWithMe copy must stay as it was.
            BackupMyDrive(false);

            Dictionary<string, byte[]> after = Tree(Docs);
            string sep = Path.DirectorySeparatorChar.ToString();
            // The expected tree is the old one with exactly the rename, the move and the new file
            // applied.
            var expected = new Dictionary<string, byte[]>(before);
            expected["Projects" + sep + "Roadmaps" + sep + "Meeting Notes.docx"] = before["Projects" + sep + "Plans" + sep + "Meeting Notes.docx"];
            expected.Remove("Projects" + sep + "Plans" + sep + "Meeting Notes.docx");
            expected["Price List.pdf"] = before["Projects" + sep + "Price List.pdf"];
            expected.Remove("Projects" + sep + "Price List.pdf");
            expected["Projects" + sep + "Agenda.txt"] = System.Text.Encoding.UTF8.GetBytes("Agenda");
            Assert.Equal(expected.Keys.OrderBy(k => k), after.Keys.OrderBy(k => k));
            Assert.All(expected, kv => Assert.Equal(kv.Value, after[kv.Key]));
            // The renamed folder is moved, not left behind empty.
            Assert.False(Directory.Exists(Path.Combine(Docs, "Projects", "Plans")));
            Assert.Equal(unchangedTime, File.GetLastWriteTimeUtc(Path.Combine(Docs, "SharedWithMe", "Team Budget.xlsx")));
        }

        [Fact]
        public void MyDriveRunStoppedInsideAPageStartsThatPageAgain()
        {
            // 100 folders, then forms (not backed up) to fill the 500 changes asked for a page.
            for (int i = 0; i < 500; i++)
                DriveStore.CreateGoogleFile(Alice, "F" + i, i < 100 ? DriveStore.Folder : "application/vnd.google-apps.form", "");
            var cts = new CancellationTokenSource();
            // Stopped once the first folder is made, inside the first page.
            var stopper = new Thread(() =>
            {
                // This waits up to 60 s for the first folder, then cancels while that page is
                // still being handled.
                SpinWait.SpinUntil(() => Directory.Exists(Path.Combine(Docs, "F0")), 60000);
                cts.Cancel();
            });
            stopper.Start();
            // The cancellation is swallowed; the run may also finish before it arrives.
            try { BackupMyDrive(ct: cts.Token); } catch (OperationCanceledException) { }
            stopper.Join();

            // The saved token still points at the start of the page, so all 100 folders exist
            // after this run.
            BackupMyDrive();

            Assert.Equal(100, Directory.GetDirectories(Docs, "F*").Length);
        }

        [Fact]
        public void MyDriveFileWhoseParentIsGoneByItsTurnIsSkipped()
        {
            BackupMyDrive();
            // The token is read before the drafts are made, so the change list holds the new file.
            string token = File.ReadAllText(Path.Combine(BackupDir, Alice, "_config", "docs2.pagetoken"));
            string drafts = DriveStore.CreateFolder(Alice, "Drafts");
            string draft = DriveStore.CreateFile(Alice, "Draft.txt", "text/plain", new byte[] { 65 }, drafts);
            Change change = new DriveAPI(m_alice).GetMyDriveChanges(token, 500).Changes.Single(c => c.FileId == draft);
            // The parent is deleted after the change is fetched, so by its turn the entry refers
            // to a parent that no longer exists.
            DriveStore.Delete(drafts);

            new MyDriveBackup(m_alice).BackupEntry(change);

            // No local folder is made for the missing parent.
            Assert.False(Directory.Exists(Path.Combine(Docs, "Drafts")));
        }

        [Fact]
        public void TeamDriveRunsWriteTheDriveFolderAndTeamDrivesDb()
        {
            BackupTeamDrives();

            // A shared drive's files go under TEAMDRIVES@domain, in a folder named after the
            // drive.
            string folder = Path.Combine(BackupDir, "TEAMDRIVES@example.com", "Sales Team");
            Assert.True(File.Exists(Path.Combine(folder, "Sales Plan.docx")));
            Assert.True(File.Exists(Path.Combine(folder, "Contracts", "Standard Terms.pdf")));
            string driveId = new TeamDriveDB().GetAllActiveTeamDrivesFromDB("example.com").Single().Id;
            // Contracts is moved into a new Archive folder inside the same drive.
            DriveStore.Move(Child(driveId, "Contracts").id, DriveStore.CreateFolder(Alice, "Archive", driveId));
            BackupTeamDrives();
            Assert.True(File.Exists(Path.Combine(folder, "Archive", "Contracts", "Standard Terms.pdf")));
            // The folder is moved locally, not copied.
            Assert.False(Directory.Exists(Path.Combine(folder, "Contracts")));
            Assert.True(File.Exists(Path.Combine(folder, "_config", "docs2.sdb")));
            Assert.True(File.Exists(Path.Combine(AppConfigManagement.AppDataFolder, "teamdrives.sdb")));
            TeamDriveProfile saved = new TeamDriveDB().GetAllActiveTeamDrivesFromDB("example.com").Single();
            Assert.Equal("Sales Team", saved.Name);
            // LocalDir equals the drive name here, and the restore test builds its path from it.
            Assert.Equal("Sales Team", saved.LocalDir);
        }

        [Fact]
        public void FixerDownloadsAnEmptiedFileAgain()
        {
            BackupMyDrive();
            string pdf = Path.Combine(Docs, "Projects", "Price List.pdf");
            string doc = Path.Combine(Docs, "Projects", "Plans", "Meeting Notes.docx");
            byte[] pdfBytes = File.ReadAllBytes(pdf);
            File.WriteAllBytes(pdf, new byte[0]);
            // Both files are emptied; the fixer must download the PDF and export the document
            // again.
            File.WriteAllBytes(doc, new byte[0]);
            // A local file that only shares its name with an item stored in another folder.
            string stray = Path.Combine(Docs, "Projects", "Plans", "Price List.pdf");
            File.WriteAllBytes(stray, new byte[0]);

            // Run reports true for this pass.
            Assert.True(new MyDriveFileFixer(m_alice, Docs).Run());

            Assert.Equal(pdfBytes, File.ReadAllBytes(pdf));
            // The stray file stays empty, so the fixer matches by path, not by name alone.
            Assert.Empty(File.ReadAllBytes(stray));
            Assert.Contains("quarterly plan", DriveExport.TextOf(File.ReadAllBytes(doc)));
        }

        /// <summary>What DocsRestorePage's worker does with the ticked items.</summary>
        private static void Restore(DriveRestoreAPIBase api, params DriveRestoreItem[] items)
        {
            // WorkerReportsProgress is set so that any ReportProgress call by the API doesn't
            // throw.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            // One restore root per call holds every item restored in it.
            Google.Apis.Drive.v3.Data.File restoreRoot = api.GetOrCreateRestoreRoot();
            foreach (DriveRestoreItem item in items)
            {
                bool ok = item.isFolder ? api.RestoreFolderToCloud(item.localPath, restoreRoot, worker) : api.RestoreFileToCloud(item.localPath, restoreRoot, worker);
                Assert.True(ok);
            }
        }

        [Fact]
        public void UserRestoreCreatesRestoreFolderWithContentsAndConvertedDocument()
        {
            // A Google document is backed up as Memo.docx.
            DriveStore.CreateGoogleFile(Alice, "Memo", DriveStore.Document, "Memo text");
            BackupMyDrive();

            Restore(new DriveRestoreAPIUser(Alice),
                new DriveRestoreItem { isFolder = true, localPath = Path.Combine(Docs, "Projects") },
                new DriveRestoreItem { isFolder = false, localPath = Path.Combine(Docs, "Memo.docx") });

            DriveFileData restored = DriveStore.Children(DriveStore.RootId(Alice)).Single(f => f.name.StartsWith("PelveTraRestore"));
            // The folder name is the restore prefix followed by a date and time.
            Assert.Matches(@"^PelveTraRestore\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", restored.name);
            DriveFileData memo = Child(restored.id, "Memo.docx");
            // The uploaded .docx is converted back into a Google document, while the PDF keeps its
            // type.
            Assert.Equal(DriveStore.Document, memo.mimeType);
            Assert.Equal("Memo text", System.Text.Encoding.UTF8.GetString(DriveStore.Content(memo.id)).Trim());
            string projects = Child(restored.id, "Projects").id;
            Assert.Equal("application/pdf", Child(projects, "Price List.pdf").mimeType);
            Assert.Equal(DriveStore.Document, Child(Child(projects, "Plans").id, "Meeting Notes.docx").mimeType);
        }

        [Fact]
        public void TeamDriveRestoreWritesIntoTheSharedDriveAsAnActiveWriter()
        {
            BackupTeamDrives();
            var users = new UserDBManagement();
            users.CreateSQLiteDBIfNotExist();
            m_alice.CloudStatus = UserCloudStatus.Suspended;
            // The suspended user is paired with the drive, so the restore has to act as the active
            // one; the owner check confirms this.
            m_bob.CloudStatus = UserCloudStatus.Active;
            users.SaveUsers(new List<UserProfile> { m_alice, m_bob });
            TeamDriveProfile salesTeam = new TeamDriveDB().GetAllActiveTeamDrivesFromDB("example.com").Single();
            string folder = Path.Combine(BackupDir, "TEAMDRIVES@example.com", salesTeam.LocalDir);

            Restore(new DriveRestoreAPITeamDrive(salesTeam),
                new DriveRestoreItem { isFolder = true, localPath = Path.Combine(folder, "Contracts") },
                new DriveRestoreItem { isFolder = false, localPath = Path.Combine(folder, "Sales Plan.docx") });

            DriveFileData restored = DriveStore.Children(salesTeam.Id).Single(f => f.name.StartsWith("PelveTraRestore"));
            Assert.Equal("bob@example.com", restored.owner);
            Assert.Equal(DriveStore.Document, Child(restored.id, "Sales Plan.docx").mimeType);
            Assert.Equal("application/pdf", Child(Child(restored.id, "Contracts").id, "Standard Terms.pdf").mimeType);
        }

        [Fact]
        public void DocumentThatCannotBeConvertedIsUploadedAsItIs()
        {
            DriveStore.CreateGoogleFile(Alice, "Memo", DriveStore.Document, "Memo text");
            BackupMyDrive();
            string memo = Path.Combine(Docs, "Memo.docx");
            // Keeping only the first 100 bytes makes conversion fail.
            File.WriteAllBytes(memo, File.ReadAllBytes(memo).Take(100).ToArray()); // damaged

            Restore(new DriveRestoreAPIUser(Alice), new DriveRestoreItem { isFolder = false, localPath = memo });

            DriveFileData restored = DriveStore.Children(DriveStore.RootId(Alice)).Single(f => f.name.StartsWith("PelveTraRestore"));
            // The damaged file stays a plain .docx instead of becoming a Google document.
            Assert.Equal(DriveExport.Docx, Child(restored.id, "Memo.docx").mimeType);
        }

        [Fact]
        public void FileRestoreFailsWhenTheDestinationFolderIsGone()
        {
            BackupMyDrive();
            var api = new DriveRestoreAPIUser(Alice);
            Google.Apis.Drive.v3.Data.File restoreRoot = api.GetOrCreateRestoreRoot();
            // The root is deleted after being handed to the API.
            DriveStore.Delete(restoreRoot.Id);

            // A missing destination gives false, not an exception.
            Assert.False(api.RestoreFileToCloud(Path.Combine(Docs, "Projects", "Price List.pdf"), restoreRoot, new BackgroundWorker { WorkerReportsProgress = true }));
        }

        [Fact]
        public void RestorePageReportsARunThatThrows()
        {
            BackupMyDrive();
            Form form = null;
            DocsRestorePage page = null;
            UiThread.Run(() =>
            {
                form = new Form();
                // The account must be set before LoadDocs reads the tree.
                page = new DocsRestorePage { m_selectedUserAccount = Alice };
                var tabs = new TabControl { Dock = DockStyle.Fill };
                tabs.TabPages.Add(page);
                form.Controls.Add(tabs);
                form.Show();
                page.LoadDocs(Docs);
                WizardDriver.Field<ListView>(page, "docsListView").Items.Cast<ListViewItem>().Single(i => i.Text == "Projects").Checked = true;
                Directory.Delete(Path.Combine(Docs, "Projects"), true); // moved away by a backup run meanwhile
                WizardDriver.Field<Button>(page, "restoreBtn").PerformClick();
            });
            // Done when the message form is gone (success) or shows its log link (errors).
            Form msgForm = null;
            bool done = UiThread.WaitUntil(() =>
            {
                msgForm = WizardDriver.Field<Form>(page, "m_msgForm");
                // A visible LinkLabel on the message form means the run logged errors.
                return msgForm == null || msgForm.Controls.OfType<LinkLabel>().Single().Visible;
            });
            UiThread.Run(() =>
            {
                if (msgForm != null)
                    msgForm.Dispose();
                form.Dispose();
            });
            Assert.True(done);
            // A message form still open means the failure was reported to the user.
            Assert.NotNull(msgForm);
        }

        /// <summary>Runs the action at each error logged by GlobalVars.ErrorLogger.</summary>
        private class OnError : log4net.Appender.AppenderSkeleton
        {
            public Action Then;

            protected override void Append(log4net.Core.LoggingEvent loggingEvent)
            {
                // This runs inside log4net's append, on whichever thread logged the error.
                Then();
            }
        }

        [Fact]
        public void TeamDriveRunCancelledPartwayThroughAPageHandlesThePageAgain()
        {
            BackupTeamDrives();
            string folder = Path.Combine(BackupDir, "TEAMDRIVES@example.com", "Sales Team");
            Drive drive = new TeamDriveInOneDomain("example.com").GetAllTeamDrives().Single();
            // The first change fails (its local folder was removed by hand); the run is cancelled then.
            Directory.Delete(Path.Combine(folder, "Contracts"), true);
            // Offer.txt goes into the folder removed locally, so its change fails; Price.txt lands
            // at the drive's top level.
            DriveStore.CreateFile(Alice, "Offer.txt", "text/plain", new byte[] { 1 }, Child(drive.Id, "Contracts").id);
            DriveStore.CreateFile(Alice, "Price.txt", "text/plain", new byte[] { 2 }, drive.Id);
            var cts = new CancellationTokenSource();
            var logger = (log4net.Repository.Hierarchy.Logger)GlobalVars.ErrorLogger.Logger;
            var onError = new OnError { Then = cts.Cancel };
            bool configured = logger.Hierarchy.Configured;
            // log4net treats an unconfigured hierarchy as disabled and drops every event, so it is
            // marked configured while the appender is attached and restored afterwards.
            logger.Hierarchy.Configured = true;
            logger.AddAppender(onError);
            try
            {
                // The first logged error cancels the token, and the run stops with
                // OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => new TeamDriveBackup(m_alice, drive).DoBackup(cts.Token));
            }
            finally
            {
                logger.RemoveAppender(onError);
                logger.Hierarchy.Configured = configured;
            }

            BackupTeamDrives();
            // Price.txt exists after the full run, so the interrupted page was handled again.
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(folder, "Price.txt")));
        }

        [Fact]
        public void TeamDriveListKeepsTheEarlierPagesWhenALaterPageFailsTwice()
        {
            for (int i = 1; i <= 100; i++)
                DriveStore.CreateSharedDrive("Drive " + i, Alice);
            DriveHandler.DrivesPageErrors = 2;

            Assert.Equal(100, new TeamDriveInOneDomain("example.com").GetAllTeamDrives().Count);
        }
    }
}
