using System.Text;
using Google.Contacts;
using Google.GData.Extensions;

namespace PelveTra
{
    /// <summary>
    /// Turns one contact into a vCard 3.0 entry (name, e-mail addresses, phone numbers).
    /// </summary>
    public class ContactToVcard
    {
        public static string ConvertContactToVcardFormat(Contact contact)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("BEGIN:VCARD\r\n");
            sb.Append("VERSION:3.0\r\n");
            sb.Append("N:" + Escape(contact.Name.FamilyName) + ";" + Escape(contact.Name.GivenName) + ";;;\r\n");
            sb.Append("FN:" + Escape(contact.Name.FullName) + "\r\n");
            foreach (EMail email in contact.Emails)
            {
                string type = GetTypeName(email.Rel);
                sb.Append("EMAIL;TYPE=INTERNET" + (type == "" ? "" : "," + type) + (email.Primary ? ",PREF" : "") + ":" + Escape(email.Address) + "\r\n");
            }
            foreach (PhoneNumber phone in contact.Phonenumbers)
            {
                string type = GetTypeName(phone.Rel);
                sb.Append("TEL" + (type == "" ? "" : ";TYPE=" + type) + ":" + Escape(phone.Value) + "\r\n");
            }
            sb.Append("END:VCARD\r\n");
            return sb.ToString();
        }

        //"http://schemas.google.com/g/2005#work" becomes "WORK"; other kinds give no type
        private static string GetTypeName(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.IndexOf('#') < 0)
                return "";
            string kind = rel.Substring(rel.IndexOf('#') + 1);
            if (kind == "mobile")
                return "CELL";
            if (kind == "work" || kind == "home" || kind == "fax" || kind == "pager")
                return kind.ToUpperInvariant();
            return "";
        }

        private static string Escape(string value)
        {
            if (value == null)
                return "";
            return value.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }
    }
}
