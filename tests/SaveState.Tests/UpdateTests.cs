/*
 * The updater is run as a process against temporary folders, and the update code is called
 * directly: reading a signed manifest, staging a package, installing with rollback, comparing
 * versions, holding the install lock and gate, and reporting a release through UpdateNotice.
 * Releases builds every manifest and package with the tests' one key, each in a fresh folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace SaveState.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdaterInstallsASignedReleaseAndStartsTheLauncher()
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            // The install folder holds version 1.0.0 and the key, so the signed 1.1.0 release
            // counts as newer.
            string install = Path.Combine(Releases.NewFolder(), "SAVESTATE");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "version.txt"), "1.0.0");
            File.WriteAllText(Path.Combine(install, "update-public.xml"), Releases.PublicKey);
            var files = Releases.Files("1.1.0");
            // Started without arguments at the end of the update, this copy exits at once with 2.
            files["SAVESTATE.exe"] = File.ReadAllBytes(Path.Combine(built, "SAVESTATE.Updater.exe"));
            string manifest = Releases.Write(Releases.NewFolder(), "1.1.0", files);

            // Arguments are the install folder, the manifest, int.MaxValue and the expected
            // version; both paths are quoted because a temporary path can hold spaces.
            using (var updater = Process.Start(new ProcessStartInfo(Path.Combine(built, "SAVESTATE.Updater.exe"), "\"" + install + "\" \"" + manifest + "\" " + int.MaxValue + " 1.1.0") { UseShellExecute = false }))
            {
                // Kills the updater after a minute so a hung run leaves no process behind, then
                // fails.
                if (!updater.WaitForExit(60000)) { updater.Kill(); throw new TimeoutException("O atualizador não terminou."); }
                Assert.Equal(0, updater.ExitCode);
            }
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(install, "version.txt")));
            // Both values come from Releases.Files, whose entries hold "novo " plus their name, so
            // the package's files reached the install folder.
            Assert.Equal("novo web/app.js", File.ReadAllText(Path.Combine(install, "web", "app.js")));
        }

        [Fact]
        public void UpdaterRefusesAnyOtherArgumentCount()
        {
            using (var updater = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SAVESTATE.Updater.exe"), "a b c") { UseShellExecute = false }))
            {
                Assert.True(updater.WaitForExit(30000));
                // Three arguments, one fewer than the working call above, give exit code 2.
                Assert.Equal(2, updater.ExitCode);
            }
        }

        [Fact]
        public void AltersAfterSigningAreRefused()
        {
            string manifest = Releases.Write(Releases.NewFolder(), "1.1.0", Releases.Files("1.1.0"));
            var serializer = new JavaScriptSerializer();
            var envelope = serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest));
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope["payload"]));
            // Only the payload changes, so the signature made over the original bytes no longer
            // matches it.
            envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.1.0", "9.0.0")));
            File.WriteAllText(manifest, serializer.Serialize(envelope));

            var error = Assert.Throws<InvalidDataException>(() => UpdateCore.ReadRelease(manifest, Releases.PublicKey));
            Assert.Contains("Assinatura", error.Message);
        }

        [Fact]
        public void StageRefusesAChangedForeignOrMislabelledPackage()
        {
            // A package replaced after signing.
            string folder = Releases.NewFolder();
            var release = UpdateCore.ReadRelease(Releases.Write(folder, "1.1.0", Releases.Files("1.1.0")), Releases.PublicKey);
            // One extra byte changes the zip's SHA-256, so it no longer matches the hash signed in
            // the manifest.
            File.AppendAllText(Path.Combine(folder, "package.zip"), "x");
            Assert.Contains("corrompido", Assert.Throws<InvalidDataException>(() => UpdateCore.Stage(release, Path.Combine(folder, "stage"))).Message);

            // A file outside the allow-list.
            var files = Releases.Files("1.1.0");
            files["docs/readme.txt"] = new byte[1];
            folder = Releases.NewFolder();
            release = UpdateCore.ReadRelease(Releases.Write(folder, "1.1.0", files), Releases.PublicKey);
            Assert.Contains("docs/readme.txt", Assert.Throws<InvalidDataException>(() => UpdateCore.Stage(release, Path.Combine(folder, "stage"))).Message);
            // A refused package leaves no stage folder behind.
            Assert.False(Directory.Exists(Path.Combine(folder, "stage")));

            // A version.txt that differs from the signed version.
            folder = Releases.NewFolder();
            // Signed as 1.1.0 while the package's version.txt says 1.2.0.
            release = UpdateCore.ReadRelease(Releases.Write(folder, "1.1.0", Releases.Files("1.2.0")), Releases.PublicKey);
            Assert.Contains("divergente", Assert.Throws<InvalidDataException>(() => UpdateCore.Stage(release, Path.Combine(folder, "stage"))).Message);
        }

        [Fact]
        public void AFailingInstallLeavesTheTargetAsItWas()
        {
            string stage = Releases.NewFolder(), target = Releases.NewFolder();
            File.WriteAllText(Path.Combine(stage, "SAVESTATE.exe"), "novo");
            File.WriteAllText(Path.Combine(stage, "LICENSE.txt"), "novo");
            Directory.CreateDirectory(Path.Combine(stage, "web"));
            File.WriteAllText(Path.Combine(stage, "web", "version.txt"), "1.1.0");
            File.WriteAllText(Path.Combine(target, "SAVESTATE.exe"), "antigo");
            // A version.txt is written last, and a file in place of its folder makes it fail.
            File.WriteAllText(Path.Combine(target, "web"), "");

            Assert.ThrowsAny<Exception>(() => UpdateCore.Install(stage, target));
            // The old executable is back and the new license gone, so the steps done before the
            // failure were undone.
            Assert.Equal("antigo", File.ReadAllText(Path.Combine(target, "SAVESTATE.exe")));
            Assert.False(File.Exists(Path.Combine(target, "LICENSE.txt")));
        }

        [Fact]
        public void VersionsCompareAsNumbersOfThreeParts()
        {
            // Compared as text, 1.4.10 would sort before 1.4.9; as numbers its third part, 10,
            // beats 9.
            Assert.True(UpdateCore.IsNewer("1.4.9", "1.4.10"));
            Assert.False(UpdateCore.IsNewer("1.4.10", "1.4.9"));
            // A version of two parts throws instead of comparing.
            Assert.Throws<InvalidDataException>(() => UpdateCore.IsNewer("1.4.9", "1.5"));
        }

        [Fact]
        public void TheInstallLockAndTheGateAdmitOneHolderAtATime()
        {
            string target = Path.Combine(Releases.NewFolder(), "SAVESTATE");
            // While the first lock is held a second on the same target throws; after it is
            // disposed a new one can be taken and released.
            using (UpdateCore.AcquireInstallLock(target))
                Assert.ThrowsAny<IOException>(() => UpdateCore.AcquireInstallLock(target));
            UpdateCore.AcquireInstallLock(target).Dispose();

            // TryEnter doesn't wait: it answers false while the gate is held and true again after
            // Exit.
            var gate = new OperationGate();
            Assert.True(gate.TryEnter());
            Assert.False(gate.TryEnter());
            gate.Exit();
            Assert.True(gate.TryEnter());
        }

        [Fact]
        public void UpdateNoticeReportsOnlyANewerRelease()
        {
            var notice = new UpdateNotice("1.4.9");
            // An equal version is not an update, so the JSON carries null.
            notice.Observe(new Release { Version = "1.4.9" });
            Assert.False(notice.HasUpdate);
            Assert.Contains("\"update\":null", notice.ToJson(false, false));
            notice.Observe(new Release { Version = "1.4.10" });
            Assert.True(notice.HasUpdate);
            // Keys come out in the order version, update, checking, installing, and the two flags
            // pass through unchanged.
            Assert.Equal("{\"version\":\"1.4.9\",\"update\":\"1.4.10\",\"checking\":true,\"installing\":false}", notice.ToJson(true, false));
        }
    }
}
