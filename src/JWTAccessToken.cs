using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using PelveTra.Properties;

namespace PelveTra
{
    public struct AccessTokenStruct
    {
        public string access_token;
    }

    /// <summary>
    /// Gets an OAuth access token for one user through the service account (.p12 key), for APIs
    /// that take the token itself, such as the GData contacts feed.
    /// </summary>
    public class JWTAccessToken
    {
        private string m_scope;

        private string m_user;

        public JWTAccessToken(string scope, string user)
        {
            m_scope = scope;
            m_user = user;
        }

        public AccessTokenStruct GetAccessToken()
        {
            var certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);

            var credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Settings.Default.TokenServer)
            {
                Scopes = new[] { m_scope },
                User = m_user
            }.FromCertificate(certificate));

            credential.RequestAccessTokenAsync(CancellationToken.None).GetAwaiter().GetResult();

            AccessTokenStruct at = new AccessTokenStruct();
            at.access_token = credential.Token.AccessToken;
            return at;
        }
    }
}
