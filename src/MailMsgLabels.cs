using System;
using System.Collections.Generic;

namespace PelveTra
{
    /// <summary>
    /// The folders (Gmail labels) of one message, stored as mailtofolder rows.
    /// </summary>
    public class MailMsgLabels
    {
        public String MessageId { get; set; }
        public List<string> Labels { get; set; }
    }
}
