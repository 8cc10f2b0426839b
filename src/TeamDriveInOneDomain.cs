/*
 * Lists the shared drives of one domain and picks, from the domain's active users, the account
 * that should back up or restore each drive. The constructor builds a single DriveService whose
 * service-account credential impersonates the domain administrator. Every request made with it
 * sets UseDomainAdminAccess, so drives and permissions are read with administrator rights.
 * GetAllTeamDrives collects the downloadable drives, and GetUsersAndTeamDrivesDict asks
 * GetBackuperForTeamDrive about each one and groups the drives by the chosen user. Permission
 * queries read only the first page of up to 100 entries, and every query except
 * GetRestorerForTeamDrive retries after random sleeps before logging and giving up.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace PelveTra
{
    public class TeamDriveInOneDomain
    {
        private string m_domainName;
        /// <summary>
        /// Created once in the constructor and shared by all queries; it acts as the administrator
        /// found for m_domainName.
        /// </summary>
        private DriveService m_driveService;

        public TeamDriveInOneDomain(string domainName)
        {
            m_domainName = domainName;

            // This address becomes the credential's User, so every Drive call is made as that
            // administrator.
            string adminEmailAddress = AdminDirectoryAPI.GetDomainAdministrator(domainName);

            // The certificate's private key signs the service account's token requests. The token
            // server and the Drive base URI come from application settings rather than library
            // defaults.
            X509Certificate2 certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            ServiceAccountCredential credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, PelveTra.Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { DriveService.Scope.Drive },
                User = adminEmailAddress
            }.FromCertificate(certificate));

            m_driveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = PelveTra.Properties.Settings.Default.DriveBaseUri,
                ApplicationName = "PelveTra",
            });
        }

        /// <summary>
        /// Pages through the domain's shared drives 100 at a time; for 250 drives that is three
        /// requests returning 100, 100 and 50. A failed page is retried once after 16 to 20
        /// seconds. A second failure falls to the outer catch, which logs it and still returns the
        /// drives gathered from earlier pages, so the caller cannot tell a partial list from a full
        /// one.
        /// </summary>
        public List<Google.Apis.Drive.v3.Data.Drive> GetAllTeamDrives()
        {
            List<Google.Apis.Drive.v3.Data.Drive> allTeamDrives = new List<Google.Apis.Drive.v3.Data.Drive>();
            string nextPageToken = null;
            DriveList result = null;

            try
            {
                do {
                    DrivesResource.ListRequest listReq = m_driveService.Drives.List();
                    listReq.PageSize = 100;
                    // Hoping this can list all Team Drives that the domain have access to. 
                    listReq.UseDomainAdminAccess = true;

                    if (!string.IsNullOrEmpty(nextPageToken))
                    {
                        listReq.PageToken = nextPageToken;
                    }

                    // All fields are requested so that Capabilities is filled in for the filter
                    // below.
                    listReq.Fields = "*";
                    try
                    {
                        result = listReq.Execute();
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(new Random().Next(16000, 20000));
                        result = listReq.Execute();
                    }

                    foreach (Google.Apis.Drive.v3.Data.Drive d in result.Drives)
                    {
                        // CanDownload is a nullable bool, so a missing value counts as false and
                        // the drive is left out.
                        if (d.Capabilities.CanDownload == true)
                        {
                            allTeamDrives.Add(d);
                        }
                    }

                    // A null or empty token means the last page has been read.
                    if (string.IsNullOrEmpty(result.NextPageToken))
                    {
                        break;
                    }
                    else
                    {
                        nextPageToken = result.NextPageToken;
                    }

                } while (true);
            }
            catch (Exception e)
            {
                // A failure is logged and the drives gathered from earlier pages are kept.
                GlobalVars.ErrorLogger.Error("Error happened when getting Shared Drives of " + m_domainName + ". Error Message:" + e.Message);
            }

            return allTeamDrives;

        }

        /// <summary>
        /// Picks the active domain user who should back up the drive. It first takes any user
        /// permission whose PermissionDetails grant organizer or writer and whose address equals an
        /// active user's Account, then any non-deleted user permission that matches an active user,
        /// and otherwise returns null. The permission list is fetched up to three times: at once,
        /// after 3 to 5 seconds, and after 64 to 80 seconds only when the second error message
        /// mentions the user rate limit. Any other failure is logged and returns null.
        /// </summary>
        public UserProfile GetBackuperForTeamDrive(string teamDriveId, List<UserProfile> allActiveUsersInDomain)
        {
            if (string.IsNullOrEmpty(teamDriveId))
            {
                return null;
            }

            PermissionList result = null;

            try { 
                PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                listReq.PageSize = 100;
                listReq.SupportsAllDrives = true;
                listReq.UseDomainAdminAccess = true;
                listReq.Fields = "*";
                result = listReq.Execute();
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(new Random().Next(3000, 5000));
                try
                {
                    PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                    listReq.PageSize = 100;
                    listReq.SupportsAllDrives = true;
                    listReq.UseDomainAdminAccess = true;
                    listReq.Fields = "*";
                    result = listReq.Execute();
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("User Rate Limit Exceeded"))
                    {
                        Thread.Sleep(new Random().Next(64000, 80000));
                        try
                        {
                            PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                            listReq.PageSize = 100;
                            listReq.SupportsAllDrives = true;
                            listReq.UseDomainAdminAccess = true;
                            listReq.Fields = "*";
                            result = listReq.Execute();
                        }
                        catch (Exception ee)
                        {
                            GlobalVars.ErrorLogger.Error("Error occurred when getting backup account for Team Drive. Error:" + ee.Message);
                            return null;
                        }
                    }
                    else
                    {
                        GlobalVars.ErrorLogger.Error("Error happened when getting backup account for Team Drive. Error Message:" + e.Message);
                        return null;
                    }
                }
            }

            
            foreach (Google.Apis.Drive.v3.Data.Permission pm in result.Permissions)
            {
                // Prior to API v3, the organize is "owner". 
                if (pm.Type == "user" && pm.Deleted == false && pm.PermissionDetails.FirstOrDefault(p => p.Role == "organizer" || p.Role == "writer") != null)
                {
                    // SingleOrDefault throws if two active users share the same Account, and that
                    // exception is not caught here.
                    UserProfile usrMatch = allActiveUsersInDomain.SingleOrDefault(u => u.Account == pm.EmailAddress);
                        
                    if (usrMatch != null)
                    {
                        return usrMatch;
                    }
                }
            }                 

            // If no organizer/writer is found, then use any active user.
            foreach (Google.Apis.Drive.v3.Data.Permission pm in result.Permissions)
            {
                // In this fallback pass the role no longer matters, only that the permission is
                // live and belongs to an active user.
                if (pm.Type == "user" && pm.Deleted == false)
                {
                    UserProfile usrMatch = allActiveUsersInDomain.SingleOrDefault(u => u.Account == pm.EmailAddress);
                    if (usrMatch != null)
                    {
                        return usrMatch;
                    }
                }
            }

            return null;
        }


		/// <summary>
		/// Uses the same query, retries and two-pass order as the overload above, but returns the
		/// first qualifying permission's email address without checking it against any user list,
		/// so the result need not match an active user. Null means an empty id, a failed query, or
		/// no non-deleted user permission.
		/// </summary>
		public string GetBackuperForTeamDrive(string teamDriveId)
		{
            if (string.IsNullOrEmpty(teamDriveId))
            {
                return null;
            }

            PermissionList result = null;

            try
            {
                PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                listReq.PageSize = 100;
                listReq.SupportsAllDrives = true;
                listReq.UseDomainAdminAccess = true;
                listReq.Fields = "*";
                result = listReq.Execute();
            }
            catch
            {
                System.Threading.Thread.Sleep(new Random().Next(3000, 5000));
                try
                {
                    PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                    listReq.PageSize = 100;
                    listReq.SupportsAllDrives = true;
                    listReq.UseDomainAdminAccess = true;
                    listReq.Fields = "*";
                    result = listReq.Execute();
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("User Rate Limit Exceeded"))
                    {
                        Thread.Sleep(new Random().Next(64000, 80000));
                        try
                        {
                            PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
                            listReq.PageSize = 100;
                            listReq.SupportsAllDrives = true;
                            listReq.UseDomainAdminAccess = true;
                            listReq.Fields = "*";
                            result = listReq.Execute();
                        }
                        catch (Exception ee)
                        {
                            GlobalVars.ErrorLogger.Error("Error occurred when getting backup account for Team Drive. Error:" + ee.Message);
                            return null;
                        }
                    }
                    else
                    {
                        GlobalVars.ErrorLogger.Error("Error happened when getting backup account for Team Drive. Error Message:" + e.Message);
                        return null;
                    }
                }
            }


            foreach (Google.Apis.Drive.v3.Data.Permission pm in result.Permissions)
            {
                if (pm.Type == "user" && pm.Deleted == false && pm.PermissionDetails.FirstOrDefault(p => p.Role == "organizer" || p.Role == "writer") != null)
                {
                    return pm.EmailAddress;
                }
            }

            foreach (Google.Apis.Drive.v3.Data.Permission pm in result.Permissions)
            {
                if (pm.Type == "user" && pm.Deleted == false)
                {
                    return pm.EmailAddress;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks a restorer only from users whose top-level Role is organizer, owner or writer and
        /// who match an active user. Unlike the backuper lookup, there is no fallback to other
        /// users, no retry and no catch, so a failed request throws to the caller.
        /// </summary>
        public UserProfile GetRestorerForTeamDrive(string teamDriveId, List<UserProfile> allActiveUsersInDomain)
        {
            if (string.IsNullOrEmpty(teamDriveId))
            {
                return null;
            }

            PermissionsResource.ListRequest listReq = m_driveService.Permissions.List(teamDriveId);
            listReq.PageSize = 100;
            listReq.SupportsAllDrives = true;
            listReq.UseDomainAdminAccess = true;

            // Only the listed fields come back; role is among them because the check below reads
            // pm.Role.
            listReq.Fields = "permissions(type, emailAddress, role, displayName,  deleted)";
            Google.Apis.Drive.v3.Data.PermissionList result = listReq.Execute();
            foreach (Google.Apis.Drive.v3.Data.Permission pm in result.Permissions)
            {
                if (pm.Type == "user" && pm.Deleted == false)
                {
                    // Prior to API v3, the organize is "owner". 
                    if (pm.Role == "organizer" || pm.Role == "owner" || pm.Role == "writer")
                    {
                        UserProfile usrMatch = allActiveUsersInDomain.SingleOrDefault(u => u.Account == pm.EmailAddress);
                        
                        if (usrMatch != null)
                        {
                            return usrMatch;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Makes one permission query per drive, in list order, and groups the drives by the
        /// account chosen as backuper; drives with no backuper are dropped. For drives A, B and C
        /// where A and C pick user u1 and B picks u2, the result is u1 with A and C, then u2 with
        /// B.
        /// </summary>
        public List<UserProfileWithTeamDrives> GetUsersAndTeamDrivesDict(List<UserProfile> allActiveUsersInDomain, List<Google.Apis.Drive.v3.Data.Drive> allTeamDrives)
        {
            List<UserProfileWithTeamDrives> dict = new List<UserProfileWithTeamDrives>();

            foreach (Google.Apis.Drive.v3.Data.Drive t in allTeamDrives)
            {
                UserProfile tdBackuper = GetBackuperForTeamDrive(t.Id, allActiveUsersInDomain);

                if (tdBackuper != null)
                {
                    // Records are matched by Account, and since each account is added only once
                    // here, SingleOrDefault finds at most one.
                    UserProfileWithTeamDrives existingRecord = dict.SingleOrDefault(x => x.usrProfile.Account == tdBackuper.Account);
                    if (existingRecord == null)
                    {
                        UserProfileWithTeamDrives newUser = new UserProfileWithTeamDrives();
                        newUser.usrProfile = tdBackuper;
                        newUser.teamDrives = new List<Google.Apis.Drive.v3.Data.Drive>();
                        newUser.teamDrives.Add(t);
                        dict.Add(newUser);
                    }
                    else
                    {
                        if (existingRecord.teamDrives != null)
                        {
                            existingRecord.teamDrives.Add(t);
                        }
                    }
                }
            }

            return dict;
        }
    }

    /// <summary>
    /// Pairs a user with the shared drives assigned to that user as backuper; both fields are
    /// public and filled by GetUsersAndTeamDrivesDict.
    /// </summary>
    public class UserProfileWithTeamDrives
    {
        public UserProfile usrProfile;
        public List<Google.Apis.Drive.v3.Data.Drive> teamDrives;
    }

}
