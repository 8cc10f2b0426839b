/*
 * Static helpers used across the program. They turn names into local path segments, split paths,
 * format sizes, pick a MIME type from a file extension and read the current UTC time from a
 * network time server over NTP. None of them keep state between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelveTra
{
    public static class HelperUtilities
    {
        /// <summary>
        /// A null input becomes "", so the result is never null. Reserved characters are
        /// percent-encoded, so a space gives "%20".
        /// </summary>
        public static string UrlEncode(string str)
        {
            return Uri.EscapeDataString(str ?? "");
        }

        /// <summary>
        /// Turns a name into one safe path segment: characters that Windows forbids in a file
        /// name, and the path separators, become '_'. The same name always gives the same result.
        /// </summary>
        public static string GetNormalizedFileName(string name)
        {
            // Null or empty gives "_" rather than "", so a path built from the result never gets
            // an empty segment.
            if (String.IsNullOrEmpty(name))
                return "_";
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Control characters (below 32) are replaced too, so "a/b:c" gives "a_b_c".
                if (c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0)
                    sb.Append('_');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string GetFileKBSize(long length)
        {
            // Rounds up to whole kilobytes: 0 gives "0 KB", 1 gives "1 KB", 1025 gives "2 KB". The
            // "#,0" format adds the current culture's group separator, as in "1,234 KB".
            long kb = (length + 1023) / 1024;
            return kb.ToString("#,0") + " KB";
        }

        public static string GetFolderNameFromPath(string path)
        {
            // Trailing separators are trimmed first, so "C:\backup\ann\" gives "ann" instead of
            // the empty name GetFileName returns for a path ending in a separator.
            return Path.GetFileName(path.TrimEnd('\\', '/'));
        }

        /// <summary>Strips the extension only; the directory part stays.</summary>
        public static string GetFileNameWithoutExt(string path)
        {
            // With no extension, ext is "" and the path comes back unchanged; "docs\a.txt" gives
            // "docs\a".
            string ext = Path.GetExtension(path);
            return path.Substring(0, path.Length - ext.Length);
        }

        public static string GetMimeTypeFromFileName(string fileName)
        {
            // Matching uses the lower-cased extension, so ".PDF" also matches. A name with no
            // extension or an unlisted one gets "application/octet-stream".
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case ".doc": return "application/msword";
                case ".xls": return "application/vnd.ms-excel";
                case ".ppt": return "application/vnd.ms-powerpoint";
                case ".pdf": return "application/pdf";
                case ".txt": return "text/plain";
                case ".csv": return "text/csv";
                case ".htm":
                case ".html": return "text/html";
                case ".rtf": return "application/rtf";
                case ".odt": return "application/vnd.oasis.opendocument.text";
                case ".ods": return "application/vnd.oasis.opendocument.spreadsheet";
                case ".svg": return "image/svg+xml";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".zip": return "application/zip";
                case ".json": return "application/json";
                case ".xml": return "text/xml";
                case ".eml": return "message/rfc822";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Asks an NTP server for the current UTC time; throws when it can't be reached.</summary>
        public static DateTime GetNTPTime()
        {
            byte[] ntpData = new byte[48];
            ntpData[0] = 0x1B;
            IPAddress address = Dns.GetHostEntry("pool.ntp.org").AddressList[0];
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // After 3000 ms with no reply, Receive throws instead of blocking.
                socket.ReceiveTimeout = 3000;
                socket.Connect(new IPEndPoint(address, 123));
                socket.Send(ntpData);
                // The reply overwrites the 48-byte request buffer.
                socket.Receive(ntpData);
            }
            // Bytes 40 to 47 hold the reply's transmit time, big-endian: whole seconds since
            // 1900-01-01 UTC, then a 32-bit binary fraction of a second.
            ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | ntpData[43];
            ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | ntpData[47];
            // The fraction is scaled to milliseconds by dividing by 2^32, so a fraction of
            // 0x80000000 adds 500 ms.
            ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }
    }
}
