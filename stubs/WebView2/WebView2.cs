// Stand-in for Microsoft Edge WebView2 (package Microsoft.Web.WebView2), the browser engine the
// main window hosts on Windows; there the build references the real package. Only the members
// MainForm calls, with the real names. It is no browser: it GETs the page it was sent to, shows
// the address, the HTTP status and the page's <title>, lists the page's links (a click follows
// one, target="_blank" asks for a new window) and raises the navigation events. Ctrl+plus/minus/0
// and Ctrl+wheel change ZoomFactor as in the engine.
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // The engine keeps its profile there; the stand-in only makes the folder.
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) System.IO.Directory.CreateDirectory(userDataFolder);
            // browserExecutableFolder is ignored here, while the engine would look for its runtime
            // in that folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        // On by default in the engine too.
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    /// <summary>
    /// The engine's enum has many more members, such as ServerUnreachable and ConnectionAborted;
    /// this stub defines five and only ever reports Unknown, Timeout or CannotConnect.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13 }

    public sealed class CoreWebView2NavigationStartingEventArgs : System.EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : System.EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : System.EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient http = new() { Timeout = System.TimeSpan.FromSeconds(30) };
        private readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;
        public CoreWebView2Settings Settings { get; } = new();
        public event System.EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        private int navigation;

        public async void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            view.Raise(start);
            if (start.Cancel) return;
            // A newer navigation replaces this one, as in the engine.
            var id = ++navigation;
            view.Render(uri, "…", "", []);
            try
            {
                using var r = await http.GetAsync(uri);
                var html = await r.Content.ReadAsStringAsync();
                if (id != navigation) return;
                var title = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
                var links = Regex.Matches(html, @"<a\s+href=""([^""]*)""(\s+target=""_blank"")?[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Cast<Match>().Select(m => (new System.Uri(new System.Uri(uri), System.Net.WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri, m.Groups[2].Success)).ToArray();
                view.Render(uri, System.Net.WebUtility.HtmlDecode(title), "HTTP " + (int)r.StatusCode, links);
                view.Raise(new CoreWebView2NavigationCompletedEventArgs(r.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown));
            }
            catch (System.Exception e)
            {
                if (id != navigation) return;
                view.Render(uri, "", e.GetType().Name + ": " + e.Message, []);
                view.Raise(new CoreWebView2NavigationCompletedEventArgs(false, e is TaskCanceledException ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.CannotConnect));
            }
        }

        internal void Open(string uri, bool newWindow)
        {
            if (!newWindow) { Navigate(uri); return; }
            // Unhandled, the engine would open a popup window; the stand-in has none.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label address = new() { UseMnemonic = false, Dock = DockStyle.Top, AutoSize = false, Height = 28, Padding = new Padding(8, 6, 8, 0) };
        private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        private double zoom = 1;
        private string current = "";

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(address);
            address.BackColor = SystemColors.Control;
            page.BackColor = Color.White;
            // A click on the page gives it the keyboard, as in the engine.
            SetStyle(ControlStyles.Selectable, true);
            page.MouseDown += (_, _) => Focus();
            MouseWheel += (_, e) => { if (ModifierKeys == Keys.Control) ZoomFactor *= e.Delta > 0 ? 1.1 : 1 / 1.1; };
        }

        public CoreWebView2? CoreWebView2 { get; private set; }
        public event System.EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event System.EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The environment argument is ignored here, while the engine creates the control's
            // browser with the environment it is given.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public double ZoomFactor
        {
            get => zoom;
            set { zoom = System.Math.Max(0.25, System.Math.Min(5, value)); page.Font = new Font(Font.FontFamily, (float)(9 * zoom)); Address(); }
        }

        internal void Raise(CoreWebView2NavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
        internal void Raise(CoreWebView2NavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);

        internal void Render(string uri, string title, string status, (string Uri, bool Blank)[] links)
        {
            current = uri;
            Address();
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = title, UseMnemonic = false, AutoSize = true, Font = new Font(page.Font.FontFamily, page.Font.Size * 1.6f, FontStyle.Bold) });
            page.Controls.Add(new Label { UseMnemonic = false, Text = status + (CoreWebView2!.Settings.AreDevToolsEnabled ? " · DevTools enabled" : ""), AutoSize = true, ForeColor = Color.Gray });
            foreach (var (target, blank) in links)
            {
                var link = new LinkLabel { UseMnemonic = false, Text = target + (blank ? "  ↗" : ""), AutoSize = true };
                link.LinkClicked += (_, _) => CoreWebView2.Open(target, blank);
                page.Controls.Add(link);
            }
        }

        private void Address() => address.Text = current + $"   ({zoom:P0})";

        protected override bool ProcessCmdKey(ref Message msg, Keys keys)
        {
            switch (keys)
            {
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: ZoomFactor *= 1.1; return true;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: ZoomFactor /= 1.1; return true;
                case Keys.Control | Keys.D0: ZoomFactor = 1; return true;
            }
            return base.ProcessCmdKey(ref msg, keys);
        }
    }
}
