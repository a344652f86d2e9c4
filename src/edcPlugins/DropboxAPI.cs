/*
 * Sends OAuth 1.0 requests, signed with HMAC-SHA1, to the Dropbox version 1 endpoints: request
 * token, authorization link, access-token exchange, account info and file upload. The endpoint
 * addresses are built once, when the type is first used, so DROPBOX_URL must already be set by
 * then. A caller first calls GetRequestToken and sends the user to GetAuthorizationLink. After
 * approval it calls GetAccessToken with the returned token and the request token's secret. The
 * resulting access pair signs GetUserID and UploadImage. Uploads run asynchronously and report
 * through the handlers given to SetEventHanlders, which must be set before UploadImage is called.
 */
using System;
using System.Net;
using System.Web;
using OAuth;
using Newtonsoft.Json.Linq;

namespace edcPlugins
{
    public class DropboxAPI
    {
        /// <summary>
        /// These static readonly fields are evaluated only once, so a later change to DROPBOX_URL
        /// has no effect on them.
        /// </summary>
        protected static readonly string RequestToken = Host("https://api.dropbox.com") + "/1/oauth/request_token";
        protected static readonly string Authorize = Host("https://www.dropbox.com") + "/1/oauth/authorize";
        protected static readonly string AccessToken = Host("https://api.dropbox.com") + "/1/oauth/access_token";
        protected static readonly string AccountInfo = Host("https://api.dropbox.com") + "/1/account/info";
        protected static readonly string FilesPost = Host("https://api-content.dropbox.com") + "/1/files_put/";        

        /// <summary>
        /// The setting DROPBOX_URL (a base address such as http://127.0.0.1:8765) stands in for
        /// every Dropbox host; unset, the host stays.
        /// </summary>
        public static string Host(string host)
        {
            string setting = Environment.GetEnvironmentVariable("DROPBOX_URL");
            return string.IsNullOrEmpty(setting) ? host : setting.TrimEnd('/');
        }

        /// <summary>
        /// Both handlers are passed to every upload request and stay null until SetEventHanlders is
        /// called.
        /// </summary>
        protected UploadProgressChangedEventHandler m_progressHandler;
        protected UploadDataCompletedEventHandler m_completeHandler;
        
        protected string m_appKey = string.Empty;
        protected string m_appSecret = string.Empty;
        protected string callbackURL = string.Empty;

        public DropboxAPI(string appKey, string appSecret, string callback)
        {
            m_appKey = appKey;
            m_appSecret = appSecret;
            callbackURL = callback;
        }

        public void SetEventHanlders(UploadProgressChangedEventHandler progressHandler, UploadDataCompletedEventHandler completeHandler)
        {
            m_progressHandler = progressHandler;
            m_completeHandler = completeHandler;
        }

        public void SetAuthTokenIndirect(DropboxAccessTokenData token)
        {
            // do nothing, let AccessToken to be constructed in another specific API
        }

        public string GetUserHomePage(string uid)
        {
            return "https://www.dropbox.com/home#!/home";
        }

        public DropboxRequestTokenData GetRequestToken()
        {
            Uri uri = new Uri(RequestToken);
            OAuthBase oauth = new OAuthBase();

            string nonce = oauth.GenerateNonce();
            string timeStampIssue = oauth.GenerateTimeStamp();

            // generate the token secret, not used though
            string parameters;
            string normalizedUrl;

            // No token exists yet, so the token and token secret are empty and only the app secret
            // keys the HMAC.
            string sig = oauth.GenerateSignature(uri, m_appKey, m_appSecret, string.Empty, string.Empty, "GET",
                timeStampIssue, nonce, OAuthBase.SignatureTypes.HMACSHA1,
                out normalizedUrl, out parameters);

            // A Base64 signature can contain '+', '/' and '=', which would corrupt the query
            // string if they were left unencoded.
            sig = HttpUtility.UrlEncode(sig);

            // The nonce and timestamp sent here must be the same values that were signed, or the
            // server computes a different signature.
            string queryString = "oauth_consumer_key={0}&oauth_nonce={1}&oauth_timestamp={2}&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_signature={3}";
            
            string para = string.Format(queryString, m_appKey, nonce, timeStampIssue, sig);
            // The response is a form-encoded body that holds the token pair, which is read out
            // below by parameter name.
            string ret = HttpAPILayer.CallFunctionGetSync(RequestToken, para);

            DropboxRequestTokenData token = new DropboxRequestTokenData();
            token.oauth_token_secret = HttpAPILayer.ExtractParameterFromURL(ret, "oauth_token_secret", 0);
            token.oauth_token = HttpAPILayer.ExtractParameterFromURL(ret, "oauth_token", 0);            
            return token;
        }

        public string GetAuthorizationLink(DropboxRequestTokenData requestToken)
        {
            // The callback is URL-encoded because its ':' and '/' would otherwise break the query;
            // the token is appended as it is.
            string paras = "oauth_token=" + requestToken.oauth_token + "&oauth_callback=" + HttpUtility.UrlEncode(callbackURL);
            return Authorize + "?" + paras;
        }

        /// <summary>
        /// authorized_token is the token returned after the user approved the request, and the
        /// request token's secret is the second half of the HMAC key.
        /// </summary>
        public DropboxAccessTokenData GetAccessToken(string authorized_token, DropboxRequestTokenData requestToken)
        {
            Uri uri = new Uri(AccessToken);
            OAuthBase oauth = new OAuthBase();

            string nonce = oauth.GenerateNonce();
            string timeStampIssue = oauth.GenerateTimeStamp();

            // generate the token secret, not used though
            string parameters;
            string normalizedUrl;

            // use previous token secret to generate a new sig for exchanging for 'reusable' token secret
            string sig = oauth.GenerateSignature(uri, m_appKey, m_appSecret, authorized_token, requestToken.oauth_token_secret,
                "GET", timeStampIssue, nonce, OAuthBase.SignatureTypes.HMACSHA1,
                out normalizedUrl, out parameters);
            sig = HttpUtility.UrlEncode(sig);
            
            string queryString = "oauth_consumer_key={0}&oauth_token={1}&oauth_nonce={2}&oauth_timestamp={3}&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_signature={4}";
            string para = string.Format(queryString, m_appKey, authorized_token, nonce, timeStampIssue, sig);
            // The pair returned by this call is the lasting access credential that later signs
            // account and upload calls.
            string ret = HttpAPILayer.CallFunctionGetSync(AccessToken, para);

            // the reusable/static "token_secret"
            DropboxAccessTokenData token = new DropboxAccessTokenData();
            token.oauth_token_secret = HttpAPILayer.ExtractParameterFromURL(ret, "oauth_token_secret", 0);
            token.oauth_token = HttpAPILayer.ExtractParameterFromURL(ret, "oauth_token", 0);
            return token;
        }        

        /// <summary>
        /// Returns the account's uid, or -1 when the response is empty or when anything throws,
        /// such as a network failure, invalid JSON, a missing "uid" or a value that overflows int.
        /// </summary>
        public int GetUserID(DropboxAccessTokenData token)
        {
            try
            {
                Uri uri = new Uri(AccountInfo);
                OAuthBase oauth = new OAuthBase();
                string nonce = oauth.GenerateNonce();
                string timeStampIssue = oauth.GenerateTimeStamp();

                string parameters;
                string normalizedUrl;

                string sig = oauth.GenerateSignature(uri, m_appKey, m_appSecret, token.oauth_token, token.oauth_token_secret,
                    "GET", timeStampIssue, nonce, OAuthBase.SignatureTypes.HMACSHA1,
                    out normalizedUrl, out parameters);
                sig = HttpUtility.UrlEncode(sig);

                string queryString = "oauth_consumer_key={0}&oauth_token={1}&oauth_nonce={2}&oauth_timestamp={3}&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_signature={4}";
                string para = string.Format(queryString, m_appKey, token.oauth_token, nonce, timeStampIssue, sig);

                string ret = HttpAPILayer.CallFunctionGetSync(AccountInfo, para);
                if (string.IsNullOrEmpty(ret))
                {
                    return -1;                    
                }
                JObject jo = JObject.Parse(ret);
                return (int)jo["uid"];                
            }
            catch (Exception)
            {
                // do nothing, ret -1 is enough                
            }
            return -1;
        }
        
        public bool UploadImage(DropboxAccessTokenData token, string filename, string contenttype, byte[] image)
        {
            // filename may carry a folder prefix, for example "Photos/a.jpg", which gives
            // ".../files_put/dropbox/Photos/a.jpg"; it is not URL-encoded here.
            string uploadURL = FilesPost + "dropbox/" + filename;
            Uri uri = new Uri(uploadURL);
            OAuthBase oauth = new OAuthBase();
            string nonce = oauth.GenerateNonce();
            string timeStampIssue = oauth.GenerateTimeStamp();

            // generate the token secret, not used though
            string parameters;
            string normalizedUrl;

            // The request is signed as POST because the upload goes out as a POST.
            string sig = oauth.GenerateSignature(uri, m_appKey, m_appSecret, token.oauth_token, token.oauth_token_secret,
                "POST", timeStampIssue, nonce, OAuthBase.SignatureTypes.HMACSHA1,
                out normalizedUrl, out parameters);

            sig = HttpUtility.UrlEncode(sig);

            string queryString = "oauth_consumer_key={0}&oauth_token={1}&oauth_nonce={2}&oauth_timestamp={3}&oauth_signature_method=HMAC-SHA1&oauth_version=1.0&oauth_signature={4}";

            string para = string.Format(queryString, m_appKey, token.oauth_token, nonce, timeStampIssue, sig);

            // The upload only starts here; its outcome arrives in m_completeHandler, so true means
            // only that nothing threw while the request was being started.
            HttpAPILayer.EDCWebRequest webRequest = new HttpAPILayer.EDCWebRequest();
            webRequest.Construct(uploadURL);
            webRequest.AddBlob(image);
            webRequest.InvokePostAsync(para, m_progressHandler, m_completeHandler);            

            return true;
        }

        /// <summary>
        /// Holds a token and its secret; the access-token type reuses both fields.
        /// </summary>
        public class DropboxRequestTokenData
        {
            public string oauth_token_secret;
            public string oauth_token;
        }

        /// <summary>
        /// Has no members of its own; it exists so that signatures can tell an access token apart
        /// from a request token.
        /// </summary>
        public class DropboxAccessTokenData : DropboxRequestTokenData
        {                        
        }
    }
}
