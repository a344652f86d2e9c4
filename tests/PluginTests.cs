using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DropboxStandIn;
using EDCSender;
using edcPlugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The callback address the tests report back after the authorization step, with
        /// oauth_token in its query, as a browser would after Dropbox redirects it.
        /// </summary>
        const string Callback = "http://www.edc-vendor.example/edc";
        /// <summary>
        /// The port is fixed, so each test binds the same prefix again; this only works because
        /// parallel runs are turned off above and Dispose closes the previous server.
        /// </summary>
        const string Server = "http://127.0.0.1:8766";

        /// <summary>
        /// The plug-in with the addresses it sends the browser to kept: Mono's WebBrowser goes
        /// nowhere and reports nothing, so the tests read them here and report them back as the
        /// host does.
        /// </summary>
        class Uploader : snsDropboxUploader
        {
            public readonly List<string> Addresses = new List<string>();

            /// <summary>
            /// Records the address first, then lets the base hand it to the browser. An offline
            /// page set through DocumentText never comes here, so it is not counted.
            /// </summary>
            protected override void NavigateTo(string url)
            {
                lock (Addresses)
                {
                    Addresses.Add(url);
                }
                base.NavigateTo(url);
            }

            public int Navigations
            {
                get
                {
                    lock (Addresses)
                    {
                        return Addresses.Count;
                    }
                }
            }

            /// <summary>
            /// A prefix match, so an authorize address still matches when it carries a query.
            /// </summary>
            public bool Went(string url)
            {
                lock (Addresses)
                {
                    return Addresses.Exists(address => address.StartsWith(url));
                }
            }
        }

        /// <summary>
        /// A GUID makes the folder unique to each test. The server creates it only on the first
        /// files_put.
        /// </summary>
        readonly string m_folder = Path.Combine(Path.GetTempPath(), "dropbox-tests-" + Guid.NewGuid().ToString("N"));
        readonly DropboxServer m_server;
        readonly CEDCSender m_send = new CEDCSender();
        readonly ErrorHandler m_errorHandler = new ErrorHandler();

        /// <summary>
        /// Runs once, before any test; the environment variable applies to the whole process.
        /// </summary>
        static PluginTests()
        {
            Environment.SetEnvironmentVariable("DROPBOX_URL", Server);
        }

        public PluginTests()
        {
            m_server = new DropboxServer(Server, m_folder);
        }

        public void Dispose()
        {
            m_server.Dispose();
            // The folder exists only if something was uploaded, so this check keeps Delete from
            // throwing after tests that stored nothing.
            if (Directory.Exists(m_folder))
            {
                Directory.Delete(m_folder, true);
            }
        }

        Uploader Start(params string[] files)
        {
            Uploader plugin = new Uploader();
            // made on the test's own thread, whose messages WaitFor runs
            plugin.Init(new WebBrowser(), m_send, m_errorHandler, files, string.Empty);
            // Returns right after Init, before the plug-in has navigated anywhere. Callers wait
            // with Went for the first address.
            return plugin;
        }

        /// <summary>
        /// Init, then the user allows access on the authorization page and opens folderPage.
        /// </summary>
        Uploader SignIn(string folderPage, params string[] files)
        {
            Uploader plugin = Start(files);
            // The authorize address appears once the plug-in holds a request token, so the
            // callback below has a token to carry.
            Assert.True(WaitFor(() => plugin.Went(Server + "/1/oauth/authorize")));
            // Takes the latest token, because an earlier plug-in in the same test may have taken
            // others from the same server.
            plugin.ProcessAutorizedURL(Callback + "?oauth_token=" + m_server.RequestTokens[m_server.RequestTokens.Count - 1]);
            plugin.ProcessAutorizedURL(folderPage);
            return plugin;
        }

        /// <summary>
        /// The host starts the batch with its first file; at the end of the batch the plug-in sends
        /// the browser back to the folder page, whose address this returns.
        /// </summary>
        static string UploadBatch(Uploader plugin, string first)
        {
            int before = plugin.Navigations;
            Assert.True(plugin.UploadImage(first));
            // The first new address after the upload starts is the one taken as the end of the
            // batch. The upload runs in the background, so the wait is needed.
            Assert.True(WaitFor(() => plugin.Navigations > before));
            return plugin.Addresses[before];
        }

        /// <summary>
        /// Files go to the system temp folder, not m_folder, so Dispose leaves them. Seeding Random
        /// with the size gives the same bytes for the same size.
        /// </summary>
        static string NewFile(string name, int size)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        static string Token(CEDCSender send, string name)
        {
            object value = null;
            // Read returns 1 for a name never stored, which maps to string.Empty. A stored value
            // is cast to string.
            return send.Read(name, ref value, IntPtr.Zero) == 0 ? (string)value : string.Empty;
        }

        /// <summary>
        /// Runs the thread's messages, as the host's window does, until the condition holds.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                // DoEvents runs actions the plug-in posts to the browser's thread, which is this
                // thread because Start creates the browser here.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Evaluates the condition once more, so a timeout returns false for Assert.True.
            // Callers that pass () => false use this as a plain pause that still runs messages.
            return condition();
        }

        [Fact]
        public void ListedByTheHostWithNameDescriptionAndIcon()
        {
            snsDropboxUploader plugin = new snsDropboxUploader();

            Assert.Equal("Dropbox", plugin.GetSNSName());
            Assert.Equal("Upload image to Dropbox social network.", plugin.GetSNSDescription());
            Assert.Equal(16, plugin.GetSNSIcon().Width);
        }

        [Fact]
        public void SignedInUploadStoresEveryFileInTheChosenFolder()
        {
            string first = NewFile("first.jpg", 3000), second = NewFile("second.png", 70000);
            // Only the first file is handed to UploadImage, so second.png can reach the store only
            // if the plug-in starts it itself. The folder page "#!/home/Photos" is expected to map
            // to m_folder/Photos.
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home/Photos", first, second);

            Assert.NotEqual(string.Empty, Token(m_send, "boot.save.dropbox.token"));
            Assert.NotEqual(string.Empty, Token(m_send, "boot.save.dropbox.secret"));
            Assert.True(plugin.IsUploadAvailable());
            // The folder page was given without a trailing slash, and the address at the end of
            // the batch is expected with one.
            Assert.Equal("https://www.dropbox.com/home#!/home/Photos/", UploadBatch(plugin, first));
            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(m_folder, "Photos", "first.jpg")));
            Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(m_folder, "Photos", "second.png")));
            Assert.Contains(m_send.Changes, change => change.Key == "base.scale");
            Assert.Empty(m_errorHandler.Errors);
        }

        [Fact]
        public void SavedTokenIsReusedWithoutANewRequestToken()
        {
            SignIn("https://www.dropbox.com/home#!/home/Photos");
            int issued = m_server.RequestTokens.Count;

            // The second plug-in shares m_send, so it finds the token the first sign-in stored. It
            // is expected to go straight to the home page, without an authorize step.
            Uploader second = Start(NewFile("first.jpg", 3000));
            Assert.True(WaitFor(() => second.Went("https://www.dropbox.com/home#!/home")));
            second.ProcessAutorizedURL("https://www.dropbox.com/home#!/home/Photos");

            Assert.True(second.IsUploadAvailable());
            // The count is unchanged, so the second plug-in asked the server for no request token.
            Assert.Equal(issued, m_server.RequestTokens.Count);
        }

        [Fact]
        public void OfflineSignInLeavesNoTokenAndNoUpload()
        {
            // The listener is closed before Init, so any connection the plug-in tries is refused.
            m_server.Dispose();
            Uploader plugin = Start(NewFile("first.jpg", 3000));
            WaitFor(() => false, 500);
            plugin.ProcessAutorizedURL("https://www.dropbox.com/home#!/home/Photos");

            Assert.Equal(string.Empty, Token(m_send, "boot.save.dropbox.token"));
            Assert.False(plugin.IsUploadAvailable());
            Assert.Equal(0, plugin.Navigations); // the offline page, no Dropbox address
        }

        [Theory]
        [InlineData("?oauth_token={0}&not_approved=true")]
        [InlineData("?oauth_token=refused")]
        public void RefusedAuthorizationKeepsNoToken(string reply)
        {
            Uploader plugin = Start(NewFile("first.jpg", 3000));
            Assert.True(WaitFor(() => plugin.Went(Server + "/1/oauth/authorize")));
            // RequestTokens[0] is this plug-in's token, since the server is fresh and only one
            // plug-in runs in this test.
            plugin.ProcessAutorizedURL(Callback + string.Format(reply, m_server.RequestTokens[0]));
            plugin.ProcessAutorizedURL("https://www.dropbox.com/home#!/home/Photos");

            Assert.True(plugin.Went("about:blank"));
            Assert.Equal(string.Empty, Token(m_send, "boot.save.dropbox.token"));
            Assert.False(plugin.IsUploadAvailable());
        }

        [Fact]
        public void HomePageUploadsToTheRootAndLogoutWipesTheToken()
        {
            string file = NewFile("root.jpg", 2000);
            // A home page with no folder after it is expected to put files at the top of the
            // store, as root.jpg below shows.
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home", file);

            UploadBatch(plugin, file);
            Assert.True(File.Exists(Path.Combine(m_folder, "root.jpg")));

            plugin.ProcessAutorizedURL("https://www.dropbox.com/logout");
            Assert.Equal(string.Empty, Token(m_send, "boot.save.dropbox.token"));
            Assert.False(plugin.IsUploadAvailable());
        }

        [Fact]
        public void NoUploadWithoutFiles()
        {
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home/Photos");

            Assert.NotEqual(string.Empty, Token(m_send, "boot.save.dropbox.token"));
            // A stored token alone is not enough: with an empty list of files, no upload is
            // offered.
            Assert.False(plugin.IsUploadAvailable());
        }

        [Fact]
        public void EveryFailedFileReachesTheErrorHandlerAndTheBatchGoesOn()
        {
            string first = NewFile("first.jpg", 3000);
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home/Photos", first, NewFile("second.png", 70000));
            // Closed after sign-in, so the token is stored but each upload call fails.
            m_server.Dispose();

            UploadBatch(plugin, first);
            // One error per file shows the second file was still started after the first failed.
            // UploadBatch returning shows the batch still reached its end.
            Assert.Equal(2, m_errorHandler.Errors.Count);
        }

        [Fact]
        public void AFileThatDoesNotStartIsReportedAndTheBatchGoesOn()
        {
            string first = NewFile("first.jpg", 3000), third = NewFile("third.png", 2000);
            // The middle file does not exist. UploadImage in the base class catches the read
            // failure, reports it and returns false without calling uploadImageImpl.
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home/Photos", first, Path.Combine(m_folder, "missing.jpg"), third);

            Assert.Equal("https://www.dropbox.com/home#!/home/Photos/", UploadBatch(plugin, first));
            Assert.True(File.Exists(Path.Combine(m_folder, "Photos", "third.png")));
            Assert.Single(m_errorHandler.Errors);
        }

        [Fact]
        public void CancelStopsTheBatchAfterTheFileInFlight()
        {
            string first = NewFile("first.jpg", 3000);
            Uploader plugin = SignIn("https://www.dropbox.com/home#!/home/Photos", first, NewFile("second.png", 70000));
            int before = plugin.Navigations;

            Assert.True(plugin.UploadImage(first));
            // Cancelling right after the first file starts: CancelUpload in the base class only
            // sets m_bCancel, so the file already started still completes.
            plugin.CancelUpload(false);
            Assert.True(WaitFor(() => plugin.Navigations > before));
            Assert.True(File.Exists(Path.Combine(m_folder, "Photos", "first.jpg")));
            Assert.False(File.Exists(Path.Combine(m_folder, "Photos", "second.png")));
        }

        [Fact]
        public void ExtractParameterFromURLReadsAddressesAndBodies()
        {
            Assert.Equal("abc", HttpAPILayer.ExtractParameterFromURL(Callback + "?oauth_token=abc", "oauth_token", 0));
            // The search is for "oauth_token=", so "oauth_token_secret=" at index 0 does not
            // match, and the value is read from the second pair as "b".
            Assert.Equal("b", HttpAPILayer.ExtractParameterFromURL("oauth_token_secret=a&oauth_token=b", "oauth_token", 0));
            Assert.Equal("a", HttpAPILayer.ExtractParameterFromURL("oauth_token_secret=a&oauth_token=b", "oauth_token_secret", 0));
            Assert.Equal(string.Empty, HttpAPILayer.ExtractParameterFromURL(Callback + "?oauth_token=abc", "not_approved", 0));
            // A start of 1 skips the "x=" at index 0. The next match is at 4, and the value runs
            // to the end as "2".
            Assert.Equal("2", HttpAPILayer.ExtractParameterFromURL("x=1&x=2", "x", 1));
        }
    }
}
