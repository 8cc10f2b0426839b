/*
 * Keeps a list of user profiles in an XML file under the machine-wide application data folder and
 * reads that list back. Each public method loads the whole file into a fresh XmlDocument, works
 * under the /configuration/users element, and saves the file again if it may have changed it, so
 * no document is held between calls. SaveUsers adds or updates user elements keyed by their uid
 * attribute, and ResetUserStatus changes one status; both find the element through FindUserNode.
 * GetAllUsersFromConfigFile turns every child of the users element back into a UserProfile,
 * parsing the status it stored as an enum name.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace PelveTra
{
    public class UsersConfigManagement
    {
        private static string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Built once when the type loads; every method reads and writes this same file.
        /// </summary>
        private readonly static string usersConfigFilePath = Path.Combine(new string[] { appDataPath, "PelveTra", "users.config" });

        /// <summary>
        /// write UserProfiles to config file
        /// </summary>
        /// <param name="usersList"></param>
        public static void SaveUsers(IList<UserProfile> usersList)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch external resources that the file refers to.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(usersConfigFilePath);
            }
            catch (IOException)
            {
                string folderPath = Path.Combine(UsersConfigManagement.appDataPath, "PelveTra");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // create a new file
                xmlDoc.LoadXml("<configuration><users> </users></configuration>");
                // The skeleton is written at once, and the final Save overwrites it with the users
                // added below.
                xmlDoc.Save(usersConfigFilePath);
            }
            // get users node
            XmlNode usersNode = xmlDoc.SelectSingleNode("/configuration/users");
            // Only the listed users are touched; users already in the file but absent from the
            // list stay as they are.
            foreach (UserProfile user in usersList)
            {
                // check if user uid exists node
                XmlNode userNode = FindUserNode(xmlDoc, user.UId);
                if (userNode == null)
                {
                    // create node
                    XmlElement usernode = xmlDoc.CreateElement("user");
                    usernode.SetAttribute("uid", user.UId);
                    XmlElement account = xmlDoc.CreateElement("account");
                    account.InnerText = user.Account;
                    usernode.AppendChild(account);
                    XmlElement name = xmlDoc.CreateElement("name");
                    name.InnerText = user.Name;
                    usernode.AppendChild(name);
                    XmlElement orgUnitPath = xmlDoc.CreateElement("orgUnitPath");
                    orgUnitPath.InnerText = user.OrgUnitPath;
                    usernode.AppendChild(orgUnitPath);
                    XmlElement status = xmlDoc.CreateElement("status");
                    status.InnerText = user.BackupStatus.ToString();
                    usernode.AppendChild(status);

                    usersNode.AppendChild(usernode);
                }
                else
                {
                    // set node value
                    XmlNode account = userNode.SelectSingleNode("account");
                    if (account != null)
                    {
                        account.InnerText = user.Account;
                    }
                    XmlNode name = userNode.SelectSingleNode("name");
                    if (name != null)
                    {
                        name.InnerText = user.Name;
                    }
                    XmlNode orgUnitPath = userNode.SelectSingleNode("orgUnitPath");
                    if (orgUnitPath != null)
                    {
                        orgUnitPath.InnerText = user.OrgUnitPath;
                    }
                    XmlNode status = userNode.SelectSingleNode("status");
                    if (status != null)
                    {
                        status.InnerText = user.BackupStatus.ToString(); 
                    }
                }
            }
            xmlDoc.Save(usersConfigFilePath);
        }

        /// <summary>
        /// Get all user listed in config file
        /// </summary>
        /// <returns>user list</returns>
        public static List<UserProfile> GetAllUsersFromConfigFile()
        {
            List<UserProfile> users = new List<UserProfile>();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(usersConfigFilePath);
            }
            catch (IOException io)
            {
                // Unlike SaveUsers, a missing file is not recovered from here: it is logged and
                // the exception is passed to the caller.
                GlobalVars.ErrorLogger.Error("Load configuration file failed on GetAllUsers. Error Message:" + io.Message);
                throw io;
            }

            XmlNodeList userNodes = xmlDoc.SelectSingleNode("configuration/users").ChildNodes;
            // Each child is expected to have a uid attribute and all four child elements.
            foreach (XmlNode userNode in userNodes)
            {
                UserProfile usr = new UserProfile();
                usr.UId = userNode.Attributes["uid"].Value;
                usr.Account = userNode.SelectSingleNode("account").InnerText;
                usr.Name = userNode.SelectSingleNode("name").InnerText;
                usr.OrgUnitPath = userNode.SelectSingleNode("orgUnitPath").InnerText;
                // Enum.Parse throws ArgumentException if the text is not a value of
                // UserBackupStatus.
                usr.BackupStatus = (UserBackupStatus)Enum.Parse(typeof(UserBackupStatus),userNode.SelectSingleNode("status").InnerText);
                users.Add(usr);
            }
            return users;
        }

        /// <summary>
        /// reset a user's status
        /// </summary>
        /// <param name="uId"></param>
        /// <param name="newStatus"></param>
        public static void ResetUserStatus(string uId, UserBackupStatus newStatus)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(usersConfigFilePath);
            }
            catch (IOException io)
            {
                throw io;
            }
            // If the uid is unknown or the user has no status child, nothing changes, but the file
            // is still written back.
            XmlNode userNode = FindUserNode(xmlDoc, uId);
            XmlNode statusNode = userNode == null ? null : userNode.SelectSingleNode("status");
            if (statusNode != null)
            {
                statusNode.InnerText = newStatus.ToString();
            }
            xmlDoc.Save(usersConfigFilePath);
        }

        /// <summary>
        /// find the user node with the given uid
        /// </summary>
        private static XmlNode FindUserNode(XmlDocument xmlDoc, string uid)
        {
            // A null uid becomes the empty string, so it matches a user whose uid attribute is
            // empty. If uids repeat, the first match in document order is returned.
            string wanted = uid ?? string.Empty;
            XmlNodeList userNodes = xmlDoc.SelectNodes("/configuration/users/user");
            if (userNodes == null)
            {
                return null;
            }
            foreach (XmlNode node in userNodes)
            {
                XmlAttribute attr = node.Attributes == null ? null : node.Attributes["uid"];
                if (attr != null && attr.Value == wanted)
                {
                    return node;
                }
            }
            return null;
        }
    }
}
