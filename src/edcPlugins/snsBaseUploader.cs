using System;
using System.IO;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using EDCSender;

namespace edcPlugins
{
    /// <summary>
    /// Base of the upload plugins the client application lists: keeps what the client hands in,
    /// and starts each file of a batch through uploadImageImpl.
    /// </summary>
    public abstract class snsBaseUploader
    {
        protected WebBrowser m_browser;
        protected CEDCSender m_send;
        protected ErrorHandler m_errorHandler;
        protected Array m_sFiles;
        // index of the file in upload
        protected int m_percent;
        protected bool m_bCancel;
        protected bool m_bLoggedOut;
        protected string m_sFileInUpload;

        public abstract string GetSNSName();
        public abstract string GetSNSDescription();
        public abstract bool IsUploadAvailable();

        /// <summary>
        /// Invoked by the client application with each address its browser goes to.
        /// </summary>
        public abstract void ProcessAutorizedURL(string sUrl);

        protected abstract Bitmap getIconAssembly();
        protected abstract bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content);

        /// <summary>
        /// This method will be invoked by the client application.
        /// </summary>
        /// <returns>Icon shown in the list of plugins</returns>
        public Bitmap GetSNSIcon()
        {
            return getIconAssembly();
        }

        /// <summary>
        /// Keeps the browser, the host's channels and the files, and starts a new batch.
        /// </summary>
        public virtual void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            m_browser = browser;
            m_send = send;
            m_errorHandler = errorHandler;
            m_sFiles = listOfFiles;
            m_percent = 0;
            m_bCancel = false;
            m_bLoggedOut = false;
        }

        /// <summary>
        /// No further file of the batch starts after this.
        /// </summary>
        public virtual void CancelUpload(bool isWellFinished)
        {
            m_bCancel = true;
        }

        /// <summary>
        /// Starts the upload of one file: the client application calls it with the first file,
        /// the plugin with the others. A file that can't be read is reported and does not start.
        /// </summary>
        public bool UploadImage(string path)
        {
            try
            {
                return uploadImageImpl(path, Path.GetFileName(path), File.ReadAllBytes(path), MimeMapping.GetMimeMapping(path));
            }
            catch (Exception ex)
            {
                m_errorHandler.ReportError(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Hands the address to the browser on its own thread, without waiting for it.
        /// </summary>
        protected virtual void NavigateTo(string url)
        {
            OnBrowserThread(() => m_browser.Navigate(url));
        }

        protected void NavigateToBlank()
        {
            NavigateTo("about:blank");
        }

        protected void NavigateToOfflineInformation()
        {
            OnBrowserThread(() => m_browser.DocumentText = "<html><body><p>" + GetSNSName()
                + " can't be reached. Check the connection, then open the upload again.</p></body></html>");
        }

        protected bool IsLoggedOut(string url)
        {
            return url.IndexOf("logout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnBrowserThread(MethodInvoker action)
        {
            if (m_browser.InvokeRequired)
            {
                m_browser.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
