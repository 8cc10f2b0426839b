// Stand-in for Google's servers: the data folder that all replacements in stubs/ read and write.
// It is named by the environment variable PELVETRA_STANDIN_DIR, which only the stubs read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;

namespace GoogleStandIn
{
    public class OrgUnitData
    {
        public string name;
        public string orgUnitPath;
        public string parentOrgUnitPath;
    }

    public class DirectoryUserData
    {
        public string id;
        public string primaryEmail;
        public string fullName;
        public string orgUnitPath;
        public bool suspended;
        public bool isAdmin;
    }

    /// <summary>One domain: domains/&lt;domain&gt;.json.</summary>
    public class DomainData
    {
        public string domain;
        public string consumerSecret;
        public List<OrgUnitData> orgUnits = new List<OrgUnitData>();
        public List<DirectoryUserData> users = new List<DirectoryUserData>();
    }

    public static class StandInData
    {
        public const string EnvVar = "PELVETRA_STANDIN_DIR";
        private static readonly object s_lock = new object();

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(EnvVar);
                if (String.IsNullOrEmpty(root))
                    throw new InvalidOperationException("The stand-in data folder is not set (" + EnvVar + ").");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static T ReadJson<T>(string path) where T : class
        {
            lock (s_lock)
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        public static void WriteJson(string path, object value)
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
            }
        }

        public static DomainData LoadDomain(string domain)
        {
            if (String.IsNullOrEmpty(domain))
                return null;
            return ReadJson<DomainData>(Path.Combine(Root, "domains", domain.ToLowerInvariant() + ".json"));
        }

        public static void SaveDomain(DomainData data)
        {
            WriteJson(Path.Combine(Root, "domains", data.domain.ToLowerInvariant() + ".json"), data);
        }

        public static string DomainOf(string email)
        {
            return email == null ? null : email.Substring(email.LastIndexOf('@') + 1).ToLowerInvariant();
        }

        /// <summary>The directory entry of an account, or null when no stand-in domain holds it.</summary>
        public static DirectoryUserData FindUser(string email)
        {
            DomainData d = LoadDomain(DomainOf(email));
            return d == null ? null : d.users.FirstOrDefault(u => String.Equals(u.primaryEmail, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A user's own folder: users/&lt;email&gt;/ (created when missing).</summary>
        public static string UserDir(string email)
        {
            string dir = Path.Combine(Root, "users", email.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Stores a new access token for the user (tokens/&lt;token&gt;) and returns it.</summary>
        public static string IssueToken(string user, string scope)
        {
            string token = "ya29.standin-" + Guid.NewGuid().ToString("N");
            WriteJson(Path.Combine(Root, "tokens", token), new Dictionary<string, string> { { "user", user }, { "scope", scope ?? "" } });
            return token;
        }

        /// <summary>The user a token was issued for, or null when the token server never issued it.</summary>
        public static string UserOfToken(string token)
        {
            if (String.IsNullOrEmpty(token) || token.IndexOfAny(new[] { '/', '\\', '.' }, "ya29.".Length) >= 0)
                return null;
            // A token is accepted for as long as its file exists, because no issue time is stored
            // or checked here, whereas Google's access tokens stop working once the expires_in
            // period in the token reply has passed.
            var data = ReadJson<Dictionary<string, string>>(Path.Combine(Root, "tokens", token));
            return data == null ? null : data["user"];
        }

        /// <summary>The impersonated user of a service-account credential (its User).</summary>
        public static string UserOfCredential(object httpClientInitializer)
        {
            // A missing or unknown user fails here with UnauthorizedAccessException before any
            // request is made. The Google client library instead acts as the service account
            // itself when User is empty, and reports a refused user as a TokenResponseException
            // from the token request.
            var credential = httpClientInitializer as ServiceAccountCredential;
            if (credential == null || String.IsNullOrEmpty(credential.User))
                throw new UnauthorizedAccessException("No impersonated user in the credential.");
            if (FindUser(credential.User) == null)
                throw new UnauthorizedAccessException("Not Authorized to access this resource/api: unknown user " + credential.User);
            return credential.User;
        }
    }
}
