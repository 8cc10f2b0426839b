using System;
using System.Collections.Generic;
using Limilabs.Client.IMAP;

namespace PelveTra
{
    /// <summary>
    /// Folder names on disk (under mail\ and in mailbox.pathname) for IMAP folders.
    /// </summary>
    public class MailBoxName
    {
        /// <summary>
        /// INBOX gives "inbox", a "[Gmail]/Sent Mail" folder gives "sentmail" (lower case, no
        /// spaces), and any other folder keeps its levels, each made safe as a file name and
        /// joined with '/'.
        /// </summary>
        public static string GetNormalizedPathNameForMailbox(FolderInfo mailboxFolder)
        {
            string name = mailboxFolder.Name;
            if (String.Equals(name, "INBOX", StringComparison.OrdinalIgnoreCase))
            {
                return RestoreMailBoxName.INBOX;
            }

            if (name.StartsWith("[Gmail]/"))
            {
                return HelperUtilities.GetNormalizedFileName(name.Substring("[Gmail]/".Length).Replace(" ", "").ToLowerInvariant());
            }

            List<string> parts = new List<string>();
            foreach (string part in name.Split('/'))
            {
                parts.Add(HelperUtilities.GetNormalizedFileName(part));
            }
            return String.Join("/", parts.ToArray());
        }
    }
}
