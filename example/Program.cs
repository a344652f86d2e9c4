// The host program's part, and no more: it lists the plug-in, opens it in a window with a browser,
// and uploads the files named on the command line into FOLDER of the Dropbox stand-in.
// Usage: example.exe FOLDER FILE...
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DropboxStandIn;
using EDCSender;
using edcPlugins;

namespace example
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example.exe FOLDER FILE...");
                return 2;
            }
            string folder = args[0];
            string[] files = args.Skip(1).ToArray();
            string dropboxUrl = Environment.GetEnvironmentVariable("DROPBOX_URL");
            if (string.IsNullOrEmpty(dropboxUrl))
            {
                dropboxUrl = "http://127.0.0.1:8765";
                Environment.SetEnvironmentVariable("DROPBOX_URL", dropboxUrl);
            }
            string store = Path.Combine(Path.GetTempPath(), "dropbox-stand-in-" + DateTime.Now.Ticks);
            Console.WriteLine("Dropbox stand-in at {0}, storing under {1}", dropboxUrl, store);

            using (DropboxServer server = new DropboxServer(dropboxUrl, store))
            {
                snsDropboxUploader plugin = new snsDropboxUploader();
                Console.WriteLine("{0}: {1} (icon {2})", plugin.GetSNSName(), plugin.GetSNSDescription(), plugin.GetSNSIcon().Size);

                Form form = new Form { Text = plugin.GetSNSName() };
                WebBrowser browser = new WebBrowser { Dock = DockStyle.Fill };
                form.Controls.Add(browser);
                form.Show();
                CEDCSender send = new CEDCSender();
                ErrorHandler errorHandler = new ErrorHandler();
                plugin.Init(browser, send, errorHandler, files, string.Empty);

                // Mono's WebBrowser shows no page and raises no events, so this program also plays the
                // browser and the user: once the plug-in has its request token, the user takes a moment
                // on the authorization page and allows access, Dropbox sends the browser back to the
                // plug-in's callback address, and the user opens FOLDER.
                WaitFor(() => server.RequestTokens.Count > 0);
                WaitFor(() => false, 1000);
                plugin.ProcessAutorizedURL("http://www.edc-vendor.example/edc?oauth_token=" + server.RequestTokens.FirstOrDefault());
                plugin.ProcessAutorizedURL("https://www.dropbox.com/home#!/home/" + folder);

                bool available = plugin.IsUploadAvailable();
                Console.WriteLine("upload available: {0}", available);
                if (available)
                {
                    plugin.UploadImage(files[0]);
                    WaitFor(() => errorHandler.Errors.Count > 0 || files.All(file =>
                    {
                        FileInfo stored = new FileInfo(Path.Combine(store, folder, Path.GetFileName(file)));
                        return stored.Exists && stored.Length == new FileInfo(file).Length;
                    }));
                    foreach (string stored in Directory.GetFiles(store, "*", SearchOption.AllDirectories))
                    {
                        Console.WriteLine("stored {0} ({1} bytes)", stored, new FileInfo(stored).Length);
                    }
                }
                form.Close();
                return available && errorHandler.Errors.Count == 0 ? 0 : 1;
            }
        }

        /// <summary>
        /// Runs the window's messages until the condition holds or the time is up.
        /// </summary>
        static void WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
