using Google.Apis.Admin.Directory.directory_v1.Data;
using System;

namespace PelveTra
{
    public class UserProfileUtilities
    {
        /// <summary>
        /// Builds a profile from a Directory API user, with its domain given by the caller.
        /// </summary>
        public static UserProfile GetUserProfile(User user, String domainName)
        {
            UserProfile up = new UserProfile()
            {
                UId = user.Id,
                Account = user.PrimaryEmail,
                Name = user.Name.FullName,
                Domain = domainName,
                OrgUnitPath = user.OrgUnitPath,
                CloudStatus = (user.Suspended == true) ? UserCloudStatus.Suspended : UserCloudStatus.Active,
                BackupStatus = UserBackupStatus.Active
            };

            return up;
        }

        /// <summary>
        /// Whether the user is in the org unit or one of its sub-units, matched on the path up to a
        /// "/"; the root "/" holds every user.
        /// </summary>
        public static bool IsInOrgUnit(UserProfile user, string orgUnitPath)
        {
            return user.OrgUnitPath == orgUnitPath || user.OrgUnitPath.StartsWith(orgUnitPath.TrimEnd('/') + "/");
        }
    }
}
