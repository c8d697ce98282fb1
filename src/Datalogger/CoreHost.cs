/*
 * Picks one version of a core assembly, loads it from bytes by reflection and forwards the host's
 * calls to it through cached method handles. Start reads the persisted state (current, previous,
 * staged, bad list, try counter) and may promote a staged version. It then walks a candidate order
 * that ends with the build's embedded core, verifying downloaded cores against a signed manifest
 * before loading. The try counter is written before each load and cleared later by a timer or by
 * Stop. A core that repeatedly dies or hangs during startup is therefore marked bad on a later
 * Start. Public wrappers copy the core and method under _lock, invoke outside it, log failures and
 * return neutral defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Datalogger
{
    internal sealed class CoreHost
    {
        /// <summary>
        /// Process-wide single instance; the loaded core, method handles and _lock belong to this
        /// object, while the state file and paths are static.
        /// </summary>
        public static readonly CoreHost Instance = new CoreHost();

        /// <summary>
        /// Resolved once during type initialization, so changing the environment variable
        /// afterwards has no effect in this process.
        /// </summary>
        public static readonly string DataDir = ResolveDataDir();
        static string ResolveDataDir()
        {
            // Miljøvariablen kan pege datamappen et andet sted hen, fx under test.
            var over = Environment.GetEnvironmentVariable("ZENLALOR_DATALOGGER_DATA_DIR");
            // An empty value counts as unset and falls through to the per-user local application
            // data folder.
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "ZenlaLor"),
                "Datalogger");
        }

        /// <summary>
        /// Recomputed on each access from DataDir; every version gets its own subdirectory under
        /// it, next to current.json.
        /// </summary>
        public static string CoreDir { get { return Path.Combine(DataDir, LoaderInfo.CoreDirName); } }
        static string CurrentJsonPath { get { return Path.Combine(CoreDir, "current.json"); } }

        /// <summary>
        /// The version string becomes a directory name. The versions Start passes here come from
        /// ReadState or EmbeddedVersion, and both filter them through Safe first.
        /// </summary>
        public static string PathFor(string version)
        {
            return Path.Combine(Path.Combine(CoreDir, version), "ZenlaLor.Datalogger.Core.dll");
        }

        public static string ManifestPathFor(string version)
        {
            return Path.Combine(Path.Combine(CoreDir, version), "manifest.json");
        }

        // Hentede kerner må kun indlæses når manifestet ved siden af er signeret med
        // kodesignaturnøglen, filens sha256 passer og manifestet er for den pågældende version.
        public static bool VerifyDownloaded(string version, byte[] bytes, out string why)
        {
            why = null;
            // Checks run in a fixed order: the manifest exists, it parses, it names this version,
            // its signature holds, and the file hash matches. The first failure sets why and
            // returns false, and LoadFrom turns that into an exception.
            var mp = ManifestPathFor(version);
            if (!File.Exists(mp))
            {
                why = "intet manifest ved siden af kernen";
                return false;
            }
            UpdateManifest m;
            try
            {
                m = UpdateManifest.FromJson(File.ReadAllText(mp, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                why = "manifestet kan ikke læses: " + ex.Message;
                return false;
            }
            // The version is compared before the signature, so a validly signed manifest copied
            // next to a different version's dll is still refused.
            if (m.Version != version) { why = "manifestet er for version " + (m.Version ?? "?"); return false; }
            if (!ManifestSignature.Verify(m, UpdatePublicKey.Xml))
            {
                why = "manifestets signatur passer ikke";
                return false;
            }
            // The manifest hash is lowercased before the comparison. A missing hash is compared as
            // an empty string.
            if (ManifestSignature.Sha256Hex(bytes) != (m.Sha256 ?? "").ToLowerInvariant())
            {
                why = "kernens sha256 passer ikke til manifestet";
                return false;
            }
            return true;
        }

        // ---- tilstand: hvilken version er god, som er under test og ustabil
        // Felter læses fra disken, så de validerer på samme måde som ved skrivning. Et andet
        // program eller én ugyldig streng i filen bringer ellers versionen ind i stien hvor
        // den sammensættes med en mappe under `app-core`.
        static string Safe(string v) { return ManifestSignature.IsSafeVersion(v) ? v : null; }

        /// <summary>
        /// A missing file gives a fresh CoreState. A read or parse error is logged, and the fields
        /// assigned before the error are kept. Any field that fails Safe becomes null.
        /// </summary>
        public static CoreState ReadState()
        {
            var st = new CoreState();
            try
            {
                if (!File.Exists(CurrentJsonPath)) return st;
                var o = MiniJson.ParseObject(File.ReadAllText(CurrentJsonPath, Encoding.UTF8));
                st.Current = Safe(MiniJson.Str(o, "version"));
                st.Previous = Safe(MiniJson.Str(o, "previous"));
                st.Staged = Safe(MiniJson.Str(o, "staged"));
                st.Trying = Safe(MiniJson.Str(o, "trying"));
                // The stored long is cast to int without a range check. A missing key gives 0,
                // which means no attempt is counted.
                st.Tries = (int)MiniJson.Long(o, "tries", 0);
                object b;
                // Non-string entries and entries that fail Safe are dropped, and duplicates are
                // collapsed, so Bad holds each valid version at most once.
                if (o.TryGetValue("bad", out b) && b is List<object>)
                    foreach (var v in (List<object>)b)
                    {
                        var s = Safe(v as string);
                        if (s != null && !st.Bad.Contains(s)) st.Bad.Add(s);
                    }
            }
            catch (Exception ex) { LoaderLog.Warn("current.json kunne ikke læses: " + ex.Message); }
            return st;
        }

        /// <summary>
        /// Failures are only logged, so Start keeps working with its in-memory state even when the
        /// disk copy could not be updated.
        /// </summary>
        public static void WriteState(CoreState st)
        {
            try
            {
                Directory.CreateDirectory(CoreDir);
                var o = new Dictionary<string, object>();
                o["version"] = st.Current;
                o["previous"] = st.Previous;
                o["staged"] = st.Staged;
                o["bad"] = new List<object>(st.Bad);
                o["trying"] = st.Trying;
                o["tries"] = (long)st.Tries;
                // Writing to a side file first and then swapping it in means a reader sees either
                // the old or the new complete JSON, never a half-written one.
                var tmp = CurrentJsonPath + ".tmp";
                File.WriteAllText(tmp, MiniJson.Serialize(o), Encoding.UTF8);
                // File.Replace needs an existing destination and is called here without a backup;
                // the first write uses Move instead.
                if (File.Exists(CurrentJsonPath)) File.Replace(tmp, CurrentJsonPath, null);
                else File.Move(tmp, CurrentJsonPath);
            }
            catch (Exception ex) { LoaderLog.Warn("current.json kunne ikke skrives: " + ex.Message); }
        }

        /// <summary>
        /// Scans every process for a case-insensitive name prefix. A process whose name cannot be
        /// read is skipped, and a failed enumeration reports false.
        /// </summary>
        internal static bool IracingRunning()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.ProcessName.StartsWith("iRacingSim", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Start checks through this delegate rather than calling IracingRunning directly, so
        /// assigning another function changes the check.
        /// </summary>
        internal static Func<bool> IracingProbe = IracingRunning;

        // ---- indlejret kerne: den version loaderen er bygget med, pakket ud i app-core.

        public static string EmbeddedVersion()
        {
            // Returns null when the resource is missing. The trimmed text also becomes null when
            // it fails the version check, and then the embedded core is left out of the candidate
            // order.
            using (var s = typeof(CoreHost).Assembly.
                GetManifestResourceStream("ZenlaLor.Datalogger.Core.version"))
            {
                if (s == null) return null;
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return Safe(r.ReadToEnd().Trim());
            }
        }

        /// <summary>
        /// Copies the whole resource into memory; null when the build carries no embedded core.
        /// </summary>
        static byte[] EmbeddedBytes()
        {
            using (var s = typeof(CoreHost).Assembly.
                GetManifestResourceStream("ZenlaLor.Datalogger.Core.dll"))
            {
                if (s == null) return null;
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes the embedded core to its version directory only when the file there is missing or
        /// differs. The check compares length first, then the hashes. Returns false when there is
        /// no resource, no version, or the write fails.
        /// </summary>
        static bool EnsureEmbeddedExtracted(string version)
        {
            var bytes = EmbeddedBytes();
            if (bytes == null || version == null) return false;
            var path = PathFor(version);
            try
            {
                if (File.Exists(path))
                {
                    var existing = File.ReadAllBytes(path);
                    if (existing.Length == bytes.Length
                        && ManifestSignature.Sha256Hex(existing) == ManifestSignature.Sha256Hex(bytes))
                        return true;
                }
                // The tmp file is written completely before the old file is removed. An
                // interrupted write leaves the .tmp behind, but never a truncated dll at the real
                // path.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                // File.Move refuses an existing destination, so a differing old copy is deleted
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                LoaderLog.Info("Indlejret kerne " + version + " pakket ud til " + path);
                return true;
            }
            catch (Exception ex)
            {
                LoaderLog.Warn("Kunne ikke pakke den indlejrede kerne ud: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Serializes Start and Stop, and guards the snapshots that the wrappers take of _core and
        /// the method handles.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Null until a load succeeds, and reset to null when a load or start attempt throws.
        /// Wrappers test this before using any handle.
        /// </summary>
        object _core;
        Type _coreType;
        /// <summary>
        /// True between a successful InvokeStart and Stop; it makes Start and Stop idempotent.
        /// </summary>
        bool _started;
        /// <summary>
        /// Keeps a reference to the timer object, so it is not collected before it fires.
        /// </summary>
        Timer _tryClear;
        /// <summary>
        /// The version that last started. Stop uses it to clear the try counter for exactly that
        /// version.
        /// </summary>
        string _cand;

        /// <summary>
        /// Two minutes: a core still running that long after starting no longer counts as a pending
        /// attempt.
        /// </summary>
        public static int TryClearAfterMs = 120000;

        // ---- indlæsning af den valgte kernes type (egenskaber, handlinger, broen)

        MethodInfo _mStart, _mStop, _mStatus;
        /// <summary>
        /// Optional entry points. Each stays null when the loaded core lacks a method with that
        /// exact name and signature, and the matching wrapper then does nothing or returns its
        /// default.
        /// </summary>
        MethodInfo _mStartLink, _mCancelLink, _mLogout, _mSetPaused, _mIsSessionActive, _mTakeLinkUrl;
        MethodInfo _mSetBridge, _mOnAction;
        MethodInfo _mAck, _mGetInbox, _mGetSettings, _mSetSetting, _mGetMarks, _mGetBriefing, _mGetDebrief, _mCreateSettingsView;
        MethodInfo _mGetActions, _mGetProperties, _mGetMenuIcon, _mGetMenuTitle;
        MethodInfo _mSetHost;
        MethodInfo _mSetBindingFactory;
        /// <summary>
        /// The flag records that SetBindingFactory was called at all, even with null, so LoadFrom
        /// also hands that value to cores loaded later.
        /// </summary>
        Func<string, string, object> _bindingFactory; bool _hasBindingFactory;
        // Kernens egne deklarationer. En kerne uden de metoder giver en visor der kun har
        // de faste egenskaber og handlinger og ingen kernefane.
        string[] _coreActions = new string[0];
        /// <summary>
        /// Each entry is the core's own array; see ReadDeclarations for its shape.
        /// </summary>
        List<string[]> _coreProperties = new List<string[]>();
        public const int MaxCoreActions = 128;
        public const int MaxCoreProperties = 64;

        /// <summary>
        /// LastLoadError keeps the most recent failure text; Status reports it when no core is
        /// running.
        /// </summary>
        public string LoadedVersion, LoadedFrom, LastLoadError;
        /// <summary>
        /// PropertySink must be set before Start, because LoadFrom only calls SetBridge when it is
        /// non-null.
        /// </summary>
        public Action<string, object> PropertySink;   // fra SimHub: ombruges ved kerneskifte
        public Action<string> EventSink;
        /// <summary>
        /// Called once for each accepted core property with its name, default value and optional
        /// fourth field.
        /// </summary>
        public Action<string, object, string> PropertyDeclarer;
        /// <summary>
        /// Trace: the first start writes Tries=1, and a crash leaves it there. The next Start sees
        /// 1 &lt; 2 and tries again with Tries=2. If that also crashes, the third Start sees 2
        /// &gt;= 2 and marks the version bad.
        /// </summary>
        public const int MaxTries = 2;   // start + et nyt forsøg, så startes en ældre version

        /// <summary>
        /// Loads, binds and instantiates one core. An exception means the version is unusable, and
        /// Start's catch then moves on to the next candidate.
        /// </summary>
        void LoadFrom(string path, string version, bool verify)
        {
            // The whole file is read here, and the hash check below runs on these same bytes, so
            // what gets verified is exactly what gets loaded.
            var bytes = File.ReadAllBytes(path);
            // Indlejrede og egne kernefiler kommer fra samme udgivelse: kun hentede verificeres.
            string why;
            if (verify && !VerifyDownloaded(version, bytes, out why))
                throw new InvalidOperationException("kernen afvises før indlæsning: " + why);
            // Byte-array-Load, så kernefilen ikke låses.
            var asm = Assembly.Load(bytes);
            // The entry type name is fixed, and the true argument makes a missing type throw
            // instead of returning null.
            var et = asm.GetType("ZenlaLor.Datalogger.Core.CoreEntry", true);
            _mStart = et.GetMethod("Start", new[] { typeof(string), typeof(string), typeof(Action<int, string>) });
            _mStop = et.GetMethod("Stop", Type.EmptyTypes);
            _mStatus = et.GetMethod("GetStatus", Type.EmptyTypes);
            _mStartLink = et.GetMethod("StartLink", Type.EmptyTypes);
            _mCancelLink = et.GetMethod("CancelLink", Type.EmptyTypes);
            _mLogout = et.GetMethod("Logout", Type.EmptyTypes);
            _mSetPaused = et.GetMethod("SetPaused", new[] { typeof(bool) });
            _mIsSessionActive = et.GetMethod("IsSessionActive", Type.EmptyTypes);
            _mTakeLinkUrl = et.GetMethod("TakeLinkUrlToOpen", Type.EmptyTypes);
            _mSetBridge = et.GetMethod("SetBridge", new[] { typeof(Action<string, object>), typeof(Action<string>) });
            _mOnAction = et.GetMethod("OnAction", new[] { typeof(string) });
            _mAck = et.GetMethod("Ack", new[] { typeof(string) });
            _mGetInbox = et.GetMethod("GetInbox", Type.EmptyTypes);
            _mGetSettings = et.GetMethod("GetSettings", Type.EmptyTypes);
            _mSetSetting = et.GetMethod("SetSetting", new[] { typeof(string), typeof(string) });
            _mGetMarks = et.GetMethod("GetMarks", Type.EmptyTypes);
            _mGetBriefing = et.GetMethod("GetBriefing", Type.EmptyTypes);
            _mGetDebrief = et.GetMethod("GetDebrief", Type.EmptyTypes);
            _mCreateSettingsView = et.GetMethod("CreateSettingsView", new[] { typeof(Func<string, string, string>) });
            _mGetActions = et.GetMethod("GetActions", Type.EmptyTypes);
            _mGetProperties = et.GetMethod("GetProperties", Type.EmptyTypes);
            _mGetMenuIcon = et.GetMethod("GetMenuIcon", Type.EmptyTypes);
            _mGetMenuTitle = et.GetMethod("GetMenuTitle", Type.EmptyTypes);
            _mSetHost = et.GetMethod("SetHost", new[] { typeof(string) });
            _mSetBindingFactory = et.GetMethod("SetBindingFactory", new[] { typeof(Func<string, string, object>) });
            // Returtypen bestemmer hvilke der bruges: en anden type end byte[]/string forkastes her.
            if (_mGetMenuIcon != null && _mGetMenuIcon.ReturnType != typeof(byte[])) _mGetMenuIcon = null;
            if (_mGetMenuTitle != null && _mGetMenuTitle.ReturnType != typeof(string)) _mGetMenuTitle = null;
            // Only these three are required. The check runs before the instance is created, so an
            // incomplete core never gets constructed.
            if (_mStart == null || _mStop == null || _mStatus == null)
                throw new InvalidOperationException("kernen mangler Start/Stop/GetStatus");
            // The core's own static Version property takes precedence over the directory name when
            // it is a string.
            var pv = et.GetProperty("Version", BindingFlags.Public | BindingFlags.Static);
            var cv = pv != null ? pv.GetValue(null, null) as string : null;
            _core = Activator.CreateInstance(et);
            _coreType = et;
            LoadedVersion = cv ?? version;
            LoadedFrom = path;
            // With a sink but no SetBridge, the log says the core only shows default values. With
            // SetBridge but no sink, nothing is bridged and nothing is logged.
            if (_mSetBridge != null && PropertySink != null)
            {
                try { _mSetBridge.Invoke(_core, new object[] { PropertySink, EventSink }); }
                catch (Exception ex) { LoaderLog.Warn("Broen til kernen kunne ikke kobles: " + ex.Message); }
            }
            else if (_mSetBridge == null)
                LoaderLog.Info("Kerne " + LoadedVersion + " har ingen bro til SimHub (ældre kerne): egenskaberne står på standardværdier");
            // Replays a factory set before this load, so a core swapped in later gets the same
            // factory.
            if (_hasBindingFactory) PassBindingFactory(_core, _mSetBindingFactory, _bindingFactory);
            ReadDeclarations();
        }

        // Kernens egne deklarationer: handlinger og egenskaber til visorens registrering.
        void ReadDeclarations()
        {
            // Reset first, so a core without declarations never inherits the previous core's
            // actions or properties.
            _coreActions = new string[0];
            _coreProperties = new List<string[]>();
            if (_mGetActions != null)
                try
                {
                    var arr = _mGetActions.Invoke(_core, null) as string[];
                    if (arr != null)
                    {
                        var list = new List<string>();
                        // Keeps order, drops unsafe names and repeats, and silently ignores
                        // anything past MaxCoreActions.
                        foreach (var n in arr)
                            if (IsSafeName(n) && !list.Contains(n) && list.Count < MaxCoreActions)
                                list.Add(n);
                        _coreActions = list.ToArray();
                    }
                }
                catch (Exception ex) { LoaderLog.Warn("GetActions fejlede: " + ex.Message); }
            if (_mGetProperties != null)
                try
                {
                    var list = _mGetProperties.Invoke(_core, null) as List<string[]>;
                    if (list != null)
                        foreach (var d in list)
                        {
                            // Expected shape: [name, type, default value, optional fourth field
                            // passed to the declarer]. Entries that are too short, badly named or
                            // over the cap are skipped.
                            if (d == null || d.Length < 3 || !IsSafeName(d[0])
                                || _coreProperties.Count >= MaxCoreProperties) continue;
                            // An unknown type yields null, so only int, bool and string properties
                            // get registered.
                            var def = PropertyDefault(d[1], d[2]);
                            if (def == null) continue;  // ukendt type: egenskaben udelades
                            _coreProperties.Add(d);
                            var decl = PropertyDeclarer;
                            if (decl != null)
                                try { decl(d[0], def, d.Length > 3 ? d[3] : null); } catch (Exception) { }
                        }
                }
                catch (Exception ex) { LoaderLog.Warn("GetProperties fejlede: " + ex.Message); }
            // Logged only when the core declares a tab or at least one action.
            if (_mCreateSettingsView != null || _coreActions.Length > 0)
                LoaderLog.Info("Kerne " + LoadedVersion + " (protokol 2): fanen fra kernen "
                    + (_mCreateSettingsView != null ? "ja" : "nej") + ", "
                    + _coreActions.Length + " handlinger, " + _coreProperties.Count + " egenskaber");
        }

        // Egenskabsnavn: bogstaver, cifre og punktum, ingen punktum først eller sidst.
        public static bool IsSafeName(string n)
        {
            // The length limit reuses MaxCoreProperties, so names over 64 characters are refused.
            // Examples: "Lap.Time2" passes, ".Lap", "Lap." and "Lap_Time" fail.
            if (string.IsNullOrEmpty(n) || n.Length > MaxCoreProperties) return false;
            if (n[0] == '.' || n[n.Length - 1] == '.') return false;
            foreach (var c in n)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.')) return false;
            return true;
        }

        // Standardværdi ud fra deklareret type. Null gælder for en ukendt type.
        public static object PropertyDefault(string type, string value)
        {
            int i;
            switch (type)
            {
                // Parsing uses the invariant culture, and a value that does not parse falls back
                // to 0: "12" gives 12, "1.5" and null give 0.
                case "int": return int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out i) ? (object)i : 0;
                // Only "1" or a case-insensitive "true" gives true; anything else, null included,
                // gives false.
                case "bool": return value == "1"
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                // Null becomes an empty string, so a declared string property never defaults to
                // null.
                case "string": return value ?? "";
            }
            return null;
        }

        public string[] CoreActions
        {
            // A clone, so a caller cannot change the stored array.
            get { lock (_lock) return (string[])_coreActions.Clone(); }
        }

        public List<string[]> CoreProperties
        {
            // A new list, but the inner string arrays are the same objects the core returned.
            get { lock (_lock) return new List<string[]>(_coreProperties); }
        }

        /// <summary>
        /// True only while a core is loaded and it provides CreateSettingsView.
        /// </summary>
        public bool HasSettingsView { get { lock (_lock) return _core != null && _mCreateSettingsView != null; } }

        // Fabrikken gemmes og gives til kernen, også til en kerne der indlæses senere.
        public void SetBindingFactory(Func<string, string, object> factory)
        {
            object core; MethodInfo m;
            // The factory is stored and the current core captured under the lock. The call itself
            // runs outside the lock, so the core's code never runs while _lock is held.
            lock (_lock) { _bindingFactory = factory; _hasBindingFactory = true; core = _core; m = _mSetBindingFactory; }
            PassBindingFactory(core, m, factory);
        }
        static void PassBindingFactory(object core, MethodInfo m, Func<string, string, object> factory)
        {
            // No core yet, or a core without the method: the stored factory is passed on at the
            // next LoadFrom instead.
            if (core == null || m == null) return;
            try { m.Invoke(core, new object[] { factory }); }
            catch (Exception ex) { LoaderLog.Warn("SetBindingFactory fejlede: " + ex.Message); }
        }

        // Visorfanens indhold fra kernen, ingen kerne i denne version eller en
        // fejl bygger ingen fane og loaderens eget indhold står som før.
        public UIElement CreateSettingsView(Func<string, string, string> host)
        {
            // Returns null when no core or method is available, when the result is not a WPF
            // UIElement, or when building the view throws.
            object core; MethodInfo m;
            lock (_lock) { core = _core; m = _mCreateSettingsView; }
            if (core == null || m == null) return null;
            try
            {
                var v = m.Invoke(core, new object[] { host }) as UIElement;
                if (v == null) LoaderLog.Warn("Kernens fane var ikke en WPF-kontrol; loaderens egen fane vises");
                return v;
            }
            catch (Exception ex)
            {
                // Reflection wraps the core's exception in TargetInvocationException, so the inner
                // one is logged when present.
                var u = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                LoaderLog.Warn("Kernens fane kunne ikke bygges, loaderens egen fane vises: " + u);
                return null;
            }
        }

        // Kernens eget menuikon og faneetiket. Null eller et afvist ikon/navn lader
        // loaderens eget stå.
        public byte[] MenuIconPng()
        {
            // Same snapshot-then-invoke pattern as the other wrappers; any rejection falls back to
            // null.
            object core; MethodInfo m;
            lock (_lock) { core = _core; m = _mGetMenuIcon; }
            if (core == null || m == null) return null;
            try
            {
                var b = m.Invoke(core, null) as byte[];
                if (IsMenuIcon(b)) return b;
                LoaderLog.Warn("Kernens menuikon afvises (ikke et lille PNG); loaderens eget bruges");
            }
            catch (Exception ex) { LoaderLog.Warn("GetMenuIcon fejlede: " + ex.Message); }
            return null;
        }

        public string MenuTitle()
        {
            object core; MethodInfo m;
            lock (_lock) { core = _core; m = _mGetMenuTitle; }
            if (core == null || m == null) return null;
            try
            {
                var t = m.Invoke(core, null) as string;
                if (IsMenuTitle(t)) return t;
                LoaderLog.Warn("Kernens menunavn afvises; loaderens eget bruges");
            }
            catch (Exception ex) { LoaderLog.Warn("GetMenuTitle fejlede: " + ex.Message); }
            return null;
        }

        // Kun PNG under 64 KB med en rimelig størrelse, og aldrig en tom fil.
        public const int MaxMenuIconBytes = 65536;
        /// <summary>
        /// Checks only the PNG header. That is the 8-byte signature, an IHDR chunk type at offset
        /// 12, then big-endian width and height at 16 and 20.
        /// </summary>
        public static bool IsMenuIcon(byte[] b)
        {
            // 33 bytes is the smallest file that holds the signature, one chunk header, the
            // 13-byte IHDR body and its CRC.
            if (b == null || b.Length < 33 || b.Length > MaxMenuIconBytes) return false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (b[i] != sig[i]) return false;
            if (b[12] != 73 || b[13] != 72 || b[14] != 68 || b[15] != 82) return false;
            // Example: bytes 0,0,0,32 give width 32. A first byte of 128 or more turns the int
            // negative, so it fails the range check below.
            int w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            int h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            // Both sides must be between 16 and 64 pixels; nothing after the header is examined.
            return w >= 16 && w <= 64 && h >= 16 && h <= 64;
        }

        // Kun et kort menunavn med bogstaver, cifre, mellemrum og . - _
        public const int MaxMenuTitle = 24;
        public static bool IsMenuTitle(string t)
        {
            if (string.IsNullOrEmpty(t) || t.Length > MaxMenuTitle) return false;
            // Leading or trailing whitespace is refused: "Logger 2" passes, " Logger" does not.
            if (t.Trim().Length != t.Length) return false;
            // char.IsLetterOrDigit accepts non-ASCII letters and digits too, unlike IsSafeName.
            foreach (var c in t)
                if (!(char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_')) return false;
            return true;
        }

        /// <summary>
        /// The in-car feature is tied to the presence of GetInbox.
        /// </summary>
        public bool HasInCar { get { lock (_lock) return _core != null && _mGetInbox != null; } }
        public bool HasMarks { get { lock (_lock) return _core != null && _mGetMarks != null; } }
        /// <summary>
        /// An empty list stands for no core, no method, a failed call or a result of the wrong
        /// type.
        /// </summary>
        public List<Dictionary<string, string>> GetMarks()
        {
            object core; MethodInfo m;
            lock (_lock) { core = _core; m = _mGetMarks; }
            if (core != null && m != null)
            {
                try { var v = m.Invoke(core, null) as List<Dictionary<string, string>>; if (v != null) return v; }
                catch (Exception ex) { LoaderLog.Warn("GetMarks fejlede: " + ex.Message); }
            }
            return new List<Dictionary<string, string>>();
        }
        /// <summary>
        /// Needs both methods, because the caller shows a briefing and a debrief together.
        /// </summary>
        public bool HasBriefing { get { lock (_lock) return _core != null && _mGetBriefing != null && _mGetDebrief != null; } }
        /// <summary>
        /// The fallback dictionary carries present = "0", so the caller can tell that there is no
        /// data.
        /// </summary>
        Dictionary<string, string> CallDict(MethodInfo m, string what)
        {
            object core; lock (_lock) core = _core;
            if (core != null && m != null)
            {
                try { var v = m.Invoke(core, null) as Dictionary<string, string>; if (v != null) return v; }
                catch (Exception ex) { LoaderLog.Warn(what + " fejlede: " + ex.Message); }
            }
            var d = new Dictionary<string, string>(); d["present"] = "0"; return d;
        }
        public Dictionary<string, string> GetBriefing() { return CallDict(_mGetBriefing, "GetBriefing"); }
        public Dictionary<string, string> GetDebrief() { return CallDict(_mGetDebrief, "GetDebrief"); }

        /// <summary>
        /// Runs under _lock, from Start. A failing SetHost is only logged, but an exception from
        /// the core's Start propagates to the caller.
        /// </summary>
        void InvokeStart()
        {
            if (_mSetHost != null)
                try { _mSetHost.Invoke(_core, new object[] { LoaderInfo.HostName }); }
                catch (Exception ex) { LoaderLog.Warn("SetHost fejlede: " + ex.Message); }
            Action<int, string> logFn = LoaderLog.FromCore;
            // The core receives the data directory, the loader's version and a log callback that
            // routes its messages into the loader log.
            _mStart.Invoke(_core, new object[] { DataDir, LoaderInfo.Version, logFn });
        }

        // Kalder uden for _lock.
        public void Start()
        {
            // The whole selection runs under the lock, so a concurrent Stop waits until Start has
            // finished or failed.
            lock (_lock)
            {
                if (_started) return;
                // The restart path bypasses version selection and the try counter. If the core's
                // Start throws here, _started stays false and the exception reaches the caller.
                if (_core != null)
                {
                    // Samme indlæste kerne efter Stop: startes igen uden ny indlæsning.
                    InvokeStart();
                    _started = true;
                    return;
                }
                Directory.CreateDirectory(CoreDir);
                // Reads the embedded version before the state, because the candidate order depends
                // on both.
                var embedded = EmbeddedVersion();
                var st = ReadState();
                // Staget opdatering aktiveres først når iRacing ikke kører. En version uden dll
                // springes over i stedet for at fejle ved næste start.
                if (st.Staged != null)
                {
                    // While the probe reports true, the staged version stays recorded and is
                    // checked again at the next Start.
                    if (IracingProbe())
                        LoaderLog.Info("Opdatering " + st.Staged + " venter: iRacing kører");
                    else if (File.Exists(PathFor(st.Staged)) && !st.Bad.Contains(st.Staged))
                    {
                        // Promotion shifts the old current into previous, keeping one step to fall
                        // back to.
                        st.Previous = st.Current; st.Current = st.Staged; st.Staged = null;
                        WriteState(st);
                        LoaderLog.Info("Opdatering aktiveret: kerne " + st.Current);
                    }
                    else { st.Staged = null; WriteState(st); }
                }

                // Rækkefølgen: nyere indlejret version end den hentede, den hentede, den forrige
                // og til sidst den indlejrede.
                var order = new List<string>();
                // Example: embedded 1.4, current 1.3, previous 1.2 gives [1.4, 1.3, 1.2]. Embedded
                // 1.2, current 1.3, previous 1.2 gives [1.3, 1.2]. Without a current, the embedded
                // version only goes last.
                if (embedded != null && st.Current != null
                    && ManifestSignature.CompareVersions(embedded, st.Current) > 0)
                    order.Add(embedded);
                if (st.Current != null && !order.Contains(st.Current)) order.Add(st.Current);
                if (st.Previous != null && !order.Contains(st.Previous)) order.Add(st.Previous);
                if (embedded != null && !order.Contains(embedded)) order.Add(embedded);

                // Set once the list is exhausted and the embedded core is appended again. In that
                // pass the bad list and the try limit are ignored.
                var last = false;
                for (var i = 0; ; i++)
                {
                    if (i == order.Count)
                    {
                        // Stops when the fallback pass already ran, there is no embedded core, or
                        // the embedded core was never marked bad. In the last case it already had
                        // its turn.
                        if (last || embedded == null || !st.Bad.Contains(embedded)) break;
                        // Alle kerner er dårlige: den indlejrede prøves alligevel som sidste udvej.
                        last = true;
                        order.Add(embedded);
                        LoaderLog.Error("Alle kerner er markeret dårlige: den indlejrede kerne " + embedded + " startes alligevel");
                    }
                    var v = order[i];
                    if (last || !st.Bad.Contains(v))
                    {
                        // A version whose earlier attempts never got cleared is taken to have hung
                        // or crashed, and it is marked bad without being loaded.
                        if (!last && st.Trying == v && st.Tries >= MaxTries)
                        {
                            LastLoadError = "kerne " + v + ": hang eller lukkede Brinotra Visor "
                                + st.Tries + " gange under start";
                            LoaderLog.Error("Kerne " + v + " er startet " + st.Tries
                                + " gange uden at køre færdigt (hang eller lukkede Brinotra Visor): markeres dårlig");
                            MarkBad(st, v);
                        }
                        else if (v != embedded
                                 // Korrupt indlejret kerne: pak den ud igen fra loaderen
                                 // i stedet for at falde tilbage til en ældre version
                                 || EnsureEmbeddedExtracted(v))
                        {
                            var path = PathFor(v);
                            if (File.Exists(path))
                            {
                                // Hentede kerner verificeres mod signeret manifest. Indlejret kerne
                                // er del af samme udgivelse.
                                if (v != embedded && !File.Exists(ManifestPathFor(v)))
                                {
                                    LoaderLog.Warn("Kerne " + v + " har intet manifest ved siden af sig og springes over");
                                    continue;
                                }
                                try
                                {
                                    // Counted and persisted before loading, so a crash during
                                    // LoadFrom or the core's Start shows up at the next Start.
                                    st.Tries = st.Trying == v ? st.Tries + 1 : 1;
                                    st.Trying = v;
                                    WriteState(st);
                                    LoadFrom(path, v, v != embedded);
                                    InvokeStart();
                                    _started = true;
                                    var started = _cand = v;
                                    // ClearTrying reads the state fresh from disk when the timer
                                    // fires, and only clears it if the same version is still
                                    // recorded.
                                    _tryClear = new Timer(_ => ClearTrying(started), null,
                                        TryClearAfterMs, Timeout.Infinite);
                                    // Records the running version as current. Example: current 1.3
                                    // and embedded 1.4 starting gives previous 1.3, current 1.4.
                                    if (st.Current != v)
                                    {
                                        if (st.Current != null && st.Current != v) st.Previous = st.Current;
                                        st.Current = v;
                                        WriteState(st);
                                    }
                                    LoaderLog.Info("Kerne " + LoadedVersion + " kører fra " + path);
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    var u = ex is TargetInvocationException && ex.InnerException != null
                                        ? ex.InnerException : ex;
                                    LastLoadError = "kerne " + v + ": " + u.Message;
                                    LoaderLog.Error("Kerne " + v + " fejlede under start, prøver en anden: " + u);
                                    // Dropping the instance keeps the wrappers from calling into a
                                    // core that failed to start.
                                    _core = null; _coreType = null;
                                    st.Trying = null; st.Tries = 0;
                                    // Only downloaded versions are marked bad on an exception. The
                                    // embedded one just has its counter reset, so it stays a
                                    // candidate.
                                    if (v != embedded && !st.Bad.Contains(v)) MarkBad(st, v);
                                    else WriteState(st);
                                }
                            }
                        }
                    }
                }
                // Reached only through the break, after every candidate was skipped or failed.
                throw new InvalidOperationException("Ingen kerne kunne startes: " + (LastLoadError ?? "ingen kernefil fundet"));
            }
        }

        /// <summary>
        /// Shared by the hang check and the exception path, and it persists the result immediately.
        /// </summary>
        static void MarkBad(CoreState st, string v)
        {
            if (!st.Bad.Contains(v)) st.Bad.Add(v);
            if (st.Trying == v) { st.Trying = null; st.Tries = 0; }
            // En dårlig kerne der var aktiv: den forrige bliver aktiv i stedet.
            if (st.Current == v) { st.Current = st.Previous; st.Previous = null; }
            WriteState(st);
        }

        /// <summary>
        /// Runs from the timer on a pool thread without _lock, as well as from Stop. The equality
        /// check keeps it from wiping a later attempt at another version.
        /// </summary>
        static void ClearTrying(string v)
        {
            var st = ReadState();
            if (st.Trying != v) return;
            st.Trying = null; st.Tries = 0;
            WriteState(st);
        }

        // Kalder uden for _lock. Den indlæste kerne beholdes, så Start kan starte den igen.
        public void Stop()
        {
            // A clean stop counts as a successful run, so the try counter is cleared even before
            // the timer fires.
            lock (_lock)
            {
                if (!_started) return;
                _started = false;
                // A throwing Stop is only logged; _started is already false, so Start will run the
                // core's Start again.
                try { _mStop.Invoke(_core, null); }
                catch (Exception ex) { LoaderLog.Warn("Stop fejlede: " + ex.Message); }
                ClearTrying(_cand);
            }
        }

        /// <summary>
        /// The fallback status carries state "error" and the last load error, so a failed startup
        /// shows up where the core's status normally would.
        /// </summary>
        public Dictionary<string, string> Status()
        {
            object core; MethodInfo m;
            lock (_lock) { core = _core; m = _mStatus; }
            if (core != null && m != null)
                try
                {
                    var v = m.Invoke(core, null) as Dictionary<string, string>;
                    if (v != null) return v;
                }
                catch (Exception ex) { LoaderLog.Warn("GetStatus fejlede: " + ex.Message); }
            var d = new Dictionary<string, string>();
            d["state"] = "error"; d["text"] = "Fejl: kernen kunne ikke startes";
            d["info"] = LastLoadError ?? "";
            return d;
        }

        /// <summary>
        /// Shared forwarder for void calls: nothing happens without a core or method, and failures
        /// are logged instead of thrown.
        /// </summary>
        void Call(MethodInfo m, params object[] args)
        {
            object core;
            lock (_lock) core = _core;
            if (core == null || m == null) return;
            try { m.Invoke(core, args); }
            catch (Exception ex) { LoaderLog.Warn("Kald til kernen fejlede: " + ex.Message); }
        }
        public void StartLink() { Call(_mStartLink); }
        public void CancelLink() { Call(_mCancelLink); }
        public void Logout() { Call(_mLogout); }
        /// <summary>
        /// The bool is boxed into the argument array that MethodInfo.Invoke expects.
        /// </summary>
        public void SetPaused(bool p) { Call(_mSetPaused, p); }
        public bool IsSessionActive()
        {
            object core; lock (_lock) core = _core;
            if (core == null || _mIsSessionActive == null) return false;
            // A missing method, a throwing call or a non-bool result all read as false.
            try { return (bool)_mIsSessionActive.Invoke(core, null); } catch (Exception) { return false; }
        }
        public string TakeLinkUrlToOpen()
        {
            object core; lock (_lock) core = _core;
            if (core == null || _mTakeLinkUrl == null) return null;
            // Null means there is nothing to open, either because the core returned none or the
            // call failed.
            try { return _mTakeLinkUrl.Invoke(core, null) as string; } catch (Exception) { return null; }
        }
        public void OnAction(string name) { Call(_mOnAction, name); }
        public void Ack(string id) { Call(_mAck, id); }
        public void SetSetting(string key, string value) { Call(_mSetSetting, key, value); }

        /// <summary>
        /// Falls back to an empty list, the same as GetMarks.
        /// </summary>
        public List<Dictionary<string, string>> GetInbox()
        {
            object core; lock (_lock) core = _core;
            if (core != null && _mGetInbox != null)
                try
                {
                    var v = _mGetInbox.Invoke(core, null) as List<Dictionary<string, string>>;
                    if (v != null) return v;
                }
                catch (Exception ex) { LoaderLog.Warn("GetInbox fejlede: " + ex.Message); }
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Falls back to an empty dictionary, so a caller can enumerate it without a null check.
        /// </summary>
        public Dictionary<string, string> GetSettings()
        {
            object core; lock (_lock) core = _core;
            if (core != null && _mGetSettings != null)
                try
                {
                    var v = _mGetSettings.Invoke(core, null) as Dictionary<string, string>;
                    if (v != null) return v;
                }
                catch (Exception ex) { LoaderLog.Warn("GetSettings fejlede: " + ex.Message); }
            return new Dictionary<string, string>();
        }
    }
}
