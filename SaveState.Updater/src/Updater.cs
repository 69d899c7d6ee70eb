/*
 * Runs the whole update from the window's Shown handler, so the form stays responsive while it
 * works. The four arguments are the install folder, the manifest location, the launcher's process
 * id and the expected version; any other count returns 2 before a window appears. The handler
 * holds the install lock, then verifies and stages the release on worker threads, closes the
 * launcher, installs, and restarts it. The exit code stays 1 unless installation returns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SaveState
{
    internal class Updater
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length != 4) return 2;
            var window = new Form { Text = "Atualização do SAVESTATE", Size = new Size(480, 150), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false };
            window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Baixando e verificando atualização…\nO launcher atual continua disponível até o download terminar." };
            window.Controls.Add(label);
            int exit = 1;
            // A fresh GUID name keeps each run's staging folder separate; the finally block
            // deletes it whether or not the update succeeds.
            string stage = Path.Combine(Path.GetTempPath(), "SAVESTATE-stage-" + Guid.NewGuid().ToString("N"));
            window.Shown += async (sender, e) =>
            {
                bool installStarted = false;
                IDisposable installLock = null;
                try
                {
                    try
                    {
                        string target = Path.GetFullPath(args[0]);
                        string source = args[1];
                        // The key comes from the current installation, so a release must be signed
                        // for the key already installed.
                        string key = File.ReadAllText(Path.Combine(target, "update-public.xml"));
                        // Taken before any download and disposed only in the finally block.
                        installLock = UpdateCore.AcquireInstallLock(target);
                        var release = await Task.Run(() => UpdateCore.ReadRelease(source, key));
                        // The signed version must equal the one the launcher offered and be
                        // strictly newer than the installed version.txt: installed 1.4.9 and
                        // offered 1.4.10 passes.
                        if (release.Version != args[3] || !UpdateCore.IsNewer(File.ReadAllText(Path.Combine(target, "version.txt")).Trim(), release.Version))
                            throw new InvalidDataException("A versão publicada mudou. Verifique novamente no launcher.");
                        await Task.Run(() => UpdateCore.Stage(release, stage));
                        label.Text = "Download verificado. Fechando o launcher e aplicando atualização…";
                        int pid = int.Parse(args[2]);
                        try
                        {
                            var process = Process.GetProcessById(pid);
                            string expected = Path.Combine(target, "SAVESTATE.exe");
                            // Only a process running SAVESTATE.exe from the target folder is asked
                            // to close, so an unrelated process that reused the id is left alone.
                            if (!string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O processo não corresponde ao launcher.");
                            process.CloseMainWindow();
                            // If the launcher is still running after 60 seconds, the update stops
                            // before any file is touched.
                            if (!await Task.Run(() => process.WaitForExit(60000))) throw new IOException("O launcher não fechou. A atualização não foi instalada.");
                        }
                        catch (ArgumentException) { }
                        // From here on files may change, so a failure relaunches the launcher that
                        // was closed.
                        installStarted = true;
                        await Task.Run(() => UpdateCore.Install(stage, target));
                        exit = 0;
                        Process.Start(new ProcessStartInfo(Path.Combine(target, "SAVESTATE.exe")) { WorkingDirectory = target, UseShellExecute = false });
                    }
                    catch (Exception error)
                    {
                        MessageBox.Show(window, "Não foi possível concluir a atualização.\n\n" + error.Message, "SAVESTATE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Install restores the files it replaced before throwing, so this normally
                        // starts the previous launcher.
                        if (installStarted) {
                            try { Process.Start(new ProcessStartInfo(Path.Combine(args[0], "SAVESTATE.exe")) { WorkingDirectory = args[0], UseShellExecute = false }); } catch { }
                        }
                    }
                }
                finally
                {
                    if (installLock != null) installLock.Dispose();
                    try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
                    window.Close();
                }
            };
            Application.Run(window);
            return exit;
        }
    }
}
