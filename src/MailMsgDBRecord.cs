using System;

namespace PelveTra
{
    /// <summary>
    /// One downloaded message as MailAPI hands it to the mail databases. RelativeFilePath is the
    /// .eml path under the user's mail folder.
    /// </summary>
    public class MailMsgDBRecord
    {
        public String MessageId { get; set; }
        public int Uid { get; set; }
        public String From { get; set; }
        public String To { get; set; }
        public String Subject { get; set; }
        public String Date { get; set; }
        public String Mailbox { get; set; }
        public String RelativeFilePath { get; set; }
    }
}
