using System;

namespace PelveTra
{
    /// <summary>
    /// One stored message as the mail databases list it.
    /// </summary>
    public class MailEntity
    {
        public String MessageId { get; set; }
        public int Uid { get; set; }
        public String From { get; set; }
        public String To { get; set; }
        public String Subject { get; set; }
        public String Date { get; set; }
        public String Mailbox { get; set; }
        public String LocalPath { get; set; }
    }
}
