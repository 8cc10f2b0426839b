// Stand-in for the GData Documents List client (Google.GData.Client / Google.GData.Documents):
// the two-legged OAuth request factory and a changes query, checked against the stand-in
// domains (domains/<domain>.json): consumer key = domain, consumer secret = its consumerSecret,
// requestor = a user of that domain.
using System;
using System.Linq;
using System.Net;
using System.Web;
using GoogleStandIn;

namespace Google.GData.Client
{
    public class GOAuthRequestFactory
    {
        public GOAuthRequestFactory(string service, string applicationName)
        {
            Service = service;
            ApplicationName = applicationName;
        }

        public string Service { get; private set; }

        public string ApplicationName { get; private set; }

        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }
    }
}

namespace Google.GData.Documents
{
    using Google.GData.Client;

    public class ChangesQuery
    {
        public Uri Uri { get; set; }

        public int NumberToRetrieve { get; set; }
    }

    public class DocumentsService
    {
        public DocumentsService(string applicationName)
        {
            ApplicationName = applicationName;
        }

        public string ApplicationName { get; private set; }

        public GOAuthRequestFactory RequestFactory { get; set; }

        /// <summary>
        /// Sends the query signed with the factory's consumer key and secret on behalf of
        /// xoauth_requestor_id. Throws, as the service answers 401, unless the key names a
        /// stand-in domain, the secret is that domain's and the requestor is one of its users.
        /// </summary>
        public void Query(ChangesQuery query)
        {
            string requestor = HttpUtility.ParseQueryString(query.Uri.Query)["xoauth_requestor_id"];
            DomainData domain = RequestFactory == null ? null : StandInData.LoadDomain(RequestFactory.ConsumerKey);
            if (domain == null || domain.consumerSecret != RequestFactory.ConsumerSecret)
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized. Invalid consumer key or secret.",
                    WebExceptionStatus.ProtocolError);
            }
            if (string.IsNullOrEmpty(requestor)
                || !domain.users.Any(u => string.Equals(u.primaryEmail, requestor, StringComparison.OrdinalIgnoreCase)))
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized. Unknown xoauth_requestor_id.",
                    WebExceptionStatus.ProtocolError);
            }
        }
    }
}
