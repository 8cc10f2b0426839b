/*
 * Plain data holders for a user, and for a domain paired with either an org unit or a list of
 * users; only AccountId holds logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace PelveTra
{
    public class UserProfile
    {
        public String UId { get; set; }

        public String Account { get; set; }

        public String Name { get; set; }

        public String Domain { get; set; }

        public String OrgUnitPath { get; set; }

        public UserBackupStatus BackupStatus { get; set; }

        public UserCloudStatus CloudStatus { get; set; }

        public String AccountId
        {
            get
            {
                if (String.IsNullOrEmpty(Account))
                {
                    return String.Empty;
                }

                return Account.Substring(0, Account.LastIndexOf('@'));
            }
        }
    }

    public class OrganizationInfo
    {
        public String DomainName { get; set; }
        public OrgUnit OrgUnit { get; set; }
    }

    public class UsersInOneDomain
    {
        public String DomainName { get; set; }

        public List<UserProfile> UserList { get; set; }
    }
}
