// Stands in for ZetaLongPaths' ZlpDirectoryInfo (a folder under a long path), over System.IO.
using System;
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo
    {
        private readonly string m_path;

        public ZlpDirectoryInfo(string path)
        {
            m_path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>The plain path as given, without a trailing separator (no long-path prefix).</summary>
        public string FullName
        {
            get { return m_path; }
        }

        public string Name
        {
            get { return Path.GetFileName(m_path); }
        }

        public void Create()
        {
            Directory.CreateDirectory(m_path);
        }

        public void Delete(bool recursive)
        {
            Directory.Delete(m_path, recursive);
        }

        /// <summary>Files of this folder, each named by this folder's path plus its name.</summary>
        public ZlpFileInfo[] GetFiles()
        {
            string[] names = Directory.GetFiles(m_path);
            Array.Sort(names, StringComparer.Ordinal);
            return Array.ConvertAll(names, n => new ZlpFileInfo(Path.Combine(m_path, Path.GetFileName(n))));
        }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            string[] names = Directory.GetDirectories(m_path);
            Array.Sort(names, StringComparer.Ordinal);
            return Array.ConvertAll(names, n => new ZlpDirectoryInfo(Path.Combine(m_path, Path.GetFileName(n))));
        }
    }
}
