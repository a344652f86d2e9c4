// Stand-in for Dropbox's v1 API servers, played over plain http on 127.0.0.1: OAuth 1.0 request
// and access tokens, account/info and files_put, nothing else. It is a sign-in stand-in: it checks
// no signature. Uploads are stored under a folder of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DropboxStandIn
{
    public class DropboxServer : IDisposable
    {
        protected HttpListener m_listener = new HttpListener();
        protected string m_folder;
        protected int m_uid = new Random().Next(1, int.MaxValue);
        // request token -> secret, until it is exchanged
        protected Dictionary<string, string> m_pendingRequestTokens = new Dictionary<string, string>();
        protected HashSet<string> m_accessTokens = new HashSet<string>();

        /// <summary>Every request token issued, in order.</summary>
        public readonly List<string> RequestTokens = new List<string>();

        /// <param name="baseUrl">such as http://127.0.0.1:8765</param>
        /// <param name="folder">where uploads are stored</param>
        public DropboxServer(string baseUrl, string folder)
        {
            m_folder = folder;
            m_listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                using (HttpListenerResponse response = context.Response)
                {
                    string body;
                    lock (RequestTokens)
                    {
                        body = Answer(context.Request);
                    }
                    response.StatusCode = body == null ? 401 : 200;
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{\"error\": \"Unauthorized\"}");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// The body of the answer, null for 401.
        /// </summary>
        private string Answer(HttpListenerRequest request)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string token = request.QueryString["oauth_token"] ?? string.Empty;
            const string filesPut = "/1/files_put/dropbox/";

            if (path == "/")
            {
                return string.Empty;
            }
            if (path == "/1/oauth/request_token")
            {
                string requestToken = NewToken();
                string secret = NewToken();
                m_pendingRequestTokens[requestToken] = secret;
                RequestTokens.Add(requestToken);
                return "oauth_token_secret=" + secret + "&oauth_token=" + requestToken;
            }
            // Any pending request token is exchanged here, whether or not the user allowed access.
            // Dropbox refuses the exchange until the token has been authorized.
            if (path == "/1/oauth/access_token" && m_pendingRequestTokens.Remove(token))
            {
                string accessToken = NewToken();
                m_accessTokens.Add(accessToken);
                return "oauth_token_secret=" + NewToken() + "&oauth_token=" + accessToken + "&uid=" + m_uid;
            }
            if (path == "/1/account/info" && m_accessTokens.Contains(token))
            {
                // Only uid is returned, while Dropbox's account/info also carries the display
                // name, email and quota.
                return new JObject { ["uid"] = m_uid }.ToString();
            }
            if (path.StartsWith(filesPut) && request.HttpMethod == "POST" && m_accessTokens.Contains(token))
            {
                string name = path.Substring(filesPut.Length);
                string file = Path.Combine(m_folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (FileStream stored = File.Create(file))
                {
                    request.InputStream.CopyTo(stored);
                }
                return new JObject { ["path"] = "/" + name, ["bytes"] = new FileInfo(file).Length }.ToString();
            }
            // An unknown path also gets 401 here, where Dropbox answers 404.
            return null;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 15);
        }
    }
}
