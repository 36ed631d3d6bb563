// Stand-in for the package's Microsoft.Web.WebView2.Core: the members that EntryPoint calls, with their signatures.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private static string loaderFolder;
        internal string UserDataFolder;

        public static void SetLoaderDllFolderPath(string folderPath)
        {
            loaderFolder = folderPath;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            FindLoader();
            // Unlike the real method, this stub ignores browserExecutableFolder and options and
            // starts no browser process: it only checks for the loader file and returns an
            // environment holding the user data folder.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions)
        {
            FindLoader();
            // This stub returns its own assembly's version, whereas WebView2 reports the version
            // of the installed browser runtime.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        private static void FindLoader()
        {
            if (!File.Exists(Path.Combine(loaderFolder ?? "", "WebView2Loader.dll")))
            {
                throw new DllNotFoundException("WebView2Loader.dll");
            }
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2
    {
        private readonly Action<Uri> show;

        internal CoreWebView2(Action<Uri> show)
        {
            this.show = show;
        }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void Navigate(string uri)
        {
            Uri address;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address))
            {
                throw new ArgumentException();
            }
            show(address);
        }

        internal void RequestNewWindow(string uri)
        {
            // Handled is never read here, so nothing follows the event; in WebView2 an unhandled
            // request opens a new popup window.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
}
