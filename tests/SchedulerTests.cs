/*
 * Checks when a backup is due and what one scheduled run does. IsBackupDue receives the last run
 * (null for never), the current time, the interval in hours and the hour of day. RunIfDue is
 * called after the test writes a config, throttling settings, a user table and one extra directory
 * user, and is then called again inside the interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GoogleStandIn;
using Newtonsoft.Json;
using Xunit;

namespace PelveTra.Tests
{
    public class SchedulerTests : StandInTest
    {
        [Fact]
        public void DueFirstAtTheHourThenEveryInterval()
        {
            DateTime day1 = new DateTime(2026, 3, 2);

            // With no earlier run, the first backup is due from 22:00 onward, not at 21:54 (21.9
            // h).
            Assert.False(BackupScheduler.IsBackupDue(null, day1.AddHours(21.9), 24, 22));
            Assert.True(BackupScheduler.IsBackupDue(null, day1.AddHours(22), 24, 22));
            // A run that started late still counts for that day's hour.
            Assert.False(BackupScheduler.IsBackupDue(day1.AddHours(23.5), day1.AddHours(45.9), 24, 22));
            // A run at 23:30 on day 1 fills day 1's 22:00 slot. The next slot is day 2 at 22:00,
            // 46 h after day 1's midnight, rather than 24 h after the run.
            Assert.True(BackupScheduler.IsBackupDue(day1.AddHours(23.5), day1.AddHours(46), 24, 22));
            // With a 48 h interval after day 1 at 22:00, the next slot is day 3 at 22:00 (70 h),
            // so 46 h is not yet due.
            Assert.False(BackupScheduler.IsBackupDue(day1.AddHours(22), day1.AddHours(46), 48, 22));
        }

        [Fact]
        public void RunBacksUpActiveUsersItemsAndSharedDrivesOncePerInterval()
        {
            // backupHour is set to the current hour so that the first RunIfDue call is due at
            // once.
            DateTime now = DateTime.Now;
            File.WriteAllText(AppConfigManagement.ConfigFilePath, JsonConvert.SerializeObject(new ConfigJsonStruct
            {
                adminAccount = GlobalVars.AdminAccount, domainName = GlobalVars.AppsDomain, backupPath = BackupDir,
                backupItems = new List<string> { "calendar", "contacts" }, backupInterval = 24, backupHour = now.Hour, backupNewUsers = 1
            }));
            ThrottlingConfig.SaveParallelBackupNum(2);
            ThrottlingConfig.SaveWorkHourAndDays(0, 24, new HashSet<DayOfWeek>((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek))));
            var db = new UserDBManagement();
            db.CreateSQLiteDBIfNotExist();
            db.SaveUsers(new List<UserProfile>
            {
                new UserProfile { UId = "101", Account = "alice@example.com", Name = "Alice", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "102", Account = "bob@example.com", Name = "Bob", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "103", Account = "carol@example.com", Name = "Carol", BackupStatus = UserBackupStatus.Inactive },
                new UserProfile { UId = "104", Account = "dave@example.com", Name = "Dave", BackupStatus = UserBackupStatus.Active }
            });
            DomainData domain = StandInData.LoadDomain(SampleDomain.Domain);
            // Gina is in the directory but not in the user table. With backupNewUsers set to 1,
            // the run is expected to save her as Active and back her up.
            domain.users.Add(new DirectoryUserData { id = "105", primaryEmail = "gina@example.com", fullName = "Gina Green", orgUnitPath = "/Sales" });
            StandInData.SaveDomain(domain);

            Assert.True(BackupScheduler.RunIfDue(now));

            // 20 Mbit/s is 2,500,000 bytes per second, and splitting that over the 2 parallel
            // backups gives 1,250,000 per thread.
            Assert.Equal(20u * 1000000 / 8 / 2, GlobalVars.SPEEDLIMIT_Bps_EACHTHREAD);
            Assert.Equal(UserBackupStatus.Active, db.GetUserProfile("gina@example.com").BackupStatus);
            foreach (string user in new[] { "alice", "bob", "gina" })
            {
                string folder = Path.Combine(BackupDir, user + "@example.com");
                Assert.True(Directory.Exists(Path.Combine(folder, "_config")), user);
                Assert.True(Directory.Exists(Path.Combine(folder, "calendar")), user);
                Assert.True(Directory.Exists(Path.Combine(folder, "contacts")), user);
                // Only the configured items, calendar and contacts, get folders.
                Assert.False(Directory.Exists(Path.Combine(folder, "mail")) || Directory.Exists(Path.Combine(folder, "docs")), user);
            }
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(BackupDir, "alice@example.com", "calendar"), "*.json", SearchOption.AllDirectories));
            // Carol is Inactive, and Dave gets no folder even though he was saved as Active.
            Assert.False(Directory.Exists(Path.Combine(BackupDir, "carol@example.com")));
            Assert.False(Directory.Exists(Path.Combine(BackupDir, "dave@example.com")));
            Assert.NotEmpty(Directory.GetDirectories(Path.Combine(BackupDir, "TEAMDRIVES@example.com")));

            // 23 hours later is still inside the 24 h interval, so nothing runs.
            Assert.False(BackupScheduler.RunIfDue(now.AddHours(23)));
        }
    }
}
