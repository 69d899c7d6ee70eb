/*
 * Verifies and applies a signed release. The manifest envelope is read with a size cap and its
 * payload checked against an RSA key. The named zip is then fetched beside the manifest,
 * hash-checked and extracted through an allowlist into a fresh staging folder. Install copies the
 * staged files over the target, backing up each replaced file so that any failure rolls back in
 * reverse order. Stage must run before Install, and the caller holds the InstallationLock file
 * across both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SaveState
{
    public class Release
    {
        public string Version;
        public string Package;
        public string Sha256;
        public string Notes;
        public string Source;
        public string Envelope;
    }

    public static class UpdateCore
    {
        public static IDisposable AcquireInstallLock(string target)
        {
            return InstallationLock.Acquire(target);
        }
        /// <summary>
        /// Cap in bytes on the downloaded package; the unpacked size has its own 200 MiB cap in
        /// Stage.
        /// </summary>
        const int MaxPackage = 100 * 1024 * 1024;
        static Version ParseVersion(string value)
        {
            // Exactly three numeric parts are accepted, so Version compares them as numbers:
            // 1.2.10 is newer than 1.2.9, where a string comparison would say the opposite. Null
            // is treated as empty and rejected.
            if (!Regex.IsMatch(value ?? "", @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("Versao invalida.");
            return Version.Parse(value);
        }
        public static bool IsNewer(string current, string next)
        {
            return ParseVersion(next) > ParseVersion(current);
        }
        static byte[] Read(string location, int limit)
        {
            Uri uri;
            Stream stream;
            if (Uri.TryCreate(location, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
            {
                // Plain http is recognized only to be refused; anything that is not an absolute
                // http or https URI is opened as a local file path.
                if (uri.Scheme != "https") throw new InvalidDataException("Use HTTPS ou um caminho de arquivo.");
                // This setting applies to every later request in the process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                // Redirects are not followed, so the bytes come from the exact location given.
                request.AllowAutoRedirect = false;
                var response = request.GetResponse();
                stream = new ResponseStream(response);
            }
            else stream = File.OpenRead(location);
            using (stream)
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[65536]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before writing, so the buffer never exceeds the limit: with a
                    // 262144-byte limit and 229376 bytes held, a full 65536-byte read gives 294912
                    // and throws.
                    if (memory.Length + count > limit) throw new InvalidDataException("Arquivo excede o limite permitido.");
                    memory.Write(buffer, 0, count);
                }
                return memory.ToArray();
            }
        }
        public static Release ReadRelease(string source, string key)
        {
            var envelopeJson = System.Text.Encoding.UTF8.GetString(Read(source, 256 * 1024));
            var serializer = new JavaScriptSerializer();
            var envelope = serializer.Deserialize<Dictionary<string, string>>(envelopeJson);
            if (envelope == null) throw new InvalidDataException("Manifesto invalido.");
            // A missing payload or signature key makes the indexer throw KeyNotFoundException,
            // which surfaces as a failed update.
            byte[] payload = Convert.FromBase64String(envelope["payload"]);
            byte[] signature = Convert.FromBase64String(envelope["signature"]);
            using (var verifier = new RSACryptoServiceProvider())
            {
                verifier.FromXmlString(key);
                // The signature covers the exact payload bytes with SHA-256; nothing in the
                // payload is parsed until it verifies.
                if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Assinatura da atualizacao invalida.");
            }
            var data = serializer.Deserialize<Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(payload));
            if (data == null) throw new InvalidDataException("Dados de versao invalidos.");
            ParseVersion(data["version"]);
            // The name can hold no slashes, so it can only resolve to a file in the manifest's own
            // folder.
            if (!Regex.IsMatch(data["package"], @"^[A-Za-z0-9._-]+\.zip$")) throw new InvalidDataException("Nome do pacote invalido.");
            if (!Regex.IsMatch(data["sha256"], @"^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Hash invalido.");
            // Notes is optional and becomes empty when absent, while version, package and sha256
            // are required.
            return new Release { Version = data["version"], Package = data["package"], Sha256 = data["sha256"], Notes = data.ContainsKey("notes") ? data["notes"] : "", Source = source, Envelope = envelopeJson };
        }
        static string PackageLocation(Release release)
        {
            Uri manifest;
            if (Uri.TryCreate(release.Source, UriKind.Absolute, out manifest) && manifest.Scheme == "https")
                return new Uri(manifest, release.Package).AbsoluteUri;
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(release.Source)), release.Package);
        }
        static string SafeRelative(string name)
        {
            string value = name.Replace('\\', '/');
            // Refuses a leading slash, segments of . or .., colons, and trailing dots or spaces,
            // which Windows strips from names when opening.
            if (value.StartsWith("/") || value.Split('/').Any(p => p == ".." || p == "." || p.Contains(":") || p.EndsWith(".") || p.EndsWith(" ")))
                throw new InvalidDataException("Caminho inseguro no pacote.");
            var root = new[] { "SAVESTATE.exe", "SAVESTATE.Updater.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "version.txt", "LICENSE.txt" };
            var assetExtensions = new[] { ".html", ".js", ".css", ".json", ".png", ".jpg", ".jpeg", ".webp", ".svg", ".mp4", ".wav", ".ttf", ".txt" };
            // A name passes only if it is one of the root files, compared without case, or lies
            // under web/ with an asset extension: web/img/logo.png passes, while web/x.dll and
            // docs/readme.txt fail.
            if (!root.Contains(value, StringComparer.OrdinalIgnoreCase) && (!value.StartsWith("web/", StringComparison.OrdinalIgnoreCase) || !assetExtensions.Contains(Path.GetExtension(value).ToLowerInvariant()))) throw new InvalidDataException("Arquivo nao permitido: " + value);
            return value.Replace('/', Path.DirectorySeparatorChar);
        }
        public static string Stage(Release release, string folder)
        {
            byte[] package = Read(PackageLocation(release), MaxPackage);
            // BitConverter gives uppercase hex with dashes, which are removed here, and the
            // comparison ignores case so the manifest may use either case.
            string actual; using (var sha = SHA256.Create()) { actual = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", ""); if (!actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O pacote esta corrompido ou foi alterado."); }
            if (Directory.Exists(folder)) throw new IOException("A pasta temporaria ja existe.");
            Directory.CreateDirectory(folder);
            try
            {
                using (var archiveStream = new MemoryStream(package)) using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
                    if (archive.Entries.Count > 2000) throw new InvalidDataException("Pacote com arquivos demais.");
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries are skipped, because their folders are created from
                        // the file paths.
                        if (entry.FullName.EndsWith("/")) continue;
                        // Duplicates are matched without case, as Windows does, so two entries
                        // cannot write the same file.
                        string rel = SafeRelative(entry.FullName); if (!seen.Add(rel)) throw new InvalidDataException("Arquivo duplicado.");
                        // The running sum uses each entry's declared uncompressed length and stops
                        // past 200 MiB.
                        total += entry.Length; if (total > 200L * 1024 * 1024) throw new InvalidDataException("Pacote expandido grande demais.");
                        string output = Path.Combine(folder, rel); Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (var input = entry.Open()) using (var file = File.Create(output)) input.CopyTo(file);
                    }
                }
                var required = new[] { "SAVESTATE.exe", "SAVESTATE.Updater.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "web/index.html", "web/app.js", "version.txt", "LICENSE.txt" };
                foreach (string file in required) if (!File.Exists(Path.Combine(folder,file))) throw new InvalidDataException("Pacote incompleto: "+file);
                // The packaged version.txt must match the signed version, tying the installed
                // version file to the manifest.
                if (File.ReadAllText(Path.Combine(folder,"version.txt")).Trim()!=release.Version) throw new InvalidDataException("Versao do pacote divergente.");
                return folder;
            }
            catch { Directory.Delete(folder, true); throw; }
        }
        public static void Install(string stage, string target)
        {
            // The trailing separator keeps prefix checks from matching a sibling such as App2 when
            // the target is App.
            string fullTarget = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(target);
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta de destino nao pode ser um link.");
            // OrderBy is stable, so only version.txt moves, to the end, and it is written after
            // every other file.
            string[] files=Directory.GetFiles(stage, "*", SearchOption.AllDirectories).OrderBy(f=>Path.GetFileName(f).Equals("version.txt",StringComparison.OrdinalIgnoreCase)?1:0).ToArray();
            string rollback=Path.Combine(Path.GetTempPath(),"SAVESTATE-rollback-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(rollback);
            var copied=new List<string>();
            try {
                foreach (string source in files)
                {
                    // Staged paths are cut back to relative form and checked again by SafeRelative
                    // before anything is written.
                    string rel = SafeRelative(source.Substring(Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                    string destination = Path.Combine(fullTarget, rel);
                    string dir = Path.GetDirectoryName(destination);
                    // Walks from the destination's parent up to, but not including, the target,
                    // which was checked above and fails the prefix test because it lacks the
                    // trailing separator.
                    for (string check = dir; check != null && check.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase); check = Path.GetDirectoryName(check))
                        if (Directory.Exists(check) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0) throw new IOException("Link no destino.");
                    if (File.Exists(destination))
                    {
                        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Link no destino.");
                        string backup=Path.Combine(rollback,rel); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(destination,backup);
                    }
                    // The name is recorded before copying, so a file half-written by a failed copy
                    // is also restored or removed.
                    Directory.CreateDirectory(dir); copied.Add(rel); File.Copy(source, destination, true);
                }
            } catch(Exception ex) {
                var rollbackErrors=new List<string>();
                // Undo runs newest first: a file with a backup is copied back, and a file that had
                // none is deleted.
                foreach (string rel in copied.AsEnumerable().Reverse()) try {
                    string oldFile=Path.Combine(rollback,rel); string newFile=Path.Combine(fullTarget,rel);
                    if (File.Exists(oldFile)) File.Copy(oldFile,newFile,true); else if (File.Exists(newFile)) File.Delete(newFile);
                } catch(Exception rollbackEx) { rollbackErrors.Add(rollbackEx.Message); }
                // If any undo step failed, the rollback folder is kept and its path reported, with
                // the original error as the inner exception; otherwise the folder is deleted and
                // the original exception rethrown.
                if (rollbackErrors.Count>0) throw new IOException("Atualizacao falhou. Backup preservado em "+rollback+". "+string.Join("; ",rollbackErrors),ex);
                Directory.Delete(rollback,true); throw;
            }
            Directory.Delete(rollback,true);
        }
        /// <summary>
        /// Wraps the response stream so that disposing it also disposes the WebResponse; it is
        /// forward-only and read-only, which is all Read needs.
        /// </summary>
        sealed class ResponseStream : Stream
        {
            WebResponse response; Stream inner;
            public ResponseStream(WebResponse value) { response = value; inner = value.GetResponseStream(); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer,offset,count); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            protected override void Dispose(bool disposing) { if (disposing) { inner.Dispose(); response.Dispose(); } base.Dispose(disposing); }
        }
    }
    public sealed class OperationGate
    {
        int busy;
        public bool TryEnter()
        {
            // The 0 to 1 swap is atomic, so only one caller gets true until Exit resets the flag.
            return Interlocked.CompareExchange(ref busy,1,0)==0;
        }
        public void Exit()
        {
            Interlocked.Exchange(ref busy,0);
        }
    }
    public static class InstallationLock
    {
        public static IDisposable Acquire(string target)
        {
            string full=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            string parent=Path.GetDirectoryName(full);
            // A target with no parent folder is rejected, so the lock file always sits beside the
            // target folder rather than inside it.
            if (string.IsNullOrEmpty(parent)) throw new IOException("Destino de instalação inválido.");
            Directory.CreateDirectory(parent);
            // FileShare.None makes any other open of this file fail while the stream lives;
            // disposing the returned stream releases the lock.
            return new FileStream(Path.Combine(parent,"."+Path.GetFileName(full)+".SAVESTATE-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
    }
}
