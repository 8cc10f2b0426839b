using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Google.Apis.Admin.Directory.directory_v1.Data;
using GoogleStandIn;
using Newtonsoft.Json;
using Xunit;

namespace PelveTra.Tests
{
    public class DirectoryTests : StandInTest
    {
        [Fact]
        public void ListsOrgUnitsAndUsersAsTheUsersPageDoes()
        {
            var api = new AdminDirectoryAPI(GlobalVars.AdminAccount, GlobalVars.AppsDomain);

            IList<OrgUnit> top = api.GetChildOrgs("/");
            Assert.Equal(new[] { "/Sales", "/Engineering" }, top.Select(o => o.OrgUnitPath));
            Assert.Null(api.GetChildOrgs("/Sales"));

            Users page = api.GetDirectoryUsersInPage(null);
            Assert.Equal(new[] { "admin", "alice", "bob", "carol", "dave" }, page.UsersValue.Select(u => u.PrimaryEmail.Split('@')[0]));
            Assert.Null(page.NextPageToken);
            Assert.True(page.UsersValue.Single(u => u.PrimaryEmail.StartsWith("dave")).Suspended);
        }

        [Fact]
        public void NonAdminImpersonationIsRefused()
        {
            var api = new AdminDirectoryAPI("alice@example.com", "example.com");

            Assert.Null(api.GetChildOrgs("/"));
            Assert.Null(api.GetDirectoryUsersInPage(null));
        }

        [Fact]
        public void RefreshKeepsStoredStatusAndReplacesEachDomainsRows()
        {
            File.WriteAllText(AppConfigManagement.ConfigFilePath, JsonConvert.SerializeObject(new ConfigJsonStruct { backupNewUsers = 0 }));
            GlobalVars.AdditionalDomains.Add(new DomainInfo { adminAccount = "root@example.org", domainName = "example.org" });
            var db = new UserDBManagement();
            db.CreateSQLiteDBIfNotExist();
            db.SaveUsers(new List<UserProfile>
            {
                new UserProfile { UId = "101", Account = "alice@example.com", Name = "Alice", Domain = "example.com", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "199", Account = "gone@example.com", Name = "Gone", Domain = "example.com", BackupStatus = UserBackupStatus.Active },
                new UserProfile { UId = "999", Account = "x@other.net", Name = "Other", Domain = "other.net", BackupStatus = UserBackupStatus.Active }
            });

            AdminDirectoryAPI.RefreshAllUsersForAllDomains().GetAwaiter().GetResult();

            Dictionary<string, UserProfile> com = db.GetAllUsersForOneDomain("example.com").ToDictionary(u => u.Account);
            Assert.Equal(new[] { "admin", "alice", "bob", "carol", "dave" }, com.Keys.Select(a => a.Split('@')[0]).OrderBy(a => a));
            Assert.Equal(UserBackupStatus.Active, com["alice@example.com"].BackupStatus);
            Assert.Equal(UserBackupStatus.Inactive, com["bob@example.com"].BackupStatus);
            Assert.Equal(UserCloudStatus.Suspended, com["dave@example.com"].CloudStatus);
            Assert.Equal(3, db.GetAllUsersForOneDomain("example.org").Count);
            Assert.Single(db.GetAllUsersForOneDomain("other.net"));
        }

        [Fact]
        public void SigninCheckRefusesWrongSecretAndUnknownRequestor()
        {
            var page = (SigninPage)FormatterServices.GetUninitializedObject(typeof(SigninPage));
            System.GC.SuppressFinalize(page);
            MethodInfo check = typeof(SigninPage).GetMethod("isDomainAndSecretRight", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.True((bool)check.Invoke(page, new object[] { "example.com", SampleDomain.Secret, "admin@example.com" }));
            Assert.False((bool)check.Invoke(page, new object[] { "example.com", "wrong", "admin@example.com" }));
            Assert.False((bool)check.Invoke(page, new object[] { "example.com", SampleDomain.Secret, "erin@example.org" }));
        }
    }
}
