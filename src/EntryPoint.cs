/*
 * Shows one web address in a desktop window built on WebView2, with the WebView2 managed
 * assemblies and native loader carried as embedded resources. Main hooks assembly resolution,
 * decodes the window title and address into AppName and AppUrl, then calls RunWebview. RunWebview
 * copies the loader for the current process bitness to a per-user folder and points WebView2 at it
 * before opening the window. The window creates its browser only once shown, using a profile
 * folder derived from AppName and AppUrl, so both must be set first. Startup failures end in an
 * error message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class EntryPoint
{
    /// <summary>
    /// Both values are Base64 of UTF-8 text, decoded once in Main.
    /// </summary>
    internal const string EncodedUrl = "";
    internal const string EncodedName = "";
    /// <summary>
    /// Part of the loader folder name, so changing it makes InstallLoader write a fresh copy
    /// instead of reusing an older one.
    /// </summary>
    internal const string SdkVersion = "1.0.4314.35";
    internal static string AppName;
    internal static string AppUrl;

    /// <summary>
    /// Cached by ResolveWebView2 so each embedded assembly is loaded at most once per process.
    /// </summary>
    private static Assembly coreAssembly;
    private static Assembly formsAssembly;

    [STAThread]
    private static void Main()
    {
        try
        {
            // Must be attached before any WebView2 type is needed; every such reference sits in
            // RunWebview, so resolution first happens when that method is compiled.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveWebView2;
            AppName = Encoding.UTF8.GetString(Convert.FromBase64String(EncodedName));
            AppUrl = Encoding.UTF8.GetString(Convert.FromBase64String(EncodedUrl));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RunWebview();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Impossible de demarrer l'application :\r\n" + ex.Message,
                "WebView2 - Erreur",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Kept out of line so Main itself never needs the WebView2 assemblies, which can only be found
    /// once the resolve handler exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunWebview()
    {
        // Must run before any environment is created so WebView2 loads the extracted loader.
        CoreWebView2Environment.SetLoaderDllFolderPath(InstallLoader());
        using (WebsiteWindow window = new WebsiteWindow())
        {
            Application.Run(window);
        }
    }

    private sealed class WebsiteWindow : Form
    {
        private readonly WebView2 view;

        public WebsiteWindow()
        {
            Text = AppName;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(440, 300);
            ClientSize = new Size(1100, 760);
            try
            {
                // Uses the executable's own icon; any failure keeps the default form icon.
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }

            view = new WebView2();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            // Browser setup waits for Shown so the control has a window handle; errors are caught
            // inside InitializeAsync.
            Shown += async (sender, e) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // A separate folder per name and address pair keeps cookies and storage apart.
                string profileFolder = GetProfileFolder();
                Directory.CreateDirectory(profileFolder);
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    profileFolder,
                    null);
                await view.EnsureCoreWebView2Async(environment);

                // Status bar, context menu and developer tools are disabled, and pop-ups are
                // routed, before the first navigation.
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.NewWindowRequested += OpenInSameWindow;
                view.CoreWebView2.Navigate(AppUrl);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                try
                {
                    // Used only as a probe: if it throws, an install hint is appended to the
                    // message.
                    CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                }
                catch
                {
                    message += "\r\n\r\nLe runtime Microsoft Edge WebView2 est peut-etre absent.\r\nInstallez-le depuis : https://developer.microsoft.com/microsoft-edge/webview2/";
                }
                MessageBox.Show(this,
                    "Impossible d'afficher le site :\r\n" + message,
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Closing the only form ends Application.Run, so the process exits.
                Close();
            }
        }

        /// <summary>
        /// Every new-window request is marked handled, so no second window opens; only absolute
        /// http or https addresses load into this view, others are dropped.
        /// </summary>
        private void OpenInSameWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri uri;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                {
                    view.CoreWebView2.Navigate(e.Uri);
                }
            }
            e.Handled = true;
        }
    }

    private static Assembly ResolveWebView2(object sender, ResolveEventArgs args)
    {
        // Matching only the name before the comma answers any requested version or culture with
        // the embedded copy.
        if (args.Name.StartsWith("Microsoft.Web.WebView2.Core,", StringComparison.OrdinalIgnoreCase))
        {
            lock (typeof(EntryPoint))
            {
                if (coreAssembly == null)
                {
                    coreAssembly = Assembly.Load(ReadResource("w2.core"));
                }
                return coreAssembly;
            }
        }
        if (args.Name.StartsWith("Microsoft.Web.WebView2.WinForms,", StringComparison.OrdinalIgnoreCase))
        {
            lock (typeof(EntryPoint))
            {
                if (formsAssembly == null)
                {
                    formsAssembly = Assembly.Load(ReadResource("w2.winforms"));
                }
                return formsAssembly;
            }
        }
        // Null lets the runtime continue its normal search for other assemblies.
        return null;
    }

    private static byte[] ReadResource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null)
            {
                // Surfaces through Main's message box.
                throw new IOException("Ressource absente : " + name);
            }
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    private static string InstallLoader()
    {
        // IntPtr.Size is 8 in a 64-bit process, selecting the matching native loader.
        string architecture = IntPtr.Size == 8 ? "x64" : "x86";
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "URLversEXE",
            "Loader-" + SdkVersion + "-" + architecture);
        string target = Path.Combine(directory, "WebView2Loader.dll");
        Directory.CreateDirectory(directory);
        byte[] loader = ReadResource("w2.loader." + architecture);
        bool mustCopy = !File.Exists(target);
        if (!mustCopy)
        {
            // Equal length is taken as the same file; contents are not compared.
            mustCopy = new FileInfo(target).Length != loader.Length;
        }
        if (mustCopy)
        {
            // Writing to a unique temporary name first means the target is only ever absent or
            // complete.
            string temporaryTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporaryTarget, loader);
            try
            {
                if (!File.Exists(target))
                {
                    File.Move(temporaryTarget, target);
                }
                else
                {
                    File.Copy(temporaryTarget, target, true);
                }
            }
            catch (IOException)
            {
                // A failed replace is tolerated when the existing file already has the expected
                // length.
                if (!File.Exists(target) || new FileInfo(target).Length != loader.Length)
                {
                    throw;
                }
            }
            finally
            {
                if (File.Exists(temporaryTarget))
                {
                    File.Delete(temporaryTarget);
                }
            }
        }
        return directory;
    }

    private static string GetProfileFolder()
    {
        // The newline separator keeps name "ab" with address "c" distinct from "a" with "bc".
        string identity = AppName + "\n" + AppUrl;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
            // Only the first 12 hash bytes are used: 12 hex pairs joined by dashes become a
            // 24-character folder name once the dashes are removed.
            string folderName = BitConverter.ToString(hash, 0, 12).Replace("-", "");
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "URLversEXE",
                "Profils",
                folderName);
        }
    }
}
