using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PelveTra
{
    /// <summary>
    /// Reads and writes %ProgramData%\PelveTra\config.json (the fields of ConfigJsonStruct),
    /// next to users.sdb, throttle.json and teamdrives.sdb.
    /// </summary>
    public static class AppConfigManagement
    {
        public static string AppDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelveTra"); }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(AppDataFolder, "config.json"); }
        }

        public static ConfigJsonStruct ReadConfig()
        {
            if (!File.Exists(ConfigFilePath))
                return null;
            return JsonConvert.DeserializeObject<ConfigJsonStruct>(File.ReadAllText(ConfigFilePath));
        }

        /// <summary>Loads config.json into GlobalVars; false when there is no config yet.</summary>
        public static bool LoadConfig()
        {
            ConfigJsonStruct config = ReadConfig();
            if (config == null)
                return false;
            GlobalVars.AdminAccount = config.adminAccount;
            GlobalVars.AppsDomain = config.domainName;
            GlobalVars.ServiceAccountEmail = config.serviceAccountEmail;
            GlobalVars.P12FilePath = config.p12FilePath;
            GlobalVars.BackupPath = config.backupPath == null ? null : config.backupPath.TrimEnd('\\', '/');
            GlobalVars.ShouldBackupSharedWithMe = config.backupSharedFiles > 0;
            GlobalVars.AdditionalDomains = config.additionalDomains ?? new List<DomainInfo>();
            return true;
        }

        private static void Update(Action<ConfigJsonStruct> change)
        {
            ConfigJsonStruct config = ReadConfig() ?? new ConfigJsonStruct();
            change(config);
            Directory.CreateDirectory(AppDataFolder);
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public static void SaveAccountCredential(string adminAccount, string domainName, string consumerSecret)
        {
            Update(c => { c.adminAccount = adminAccount; c.domainName = domainName; });
        }

        public static void SaveBackupItems(IList<string> backupItems)
        {
            Update(c => c.backupItems = new List<string>(backupItems));
        }

        public static void SaveBackupInterval(uint hours)
        {
            Update(c => c.backupInterval = (int)hours);
        }

        public static void SaveBackupHour(uint hour)
        {
            Update(c => c.backupHour = (int)hour);
        }

        public static void SaveBackupPath(string backupPath)
        {
            GlobalVars.BackupPath = backupPath.TrimEnd('\\', '/');
            Update(c => c.backupPath = GlobalVars.BackupPath);
        }

        /// <summary>Adds a domain with its admin account to additionalDomains, replacing an entry of the same domain.</summary>
        public static void SaveAdditionalDomain(string adminAccount, string domainName)
        {
            Update(c =>
            {
                if (c.additionalDomains == null)
                    c.additionalDomains = new List<DomainInfo>();
                c.additionalDomains.RemoveAll(d => d.domainName == domainName);
                c.additionalDomains.Add(new DomainInfo { adminAccount = adminAccount, domainName = domainName });
            });
        }

        public static int shouldBackupNewUsers()
        {
            ConfigJsonStruct config = ReadConfig();
            return config == null ? 0 : config.backupNewUsers;
        }
    }
}
