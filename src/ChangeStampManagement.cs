using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Keeps the Drive change-log position (page token) between backup runs, in a file under the
    /// backup's _config folder: BackupPath\&lt;account&gt;\_config for My Drive, the drive's own
    /// _config for a shared drive. A fresh file means "from the beginning" (token "1").
    /// </summary>
    public class ChangeStampManagement
    {
        private const string FIRST_PAGE_TOKEN = "1";
        private string m_tokenFilePath;

        public ChangeStampManagement(UserProfile up)
        {
            m_tokenFilePath = Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account), "_config", "docs2.pagetoken");
        }

        public ChangeStampManagement(string teamDriveFolder)
        {
            m_tokenFilePath = Path.Combine(teamDriveFolder, "_config", "docs2.pagetoken");
        }

        public void CreateFileIfNotExist()
        {
            if (!File.Exists(m_tokenFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_tokenFilePath));
                File.WriteAllText(m_tokenFilePath, FIRST_PAGE_TOKEN);
            }
        }

        public string GetStartPageToken()
        {
            string token = File.Exists(m_tokenFilePath) ? File.ReadAllText(m_tokenFilePath).Trim() : null;
            return string.IsNullOrEmpty(token) ? FIRST_PAGE_TOKEN : token;
        }

        /// <summary>
        /// Stores the next page's token, or on the last page the token for the next run.
        /// </summary>
        public void SaveNextStartPageToken(string nextPageToken, string newStartPageToken)
        {
            string token = nextPageToken ?? newStartPageToken;
            if (!string.IsNullOrEmpty(token))
            {
                File.WriteAllText(m_tokenFilePath, token);
            }
        }
    }
}
