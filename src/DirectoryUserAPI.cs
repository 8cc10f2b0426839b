/*
 * Fetches one page of a domain's users from the Admin Directory users endpoint and turns single
 * user records into local UserProfile objects. GetDirectoryUser signs a GET request with
 * two-legged OAuth (HMAC-SHA1) on behalf of the admin account, then deserializes the JSON page.
 * Callers pass the page token from one result into the next call to continue listing.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using Google.GData.Client;


using Newtonsoft.Json;

namespace PelveTra
{
    public class DirectoryUserAPI
    {
        public DirectoryPageJson GetDirectoryUser(String nextPageToken, Int32 maxResult)
        {

            // Keeps the part before the last '@', so name@domain gives name; an admin account
            // without '@' makes LastIndexOf return -1 and Substring throw.
            String userName = GlobalVars.AdminAccount.Substring(0, GlobalVars.AdminAccount.LastIndexOf("@"));
            OAuth2LeggedAuthenticator authenticator = new OAuth2LeggedAuthenticator("PelveTra", GlobalVars.AppsDomain, GlobalVars.ConsumerSecret, userName, GlobalVars.AppsDomain, "HMAC-SHA1");

            String apiKey = Properties.Settings.Default.APIKey;

            Uri uri = new Uri("https://www.googleapis.com/admin/directory/v1/users?domain=" + GlobalVars.AppsDomain + "&maxResults=" + maxResult.ToString() + "&key=" + apiKey);

            // A null or empty token asks for the first page; otherwise the same query gains
            // pageToken.
            if (!String.IsNullOrEmpty(nextPageToken))
            {
                uri = new Uri("https://www.googleapis.com/admin/directory/v1/users?domain=" + GlobalVars.AppsDomain + "&maxResults=" + maxResult.ToString() + "&pageToken=" + nextPageToken + "&key=" + apiKey);
            }

            DirectoryPageJson pageJson = null;
            HttpWebRequest request = authenticator.CreateHttpWebRequest("GET", uri);
            // Any exception from the request, the response or the JSON parse ends in the catch, so
            // null means the page could not be read.
            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        string responseString = new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
                        pageJson = JsonConvert.DeserializeObject<DirectoryPageJson>(responseString);
                    }
                }
                return pageJson;

            }
            catch
            {
                return null;
            }
            
        }

        public UserProfile GetUsrProfile(UserJson usrJson)
        {
            // Suspended users become Suspended and all others Active; backup status always starts
            // Inactive. usrJson.name is dereferenced, so it must be set.
            UserProfile newUsrProfile = new UserProfile()
            {
                uid = usrJson.id,
                account = usrJson.primaryEmail,
                name = usrJson.name.fullName,
                orgUnitPath = usrJson.orgUnitPath,
                cloudStatus = usrJson.suspended ? UserCloudStatus.Suspended : UserCloudStatus.Active,
                backupStatus = UserBackupStatus.Inactive
            };

            return newUsrProfile;
        }
    }
}
