/*
 * Keeps a verified program setup ready for later installation. A background thread runs CheckOnce
 * after two minutes and then every six hours, or on CheckNow. CheckOnce fetches the same manifest
 * as Updater and lets the disk-free Decide judge it. It then downloads the setup named by
 * LauncherUrl into UpdateDir and records path, version and hash as pending under _lock. NextStep
 * picks between installing that setup and activating a staged core. TakeVerifiedSetup rehashes the
 * file before handing it out, and MarkTried leaves a marker that makes later checks skip that
 * setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZenlaLor.Datalogger;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Visor.App
{
    // Opdaterer selve Visor-programmet: en signeret setup hentes til app-update\ og installeres
    // senere, når iRacing ikke kører. Kernen i app-core\ opdateres af Updater.
    internal sealed class AppUpdater
    {
        public static readonly AppUpdater Instance = new AppUpdater();

        static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
        static readonly TimeSpan Interval = TimeSpan.FromHours(6);
        public const long MaxSetupBytes = 80L * 1024 * 1024;
        public const int DownloadTimeoutMs = 300000;
        public const string SetupArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";

        // Trin, som NextStep kan returnere.
        public const string StepSetup = "setup";
        public const string StepCore = "core";

        readonly object _lock = new object();
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        Thread _thread;
        volatile bool _stop;
        /// <summary>
        /// The three pending fields are set together in CheckOnce and cleared together by Clear,
        /// always under _lock. PendingText and HasPending read them from there.
        /// </summary>
        string _pendingPath, _pendingVersion, _pendingSha;
        const string TriedSuffix = ".tried";

        public static string UpdateDir { get { return Path.Combine(CoreHost.DataDir, "app-update"); } }

        public string PendingText
        {
            get
            {
                lock (_lock)
                    return _pendingVersion == null ? null
                        : "Brinotra Visor " + _pendingVersion + " er hentet og installeres, når iRacing ikke kører.";
            }
        }

        public bool HasPending { get { lock (_lock) return _pendingPath != null; } }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null) return;
                _stop = false;
                _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
                                            Name = "ZenlaLor.Visor.AppUpdate" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            _stop = true;
            _wake.Set();
        }

        // Tjek nu – fra menuen og efter en afvist installation.
        public void CheckNow() { _wake.Set(); }

        void Run()
        {
            _wake.WaitOne(FirstCheck); // medlemmerne skal ikke møde en opdatering kort efter de er startet
            while (!_stop)
            {
                // Uses Updater's public key, so program setups and core files are verified against
                // the same key.
                try { CheckOnce(Updater.PublicKeyXml); }
                catch (Exception e) { LoaderLog.Warn("Programmets opdateringstjek fejlede: " + e.Message); }
                if (_stop) return;
                _wake.WaitOne(Interval);
            }
        }

        // --- Hent setuppen, hvis manifestet har en, som denne version ikke har. ---
        internal void CheckOnce(string publicKeyXml)
        {
            string manifestUrl = Updater.Instance.ManifestUrl;
            string json;
            // Only a WebException is caught here. Other failures, from the request or from
            // UpdateManifest.FromJson, reach Run, which logs them as warnings.
            try { json = Updater.HttpGetString(manifestUrl, 15000); }
            catch (WebException wex)
            {
                // Et manifest, der ikke kan hentes, logges kun som info.
                LoaderLog.Info("Programmets opdateringstjek: manifestet kunne ikke hentes: " + wex.Message);
                return;
            }
            var m = UpdateManifest.FromJson(json);

            string name;
            bool stale;
            // Decide receives the core state's bad list, so a version recorded there is also
            // skipped as a program setup.
            string why = Decide(m, LoaderInfo.Version,
                CoreHost.ReadState().Bad, publicKeyXml, out name, out stale);
            if (why != null)
            {
                // Er en hentet setup bevist forældet, ryddes den væk.
                if (stale) { Clear(); CleanDir(null); }
                LoaderLog.Info("Programmets opdateringstjek: " + why);
                return;
            }
            // Decide sets name only when it returns null and has found that name in Files, so this
            // lookup succeeds. The value is the setup's own hash, not the manifest's sha256 for
            // the core file.
            string sha = m.Files[name];

            string local = Path.Combine(UpdateDir, name);
            // En setup, der allerede er forsøgt installeret, prøves ikke igen automatisk.
            string tried = local + TriedSuffix;
            // While the marker exists, each check clears pending state and keeps only the setup
            // and its marker in UpdateDir. The marker therefore persists, and the setup is never
            // offered again.
            if (File.Exists(tried))
            {
                Clear();
                CleanDir(name);
                LoaderLog.Info("Brinotra Visor " + m.Version + " blev forsøgt installeret før og installeres ikke igen automatisk");
                return;
            }
            // An existing file with the right hash is reused without downloading; a missing or
            // altered file is fetched again.
            if (!File.Exists(local) || FileSha(local) != sha)
            {
                LoaderLog.Info("Henter Brinotra Visor " + m.Version + " (" + name + ")");
                // Adressen kontrolleres i Updater.Download mod manifestets vært.
                byte[] bytes = Updater.Download(m.LauncherUrl, manifestUrl, MaxSetupBytes, DownloadTimeoutMs);
                // On a mismatch nothing is written, and any earlier pending state is left as it
                // was.
                if (ManifestSignature.Sha256Hex(bytes) != sha)
                {
                    LoaderLog.Error("Setup'ens sha256 passer ikke til manifestet. Filen kasseres.");
                    return;
                }
                Directory.CreateDirectory(UpdateDir);
                // The download is written to a .tmp file and moved into place. A leftover .tmp is
                // removed by the CleanDir call below.
                string tmp = local + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(local)) File.Delete(local);
                File.Move(tmp, local);
            }

            // Deletes setups of other versions and stray files, keeping only this setup and its
            // marker.
            CleanDir(name);
            lock (_lock)
            {
                _pendingPath = local; _pendingVersion = m.Version; _pendingSha = sha;
            }
            LoaderLog.Info("Brinotra Visor " + m.Version + " er hentet og installeres, når iRacing ikke kører");
        }

        // Returnerer den hentede setup, hvis den stadig passer til manifestets sha256.
        // Ellers er filen bevist forkert og slettes.
        public string TakeVerifiedSetup()
        {
            string path, sha;
            // Path and hash are copied under the lock, so the hashing below runs without holding
            // it.
            lock (_lock) { path = _pendingPath; sha = _pendingSha; }
            if (path == null) return null;
            try
            {
                // A missing file, a changed file, or an error while reading all end the same way:
                // pending state is cleared and UpdateDir is emptied.
                if (File.Exists(path) && FileSha(path) == sha) return path;
                LoaderLog.Error("Den hentede setup " + path + " passer ikke længere til manifestet og slettes");
            }
            catch (Exception e) { LoaderLog.Warn("Den hentede setup kunne ikke kontrolleres: " + e.Message); }
            Clear();
            CleanDir(null);
            return null;
        }

        public void MarkTried(string setup)
        {
            Clear();
            // Clear runs first, so HasPending is false even if the marker cannot be written. The
            // marker holds a UTC time in round-trip format, but CheckOnce tests only that it
            // exists.
            try { File.WriteAllText(setup + TriedSuffix, DateTime.UtcNow.ToString("o")); }
            catch (Exception e) { LoaderLog.Warn("Mærket for installationen kunne ikke skrives: " + e.Message); }
        }

        void Clear() { lock (_lock) { _pendingPath = null; _pendingVersion = null; _pendingSha = null; } }

        static void CleanDir(string keep)
        {
            try
            {
                if (!Directory.Exists(UpdateDir)) return;
                foreach (var f in Directory.GetFiles(UpdateDir))
                {
                    string n = Path.GetFileName(f);
                    // && binds tighter than ||. With keep null, every file goes. Otherwise only
                    // keep and keep plus ".tried" survive, compared case-insensitively; for
                    // example, with keep "ZenlaLor.Visor-Setup-1.8.0.exe" the 1.7.0 setup and any
                    // .tmp are deleted. Subdirectories are not touched.
                    if (keep == null || !String.Equals(n, keep, StringComparison.OrdinalIgnoreCase) && !String.Equals(n, keep + TriedSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(f); }
                        catch (Exception e) { LoaderLog.Warn("Kunne ikke slette " + f + ": " + e.Message); }
                    }
                }
            }
            catch (Exception e) { LoaderLog.Warn("app-update kunne ikke ryddes: " + e.Message); }
        }

        static string FileSha(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Lower-case hex of the 32-byte hash gives 64 characters, the same form IsSha256
                // accepts.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // --- Afgørelsen, der hverken tilgår disk eller webben ---
        //
        // Returnerer null, når der skal hentes, ellers begrundelsen. Er versionen gammel eller
        // tidligere fejlet, sættes stale, så et evt. hentet setup kan slettes.
        internal static string Decide(UpdateManifest m, string have, ICollection<string> bad,
                                      string publicKeyXml, out string name, out bool stale)
        {
            // Both outputs are reset first, so every early return leaves them cleared. The checks
            // then run in a fixed order and the first failure wins.
            name = null; stale = false;
            if (m == null || !ManifestSignature.IsSafeVersion(m.Version)) return "manifestet har en ugyldig version";
            if (!ManifestSignature.Verify(m, publicKeyXml)) return "manifestets signatur passer ikke";
            if (!ManifestSignature.VerifyFiles(m, publicKeyXml)) return "files_sig passer ikke";

            // The core file name is the text after the last '/' in Url; for example, a Url ending
            // in /x/y.dll gives y.dll. Its entry in Files must equal the lower-cased manifest
            // sha256, which ties the signed file list to this version.
            string fileName = m.Url.Substring(m.Url.LastIndexOf('/') + 1);
            string sha;
            if (!m.Files.TryGetValue(fileName, out sha) || sha != m.Sha256.ToLowerInvariant())
                return "files hører ikke til version " + m.Version;

            // An equal version counts as not newer, so the same version is not downloaded again,
            // and an already downloaded setup is reported stale.
            if (ManifestSignature.CompareVersions(m.Version, have) <= 0)
            {
                stale = true;
                return "Brinotra Visor " + have + " er den nyeste";
            }
            if (bad != null && bad.Contains(m.Version))
            {
                stale = true;
                return "version " + m.Version + " fejlede tidligere på denne PC og springes over";
            }
            if (String.IsNullOrEmpty(m.LauncherUrl)) return "version " + m.Version + " har ingen setup til programmet";

            string fname = SetupName(m.LauncherUrl);
            if (fname == null) return "setup'ens adresse har et ugyldigt filnavn";
            // The setup must be named for exactly this version, e.g. ZenlaLor.Visor-Setup-1.8.0.exe
            // for 1.8.0.
            if (!String.Equals(fname, "ZenlaLor.Visor-Setup-" + m.Version + ".exe", StringComparison.Ordinal))
                return "setup'en " + fname + " er ikke Brinotra Visor " + m.Version;
            string fsha;
            // The hash must come from the Files entry for this exact setup name.
            if (!m.Files.TryGetValue(fname, out fsha)) return "setup'en " + fname + " står ikke i files";
            // Only 64 lower-case hex characters pass, so upper-case hex is rejected.
            if (!IsSha256(fsha)) return "setup'ens sha256 er ugyldig";
            name = fname;
            return null;
        }

        // Filnavnet i setup-adressen, hvis det kun består af sikre tegn og ender på .exe; ellers null.
        internal static string SetupName(string url)
        {
            Uri u;
            if (String.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
            // AbsolutePath excludes any query string. The last segment is unescaped before
            // checking, so percent-encoded characters are judged as the characters they decode to.
            string path = u.AbsolutePath;
            string name = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
            // The name must be 5 to 100 characters long and may not start with '.'. The .exe
            // ending is case-insensitive here, but Decide then demands the exact ordinal name.
            if (name.Length < 5 || name.Length > 100 || name[0] == '.' || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            foreach (char c in name)
            {
                // Only ASCII letters, digits, '.', '-' and '_' pass, so slashes, backslashes,
                // spaces and non-ASCII letters make the result null.
                bool ok = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '.' || c == '-' || c == '_';
                if (!ok) return null;
            }
            return name;
        }

        static bool IsSha256(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) { if (c >= '0' && c <= '9') continue; if (c >= 'a' && c <= 'f') continue; return false; } return true; }

        // Næste trin: intet, mens iRacing kører, indstillingerne er åbne eller noget redigeres;
        // ellers setuppen før en staged kerne.
        internal static string NextStep(bool pendingSetup, string stagedCore, bool iracing, bool settingsOpen, bool editing)
        {
            // For example, pendingSetup true with stagedCore "1.8.0" and all three flags false
            // gives StepSetup. With pendingSetup false it gives StepCore. If any flag is true, the
            // result is null regardless.
            if (iracing || settingsOpen || editing) return null;
            if (pendingSetup) return StepSetup;
            if (stagedCore != null) return StepCore;
            return null;
        }
    }
}
