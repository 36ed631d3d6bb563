// Stand-in for the package's Microsoft.Web.WebView2.WinForms: a control that shows its address and the page's links.
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored here, unlike the real control, which uses it to
            // start the browser before creating CoreWebView2.
            CoreWebView2 = new CoreWebView2(Show);
            return Task.FromResult(0);
        }

        // Fetched with no synchronization context: Mono's stays bound to the first UI thread.
        private void Show(Uri address)
        {
            Source = address;
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = address.AbsoluteUri, AutoSize = true });
            Task.Run(() => new WebClient().DownloadString(address)).ContinueWith(fetch => BeginInvoke(new Action(() => ShowLinks(address, fetch))));
        }

        private void ShowLinks(Uri address, Task<string> fetch)
        {
            try
            {
                foreach (Match tag in Regex.Matches(fetch.GetAwaiter().GetResult(), "<a\\s[^>]*>", RegexOptions.IgnoreCase))
                {
                    Match href = Regex.Match(tag.Value, "href\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase);
                    if (href.Success)
                    {
                        string link = new Uri(address, WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
                        bool newWindow = Regex.IsMatch(tag.Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                        LinkLabel label = new LinkLabel { Text = link, AutoSize = true };
                        label.LinkClicked += (sender, e) =>
                        {
                            if (newWindow)
                            {
                                CoreWebView2.RequestNewWindow(link);
                            }
                            else
                            {
                                CoreWebView2.Navigate(link);
                            }
                        };
                        page.Controls.Add(label);
                    }
                }
            }
            catch (Exception ex)
            {
                page.Controls.Add(new Label { Text = ex.Message, AutoSize = true });
            }
        }
    }
}
