/*
 * Runs a background thread that periodically fetches a signed update manifest, verifies it,
 * downloads the core file it names and stages that file on disk for the next start. Run calls
 * CheckOnce after an initial delay and then every six hours, or sooner when CheckNow or Stop
 * signals the shared wake event. CheckOnce wraps DoCheck and stores the outcome under _lock, where
 * StatusText reads it. DoCheck accepts a file only after version, signature, loader protocol, host
 * and sha256 checks. It writes the file through a temporary copy, records the version as Staged in
 * the core state, then prunes old version folders.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Datalogger
{
    // Henter nye kerneversioner fra hubben mens programmet kører.
    // Filen lægges kun på disk (staged) – den aktiveres først næste gang programmet startes,
    // så den kan aldrig bruges i en løbende session.
    internal sealed class Updater
    {
        public static readonly Updater Instance = new Updater();

        public const string DefaultManifestUrl = "https://hub.example/api/datalogger/latest";
        public const string BetaManifestUrl = "https://app.portal.example/downloads/datalogger/beta/manifest.json";
        internal const string PublicKeyXml = UpdatePublicKey.Xml;
        /// <summary>
        /// SameHub treats these hosts as one hub, so a file on either host is accepted for a
        /// manifest served from the other.
        /// </summary>
        static readonly string[] HubHosts = { "hub.example", "app.portal.example" };
        const long MaxDownloadBytes = 20L * 1024 * 1024;

        readonly object _lock = new object();
        /// <summary>
        /// An AutoResetEvent remembers a Set until one wait consumes it. So CheckNow during a
        /// running check makes the next six-hour wait return at once, and another check runs.
        /// </summary>
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        Thread _thread;
        volatile bool _stop;
        string _status = "Ikke tjekket endnu";
        DateTime? _lastCheck;
        /// <summary>
        /// This is true only while CheckOnce runs; during that time StatusText reports a search in
        /// progress instead of the last outcome.
        /// </summary>
        bool _checking;

        // Hvor programmet henter manifestet fra: miljøvariablen går forud, dernæst update_url
        // i config.json – den gamle betakanal dog undtaget.
        public string ManifestUrl
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("ZENLALOR_DATALOGGER_UPDATE_URL");
                // The environment variable wins outright and is not compared with BetaManifestUrl.
                if (!String.IsNullOrEmpty(env)) return env;
                try
                {
                    string cfg = Path.Combine(CoreHost.DataDir, "config.json");
                    if (File.Exists(cfg))
                    {
                        var d = MiniJson.ParseObject(File.ReadAllText(cfg, Encoding.UTF8));
                        string u = MiniJson.Str(d, "update_url");
                        // A config entry equal to BetaManifestUrl is ignored. A missing,
                        // unreadable or malformed config.json also falls back to the default,
                        // because the exception is swallowed.
                        if (!String.IsNullOrEmpty(u) && u != BetaManifestUrl) return u;
                    }
                }
                catch (Exception) { }
                return DefaultManifestUrl;
            }
        }

        public string StatusText
        {
            get
            {
                lock (_lock)
                {
                    if (_checking) return "Søger efter opdatering";
                    // After a check, the outcome gets the local check time appended as HH:mm in
                    // parentheses. Before the first check, only the initial text is shown.
                    return _status + (_lastCheck != null
                        ? " (tjekket " + _lastCheck.Value.ToLocalTime().ToString("HH:mm") + ")" : "");
                }
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start while a thread is registered does nothing.
                if (_thread != null) return;
                _stop = false;
                _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
                                            Name = "ZenlaLor.Datalogger.Update" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            // Clearing _thread lets Start create a fresh thread; Set wakes the old one so it sees
            // _stop, or a newer _thread, and leaves its loop.
            lock (_lock) { _stop = true; _thread = null; }
            _wake.Set();
        }

        // Tjek nu – fra menuen, så deltageren ikke skal vente på 6-timers-cyklussen.
        public void CheckNow() { _wake.Set(); }

        void Run()
        {
            // The first wait ends after 60 seconds, or earlier if CheckNow or Stop signals the
            // event.
            _wake.WaitOne(TimeSpan.FromSeconds(60)); // lad programmet og overlayet komme i gang først
            // The identity test matters after Stop followed by Start. Start resets _stop to false,
            // so only the comparison with _thread ends the old loop.
            while (!_stop && Volatile.Read(ref _thread) == Thread.CurrentThread)
            {
                // Any exception that DoCheck does not itself turn into status text arrives here.
                // It becomes the status and is logged as a warning, and the loop keeps waiting.
                try { CheckOnce(); }
                catch (Exception e)
                {
                    lock (_lock) _status = "Kunne ikke søge efter opdatering: " + e.Message;
                    LoaderLog.Warn("Opdateringstjek fejlede: " + e.Message);
                }
                _wake.WaitOne(TimeSpan.FromHours(6));
            }
        }

        /// <summary>
        /// Reads the whole response body as UTF-8 text. Timeout covers getting the response and
        /// ReadWriteTimeout covers reading it. HttpWebRequest throws a WebException for error
        /// status codes, which DoCheck inspects.
        /// </summary>
        internal static string HttpGetString(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Accept = "application/json";
            req.UserAgent = LoaderInfo.Agent + "/" + LoaderInfo.Version;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Henter en fil, efter at adressen er kontrolleret mod manifestets vært.
        internal static byte[] Download(string url, string manifestUrl, long maxBytes, int timeoutMs)
        {
            // Refusal runs first, so no request is made to a refused address.
            string why = Refusal(url, manifestUrl);
            if (why != null) throw new InvalidOperationException("Opdateringen er afvist: " + why);
            return HttpGetBytes(url, maxBytes, timeoutMs);
        }

        // Hvorfor adressen afvises (null = OK).
        static string Refusal(string url, string manifestUrl)
        {
            Uri man, u;
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out man) ||
                !Uri.TryCreate(url, UriKind.Absolute, out u)) return "ugyldig adresse";
            if (!SameHub(man.Host, u.Host)) return "filen ligger ikke på " + man.Host;
            if (u.Scheme != "https" && !(u.Scheme == "http" && IsLoopback(u.Host)))
                return "kun https";
            return null;
        }

        static byte[] HttpGetBytes(string url, long maxBytes, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = LoaderInfo.Agent + "/" + LoaderInfo.Version;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var rs = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                // ContentLength is -1 when the server sends no length, so this only rejects a
                // declared size. The loop below enforces the limit on the bytes actually received.
                if (resp.ContentLength > maxBytes) throw new InvalidOperationException("filen er for stor");
                var buf = new byte[65536];
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // The check runs after each chunk of up to 64 KiB. So a body of maxBytes plus
                    // one byte fails on the read that crosses the limit, and nothing is returned.
                    if (ms.Length > maxBytes) throw new InvalidOperationException("filen er for stor");
                }
                return ms.ToArray();
            }
        }

        // Markerer tjekket som igangværende og gemmer udfaldet som status.
        public void CheckOnce()
        {
            // _checking is reset in finally, so a throwing DoCheck does not leave StatusText stuck
            // on the searching text. In that case _status and _lastCheck keep their old values
            // here.
            lock (_lock) { _checking = true; }
            try
            {
                string outcome = DoCheck();
                lock (_lock) { _status = outcome; _lastCheck = DateTime.UtcNow; }
                LoaderLog.Info("Opdateringstjek: " + outcome);
            }
            finally
            {
                lock (_lock) { _checking = false; }
            }
        }

        string DoCheck()
        {
            // The address is read once, so the manifest fetch and the later host checks use the
            // same value.
            string manifestUrl = ManifestUrl;
            string json;
            try
            {
                json = HttpGetString(manifestUrl, 15000);
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // A 404 from the manifest address means nothing is published. Any other
                // WebException becomes a status text instead of propagating.
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                    return "Ingen opdatering udgivet endnu"; // /latest returnerer 404 uden udgivne versioner
                return "Kunne ikke nå hub.example: " + wex.Message;
            }
            // The checks run in this order: version syntax, signature, loader protocol, version
            // comparison, bad list, already staged, host, then sha256 of the downloaded bytes. The
            // first failure becomes the returned status.
            var m = UpdateManifest.FromJson(json);
            if (!ManifestSignature.IsSafeVersion(m.Version))
                return "Manifestet har en ugyldig version";
            if (!ManifestSignature.Verify(m, PublicKeyXml))
            {
                LoaderLog.Error("Opdateringsmanifestets signatur passer IKKE til SimCups nøgle. "
                              + "Opdateringen ignoreres.");
                return "Opdateringen er afvist: signaturen passer ikke";
            }
            // LoaderInfo.Protocol is the loader protocol this build reports through AppServices;
            // newer cores need a new program.
            if (m.MinLoader > LoaderInfo.Protocol)
                return "Version " + m.Version + " kræver en nyere Brinotra Visor. Hent installationen igen fra portal.example";

            var st = CoreHost.ReadState();
            // The current version falls back from the loaded core to the state's Current, then to
            // the embedded version, and finally to "0". With none known, any valid manifest
            // version counts as newer.
            string have = CoreHost.Instance.LoadedVersion ?? st.Current ?? CoreHost.EmbeddedVersion() ?? "0";
            // Being up to date counts only when the running version is not on the bad list. If it
            // is, an older manifest version can still be staged, while an equal one is stopped by
            // the bad-list test below.
            if (ManifestSignature.CompareVersions(m.Version, have) <= 0 && !st.Bad.Contains(have))
                return "Du har den nyeste version (" + have + ")";
            if (st.Bad.Contains(m.Version))
                return "Version " + m.Version + " fejlede tidligere på denne PC og springes over";

            // Allerede hentet og verificeret?
            string dest = CoreHost.PathFor(m.Version);
            // A previously staged file is reused only after rehashing it against the manifest's
            // sha256. On a mismatch it is downloaded again and overwritten.
            if (st.Staged == m.Version && File.Exists(dest))
            {
                byte[] existing = File.ReadAllBytes(dest);
                // The manifest's hash is lower-cased before comparison, so upper-case hex in the
                // manifest does not cause a mismatch by itself.
                if (ManifestSignature.Sha256Hex(existing) == m.Sha256.ToLowerInvariant())
                {
                    if (!File.Exists(CoreHost.ManifestPathFor(m.Version)))
                        WriteManifest(m.Version, json); // ældre hentning: manifestet manglede
                    return "Opdatering " + m.Version + " er hentet og aktiveres ved næste start af Brinotra Visor";
                }
            }

            // The address is checked here as well as inside Download, so a refused address ends as
            // a status text instead of an exception.
            string why = Refusal(m.Url, manifestUrl);
            if (why != null) return "Opdateringen er afvist: " + why;
            byte[] bytes = Download(m.Url, manifestUrl, MaxDownloadBytes, 120000);
            string got = ManifestSignature.Sha256Hex(bytes);
            if (got != m.Sha256.ToLowerInvariant())
            {
                LoaderLog.Error("Opdateringsfilens sha256 passer ikke til manifestet. Filen kasseres.");
                return "Opdateringen er afvist: filen passer ikke til manifestet";
            }

            // The bytes go to dest.tmp and are then moved into place, so dest never holds a partly
            // written file. The existing dest is deleted first, because File.Move does not
            // overwrite.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string tmp = dest + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            WriteManifest(m.Version, json);

            // The state is read again right before writing, so the write changes only Staged
            // relative to what is on disk now.
            st = CoreHost.ReadState();
            st.Staged = m.Version;
            CoreHost.WriteState(st);
            // Old version folders are pruned only after a new file has been staged.
            CleanOld(st, CoreHost.EmbeddedVersion());
            return "Opdatering " + m.Version + " er hentet og aktiveres ved næste start af Brinotra Visor";
        }

        // Manifestet gemmes atomisk ved siden af kernen i dens versionsmappe.
        static void WriteManifest(string version, string json)
        {
            string dest = CoreHost.ManifestPathFor(version), tmp = dest + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        public static bool SameHub(string manifestHost, string fileHost)
        {
            // Identical hosts match case-insensitively. Otherwise both hosts must appear in
            // HubHosts, so any two listed hub hosts count as one hub.
            if (string.Equals(manifestHost, fileHost, StringComparison.OrdinalIgnoreCase))
                return true;
            return Array.IndexOf(HubHosts, manifestHost.ToLowerInvariant()) >= 0
                && Array.IndexOf(HubHosts, fileHost.ToLowerInvariant()) >= 0;
        }

        static bool IsLoopback(string host)
        {
            return host == "127.0.0.1" || host == "localhost" || host == "::1";
        }

        // Ryd i versionsmapperne (gamle kan låses af et igangværende spil).
        static void CleanOld(CoreState st, string embedded)
        {
            try
            {
                // A version folder is kept if it is the current, previous or staged version, the
                // embedded version, or on the bad list. Every other folder is deleted recursively.
                // A folder that cannot be deleted is skipped and left for a later pass.
                foreach (var dir in Directory.GetDirectories(CoreHost.CoreDir))
                {
                    string name = Path.GetFileName(dir);
                    if (name == st.Current || name == st.Previous || name == st.Staged || name == embedded
                        || st.Bad.Contains(name)) continue;
                    try { Directory.Delete(dir, true); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
