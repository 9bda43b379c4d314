// Stand-in for the embedded Chromium browser (CefSharp, CefSharp.WinForms). Chromium cannot be
// embedded under Mono, so this holds only what the project calls: the browser is a control that
// shows, as text, its address, zoom, and every script it was given; objects bound for
// the page are kept under their names so a caller playing the page can reach them.
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
        void Reload();
        void ShowDevTools();
    }

    /// <summary>Answers true when it handled the key.</summary>
    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browser, Keys key);
    }

    /// <summary>May remove entries from the menu; an empty menu is not shown.</summary>
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browser, IList<string> model);
    }

    /// <summary>Answers the path to save to, or null to cancel the download.</summary>
    public interface IDownloadHandler
    {
        string OnBeforeDownload(IWebBrowser browser, string url, string suggestedFileName);
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class JavascriptObjectRepository
    {
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public Dictionary<string, object> Objects { get; } = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            Objects[name] = objectToBind;
        }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public string Url { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class CookieManager
    {
        public Dictionary<string, List<Cookie>> Cookies { get; } = new Dictionary<string, List<Cookie>>();

        /// <summary>
        /// Always answers true after storing the cookie in this dictionary; CefSharp hands it to
        /// Chromium's cookie store instead.
        /// </summary>
        public Task<bool> SetCookieAsync(string url, Cookie cookie)
        {
            lock (Cookies)
            {
                if (!Cookies.ContainsKey(url)) Cookies[url] = new List<Cookie>();
                Cookies[url].RemoveAll(c => c.Name == cookie.Name);
                Cookies[url].Add(cookie);
            }
            return Task.FromResult(true);
        }
    }

    public static class Cef
    {
        static readonly CookieManager cookieManager = new CookieManager();

        public static CookieManager GetGlobalCookieManager() => cookieManager;
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        readonly List<string> lines = new List<string>();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            BackColor = Color.White;
            Show("address: " + address);
        }

        public string Address { get; }
        public double ZoomLevel { get; private set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        /// <summary>The scripts the page was asked to run, oldest first.</summary>
        public List<string> Scripts { get; } = new List<string>();

        /// <summary>
        /// Only records and shows the script and always answers Success with a null Result;
        /// CefSharp runs it in the page and reports its outcome.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            lock (lines) Scripts.Add(script);
            Show("script: " + script);
            return Task.FromResult(new JavascriptResponse { Success = true });
        }

        public void SetZoomLevel(double zoomLevel)
        {
            ZoomLevel = zoomLevel;
            Show("zoom: " + zoomLevel);
        }

        /// <summary>
        /// Only adds a line; CefSharp reloads the page.
        /// </summary>
        public void Reload() => Show("reload");

        /// <summary>
        /// Only adds a line; CefSharp opens a developer tools window.
        /// </summary>
        public void ShowDevTools() => Show("devtools");

        public override string Text
        {
            get { lock (lines) return string.Join(Environment.NewLine, lines); }
            set { }
        }

        void Show(string line)
        {
            lock (lines) lines.Add(line);
            Invalidate();
        }

        /// <summary>
        /// Raises load start, FrameLoadEnd for Address and load end as soon as the handle exists,
        /// loading nothing; CefSharp raises them as the page actually loads.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Url = Address });
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (KeyboardHandler != null && KeyboardHandler.OnKeyEvent(this, e.KeyCode)) e.Handled = true;
            base.OnKeyDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Right) return;
            var model = new List<string> { "Back", "Forward", "Reload" };
            MenuHandler?.OnBeforeContextMenu(this, model);
            if (model.Count == 0) return;
            var menu = new ContextMenuStrip();
            foreach (string item in model) menu.Items.Add(item);
            menu.Show(this, e.Location);
        }
    }
}
