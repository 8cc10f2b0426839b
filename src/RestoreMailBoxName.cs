/*
 * String constants naming three mailboxes: inbox, sent mail and starred.
 */
using System;

namespace PelveTra
{
    public class RestoreMailBoxName
    {
        public const String INBOX = "inbox";
        public const String SENTMAIL = "sentmail";
        public const String STARRED = "starred";
    }
}
