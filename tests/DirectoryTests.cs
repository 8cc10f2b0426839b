/*
 * Tests the admin directory API and the refresh that copies each domain's users into the local
 * SQLite user database. The refresh covers the main domain plus any in
 * GlobalVars.AdditionalDomains. The assertions show what it keeps: a known user's stored backup
 * status, new users stored as Inactive when backupNewUsers is 0, and a domain's rows replaced only
 * when its listing succeeds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace PelveTra.Tests
{
    public class DirectoryTests : StandInTest
    {
        [Fact]
        public void NonAdminImpersonationIsRefused()
        {
            // Impersonating a non-admin account makes both calls return null instead of throwing.
            var api = new AdminDirectoryAPI("alice@example.com", "example.com");

            Assert.Null(api.GetChildOrgs("/"));
            Assert.Null(api.GetDirectoryUsersInPage(null));
        }

        [Fact]
        public void RefreshKeepsStoredStatusAndReplacesEachDomainsRows()
        {
            // With backupNewUsers at 0, users new to the database are stored as Inactive, as bob's
            // row shows.
            File.WriteAllText(AppConfigManagement.ConfigFilePath, JsonConvert.SerializeObject(new ConfigJsonStruct { backupNewUsers = 0 }));
            GlobalVars.AdditionalDomains.Add(new DomainInfo { adminAccount = "root@example.org", domainName = "example.org" });
            var db = new UserDBManagement();
            db.CreateSQLiteDBIfNotExist();
            // One row is a user the listing still returns, one a user it no longer returns, and
            // one in a domain the refresh doesn't cover.
            db.SaveUsers(new List<UserProfile>
            {
                new UserProfile { UId = "101", Account = "alice@example.com", Name = "Alice", Domain = "example.com", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "199", Account = "gone@example.com", Name = "Gone", Domain = "example.com", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "999", Account = "x@other.net", Name = "Other", Domain = "other.net", BackupStatus = UserBackupStatus.Active }
            });

            // The async refresh is blocked on so the database can be read afterwards.
            AdminDirectoryAPI.RefreshAllUsersForAllDomains().GetAwaiter().GetResult();

            Dictionary<string, UserProfile> com = db.GetAllUsersForOneDomain("example.com").ToDictionary(u => u.Account);
            // The user the listing no longer returns is dropped, and the listed ones are added.
            Assert.Equal(new[] { "admin", "alice", "bob", "carol", "dave" }, com.Keys.Select(a => a.Split('@')[0]).OrderBy(a => a));
            Assert.Equal(UserBackupStatus.Active, com["alice@example.com"].BackupStatus);
            Assert.Equal(UserBackupStatus.Inactive, com["bob@example.com"].BackupStatus);
            Assert.Equal(UserCloudStatus.Suspended, com["dave@example.com"].CloudStatus);
            Assert.Equal(3, db.GetAllUsersForOneDomain("example.org").Count);
            // other.net is in no domain list, so its row is left alone.
            Assert.Single(db.GetAllUsersForOneDomain("other.net"));
        }

        [Fact]
        public void RefreshKeepsTheStoredUsersOfADomainWhoseListingFails()
        {
            File.WriteAllText(AppConfigManagement.ConfigFilePath, JsonConvert.SerializeObject(new ConfigJsonStruct { backupNewUsers = 0 }));
            // With a non-admin as admin account, listing the main domain fails.
            GlobalVars.AdminAccount = "alice@example.com";
            var db = new UserDBManagement();
            db.CreateSQLiteDBIfNotExist();
            db.SaveUsers(new List<UserProfile> { new UserProfile { UId = "101", Account = "alice@example.com", Domain = "example.com", BackupStatus = UserBackupStatus.Active } });

            AdminDirectoryAPI.RefreshAllUsersForAllDomains().GetAwaiter().GetResult();

            // The failed listing leaves the stored row in place instead of clearing the domain.
            Assert.Single(db.GetAllUsersForOneDomain("example.com"));
        }
    }
}
