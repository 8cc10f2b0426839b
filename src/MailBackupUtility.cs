/*
 * Turns a message's first recipient or first sender into a short, normalized name for use in its
 * backup file name.
 */
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using System.Windows.Forms;

namespace PelveTra
{
    public class MailBackupUtility
    {
        /// <summary>
        /// Uses the first To entry's display name, or its address when it is a single mailbox
        /// without a name. A nameless group, an empty list or a null entry gives an empty string,
        /// which leaves the file name as (To_) subject.eml. The result is cut to 26 characters
        /// after normalizing.
        /// </summary>
        public static string GetToNameOfMsg(IMail msg)
        {
            string addressForFilename = string.Empty;

            if (msg.To.Count > 0)
            {
                MailAddress toAddr = msg.To[0];
                if (toAddr == null)
                    return string.Empty;

                if (!string.IsNullOrEmpty(toAddr.Name))
                {
                    addressForFilename = HelperUtilities.GetNormalizedFileName(toAddr.Name);
                }
                else if (toAddr is MailBox)
                {
                    addressForFilename = HelperUtilities.GetNormalizedFileName(((MailBox)toAddr).Address);
                }
            }

            // Cut addressForFilename down to shorter length.
            if (addressForFilename.Length > 26)
                addressForFilename = addressForFilename.Substring(0, 26);

            return addressForFilename;
        }

        /// <summary>
        /// Same rule for the first From mailbox: its name, else its address, else empty. The result
        /// is cut to 26 characters, so a 30-character name keeps its first 26.
        /// </summary>
        public static string GetFromNameOfMsg(IMail msg)
        {
            string addressForFilename = string.Empty;

            if (msg.From.Count > 0)
            {
                MailBox fromAddr = msg.From[0];
                if (fromAddr == null)
                    return string.Empty;
                if (!string.IsNullOrEmpty(fromAddr.Name))
                {
                    addressForFilename = HelperUtilities.GetNormalizedFileName(fromAddr.Name);
                }
                else if (!string.IsNullOrEmpty(fromAddr.Address))
                {
                    addressForFilename = HelperUtilities.GetNormalizedFileName(fromAddr.Address);
                }
            }

            // Cut addressForFilename down to shorter length.
            if (addressForFilename.Length > 26)
                addressForFilename = addressForFilename.Substring(0, 26);

            return addressForFilename;
        }
    }
}
