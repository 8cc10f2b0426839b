/*
 * Field-only data classes for configuration: admin account and domain, service-account
 * credentials, backup items, interval, hour and path, integer switches, and a list of extra
 * domains, each with its own admin account.
 */
using System.Collections.Generic;

namespace PelveTra
{
    public class DomainInfo
    {
        public string adminAccount;
        public string domainName;
    }

    public class ConfigJsonStruct
    {
        public string adminAccount;
        public string domainName;
        public string serviceAccountClientID;
        public string serviceAccountEmail;
        public string p12FilePath;
        public List<string> backupItems;
        public int backupInterval;
        public int backupHour;
        public string backupPath;
        public int backupNewUsers;
        public int disableTeamDrivesBackup;
        public int backupSharedFiles;
        public List<DomainInfo> additionalDomains;
    }
}
