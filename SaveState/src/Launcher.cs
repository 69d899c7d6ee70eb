/*
 * Runs a window that hosts a local library page and, on request, a remote game page with a local
 * toolbar page docked above it, all in WebView2 views sharing one browser profile. The local pages
 * send fixed string messages that toggle fullscreen, mute and update checks, or name a game id to
 * launch. Sync pushes the current fullscreen, mute and update state back into the local pages
 * after each change. CheckUpdates runs on a one-minute timer or on request, reads a release record
 * checked against a public key file, and can start a copied updater process. A shared gate keeps a
 * game launch and an update install from running at the same time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SaveState
{
    public sealed class Launcher : Form
    {
        private readonly string root;
        private WebView2 library;
        private WebView2 game;
        private WebView2 controls;
        private Panel area;
        private CoreWebView2Environment environment;
        private bool muted;
        private bool fullscreen, checking, installing;
        private Rectangle previousBounds;
        private FormWindowState previousState;
        /// <summary>
        /// Windows Forms timer, so ticks run on the UI thread; 60000 ms is one check per minute.
        /// </summary>
        private readonly Timer updateTimer = new Timer { Interval = 60000 };
        private string version;
        private UpdateNotice updateNotice;
        /// <summary>
        /// Entered by LaunchGame and by the install path of CheckUpdates, so only one of them
        /// proceeds at a time; every successful TryEnter is paired with an Exit in a finally block.
        /// </summary>
        private readonly OperationGate launchGate = new OperationGate();

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // With high contrast on, the system title bar is left untouched.
            if (SystemInformation.HighContrast) return;
            try
            {
                // Each attribute takes a 4-byte int passed by reference, so the values are held in
                // locals.
                int dark = 1, caption = 0x1C1410, text = 0xFFF3E8;
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(Handle, 35, ref caption, 4);
                DwmSetWindowAttribute(Handle, 36, ref text, 4);
            }
            catch (DllNotFoundException)
            {
                // Native Windows effect unavailable: the default title bar remains.
            }
            catch (EntryPointNotFoundException)
            {
                // Minor Windows build without advanced title-bar support.
            }
        }

        /// <summary>
        /// Doubles as an allow-list: a web message launches a game only when this returns a
        /// non-null URL for it.
        /// </summary>
        public static string GameUrl(string id)
        {
            switch (id)
            {
                case "outbreak-1": return "https://outbreakweb.com/file1/";
                case "outbreak-2": return "https://outbreakweb.com/file2/";
                case "most-wanted": return "https://web.nfsmwo.com/";
                case "underground-2": return "https://nfsu2.xyz/";
                default: return null;
            }
        }

        public Launcher()
        {
            root = AppDomain.CurrentDomain.BaseDirectory;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Falls back to "1.0.0" when version.txt is absent; the value feeds the title, the
            // update notice and the up-to-date message.
            version = File.Exists(Path.Combine(root, "version.txt")) ? File.ReadAllText(Path.Combine(root, "version.txt")).Trim() : "1.0.0";
            updateNotice = new UpdateNotice(version);
            Text = "SAVESTATE · " + version; Size = new Size(1280, 850); MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.Black;
            area = new Panel { Dock = DockStyle.Fill }; Controls.Add(area);
            updateTimer.Tick += async (s, e) => await CheckUpdates();
            // Startup is deferred to Shown so the form has a handle before the WebView2 controls
            // are created.
            Shown += async (s, e) => await Initialize();
        }

        private async Task Initialize()
        {
            try
            {
                // All views share this environment, so cookies and storage persist in one profile
                // folder under LocalApplicationData between runs.
                environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAVESTATE", "BrowserProfile"),
                    null);
                library = await CreateWebView(true);
                area.Controls.Add(library); library.Dock = DockStyle.Fill;
                // Every completed library navigation, reloads included, pushes the current state
                // into the page.
                library.CoreWebView2.NavigationCompleted += async (s, e) => await Sync();
                library.Source = new Uri("https://savestate.local/index.html");
                updateTimer.Start();
                // Runs one check right away instead of waiting for the first tick.
                await CheckUpdates();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "Não foi possível iniciar o launcher. Verifique o Microsoft Edge WebView2 Runtime.\n\n" + exception.Message, "SAVESTATE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// local marks views that load pages from the mapped web folder (library and toolbar); only
        /// those may send commands or stay on savestate.local.
        /// </summary>
        private async Task<WebView2> CreateWebView(bool local)
        {
            var view = new WebView2 { DefaultBackgroundColor = Color.Black };
            view.CreateControl();
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("savestate.local", Path.Combine(root, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
            view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            view.CoreWebView2.WebMessageReceived += async (s, e) =>
            {
                Uri uri;
                // Commands are accepted only from a local view and only when the sender is
                // index.html or controls.html on savestate.local; anything else is dropped
                // silently.
                if (!local || !Uri.TryCreate(e.Source, UriKind.Absolute, out uri) || uri.Host != "savestate.local" || (uri.AbsolutePath != "/index.html" && uri.AbsolutePath != "/controls.html")) return;
                string message;
                // Non-string messages throw here and are ignored.
                try { message = e.TryGetWebMessageAsString(); } catch { return; }
                if (message == "__home") Home();
                else if (message == "__fullscreen")
                {
                    SetFullscreen(!fullscreen);
                    await Sync();
                }
                else if (message == "__updates") await CheckUpdates(true);
                else if (message == "__ready") await Sync();
                else if (message == "__mute:true" || message == "__mute:false")
                {
                    // The flag is kept even with no game open, so the next launched game starts
                    // with it.
                    muted = message == "__mute:true";
                    if (game != null) game.CoreWebView2.IsMuted = muted;
                    await Sync();
                }
                else if (message == "__settings" && game != null && new Uri(game.CoreWebView2.Source).Host == "web.nfsmwo.com")
                    await game.ExecuteScriptAsync("document.querySelector('#settings-button')?.click()");
                else if (GameUrl(message) != null) await LaunchGame(message);
            };
            view.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                // Marking it handled means no popup window ever opens inside the app; only https
                // targets go to the system's default handler.
                e.Handled = true;
                Uri target;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && target.Scheme == "https")
                    Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            };
            view.CoreWebView2.NavigationStarting += (s, e) =>
            {
                Uri target;
                // Local views may only navigate to https on savestate.local; game views may go to
                // any https address or about:blank.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || (local ? target.Scheme != "https" || target.Host != "savestate.local" : target.Scheme != "https" && e.Uri != "about:blank")) e.Cancel = true;
            };
            view.CoreWebView2.ContainsFullScreenElementChanged += (s, e) =>
            {
                // Only entering page fullscreen is mirrored; leaving it does not restore the
                // window, which F11, Escape or the toolbar message do.
                if (view.CoreWebView2.ContainsFullScreenElement) SetFullscreen(true);
            };
            view.KeyDown += (s, e) =>
            {
                // BeginInvoke defers the action until the key handler has returned, and
                // SuppressKeyPress stops the page from also receiving the key.
                if (e.KeyCode == Keys.F11) { e.Handled = true; e.SuppressKeyPress = true; BeginInvoke((Action)(async () => { SetFullscreen(!fullscreen); await Sync(); })); }
                else if (e.KeyCode == Keys.Escape && fullscreen) { e.Handled = true; e.SuppressKeyPress = true; BeginInvoke((Action)(async () => { SetFullscreen(false); await Sync(); })); }
                else if (e.KeyCode == Keys.Left && e.Alt) { e.Handled = true; e.SuppressKeyPress = true; BeginInvoke((Action)Home); }
                else if (e.KeyCode == Keys.F5) { e.Handled = true; e.SuppressKeyPress = true; BeginInvoke((Action)(() => view.Reload())); }
            };
            return view;
        }

        private async Task LaunchGame(string id)
        {
            string url = GameUrl(id);
            // Returns at once when a launch or an install already holds the gate, so quick
            // repeated clicks open only one game.
            if (url == null || !launchGate.TryEnter()) return;
            WebView2 gameView = null, toolbar = null;
            try
            {
                // Disposes any game and toolbar already open before the new pair is built.
                Home();
                gameView = await CreateWebView(false);
                gameView.Dock = DockStyle.Fill;
                gameView.CoreWebView2.IsMuted = muted;
                // Must be registered before Source is set so the script runs on every document the
                // game page creates.
                if (id == "most-wanted") await gameView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(root, "web", "mwo-controls.js")));
                toolbar = await CreateWebView(true);
                toolbar.Dock = DockStyle.Top;
                toolbar.Height = 58;
                game = gameView;
                controls = toolbar;
                // An id starting with "outbreak" gives "Resident Evil Outbreak", "most-wanted"
                // gives its own title, and any other valid id falls to Underground 2.
                string title = id.StartsWith("outbreak") ? "Resident Evil Outbreak" : id == "most-wanted" ? "Need for Speed Most Wanted" : "Need for Speed Underground 2";
                controls.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    // Reads the field when navigation completes, so it skips the call once Home
                    // has cleared the toolbar.
                    if (controls != null)
                    {
                        // Serializing produces a quoted JavaScript string literal, so "Need for
                        // Speed Most Wanted" is passed as "\"Need for Speed Most Wanted\"".
                        await controls.ExecuteScriptAsync("window.setGameTitle&&window.setGameTitle(" + new JavaScriptSerializer().Serialize(title) + ")");
                        await Sync();
                    }
                };
                library.Visible = false;
                area.Controls.Add(game); area.Controls.Add(controls); game.BringToFront(); controls.BringToFront();
                controls.Source = new Uri("https://savestate.local/controls.html");
                game.Source = new Uri(url);
            }
            catch (Exception exception)
            {
                // Home disposes views already assigned to the fields; the locals also cover views
                // created before that assignment.
                Home();
                if (gameView != null) gameView.Dispose();
                if (toolbar != null) toolbar.Dispose();
                MessageBox.Show(this, "Não foi possível abrir o jogo.\n" + exception.Message, "SAVESTATE");
            }
            finally
            {
                launchGate.Exit();
            }
        }

        private void Home()
        {
            if (game != null) { game.Dispose(); game = null; }
            if (controls != null) { controls.Dispose(); controls = null; }
            // Focus returns keyboard shortcuts to the library view.
            if (library != null) { library.Visible = true; library.Focus(); }
        }

        private async Task Sync()
        {
            // With fullscreen on and mute off this yields setControlState(true,false) followed by
            // setUpdateState with the notice JSON; the && guards skip pages that lack the
            // function.
            string script = "window.setControlState&&window.setControlState(" + (fullscreen ? "true" : "false") + "," + (muted ? "true" : "false") +
                ");window.setUpdateState&&window.setUpdateState(" + updateNotice.ToJson(checking, installing) + ")";
            // The game view never receives this script, only the local pages.
            foreach (var view in new[] { library, controls })
            {
                // Skips views that are absent, already disposed or not yet initialized.
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) continue;
                // A view disposed while the script is in flight is ignored.
                try { await view.ExecuteScriptAsync(script); } catch (ObjectDisposedException) { }
            }
        }

        private void SetFullscreen(bool value)
        {
            if (fullscreen == value) return;
            fullscreen = value;
            if (value)
            {
                // Saved before the switch so leaving fullscreen can restore the earlier size and
                // maximized or normal state.
                previousState = WindowState; previousBounds = Bounds;
                // Switched to Normal first so the following Bounds assignment sets the window
                // size.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else { FormBorderStyle = FormBorderStyle.Sizable; Bounds = previousBounds; WindowState = previousState; }
        }

        private string UpdateSource()
        {
            string file = Path.Combine(root, "update-source.txt");
            // A missing file gives an empty string, which CheckUpdates treats as an unconfigured
            // source.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }

        private async Task CheckUpdates(bool manual = false)
        {
            // Timer ticks and manual requests share this guard, so a check never overlaps another
            // check or a running install.
            if (checking || installing || IsDisposed || Disposing) return;
            checking = true;
            var gateEntered = false;
            try
            {
                // Pushes the checking flag so the pages can show progress.
                await Sync();
                string source = UpdateSource();
                if (string.IsNullOrWhiteSpace(source))
                {
                    if (manual) MessageBox.Show(this, "O endereço de atualizações ainda não foi configurado.", "SAVESTATE");
                    return;
                }
                string key = File.ReadAllText(Path.Combine(root, "update-public.xml"));
                // Reading and verifying run off the UI thread; the form may close before it
                // returns, hence the next check.
                var release = await Task.Run(() => UpdateCore.ReadRelease(source, key));
                if (IsDisposed || Disposing) return;
                updateNotice.Observe(release);
                await Sync();
                // Timer checks stop here after recording the result; prompts appear only for
                // manual requests.
                if (!manual) return;
                if (!updateNotice.HasUpdate)
                {
                    MessageBox.Show(this, "Seu SAVESTATE já está atualizado. Versão " + version + ".", "SAVESTATE", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string notes = "A versão " + release.Version + " está disponível.\n\n" + release.Notes;
                // With a game open only a notice is shown, so an install never interrupts play.
                if (game != null)
                {
                    MessageBox.Show(this, notes + "\n\nSalve seu jogo e volte à biblioteca para instalar a atualização.", "Atualização disponível", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!launchGate.TryEnter()) return;
                // Recorded so that finally releases the gate and re-enables the panel.
                gateEntered = true;
                var answer = MessageBox.Show(this, notes + "\n\nApós o download, o launcher será fechado e reaberto. Atualizar agora?", "Atualização disponível", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer != DialogResult.Yes) return;
                installing = true;
                await Sync();
                area.Enabled = false;
                // A uniquely named copy in the temp folder runs the updater, leaving the original
                // file in the install folder free to be replaced.
                var worker = Path.Combine(Path.GetTempPath(), "SAVESTATE-Updater-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Path.Combine(root, "SAVESTATE.Updater.exe"), worker);
                // Passes the install folder without its trailing backslash, the source, this
                // process id and the release version, each path-like value quoted.
                var process = Process.Start(new ProcessStartInfo(worker, Quote(root.TrimEnd('\\')) + " " + Quote(source) + " " + Process.GetCurrentProcess().Id + " " + Quote(release.Version)) { UseShellExecute = false, WorkingDirectory = root });
                // Waits for the updater on a worker thread while the panel stays disabled.
                try { await Task.Run(() => process.WaitForExit()); }
                finally { if (process != null) process.Dispose(); }
            }
            catch (Exception exception)
            {
                // Rethrow programming errors; only expected failures are reported.
                if (!(exception is System.IO.IOException) && !(exception is System.Net.WebException) &&
                    !(exception is System.Security.Cryptography.CryptographicException) &&
                    !(exception is System.Collections.Generic.KeyNotFoundException) &&
                    !(exception is FormatException) && !(exception is ArgumentException) &&
                    !(exception is InvalidOperationException)) throw;
                // Expected failures are shown only for manual checks; timer checks fail quietly.
                if (manual && !IsDisposed && !Disposing)
                    MessageBox.Show(this, "Não foi possível verificar ou iniciar a atualização. Confira sua conexão e tente novamente.\n\n" + exception.Message, "SAVESTATE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (gateEntered)
                {
                    launchGate.Exit();
                    if (!area.IsDisposed) area.Enabled = true;
                }
                // Both flags are cleared on every exit path, so a later check can run.
                checking = false;
                installing = false;
                if (!IsDisposed && !Disposing) RefreshUpdateState();
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper so the synchronous finally block can trigger Sync.
        /// </summary>
        private async void RefreshUpdateState() { await Sync(); }
        /// <summary>
        /// Disposing the timer stops further update ticks once the form goes away.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) updateTimer.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// A value containing a double quote throws ArgumentException, which CheckUpdates reports
        /// as a failed update.
        /// </summary>
        private static string Quote(string text) { if (text.Contains("\"")) throw new ArgumentException("Caminho inválido."); return "\"" + text + "\""; }
    }
}
