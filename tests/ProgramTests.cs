/*
 * These tests run the program's EntryPoint.Main by reflection on its own STA thread, wait for its
 * first open form, and then read the web view's Source and click its links through that form's
 * Invoke, so every control is touched on the program's UI thread. Start must run first, because
 * Run, Source, Click and Dispose all use the window and thread it sets. One test plants a wrong
 * loader file and checks that it ends up with the length of the embedded loader resource. The
 * other serves a two-link page from an HttpListener and checks where each click leads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Starts the program built for the site below (Tests.csproj) through EntryPoint.Main.
public class ProgramTests : IDisposable
{
    private const string Site = "http://127.0.0.1:48215/";
    private static readonly Assembly Program = Assembly.Load("Program");
    private Form window;
    private Thread thread;

    [Fact]
    public void OpensTheSiteInItsOwnWindow()
    {
        string architecture = IntPtr.Size == 8 ? "x64" : "x86";
        string loader = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "URLversEXE", "Loader-1.0.4314.35-" + architecture, "WebView2Loader.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(loader));
        // The short text gives a length unlike the embedded loader's, so the last assertion passes
        // only if the program writes the loader over this file.
        File.WriteAllText(loader, "wrong size");
        Start();
        Assert.Equal("Essai", Run(() => window.Text));
        Assert.Equal(new Uri(Site), Source());
        Assert.Equal(Program.GetManifestResourceStream("w2.loader." + architecture).Length, new FileInfo(loader).Length);
    }

    [Fact]
    public void KeepsLinksThatAskForANewWindowInTheSameWindow()
    {
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(Site);
            listener.Start();
            Task.Run(() =>
            {
                // Both links ask for a new window: the href "/other" resolves against Site to Site
                // + "other", and the mailto link has no web page behind it.
                byte[] page = Encoding.UTF8.GetBytes("<a href=\"/other\" target=\"_blank\">x</a> <a target=_blank href='mailto:someone@example.org'>m</a>");
                while (listener.IsListening)
                {
                    HttpListenerResponse response = listener.GetContext().Response;
                    response.OutputStream.Write(page, 0, page.Length);
                    response.Close();
                }
            });
            Start();
            Click("mailto:someone@example.org");
            // Clicking the mailto link must leave the view on the site.
            Assert.Equal(new Uri(Site), Source());
            Click(Site + "other");
            Assert.Equal(new Uri(Site + "other"), Source());
            // A new-window request that opened a second form would make this fail.
            Assert.Single(Application.OpenForms);
        }
    }

    public void Dispose()
    {
        Run(() => { window.Close(); return null; });
        // The join is capped at ten seconds, and the thread is a background thread, so a hung
        // program cannot keep the test process alive.
        thread.Join(10000);
    }

    // A failed start shows a modal message box: waiting stops after ten seconds.
    private static object Wait(Func<object> read)
    {
        // A null result counts as not ready yet; 100 tries with 100 ms between them make up the
        // ten seconds.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            object value = read();
            if (value != null)
            {
                return value;
            }
        }
        throw new TimeoutException();
    }

    private void Start()
    {
        // Main is looked up as a non-public static method and invoked with no arguments, so it
        // must take no parameters.
        MethodInfo main = Program.GetType("EntryPoint").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        thread = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
        // Windows Forms expects a single-threaded apartment on its UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        window = (Form)Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault());
        // Source stays null until the view first navigates, so this waits for that first page.
        Wait(Source);
    }

    private object Run(Func<object> action)
    {
        return window.Invoke(action);
    }

    private object Source()
    {
        // The test takes the form's first control to be the web view.
        Control view = window.Controls[0];
        return Run(() => view.GetType().GetProperty("Source").GetValue(view));
    }

    private void Click(string address)
    {
        // The labels appear only after the page has been fetched in the background, hence the
        // wait; the second Controls[0] is the panel the view lists its links in.
        LinkLabel link = (LinkLabel)Wait(() => Run(() => window.Controls[0].Controls[0].Controls.OfType<LinkLabel>().FirstOrDefault(label => label.Text == address)));
        // Calling the protected OnLinkClicked with the label's first link raises LinkClicked just
        // as a mouse click would.
        Run(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
    }
}
