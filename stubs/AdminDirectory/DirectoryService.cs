// Stand-in for Google.Apis.Admin.Directory.directory_v1: DirectoryService with the org unit and
// user requests, answered from the stand-in data folder (domains/<domain>.json) as the
// credential's impersonated user, who must be an admin of that domain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using GoogleStandIn;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public class Scope
        {
            public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";

            public const string AdminDirectoryOrgunitReadonly = "https://www.googleapis.com/auth/admin.directory.orgunit.readonly";
        }

        private BaseClientService.Initializer m_initializer;

        public DirectoryService(BaseClientService.Initializer initializer)
        {
            m_initializer = initializer;
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public OrgunitsResource Orgunits { get; private set; }

        public UsersResource Users { get; private set; }

        /// <summary>
        /// The domain whose directory the impersonated admin may read ("my_customer"). A user who
        /// is not an admin is refused as Google refuses him.
        /// </summary>
        internal DomainData LoadAdminDomain()
        {
            string user = StandInData.UserOfCredential(m_initializer.HttpClientInitializer);
            DirectoryUserData admin = StandInData.FindUser(user);
            if (!admin.isAdmin)
            {
                throw Error(HttpStatusCode.Forbidden, "Not Authorized to access this resource/api");
            }
            return StandInData.LoadDomain(StandInData.DomainOf(user));
        }

        internal static GoogleApiException Error(HttpStatusCode code, string message)
        {
            return new GoogleApiException("admin", message + " [" + (int)code + "]") { HttpStatusCode = code };
        }

        internal static User ToUser(DirectoryUserData data)
        {
            return new User
            {
                Id = data.id,
                PrimaryEmail = data.primaryEmail,
                Name = new UserName { FullName = data.fullName },
                OrgUnitPath = data.orgUnitPath,
                Suspended = data.suspended
            };
        }
    }

    public class OrgunitsResource
    {
        private DirectoryService m_service;

        internal OrgunitsResource(DirectoryService service)
        {
            m_service = service;
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest(m_service, customerId);
        }

        public class ListRequest
        {
            public enum TypeEnum
            {
                All,
                Children
            }

            private DirectoryService m_service;
            private string m_customerId;

            internal ListRequest(DirectoryService service, string customerId)
            {
                m_service = service;
                m_customerId = customerId;
            }

            public string OrgUnitPath { get; set; }

            /// <summary>
            /// An unset type lists every unit below the parent in this stub, as All does, whereas
            /// Google's default is the direct children only.
            /// </summary>
            public TypeEnum? Type { get; set; }

            public OrgUnits Execute()
            {
                DomainData domain = m_service.LoadAdminDomain();
                // Only the alias "my_customer" is accepted here; Google also takes the account's
                // own customer ID, which this stub refuses with 400.
                if (m_customerId != "my_customer")
                {
                    throw DirectoryService.Error(HttpStatusCode.BadRequest, "Bad Request: customerId " + m_customerId);
                }

                string parent = string.IsNullOrEmpty(OrgUnitPath) ? "/" : OrgUnitPath;
                if (parent != "/" && !domain.orgUnits.Any(o => o.orgUnitPath == parent))
                {
                    throw DirectoryService.Error(HttpStatusCode.NotFound, "Org unit not found");
                }

                // Children: the direct children only; All: every unit below the parent.
                List<OrgUnit> units = domain.orgUnits
                    .Where(o => Type == TypeEnum.Children
                        ? o.parentOrgUnitPath == parent
                        : o.orgUnitPath.StartsWith(parent == "/" ? "/" : parent + "/"))
                    .Select(o => new OrgUnit { Name = o.name, OrgUnitPath = o.orgUnitPath, ParentOrgUnitPath = o.parentOrgUnitPath })
                    .ToList();

                return new OrgUnits { OrganizationUnits = units.Count == 0 ? null : units };
            }
        }
    }

    public class UsersResource
    {
        private DirectoryService m_service;

        internal UsersResource(DirectoryService service)
        {
            m_service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(m_service);
        }

        public GetRequest Get(string userKey)
        {
            return new GetRequest(m_service, userKey);
        }

        public class ListRequest
        {
            public enum OrderByEnum
            {
                Email,
                FamilyName,
                GivenName
            }

            private DirectoryService m_service;

            internal ListRequest(DirectoryService service)
            {
                m_service = service;
            }

            public int? MaxResults { get; set; }

            public string Customer { get; set; }

            public OrderByEnum? OrderBy { get; set; }

            public string PageToken { get; set; }

            /// <summary>
            /// One page of the domain's users. The page token is the index of the page's first
            /// user in the requested order.
            /// </summary>
            public Data.Users Execute()
            {
                DomainData domain = m_service.LoadAdminDomain();
                if (Customer != "my_customer")
                {
                    throw DirectoryService.Error(HttpStatusCode.BadRequest, "Bad Request: customer " + Customer);
                }

                IEnumerable<DirectoryUserData> all = domain.users;
                // Only Email ordering is applied here; FamilyName and GivenName leave the users in
                // stored order, where Google sorts by those names.
                if (OrderBy == OrderByEnum.Email)
                {
                    all = all.OrderBy(u => u.primaryEmail, StringComparer.OrdinalIgnoreCase);
                }
                List<DirectoryUserData> ordered = all.ToList();

                int start = 0;
                if (!string.IsNullOrEmpty(PageToken) && (!int.TryParse(PageToken, out start) || start < 0 || start > ordered.Count))
                {
                    throw DirectoryService.Error(HttpStatusCode.BadRequest, "Invalid page token");
                }
                int pageSize = Math.Min(MaxResults ?? 100, 500);

                List<User> page = ordered.Skip(start).Take(pageSize).Select(DirectoryService.ToUser).ToList();
                return new Data.Users
                {
                    UsersValue = page.Count == 0 ? null : page,
                    NextPageToken = start + pageSize < ordered.Count ? (start + pageSize).ToString() : null
                };
            }

            public Task<Data.Users> ExecuteAsync()
            {
                return Task.Run(() => Execute());
            }
        }

        public class GetRequest
        {
            private DirectoryService m_service;
            private string m_userKey;

            internal GetRequest(DirectoryService service, string userKey)
            {
                m_service = service;
                m_userKey = userKey;
            }

            /// <summary>Selects the fields of the answer; every field is given here.</summary>
            public string Fields { get; set; }

            /// <summary>The user named by primary email or id, within the admin's domain.</summary>
            public User Execute()
            {
                DomainData domain = m_service.LoadAdminDomain();
                // Only the id or the primary email match in this stub; Google also finds a user by
                // an alias address, which gives 404 here.
                DirectoryUserData user = domain.users.FirstOrDefault(u => u.id == m_userKey
                    || string.Equals(u.primaryEmail, m_userKey, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    throw DirectoryService.Error(HttpStatusCode.NotFound, "Resource Not Found: userKey");
                }
                return DirectoryService.ToUser(user);
            }
        }
    }
}
