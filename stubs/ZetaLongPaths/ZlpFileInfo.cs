// Stands in for ZetaLongPaths' ZlpFileInfo (a file under a long path), over System.IO.
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        private readonly string m_path;

        public ZlpFileInfo(string path)
        {
            m_path = path;
        }

        /// <summary>The plain path as given (no long-path prefix).</summary>
        public string FullName
        {
            get { return m_path; }
        }

        public string Name
        {
            get { return Path.GetFileName(m_path); }
        }

        public long Length
        {
            get { return new FileInfo(m_path).Length; }
        }

        public void Delete()
        {
            File.Delete(m_path);
        }

        public Stream OpenRead()
        {
            return File.OpenRead(m_path);
        }
    }
}
