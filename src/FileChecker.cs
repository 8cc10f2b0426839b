using System;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Tells whether a backed-up file is damaged. No checksum is stored locally, so only the local
    /// file itself is looked at: empty, all zero bytes, or unreadable counts as wrong.
    /// </summary>
    public static class FileChecker
    {
        public static bool IsFileContentWrong(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    if (fs.Length == 0)
                    {
                        return true;
                    }
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < read; i++)
                        {
                            if (buffer[i] != 0)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
