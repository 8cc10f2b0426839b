// Stand-in for Google's servers: the HTTP part (HttpListener on 127.0.0.1) that serves the
// OAuth token endpoint (JWT bearer grant) and the Drive v3 calls (DriveHandler).
// It issues tokens; it does not verify key signatures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleStandIn
{
    public class StandInServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Thread m_thread;

        public string BaseUrl { get; private set; }
        public string TokenUrl { get { return BaseUrl + "token"; } }

        public StandInServer(int port)
        {
            if (port == 0)
                port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(BaseUrl);
            m_listener.Start();
            m_thread = new Thread(Loop) { IsBackground = true, Name = "StandInServer" };
            m_thread.Start();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Loop()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = m_listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/token")
                    Token(ctx);
                else if (path.StartsWith("/drive/v3/") || path.StartsWith("/upload/drive/v3/"))
                    DriveHandler.Handle(ctx);
                else
                    SendError(ctx, 404, "Not Found");
            }
            catch (Exception ex)
            {
                try { SendError(ctx, 500, ex.Message); } catch { }
            }
        }

        /// <summary>POST /token: grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer, assertion=JWT.</summary>
        private static void Token(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var form = System.Web.HttpUtility.ParseQueryString(body);
            string assertion = form["assertion"];
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || String.IsNullOrEmpty(assertion) || assertion.Split('.').Length != 3)
            {
                SendJson(ctx, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid JWT bearer grant." });
                return;
            }
            // Only the payload is decoded, so the aud, iat and exp claims go unchecked, whereas
            // Google's token endpoint rejects an assertion that has expired or names another
            // audience.
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(assertion.Split('.')[1])));
            // Without sub, the issuer itself must be a directory user here, while Google would
            // issue a token for the service account itself.
            string user = (string)claims["sub"] ?? (string)claims["iss"];
            if (StandInData.FindUser(user) == null)
            {
                SendJson(ctx, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid email or User ID" });
                return;
            }
            string token = StandInData.IssueToken(user, (string)claims["scope"]);
            SendJson(ctx, 200, new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
        }

        public static byte[] Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        /// <summary>The user named by the request's Bearer token, or null.</summary>
        public static string UserOfRequest(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Bearer "))
                return null;
            return StandInData.UserOfToken(auth.Substring("Bearer ".Length).Trim());
        }

        public static void SendJson(HttpListenerContext ctx, int status, JToken json)
        {
            Send(ctx, status, "application/json; charset=UTF-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        public static void Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.OutputStream.Close();
        }

        /// <summary>An error in Google's JSON form; the client library puts the message into GoogleApiException.</summary>
        public static void SendError(HttpListenerContext ctx, int code, string message, string reason = null)
        {
            var err = new JObject { ["domain"] = "global", ["reason"] = reason ?? "error", ["message"] = message };
            SendJson(ctx, code, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["errors"] = new JArray(err) } });
        }

        public void Dispose()
        {
            try { m_listener.Stop(); m_listener.Close(); } catch { }
        }
    }
}
