// Stand-in for Google.Apis.Admin.Directory.directory_v1.Data: the org unit and user shapes the
// directory requests return.
using System.Collections.Generic;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class OrgUnit
    {
        public string Name { get; set; }

        public string OrgUnitPath { get; set; }

        public string ParentOrgUnitPath { get; set; }
    }

    public class OrgUnits
    {
        /// <summary>Null when the unit has no children, as Google leaves the key out.</summary>
        public IList<OrgUnit> OrganizationUnits { get; set; }
    }

    public class UserName
    {
        public string FullName { get; set; }
    }

    public class User
    {
        public string Id { get; set; }

        public string PrimaryEmail { get; set; }

        public UserName Name { get; set; }

        public string OrgUnitPath { get; set; }

        public bool? Suspended { get; set; }
    }

    public class Users
    {
        /// <summary>Null on an empty page, as Google leaves the key out.</summary>
        public IList<User> UsersValue { get; set; }

        public string NextPageToken { get; set; }
    }
}
