/*
 * Reads the Google Admin Directory for the program's domains and refreshes the users stored in the
 * local DB. The constructor builds a read-only DirectoryService that acts as one domain's admin
 * through a service-account key, and leaves the service null when the key settings, the admin or
 * the domain are missing. RetrieveAllUsersForOneDomain pages through GetDirectoryUsersInPageAsync
 * and carries each known user's BackupStatus over from the DB. RefreshAllUsersForAllDomains then
 * replaces each domain's stored users with that list. GetDomainAdministrator maps a domain name to
 * its admin account from the global settings, and IsUserValid uses it to check whether one user is
 * suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Admin.Directory.directory_v1;

namespace PelveTra
{
    public class AdminDirectoryAPI
    {
        /// <summary>
        /// Stays null when the constructor returns early; GetDirectoryUsersInPageAsync tests for
        /// this before listing.
        /// </summary>
        private DirectoryService m_directoryService;

        private string m_domainAdminAccount;

        private string m_domainName;

        public AdminDirectoryAPI(string domainAdmin, string domainName)
        {
            // Both the key file path and the service-account email are needed to sign the token
            // request, so without either no service is built.
            if (string.IsNullOrEmpty(GlobalVars.P12FilePath) || string.IsNullOrEmpty(GlobalVars.ServiceAccountEmail))
                return;

            if (string.IsNullOrEmpty(domainAdmin) || string.IsNullOrEmpty(domainName))
                return;

            // The fields are set only after both checks pass, so an early return leaves them null
            // as well.
            this.m_domainAdminAccount = domainAdmin;
            this.m_domainName = domainName;

            var certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);

            // The credential impersonates the domain admin through User, so directory calls run
            // with that admin's rights, limited to the read-only user and org-unit scopes.
            var credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { DirectoryService.Scope.AdminDirectoryUserReadonly, DirectoryService.Scope.AdminDirectoryOrgunitReadonly },
                User = m_domainAdminAccount
            }.FromCertificate(certificate));

            m_directoryService = new DirectoryService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "PelveTra",
            });
        }

        /// <summary>
        /// Returns null after logging a failed call, so callers must tell a failure apart from an
        /// empty result.
        /// </summary>
        public IList<OrgUnit> GetChildOrgs(string parentOrgPath)
        {
            OrgunitsResource.ListRequest listRequest = this.m_directoryService.Orgunits.List("my_customer");
            // With a null or empty path no OrgUnitPath is set and the request's default applies.
            if (!string.IsNullOrEmpty(parentOrgPath))
            {
                listRequest.OrgUnitPath = parentOrgPath;
            }
            // Children limits the result to one level below the path rather than all descendants.
            listRequest.Type = OrgunitsResource.ListRequest.TypeEnum.Children;
            
            OrgUnits orgUnits;
            try
            {
                orgUnits = listRequest.Execute();
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Retrieving Organizations failed.  Error message: " + ex.Message);

                return null;
            }

            return orgUnits.OrganizationUnits;
        }

        /// <summary>
        /// Fetches one page of up to 200 users sorted by email: pass null for the first page and
        /// the previous page's NextPageToken after that. Returns null after logging a failure.
        /// </summary>
        public Users GetDirectoryUsersInPage(string nextPageToken)
        {
            UsersResource.ListRequest request = m_directoryService.Users.List();
            request.MaxResults = 200;
            request.Customer = "my_customer";
            request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
            if (!string.IsNullOrEmpty(nextPageToken))
            {
                request.PageToken = nextPageToken;
            }
            try
            {
                return request.Execute();
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Retrieving directory users failed. Error message: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The async form used by RetrieveAllUsersForOneDomain; a null return there makes the whole
        /// domain listing give null.
        /// </summary>
        public async System.Threading.Tasks.Task<Users> GetDirectoryUsersInPageAsync(string nextPageToken)
        {
            // The constructor leaves no service when the admin account or key settings are missing.
            if (m_directoryService == null)
                return null;
            UsersResource.ListRequest request = m_directoryService.Users.List();
            request.MaxResults = 200;
            request.Customer = "my_customer";
            request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
            if (!string.IsNullOrEmpty(nextPageToken))
            {
                request.PageToken = nextPageToken;
            }
            try
            {
                Users userData = await request.ExecuteAsync();

                return userData;
            }
            catch (Exception ex)
            {
                GlobalVars.ErrorLogger.Error("Retrieving directory users failed. Error message: " + ex.Message);
                return null;
            }
       }

        /// <summary>
        /// Builds a one-off service as the admin of the user's domain and reads only the suspended
        /// flag. Returns false for a null user, an unknown domain, a suspended account or any
        /// failed request. A Suspended value of false or null counts as valid.
        /// </summary>
        public static bool IsUserValid(UserProfile up)
        {
            if (up == null)
                return false;

            if (string.IsNullOrEmpty(up.Domain))
                return false;

            string domainAdamin = AdminDirectoryAPI.GetDomainAdministrator(up.Domain);
            if (string.IsNullOrEmpty(domainAdamin))
                return false;
 
            var certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);

            var credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { DirectoryService.Scope.AdminDirectoryUserReadonly, DirectoryService.Scope.AdminDirectoryOrgunitReadonly },
                User = domainAdamin
            }.FromCertificate(certificate));

            var service = new DirectoryService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "PelveTra",
            });

            UsersResource.GetRequest request = service.Users.Get(up.Account);
            // Fields trims the response to the suspended flag, so the other User properties come
            // back empty.
            request.Fields = "suspended";
            try
            {
                bool? isSuspend = request.Execute().Suspended;
                if (true == isSuspend)
                    return false;
                else
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Both sides are trimmed and compared case-sensitively, with the primary domain checked
        /// before the additional ones. The first match wins, so a domain listed twice always
        /// resolves to its first admin. Example: " example.com" matches a configured "example.com".
        /// </summary>
        public static string GetDomainAdministrator(string domainName)
        {
            if (string.IsNullOrEmpty(domainName))
                return null;

            if (GlobalVars.AppsDomain.Trim() == domainName.Trim())
                return GlobalVars.AdminAccount;

            if (GlobalVars.AdditionalDomains == null)
                return null;

            foreach (DomainInfo domain in GlobalVars.AdditionalDomains)
            {
                if (domainName.Trim() == domain.domainName.Trim())
                    return domain.adminAccount;
            }

            return null;
        }


        public string DomainAdminAccount
        {
            get
            {
                return m_domainAdminAccount;
            }
            set
            {
                m_domainAdminAccount = value;
            }
        }

        public string DomainName
        {
            get { return m_domainName; }
            set { m_domainName = value; }
        }

        /// <summary>
        /// For each domain, the stored users are deleted before the fresh list is saved, so users
        /// gone from the directory also leave the DB. A domain whose listing fails keeps its
        /// stored users. The primary domain is refreshed first.
        /// </summary>
        public static async System.Threading.Tasks.Task RefreshAllUsersForAllDomains()
        {
            UserDBManagement usrDbMgt = new UserDBManagement();

            // DomainName on the result is the name passed in, so the delete removes exactly the
            // domain that was just listed.
            UsersInOneDomain usrsInOneDM = await AdminDirectoryAPI.RetrieveAllUsersForOneDomain(GlobalVars.AppsDomain, GlobalVars.AdminAccount);
            if (usrsInOneDM != null)
            {
                usrDbMgt.DeleteUsersForOneDomain(usrsInOneDM.DomainName);
                usrDbMgt.SaveUsers(usrsInOneDM.UserList);
            }

            if (GlobalVars.AdditionalDomains != null)
            {
                foreach (DomainInfo domain in GlobalVars.AdditionalDomains)
                {
                    // Domains are handled one after another; a null result skips only that domain
                    // and leaves its stored users in place.
                    UsersInOneDomain usersInOneDM = await AdminDirectoryAPI.RetrieveAllUsersForOneDomain(domain.domainName, domain.adminAccount);
                    if (usersInOneDM != null)
                    {
                        usrDbMgt.DeleteUsersForOneDomain(usersInOneDM.DomainName);
                        usrDbMgt.SaveUsers(usersInOneDM.UserList);
                    }
                }
            }
        }

        /// <summary>
        /// Lists every user of the domain across all pages. A user already in the DB keeps its
        /// stored BackupStatus, matched by UId. A new user becomes Active when shouldBackupNewUsers
        /// is above zero and Inactive otherwise. Returns null when a page request fails.
        /// </summary>
        public static async System.Threading.Tasks.Task<UsersInOneDomain> RetrieveAllUsersForOneDomain(string domainName, string domainAdmin)
        {
            //because there might be some new users in the domain, 
            List<UserProfile> usersForOneDomainInDB = new UserDBManagement().GetAllUsersForOneDomain(domainName);

            //enumerate users for one domain from Google server.
            UsersInOneDomain usrsInOneDM = new UsersInOneDomain();
            usrsInOneDM.DomainName = domainName;
            usrsInOneDM.UserList = new List<UserProfile>();

            //load the switch of shouldBackupNewUsers
            bool shouldBackupNewUsrs = AppConfigManagement.shouldBackupNewUsers() > 0 ? true : false;

            // A null token requests the first page, and the loop stops when a page carries no
            // NextPageToken.
            string nextPageToken = null;
            // A new instance per call acts as this domain's admin.
            AdminDirectoryAPI directoryApi = new AdminDirectoryAPI(domainAdmin, domainName);
            do
            {
                Users users = await directoryApi.GetDirectoryUsersInPageAsync(nextPageToken);
                // A failed page gives null, so no partial list is returned; an empty page ends the
                // loop.
                if (users == null)
                    return null;
                if (users.UsersValue == null)
                    break;

                foreach (User user in users.UsersValue)
                {
                    UserProfile up = UserProfileUtilities.GetUserProfile(user, domainName);

                    // A linear search of the DB list for each directory user, matched by UId.
                    UserProfile findInDBUser = usersForOneDomainInDB.Find(up1 => up1.UId == up.UId);
                    if (findInDBUser == null) //a user is found, which is not in user list in DB
                    {
                        if (shouldBackupNewUsrs)
                            up.BackupStatus = UserBackupStatus.Active;
                        else
                            up.BackupStatus = UserBackupStatus.Inactive;
                    }
                    else
                    {
                        up.BackupStatus = findInDBUser.BackupStatus;
                    }

                    usrsInOneDM.UserList.Add(up); 
                }

                nextPageToken = users.NextPageToken;
            }
            while (!string.IsNullOrEmpty(nextPageToken));

            return usrsInOneDM;
        }
    }
}
