// Replacement for the OAuth 1.0 signer the plug-in was built with (no package serves it):
// the HMAC-SHA1 signature of RFC 5849, written from its callers and the RFC.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace OAuth
{
    public class OAuthBase
    {
        public enum SignatureTypes
        {
            HMACSHA1
        }

        public string GenerateNonce()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public string GenerateTimeStamp()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
        }

        /// <summary>
        /// Base64 HMAC-SHA1 of "METHOD&amp;url&amp;parameters" (RFC 5849, 3.4), keyed with
        /// "consumerSecret&amp;tokenSecret". The parameters are the query of url and the oauth_* ones,
        /// oauth_token only when not empty.
        /// </summary>
        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret,
            string httpMethod, string timeStamp, string nonce, SignatureTypes signatureType,
            out string normalizedUrl, out string normalizedRequestParameters)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            foreach (string pair in url.Query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split(new char[] { '=' }, 2);
                Add(parameters, Uri.UnescapeDataString(nameValue[0]), nameValue.Length > 1 ? Uri.UnescapeDataString(nameValue[1]) : string.Empty);
            }
            Add(parameters, "oauth_consumer_key", consumerKey);
            Add(parameters, "oauth_nonce", nonce);
            Add(parameters, "oauth_signature_method", "HMAC-SHA1");
            Add(parameters, "oauth_timestamp", timeStamp);
            Add(parameters, "oauth_version", "1.0");
            if (!string.IsNullOrEmpty(token))
            {
                Add(parameters, "oauth_token", token);
            }
            // Sorted by encoded name, then by encoded value.
            parameters.Sort((a, b) => a.Key == b.Key ? string.CompareOrdinal(a.Value, b.Value) : string.CompareOrdinal(a.Key, b.Key));

            normalizedUrl = url.Scheme + "://" + url.Authority + url.AbsolutePath;
            normalizedRequestParameters = string.Join("&", parameters.ConvertAll(p => p.Key + "=" + p.Value));
            string signatureBase = httpMethod.ToUpperInvariant() + "&" + Encode(normalizedUrl) + "&" + Encode(normalizedRequestParameters);

            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(consumerSecret) + "&" + Encode(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }
        }

        private static void Add(List<KeyValuePair<string, string>> parameters, string name, string value)
        {
            parameters.Add(new KeyValuePair<string, string>(Encode(name), Encode(value)));
        }

        /// <summary>
        /// Percent-encoding of RFC 5849, 3.6: all but letters, digits and "-._~", from UTF-8, in upper case.
        /// </summary>
        private static string Encode(string value)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? string.Empty))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-._~".IndexOf(c) >= 0)
                {
                    encoded.Append(c);
                }
                else
                {
                    encoded.Append('%').Append(b.ToString("X2"));
                }
            }
            return encoded.ToString();
        }
    }
}
