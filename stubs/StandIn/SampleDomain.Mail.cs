// Stand-in for Google's servers: the sample Gmail mailbox of alice@example.com.
namespace GoogleStandIn
{
    public static partial class SampleDomain
    {
        /// <summary>A small .eml message.</summary>
        public static string SampleEml(int n, string from, string to, string subject, string date)
        {
            return "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nDate: " + date +
                "\r\nMessage-ID: <sample-" + n + "@" + Domain + ">\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
                "Message " + n + ": " + subject + "\r\n";
        }

        static partial void SeedMail()
        {
            string alice = "alice@" + Domain;
            string me = "Alice Archer <" + alice + ">";
            string bob = "Bob Baker <bob@" + Domain + ">";
            string carol = "Carol Cooper <carol@" + Domain + ">";
            MailStore.AddMessage(alice, SampleEml(1, bob, me, "Quarterly numbers", "Mon, 15 Jan 2024 09:00:00 +0000"), "\\Inbox", "\\Important");
            MailStore.AddMessage(alice, SampleEml(2, carol, me, "Lunch on Friday", "Tue, 06 Feb 2024 12:30:00 +0000"), "\\Inbox");
            MailStore.AddMessage(alice, SampleEml(3, "news@example.net", me, "Weekly digest", "Sun, 10 Mar 2024 07:00:00 +0000"), "\\Inbox", "\\Starred");
            MailStore.AddMessage(alice, SampleEml(4, bob, me, "Re: Quarterly numbers", "Wed, 17 Jan 2024 16:45:00 +0000"), "\\Inbox");
            MailStore.AddMessage(alice, SampleEml(5, me, bob, "Draft of the offer", "Thu, 18 Jan 2024 10:00:00 +0000"), "\\Sent");
            MailStore.AddMessage(alice, SampleEml(6, me, carol, "Meeting notes", "Fri, 08 Mar 2024 15:20:00 +0000"), "\\Sent");
            MailStore.AddMessage(alice, SampleEml(7, carol, me, "Acme project plan", "Mon, 12 Feb 2024 11:00:00 +0000"), "\\Inbox", "Projects", "Clients/Acme");
            MailStore.AddMessage(alice, SampleEml(8, bob, me, "Project budget", "Tue, 13 Feb 2024 14:10:00 +0000"), "Projects");
            MailStore.AddMessage(alice, SampleEml(9, "hr@" + Domain, me, "Holiday calendar", "Tue, 02 Jan 2024 08:00:00 +0000"));
            MailStore.AddMessage(alice, SampleEml(10, "winner@lottery.example", me, "You have won", "Sat, 20 Jan 2024 03:00:00 +0000"), "\\Spam");
            MailStore.AddMessage(alice, SampleEml(11, "deals@shop.example", me, "Cheap watches", "Sun, 21 Jan 2024 04:00:00 +0000"), "\\Spam");
            MailStore.AddMessage(alice, SampleEml(12, carol, me, "Old reminder", "Mon, 01 Jan 2024 09:00:00 +0000"), "\\Trash");
        }
    }
}
