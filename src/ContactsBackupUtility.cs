/*
 * Returns a fresh random .xml path for temporary contact feeds, placed in a fixed subfolder of the
 * system temp folder when that subfolder can be created.
 */
using System;
using System.IO;

namespace PelveTra
{
    public class ContactsBackupUtility
    {
        public static string GetTempFilePath()
        {
            string systemTempFolder = System.IO.Path.GetTempPath();
            string tempFeedFolder = System.IO.Path.Combine(systemTempFolder, "cbTmp9yu8a4rs3g");
            if (!Directory.Exists(tempFeedFolder))
            {
                try
                {
                    Directory.CreateDirectory(tempFeedFolder);
                }
                catch (Exception)
                {
                    // When the subfolder can't be created, the file goes straight into the system
                    // temp folder.
                    tempFeedFolder = systemTempFolder;
                }
            }

            // GetRandomFileName gives a new name on each call; the file itself is not created
            // here.
            string fileName = System.IO.Path.GetRandomFileName() + ".xml";
            return System.IO.Path.Combine(tempFeedFolder, fileName);
        }
    }
}
