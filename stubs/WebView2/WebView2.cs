/*
 * Stand-in for the WebView2 browser, which exists only on Windows; the build uses it elsewhere.
 * It holds only the members the launcher calls, renders no page and runs no script. A view draws
 * its current address and raises KeyDown for the keys typed into it. Navigations raise
 * NavigationStarting and, unless cancelled, complete later on the UI thread; a host mapped to a
 * folder is looked up there and nothing is fetched from the network. Each navigation, script,
 * document script, mute change and disposal is printed to standard output with the view's
 * address. Lines on standard input act as a person inside a page:
 *   <part of a live view's address> post <message>   the page posts a web message
 *   <part> open <url>                                 the page asks for a new window
 *   <part> go <url>                                   the page navigates
 *   <part> fullscreen                                 an element of the page enters fullscreen
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        /// <summary>
        /// Returns the message as posted; WebView2 throws when the page posted something other than
        /// a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2Environment
    {
        private static readonly List<CoreWebView2> live = new List<CoreWebView2>();
        private static SynchronizationContext ui;

        /// <summary>
        /// All three arguments are ignored and the task is already complete; WebView2 uses the
        /// browser and user data folders and creates the environment asynchronously.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            if (ui == null)
            {
                ui = SynchronizationContext.Current;
                new Thread(ReadInput) { IsBackground = true }.Start();
            }
            return Task.FromResult(new CoreWebView2Environment());
        }

        internal static void Post(Action action) { ui.Post(state => action(), null); }

        internal static void Add(CoreWebView2 core) { live.Add(core); }

        internal static void Remove(CoreWebView2 core) { live.Remove(core); }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                Post(() =>
                {
                    var core = live.FirstOrDefault(c => c.Source.Contains(parts[0]));
                    if (core == null) Console.WriteLine("nenhuma view aberta em " + parts[0]);
                    else core.Act(parts[1], parts.Length > 2 ? parts[2] : "");
                });
            }
        }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool muted;

        internal CoreWebView2() { Source = "about:blank"; Settings = new CoreWebView2Settings(); }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public string Source { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }
        internal bool Closed { get; set; }
        internal Action Changed;

        public bool IsMuted
        {
            get { return muted; }
            set { muted = value; Print("mudo " + (value ? "true" : "false")); }
        }

        /// <summary>
        /// The access kind is ignored here; in WebView2 it decides whether pages of other origins
        /// may load the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Print("script de documento " + javaScript.Replace("\r", "").Replace("\n", " "));
            // Returns an empty string; WebView2 returns an id that can later remove the script.
            return Task.FromResult("");
        }

        internal Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print("script " + javaScript);
            // Gives "null" without running the script; WebView2 returns the script's result
            // encoded as JSON.
            return Task.FromResult("null");
        }

        internal void Print(string text) { Console.WriteLine("[" + Source + "] " + text); }

        /// <summary>
        /// Raises NavigationStarting and, unless it is cancelled, takes the address and raises
        /// NavigationCompleted once the caller has returned.
        /// </summary>
        internal void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) { Print("navegação cancelada " + uri); return; }
            Source = uri;
            Uri target;
            string folder;
            if (Uri.TryCreate(uri, UriKind.Absolute, out target) && folders.TryGetValue(target.Host, out folder))
                Print(File.Exists(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'))) ? "carregada do arquivo local" : "arquivo local não encontrado");
            else Print("carregada, sem buscar na rede");
            if (Changed != null) Changed();
            CoreWebView2Environment.Post(() => { if (!Closed && NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); });
        }

        internal void Act(string verb, string argument)
        {
            if (verb == "post") { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, argument)); }
            else if (verb == "go") Navigate(argument);
            else if (verb == "open")
            {
                var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = argument };
                try { if (NewWindowRequested != null) NewWindowRequested(this, request); }
                finally { Print("nova janela " + argument + (request.Handled ? " tratada pelo launcher" : " aberta na view")); }
            }
            else if (verb == "fullscreen")
            {
                // Never goes back to false here; in WebView2 it turns false, raising the event
                // again, when the page leaves fullscreen.
                ContainsFullScreenElement = true;
                if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
            }
            else Print("comando desconhecido " + verb);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public WebView2() { ForeColor = Color.White; }

        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2 { Changed = Invalidate };
            CoreWebView2Environment.Add(CoreWebView2);
            return Task.FromResult(0);
        }

        public Task<string> ExecuteScriptAsync(string javaScript) { return CoreWebView2.ExecuteScriptAsync(javaScript); }

        public void Reload() { CoreWebView2.Navigate(CoreWebView2.Source); }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, ForeColor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null && !CoreWebView2.Closed)
            {
                CoreWebView2.Closed = true;
                CoreWebView2Environment.Remove(CoreWebView2);
                CoreWebView2.Print("fechada");
            }
            base.Dispose(disposing);
        }
    }
}
