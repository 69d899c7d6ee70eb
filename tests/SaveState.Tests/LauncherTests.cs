/*
 * Each test copies the built launcher, updater, version file and web folder into a fresh temporary
 * folder, starts the launcher there and waits for lines the views print, each led by the view's
 * bracketed address. Output lines are queued as they arrive; Expect takes them in order and drops
 * those that don't match, so expectations must follow the order the launcher prints, and a line
 * passed over can't be matched later. Every line taken is kept in seen, which the closing
 * assertions and the failure message search.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SaveState.Tests
{
    /// <summary>
    /// Runs SAVESTATE.exe from a copy of the build output; a person's acts inside the pages go in
    /// as lines on standard input, and what the views do comes back on standard output.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test, since xUnit makes a new instance for each test; Dispose leaves
        /// it on disk.
        /// </summary>
        readonly string folder = Releases.NewFolder();
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly List<string> seen = new List<string>();
        Process launcher;

        public LauncherTests()
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "SAVESTATE.exe", "SAVESTATE.Updater.exe", "version.txt" }) File.Copy(Path.Combine(built, name), Path.Combine(folder, name));
            Directory.CreateDirectory(Path.Combine(folder, "web"));
            foreach (string file in Directory.GetFiles(Path.Combine(built, "web"))) File.Copy(file, Path.Combine(folder, "web", Path.GetFileName(file)));
        }

        void Start()
        {
            launcher = Process.Start(new ProcessStartInfo(Path.Combine(folder, "SAVESTATE.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            launcher.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            launcher.BeginOutputReadLine();
        }

        void Send(string line) { launcher.StandardInput.WriteLine(line); launcher.StandardInput.Flush(); }

        void Expect(string start, string contains = "")
        {
            string line;
            // The 30-second limit applies to each line taken, not to the whole call, so steady
            // unrelated output can keep it waiting longer.
            while (lines.TryTake(out line, 30000))
            {
                seen.Add(line);
                // An empty contains matches any line that has the prefix.
                if (line.StartsWith(start) && line.Contains(contains)) return;
            }
            throw new Xunit.Sdk.XunitException("Esperava " + start + " … " + contains + "; saída:\n" + string.Join("\n", seen));
        }

        public void Dispose() { if (launcher != null && !launcher.HasExited) launcher.Kill(); }

        /// <summary>
        /// Each prefix ends with the space Print puts after the bracketed address, so Toolbar +
        /// "script" matches the text that follows it.
        /// </summary>
        const string Library = "[https://savestate.local/index.html] ", Toolbar = "[https://savestate.local/controls.html] ", Game = "[https://web.nfsmwo.com/] ";

        [Fact]
        public void LibraryLaunchesAGameAndDrivesItFromTheToolbar()
        {
            Start();
            Expect(Library, "carregada do arquivo local");
            // The unknown id goes first; the count at the end of the test shows it created no game
            // view.
            Send("index.html post jogo-desconhecido");
            Send("index.html post most-wanted");
            // The game view is still at about:blank when its mute state and document script
            // arrive, before it navigates.
            Expect("[about:blank] mudo false");
            Expect("[about:blank] script de documento", "#settings-button");
            Expect(Toolbar, "carregada do arquivo local");
            Expect(Game, "carregada, sem buscar na rede");
            Expect(Toolbar + "script window.setGameTitle", "(\"Need for Speed Most Wanted\")");
            // Commands from the game page are dropped; its own fullscreen element is followed.
            Send("nfsmwo post __mute:true");
            Send("nfsmwo fullscreen");
            Send("controls.html post __ready");
            // The arguments follow fullscreen then mute: the game's own fullscreen gives
            // (true,false), which also shows its __mute:true was dropped; the toolbar's mute then
            // gives (true,true) and its __fullscreen (false,true).
            Expect(Toolbar + "script", "setControlState(true,false)");
            Send("controls.html post __mute:true");
            Expect(Game + "mudo true");
            Expect(Toolbar + "script", "setControlState(true,true)");
            Send("controls.html post __settings");
            Expect(Game + "script", "#settings-button')?.click()");
            Send("controls.html post __fullscreen");
            Expect(Toolbar + "script", "setControlState(false,true)");
            // Local views stay on savestate.local, game views on https; new windows never open in the app.
            Send("nfsmwo go http://web.nfsmwo.com/");
            Expect(Game + "navegação cancelada");
            Send("controls.html go https://web.nfsmwo.com/");
            Expect(Toolbar + "navegação cancelada");
            Send("controls.html open http://example.org/");
            Expect(Toolbar + "nova janela", "tratada pelo launcher");
            Send("controls.html post __home");
            // The game view closes first, then the toolbar.
            Expect(Game + "fechada");
            Expect(Toolbar + "fechada");
            // The next game starts muted; the unknown id opened nothing.
            Send("index.html post underground-2");
            Expect("[about:blank] mudo true");
            // Exactly one mute line for each of the two games: false for the first, true for the
            // second.
            Assert.Equal(2, seen.FindAll(line => line.StartsWith("[about:blank] mudo")).Count);
            Assert.DoesNotContain(seen, line => line.StartsWith(Game + "script window.set"));
        }

        [Fact]
        public void CheckAtStartTellsTheLibraryOfANewerRelease()
        {
            // update-source.txt holds the path of a signed 1.1.0 manifest in another folder, and
            // update-public.xml the key that verifies it.
            File.WriteAllText(Path.Combine(folder, "update-public.xml"), Releases.PublicKey);
            File.WriteAllText(Path.Combine(folder, "update-source.txt"), Releases.Write(Releases.NewFolder(), "1.1.0", Releases.Files("1.1.0")));
            Start();
            Expect(Library + "script", "\"update\":\"1.1.0\"");
        }
    }
}
