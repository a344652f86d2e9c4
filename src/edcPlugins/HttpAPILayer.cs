using System;
using System.Net;
using System.Net.Sockets;

namespace edcPlugins
{
    /// <summary>
    /// The HTTP calls of the plugins.
    /// </summary>
    public static class HttpAPILayer
    {
        /// <summary>
        /// The host ("name" or "name:port", port 80 by default) accepts a TCP connection.
        /// </summary>
        public static bool IsConnectionAvailable(string host)
        {
            string[] nameAndPort = host.Split(':');
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(nameAndPort[0], nameAndPort.Length > 1 ? int.Parse(nameAndPort[1]) : 80);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A GET of http://host/ gets an answer, whatever its status.
        /// </summary>
        public static bool IsConnectionAccessible(string host)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadString("http://" + host + "/");
                }
                return true;
            }
            catch (WebException ex)
            {
                return ex.Response != null;
            }
        }

        /// <summary>
        /// The value of "name=" found at or after start, up to the next '&amp;'; string.Empty when
        /// absent. Reads form-encoded bodies as well as addresses.
        /// </summary>
        public static string ExtractParameterFromURL(string url, string name, int start)
        {
            int pos = url.IndexOf(name + "=", start);
            if (pos < 0)
            {
                return string.Empty;
            }
            pos += name.Length + 1;
            int end = url.IndexOf('&', pos);
            return end < 0 ? url.Substring(pos) : url.Substring(pos, end - pos);
        }

        /// <summary>
        /// GET url?parameters; the body of the answer, string.Empty when the call fails.
        /// </summary>
        public static string CallFunctionGetSync(string url, string parameters)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(url + "?" + parameters);
                }
            }
            catch (WebException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A POST of one blob, answered through WebClient's events.
        /// </summary>
        public class EDCWebRequest
        {
            protected string m_url;
            protected byte[] m_blob;

            public void Construct(string url)
            {
                m_url = url;
            }

            public void AddBlob(byte[] data)
            {
                m_blob = data;
            }

            public void InvokePostAsync(string parameters, UploadProgressChangedEventHandler progress, UploadDataCompletedEventHandler completed)
            {
                WebClient client = new WebClient();
                client.UploadProgressChanged += progress;
                client.UploadDataCompleted += completed;
                client.UploadDataCompleted += (sender, e) => client.Dispose();
                client.UploadDataAsync(new Uri(m_url + "?" + parameters), "POST", m_blob);
            }
        }
    }
}
