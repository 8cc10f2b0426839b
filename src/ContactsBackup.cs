using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Google.GData.Contacts;
using Google.GData.Extensions;
using Google.Contacts;
using Google.GData.Client;

namespace PelveTra
{
    /// <summary>
    /// Backs up "All Contacts" and then each contact group. Each one is saved twice: as Atom XML
    /// under contacts\xml and as vCard under contacts.
    /// </summary>
    public class ContactsBackup
    {
        private UserProfile m_userProfile;

        private string m_contactsBackupFolder;

        private string m_contactsBackupFolderXML;

        private ContactsRequest m_contactsRequest;

        //make a full backup if this field is DateTime.MinValue; incremental backup otherwise
        private DateTime m_lastBackupTime;

        public ContactsBackup(UserProfile up)
        {
            m_userProfile = up;
            m_contactsBackupFolder = System.IO.Path.Combine(System.IO.Path.Combine(GlobalVars.BackupPath, HelperUtilities.GetNormalizedFileName(up.Account)), "contacts");
            m_contactsBackupFolderXML = System.IO.Path.Combine(m_contactsBackupFolder, "xml");

            // Read once here, so every group in this run uses the same cut-off, even after the My
            // Contacts group stores a new date partway through.
            m_lastBackupTime = new ContactsStartDateManagement(m_userProfile.Account).GetLastBackupDate();

            //generate a contact request object
            JWTAccessToken ja = new JWTAccessToken("https://www.google.com/m8/feeds", up.Account);
            AccessTokenStruct at = ja.GetAccessToken();
            var settings = new RequestSettings("PelveTra", at.access_token);
            m_contactsRequest = new ContactsRequest(settings);
        }

        public void DoBackup(CancellationToken ct)
        {
            //create folders on backup folder to hold contacts info 
            CreateContactFoldersIfNotExist();

            try
            {
                // A null group means all contacts, saved under the name "All Contacts".
                BackupContactsGroup(null, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                string extraMsg = "     Error message:" + ex.Message;
                if (ex.InnerException != null)
                    extraMsg += "    " + ex.InnerException.Message;

                ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Failed on backup of  'All Contacts'.  " + extraMsg);
            }

            GroupsFeed groupFeed = m_contactsRequest.GetGroups();
            foreach (Group group in groupFeed.Entries)
            {
                // This check sits outside the try, so a cancellation seen here propagates to the
                // caller instead of returning quietly.
                ct.ThrowIfCancellationRequested();

                try
                {
                    //save contacts per group
                    BackupContactsGroup(group, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    string extraMsg = "     Error message:" + ex.Message;
                    if (ex.InnerException != null)
                        extraMsg += "    " + ex.InnerException.Message;

                    ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "Failed on backup of contact group: " + group.Title + extraMsg);
                }
            }
        }

        public void BackupContactsGroup(Group group, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            string groupName = GetGroupName(group);
            //remove invalid characters from path
            string xmlfile = System.IO.Path.Combine(m_contactsBackupFolderXML, groupName + ".xml");

            ContactsQuery query = new ContactsQuery(ContactsQuery.CreateContactsUri("default"));
            if (group != null)
                query.Group = group.Id;

            //if xml file exists, and incremental backup, then start from the last backup time
            if (m_lastBackupTime > DateTime.MinValue && File.Exists(xmlfile))
            {
                // Only contacts updated since the stored time are requested.
                query.StartDate = m_lastBackupTime;
            }
            // Everything is fetched in one request rather than page by page.
            query.NumberToRetrieve = 999999;

            //一次性获得所有contact，然后存到data feed里边
            Feed<Contact> contactsFeed = m_contactsRequest.Get<Contact>(query);

            ct.ThrowIfCancellationRequested();
            
            this.SaveContactGroupToXml(contactsFeed, group);

            //if this is for the group of contacts, then save last updated time
            if (group != null && group.Title.Contains("My Contacts"))
            {
                // The feed's Updated time, stored as ticks, becomes the next run's start date.
                // Only a group whose title contains "My Contacts" stores it; without one, every
                // run stays a full backup.
                new ContactsStartDateManagement(m_userProfile.Account).SaveLastBackupDate(contactsFeed.AtomFeed.Updated.Ticks);
            }

            // The vCard file is rewritten with the whole group: an incremental run that fetched
            // changes asks for the group once more without the start date, and one that fetched
            // none leaves the file as it is.
            if (query.StartDate > DateTime.MinValue)
            {
                if (!contactsFeed.Entries.Any())
                    return;
                query.StartDate = DateTime.MinValue;
                contactsFeed = m_contactsRequest.Get<Contact>(query);
            }
            this.SaveContactGroupToVcard(contactsFeed, group);
        }

        private void SaveContactGroupToXml(Feed<Contact> contactFeed, Group group)
        {
            string groupName = GetGroupName(group);
            //save all contact info in XML format
            string xmlfile = System.IO.Path.Combine(m_contactsBackupFolderXML, groupName + ".xml");
            //if a full backup, then overwrite old file
            if (m_lastBackupTime == DateTime.MinValue || !System.IO.File.Exists(xmlfile))
            {
                // FileMode.Create truncates any existing file.
                using (FileStream fileStream = new FileStream(xmlfile, FileMode.Create, FileAccess.ReadWrite))
                {
                    //can only save ContactsFeed to files for the whole db
                    contactFeed.AtomFeed.SaveToXml(fileStream);
                }
            }
            else //if incremental backup, then merge records with existing file
            {
                //第一步:先把contactFeed写到临时文件
                string tempFeedFile = ContactsBackupUtility.GetTempFilePath();
                using (FileStream fileStream = new FileStream(tempFeedFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    //can only save ContactsFeed to files for the whole db
                    contactFeed.AtomFeed.SaveToXml(fileStream);
                }

                //第二步：调用ContactsMerge.MergeXmlsWithXslt
                ContactsMerge.MergeXmlsWithXslt(xmlfile, tempFeedFile);

                //删除tempFeedFile
                try
                {
                    // A temp file that cannot be deleted is ignored, since the merge has already
                    // finished.
                    File.Delete(tempFeedFile);
                }
                catch { }            
            }
        
        }

        private string GetGroupName(Group group)
        {
            if (group == null)
                return "All Contacts";
            
            string gname = group.Title;
            // Strips the prefix and the one character after it; "System Group: My Contacts"
            // becomes "My Contacts".
            if (group.SystemGroup!=null && group.Title.StartsWith("System Group:"))
            {
                gname = group.Title.Substring("System Group:".Length + 1);
            }
            
            return HelperUtilities.GetNormalizedFileName(gname);
        }

        //把所有联系人带入一个ContactsFeed对象，转化为vCard format（.vcf）存下来
        private void SaveContactGroupToVcard(Feed<Contact> contactFeed, Group group)
        {
            string groupName = GetGroupName(group);
            string vfile = System.IO.Path.Combine(m_contactsBackupFolder, groupName + ".vcf");
            
             //有时contact里用到了其他语言
            System.Text.UTF8Encoding encFile = new System.Text.UTF8Encoding(false);
            
            StringBuilder sb = new StringBuilder();
            foreach (Contact entry in contactFeed.Entries)
            {                
                sb.Append(ContactToVcard.ConvertContactToVcardFormat(entry));
            }

            // UTF8Encoding(false) writes no byte-order mark; an existing file is overwritten.
            File.WriteAllText(vfile, sb.ToString(), encFile);
        }

        private void CreateContactFoldersIfNotExist()
        {
            if (!Directory.Exists(m_contactsBackupFolder))
            {
                Directory.CreateDirectory(m_contactsBackupFolder);
            }
            if (!Directory.Exists(m_contactsBackupFolderXML))
            {
                Directory.CreateDirectory(m_contactsBackupFolderXML);
            }
        }
    }
}
