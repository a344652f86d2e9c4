/*
 * Dropbox uploader plugin for the host's snsBaseUploader framework. Init starts InitPlugin on a
 * thread-pool thread, which checks connectivity, tries the token pair saved through CEDCSender,
 * and otherwise starts the OAuth flow by sending the embedded browser to the authorization link.
 * The host reports each browser address to ProcessAutorizedURL; on the callback address it
 * exchanges and saves the token, and on other pages it reads the target folder and the logged-in
 * state from the "#!" fragment. For uploads, uploadImageImpl starts one asynchronous upload, and
 * each completion calls continueUpload to start the next file until the batch ends or is
 * cancelled. m_accessToken, m_bLoggedIn and m_destinationFolder are shared by all of these paths.
 */
using System;
using EDCSender;
using System.Windows.Forms;
using System.Net;
using System.Drawing;
using System.Web;
using Newtonsoft.Json.Linq;

using OAuth;
using snsDropboxPlugin.Properties;

namespace edcPlugins
{
    /// <summary>
    /// SocialNetwork Plugin for Dropbox.
    /// </summary>
    public class snsDropboxUploader : snsBaseUploader
    {
        /// <summary>
        /// Matches InitPlugin so that it can be run through BeginInvoke.
        /// </summary>
        protected delegate void InitDelegate(CEDCSender send);

        protected const string m_appKey = "YOUR_DROPBOX_APP_KEY";
        protected const string m_appSecret = "YOUR_DROPBOX_APP_SECRET";

        protected static readonly string dropboxUrl = new Uri(DropboxAPI.Host("https://www.dropbox.com")).Authority;

        protected const string callbackUrl = "http://www.edc-vendor.example/edc";

        /// <summary>
        /// This field initializer runs before the constructor, so m_api exists before Init is ever
        /// called.
        /// </summary>
        protected DropboxAPI m_api = new DropboxAPI(m_appKey, m_appSecret, callbackUrl);

        protected DropboxAPI.DropboxRequestTokenData m_requestToken;
        protected DropboxAPI.DropboxAccessTokenData m_accessToken;

        protected string m_destinationFolder = string.Empty;
        /// <summary>
        /// Only ProcessAutorizedURL sets this flag to true, and IsUploadAvailable requires it.
        /// </summary>
        protected bool m_bLoggedIn;

        /// <summary>
        /// Constructor
        /// </summary>        
        public snsDropboxUploader()
        {
            m_bLoggedIn = false;
        }
        /// <summary>
        /// This method will be invoked by the client application. Do not modify the signature.
        /// </summary>
        /// <returns>Name of the plugin</returns>
        public override string GetSNSName()
        {
            return "Dropbox";
        }

        /// <summary>
        /// This method will be invoked by the client application. Do not modify the signature.
        /// </summary>
        /// <returns>Human readable description of the plugin</returns>
        public override string GetSNSDescription()
        {
            return "Upload image to Dropbox social network.";
        }

        /// <summary>
        /// Method will be initialized by uploader.
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="send"></param>
        /// <param name="errorHandler"></param>
        /// <param name="listOfFiles"></param>
        /// <param name="status"></param>
        public override void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            base.Init(browser, send, errorHandler, listOfFiles, status);
            InitDelegate del = new InitDelegate(InitPlugin);
            // Init returns before sign-in finishes, so the network calls in InitPlugin do not
            // block the caller.
            del.BeginInvoke(send, null, null);
        }
        /// <summary>
        /// Inits the plugin.
        /// </summary>
        public void InitPlugin(CEDCSender send)
        {
            // When the host is unreachable the offline page is shown; when it is reachable but not
            // accessible the browser is sent to it. Both paths drop the login state and refresh
            // the host UI.
            if (!HttpAPILayer.IsConnectionAvailable(dropboxUrl))
            {
                NavigateToOfflineInformation();
                m_bLoggedIn = false;
                m_accessToken = null;
                m_send.Refresh();
                return;
            }
            else if (!HttpAPILayer.IsConnectionAccessible(dropboxUrl))
            {
                NavigateTo(dropboxUrl);
                m_bLoggedIn = false;
                m_accessToken = null;
                m_send.Refresh();
                return;
            }

            try
            {
                // The handlers are registered before any upload can start, so that every
                // completion reaches this plugin.
                m_api.SetEventHanlders(m_uploadProgressChanged, m_uploadDataCompleted);

                // load the saved token, if SUCCESS, goto photos tap
                if (TryLoadDropboxTokenfromProperties(send))
                {
                    // ToDropboxPhotos returns false only when there is no token or when navigation
                    // threw; the saved pair is then wiped and the full authorization flow follows.
                    if (ToDropboxPhotos())
                    {                                                
                        return;
                    }
                    // failed to go photos tap
                    // reset the token                    
                    ResetDropboxToken(send);
                }

                // start to get request token, navigate link
                m_requestToken = m_api.GetRequestToken();
                // m_requestToken is kept because ProcessAutorizedURL needs its secret to sign the
                // exchange.
                string dest = m_api.GetAuthorizationLink(m_requestToken);
                NavigateTo(dest);
            }
            catch (Exception ex)
            {
                // Any failure while signing in is reported and clears the stored token so the
                // next Init does not retry stale credentials.
                ResetDropboxToken(send);
                NavigateToBlank();
                ProcessException(ex);
            }
        }

        /// <summary>
        /// Cancels the Upload process.
        /// Must pass orders to the derived plugin to stop the actual upload process.
        /// </summary>
        public override void CancelUpload(bool isWellFinished)
        {
            base.CancelUpload(isWellFinished);
        }

        /// <summary>
        /// Gives information about the Upload Process
        /// </summary>
        /// <returns></returns>
        public override bool IsUploadAvailable()
        {
            bool retVal = HttpAPILayer.IsConnectionAvailable(dropboxUrl);
            // Every condition must hold: the host is reachable, both token parts are non-empty, at
            // least one file is queued and the logged-in flag is set.
            retVal = retVal && m_accessToken != null && !string.IsNullOrEmpty(m_accessToken.oauth_token)
                && !string.IsNullOrEmpty(m_accessToken.oauth_token_secret) && m_sFiles.Length > 0 && m_bLoggedIn;            
            return retVal;
        }

        public override void ProcessAutorizedURL(string sUrl)
        {
            // pos is 0 only when the address begins with the callback URL.
            int pos = sUrl.IndexOf(callbackUrl);            
            string uploadOK = "/home#!/lightbox";
            int uploadOKPos = sUrl.IndexOf(uploadOK);
            // The upload-done page is checked before the callback, so landing on it leaves the
            // folder and login state as they are.
            if (uploadOKPos > 0)
            {
                // ignore upload ok callback result, in order not to revert back to ToPhotos()!!!
                return;
            }

            if (pos == 0)
            {                
                // The token is searched for after the callback prefix; an empty not_approved value
                // is taken to mean the user approved.
                string token = HttpAPILayer.ExtractParameterFromURL(sUrl, "oauth_token", pos + callbackUrl.Length);
                string notApproved = HttpAPILayer.ExtractParameterFromURL(sUrl, "not_approved", pos);
                
                // If InitPlugin never obtained a request token, no exchange is attempted and the
                // browser is sent to a blank page.
                if (notApproved.Equals(string.Empty) && m_requestToken != null)
                {
                    m_accessToken = m_api.GetAccessToken(token, m_requestToken);
                    if (!m_accessToken.oauth_token.Equals(string.Empty))
                    {
                        object token_oauth = m_accessToken.oauth_token;
                        // These are the same keys that TryLoadDropboxTokenfromProperties reads, so
                        // the next Init can skip authorization.
                        m_send.Write("boot.save.dropbox.token", ref token_oauth);
                        token_oauth = m_accessToken.oauth_token_secret;
                        m_send.Write("boot.save.dropbox.secret", ref token_oauth);

                        int userID = m_api.GetUserID(m_accessToken);
                        // If the account lookup fails (-1), the saved pair is kept and the code
                        // falls through to the blank page.
                        if (userID > 0)
                        {
                            ToDropboxPhotos();
                            return;
                        }
                    }
                    else
                    {
                        ResetDropboxToken(m_send);
                    }
                }
                NavigateToBlank();                
            }
            else
            { 
                string hashBang = "#!/";
                string home = "#!/home/";
                int start = 0;
                int homePos = sUrl.IndexOf(home);
                if (homePos > 0)
                {
                    start = homePos + home.Length;
                }
                else
                {
                    homePos = sUrl.IndexOf(hashBang);
                    if (homePos > 0)
                    {
                        start = homePos + hashBang.Length;
                    }
                }
                // start stays 0 when neither marker is found. Such pages clear the login flag,
                // except about:blank, which leaves the flag as it was.
                if (start > 0)
                {
                    m_destinationFolder = sUrl.Substring(start);
                    if (m_destinationFolder.Equals("home"))
                    {
                        m_destinationFolder = string.Empty;
                    }
                    if (!m_destinationFolder.EndsWith("/") && !string.IsNullOrEmpty(m_destinationFolder))
                    {
                        m_destinationFolder += "/";
                    }
                    m_bLoggedIn = true;
                }
                else if (sUrl.IndexOf("about:blank") < 0)
                {
                    m_bLoggedIn = false;
                }

                // After a logout the saved pair is wiped so that the next Init goes through
                // authorization again.
                if (IsLoggedOut(sUrl))
                {
                    m_bLoggedIn = false;
                    m_bLoggedOut = true;
                    ResetDropboxToken(m_send);                    
                }
            }
        }

        protected override System.Drawing.Bitmap getIconAssembly()
        {
            return Resources.sns_logo_dropbox_small;
        }

        /// <summary>
        /// Reads the saved token pair from the host. A read counts only when Read returns 0 and the
        /// value is non-null with a type that accepts a string. The pair is then confirmed with a
        /// live account lookup.
        /// </summary>
        private bool TryLoadDropboxTokenfromProperties(CEDCSender send)
        {
            object readObj = 0;
            IntPtr val = new IntPtr();
            m_accessToken = new DropboxAPI.DropboxAccessTokenData();
            m_accessToken.oauth_token = string.Empty;
            m_accessToken.oauth_token_secret = string.Empty;

            if (send.Read("boot.save.dropbox.token", ref readObj, val) == 0)
            {
                if (readObj != null && readObj.GetType().IsInstanceOfType(m_accessToken.oauth_token))
                {
                    m_accessToken.oauth_token = (string)readObj;
                }
            }

            if (send.Read("boot.save.dropbox.secret", ref readObj, val) == 0)
            {
                if (readObj != null && readObj.GetType().IsInstanceOfType(m_accessToken.oauth_token_secret))
                {
                    m_accessToken.oauth_token_secret = (string)readObj;
                }
            }            
            // A pair with either part empty, or one whose lookup gives no positive uid, is
            // dropped. m_accessToken is set to null in that case, so IsUploadAvailable stays
            // false.
            if (!string.IsNullOrEmpty(m_accessToken.oauth_token) && !string.IsNullOrEmpty(m_accessToken.oauth_token_secret))
            {
                int user_id = m_api.GetUserID(m_accessToken);
                if (user_id > 0)
                {
                    return true;
                }
            }
            m_accessToken = null;
            return false;
        }

        /// <summary>
        /// reset the dropbox tokens
        /// </summary>
        /// <param name="send"></param>
        protected void ResetDropboxToken(CEDCSender send)
        {
            // Empty strings are written rather than deleting the keys; the loader treats an empty
            // value as absent.
            object dropboxtoken = string.Empty;
            send.Write("boot.save.dropbox.token", ref dropboxtoken);
            send.Write("boot.save.dropbox.secret", ref dropboxtoken);
            m_accessToken = null;
        }

        /// <summary>
        /// Jump to Dropbox target folder, by default, My Dropbox
        /// Can be overridden to support a different target dest folder
        /// </summary>
        /// <returns></returns>
        protected bool ToDropboxPhotos()
        {            
            // Returns true once navigation has been started. It returns false when there is no
            // token, or when the code throws, in which case the login flag is cleared and error
            // 108 is reported.
            if (m_accessToken != null)
            {
                try
                {
                    if (string.IsNullOrEmpty(m_destinationFolder))
                    {
                        string uid = m_api.GetUserID(m_accessToken).ToString();
                        NavigateTo(m_api.GetUserHomePage(uid));
                    }
                    else
                    {
                        string homeUrl = "https://www.dropbox.com/home#!/";                    
                        NavigateTo(m_api.GetUserHomePage(homeUrl) + "/" + m_destinationFolder);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    m_bLoggedIn = false;
                    ProcessException(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// An upload error is reported but the batch still goes on. Cancellation and the end of the
        /// batch both finish the upload through the base class and return the browser to the
        /// Dropbox page.
        /// </summary>
        protected virtual void m_uploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    m_errorHandler.ReportError(this, e.Error);
                }
                
                if (continueUpload())
                {                    
                    return;
                }                
            }
            base.CancelUpload(true);
            // go to DropboxHomePage
            ToDropboxPhotos();            
        }

        protected virtual void m_uploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            float itemCount = m_sFiles.Length;
            // m_percent counts finished files. With 4 files, 1 finished and the current file at
            // 50%: 50/4 + 100/4 = 12.5 + 25 = 37.5, which becomes 37.
            uint realProgress = (uint)((e.ProgressPercentage / itemCount) + ((m_percent * 100) / itemCount));
            object obj = realProgress;
            if (m_send != null)
            {
                // Only values from 0 to 100 for the current file are forwarded to the host's
                // progress scale.
                if (e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100)
                {
                    m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref obj);                    
                }
            }
        }

        /// <summary>
        /// continue upload
        /// </summary>
        /// <returns></returns>
        protected virtual bool continueUpload()
        {
            // m_percent is both the number of finished files and the index of the next file in
            // m_sFiles.
            m_percent++;
            
            if (!m_bCancel && m_percent < m_sFiles.Length)
            {                
                // upload next file
                if (UploadImage((string)m_sFiles.GetValue(m_percent)))
                {
                    // With 4 files and m_percent at 2, the scale shows 2 * 100 / 4 = 50.
                    object o_percent = (uint)(m_percent * 100 / m_sFiles.Length);

                    if (m_send != null)
                    {
                        m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref o_percent);
                        m_send.Refresh();
                    }
                }                
                else
                {
                    // A file that did not start brings no completion, so the batch goes on with
                    // the next file here.
                    return continueUpload();
                }

                // True once another file has started; its completion goes on with the batch.
                return true;
            }
            else
            {                
                return false;
            }
        }

        /// <summary>
        /// Every exception is reported as error 108; the exception itself is not passed on.
        /// </summary>
        private void ProcessException(Exception ex)
        {
            int errorID = 108;
            m_errorHandler.ReportError(this, errorID);            
        }

        /// <summary>
        /// upload image to remote web server
        /// </summary>
        /// <param name="s_path"></param>
        /// <param name="s_name"></param>
        /// <param name="image"></param>
        /// <param name="s_content"></param>
        /// <returns></returns>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {
            bool retVal = false;
            // The name is recorded before the attempt, so it names the file even when the upload
            // call throws.
            m_sFileInUpload = s_name;
            try
            {
                // The destination folder already ends in '/', so "Photos/" and "a.jpg" become
                // "Photos/a.jpg". A true result means only that the upload has started.
                retVal = m_api.UploadImage(m_accessToken, m_destinationFolder + s_name, s_content, image);
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return retVal;
        }
    }
}
