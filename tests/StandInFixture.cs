using System;
using System.IO;
using GoogleStandIn;
using PelveTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveTra.Tests
{
    /// <summary>
    /// Base of the tests: a fresh stand-in data folder seeded with the example domains, the
    /// stand-in server, the settings pointing at it, an empty %ProgramData%\PelveTra and a
    /// fresh backup folder.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        private static StandInServer s_server;
        protected readonly string DataDir;
        protected readonly string BackupDir;

        protected StandInTest()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "pelvetra-tests", Guid.NewGuid().ToString("N"));
            DataDir = Path.Combine(tmp, "standin");
            BackupDir = Path.Combine(tmp, "backup");
            Directory.CreateDirectory(BackupDir);
            Environment.SetEnvironmentVariable(StandInData.EnvVar, DataDir);
            SampleDomain.Seed();
            if (s_server == null)
                s_server = new StandInServer(0);
            PelveTra.Properties.Settings.Default.GoogleApiBaseUri = s_server.BaseUrl;
            PelveTra.Properties.Settings.Default.TokenServerUrl = s_server.TokenUrl;

            // Emptied rather than deleted: the test run mounts a private folder there.
            Directory.CreateDirectory(AppConfigManagement.AppDataFolder);
            foreach (string entry in Directory.GetDirectories(AppConfigManagement.AppDataFolder))
                Directory.Delete(entry, true);
            foreach (string entry in Directory.GetFiles(AppConfigManagement.AppDataFolder))
                File.Delete(entry);

            GlobalVars.AdminAccount = "admin@" + SampleDomain.Domain;
            GlobalVars.AppsDomain = SampleDomain.Domain;
            GlobalVars.ServiceAccountEmail = "backup@standin.iam.gserviceaccount.com";
            GlobalVars.P12FilePath = Path.Combine(Path.GetDirectoryName(typeof(StandInTest).Assembly.Location), "test-key.p12");
            GlobalVars.BackupPath = BackupDir;
            GlobalVars.AdditionalDomains = new System.Collections.Generic.List<DomainInfo>();
        }

        public virtual void Dispose()
        {
        }
    }
}
