// Stands in for ZetaLongPaths' ZlpPathHelper (path string helpers), over System.IO.
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        /// <summary>The folder holding the path, without a trailing separator.</summary>
        public static string GetParentPath(string path)
        {
            return Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
    }
}
