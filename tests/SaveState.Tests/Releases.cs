using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// The tests share one signing key, which is not safe to use from two threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SaveState.Tests
{
    /// <summary>
    /// Writes signed releases, as a publisher would, with a key of the tests' own.
    /// </summary>
    static class Releases
    {
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static string PublicKey { get { return Key.ToXmlString(false); } }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "savestate-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The files Stage requires, with version.txt holding the given version.
        /// </summary>
        public static Dictionary<string, byte[]> Files(string version)
        {
            var files = new[] { "SAVESTATE.exe", "SAVESTATE.Updater.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "web/index.html", "web/app.js", "LICENSE.txt" }
                .ToDictionary(name => name, name => Encoding.UTF8.GetBytes("novo " + name));
            files["version.txt"] = Encoding.UTF8.GetBytes(version);
            return files;
        }

        /// <summary>
        /// Writes package.zip and a manifest signed for version beside it; returns the manifest's path.
        /// </summary>
        public static string Write(string folder, string version, IDictionary<string, byte[]> files)
        {
            string zip = Path.Combine(folder, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var stream = archive.CreateEntry(file.Key).Open()) stream.Write(file.Value, 0, file.Value.Length);
            string sha;
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            var serializer = new JavaScriptSerializer();
            byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, string> { { "version", version }, { "package", "package.zip" }, { "sha256", sha }, { "notes", "Correções." } }));
            byte[] signature = Key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            string manifest = Path.Combine(folder, "manifest.json");
            File.WriteAllText(manifest, serializer.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
            return manifest;
        }
    }
}
