/*
 * Drives CoreHost against the data folder that TestEnv empties before each fact. One fact extracts
 * and starts the embedded core, one seeds current.json and checks which version Start chooses, and
 * one reads the state file back after hand edits. Downloaded copies the embedded dll under a
 * version folder, optionally with a manifest. StartWith writes a state and runs one Start/Stop, so
 * the version choice and the state rewrite have happened before the caller reads the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZenlaLor.Datalogger;
using ZenlaLor.Datalogger.Shared;

namespace ZenlaLor.Visor.Tests
{
    public sealed class CoreHostTests : TestEnv
    {
        static string CurrentJson { get { return Path.Combine(CoreHost.CoreDir, "current.json"); } }

        [Fact]
        public void EmbeddedCoreIsExtractedStartedAndAnswers()
        {
            var host = new CoreHost();
            host.Start();
            try
            {
                // Start extracts the embedded 1.0.0 core to PathFor, records it as Current and
                // loads it.
                Assert.Equal("1.0.0", CoreHost.EmbeddedVersion());
                Assert.True(File.Exists(CoreHost.PathFor("1.0.0")));
                Assert.Equal("1.0.0", CoreHost.ReadState().Current);
                Assert.Equal("1.0.0", host.LoadedVersion);

                var st = host.Status();
                Assert.Equal("running", st["state"]);
                Assert.Equal("0", st["visor_hidden_by_user"]);
                // The embedded core flips visor_hidden_by_user on this action and stores the
                // setting as given, so both changes show in the next Status.
                host.OnAction("Visor.Toggle");
                host.SetSetting("visor_preset", "vr");
                st = host.Status();
                Assert.Equal("1", st["visor_hidden_by_user"]);
                Assert.Equal("vr", st["visor_preset"]);
                Assert.Equal("running", st["visor_host"]);
            }
            finally { host.Stop(); }
            Assert.Equal("stopped", host.Status()["state"]);
            // Trying is cleared once a start has completed, so nothing is left counting towards
            // MaxTries.
            Assert.Null(CoreHost.ReadState().Trying);
        }

        // Puts a copy of the embedded core under app-core/<version>, as a download would.
        static void Downloaded(string version, string manifestJson)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CoreHost.PathFor(version)));
            var host = new CoreHost();
            host.Start();
            host.Stop();
            // The Start above makes sure the 1.0.0 dll exists to copy, and the copy overwrites any
            // earlier file for that version.
            File.Copy(CoreHost.PathFor("1.0.0"), CoreHost.PathFor(version), true);
            if (manifestJson != null) File.WriteAllText(CoreHost.ManifestPathFor(version), manifestJson);
        }

        static CoreHost StartWith(CoreState st)
        {
            CoreHost.WriteState(st);
            var host = new CoreHost();
            host.Start();
            host.Stop();
            return host;
        }

        [Fact]
        public void VersionChoiceDropsWaitsSkipsAndMarksBad()
        {
            // A staged version without its dll is dropped.
            StartWith(new CoreState { Staged = "2.0.0" });
            Assert.Null(CoreHost.ReadState().Staged);

            // A staged version waits while iRacing runs, and is promoted once it doesn't.
            Downloaded("2.0.0", null);
            // IracingProbe is static, so it is restored in finally to keep later facts unaffected.
            var probe = CoreHost.IracingProbe;
            try
            {
                // While the probe reports true, the staged version is left staged.
                CoreHost.IracingProbe = () => true;
                StartWith(new CoreState { Current = "1.0.0", Staged = "2.0.0" });
                Assert.Equal("2.0.0", CoreHost.ReadState().Staged);
                CoreHost.IracingProbe = () => false;
                var host = StartWith(new CoreState { Current = "1.0.0", Staged = "2.0.0" });
                // Without a manifest beside it the promoted version is skipped for the embedded one.
                var st = CoreHost.ReadState();
                Assert.Null(st.Staged);
                Assert.Equal("1.0.0", host.LoadedVersion);
                Assert.Equal("1.0.0", st.Current);
                Assert.Equal("2.0.0", st.Previous);
                Assert.Empty(st.Bad);
            }
            finally { CoreHost.IracingProbe = probe; }

            // A manifest that isn't signed with the product's key marks the version bad.
            var key = new RSACryptoServiceProvider(2048);
            // The manifest carries the true hash of the copied dll but is signed with a freshly
            // made key, so only its signature can fail.
            var sha = ManifestSignature.Sha256Hex(File.ReadAllBytes(CoreHost.PathFor("2.0.0")));
            Downloaded("2.0.0", Manifest(key, "2.0.0", "https://hub.example/core.dll", sha, 1, null, new Dictionary<string, string>()));
            // Loading falls back to Previous, 2.0.0 goes into Bad, and 1.0.0 becomes Current.
            var bad = StartWith(new CoreState { Current = "2.0.0", Previous = "1.0.0" });
            Assert.Equal("1.0.0", bad.LoadedVersion);
            Assert.Contains("signatur", bad.LastLoadError);
            Assert.Equal(new[] { "2.0.0" }, CoreHost.ReadState().Bad);
            Assert.Equal("1.0.0", CoreHost.ReadState().Current);

            // A version that was started MaxTries times without finishing is marked bad unloaded.
            var hung = StartWith(new CoreState { Current = "3.0.0", Trying = "3.0.0", Tries = CoreHost.MaxTries });
            // 3.0.0 has no dll here, so the embedded 1.0.0 is what gets loaded.
            Assert.Equal("1.0.0", hung.LoadedVersion);
            Assert.Contains("3.0.0", CoreHost.ReadState().Bad);
            Assert.Contains("hang", hung.LastLoadError);
        }

        [Fact]
        public void StateRoundTripsAndDropsUnsafeVersions()
        {
            // Every field, Bad included, must survive a WriteState/ReadState round trip.
            var st = new CoreState { Current = "1.2.0", Previous = "1.1.0", Staged = "1.3.0", Trying = "1.2.0", Tries = 1 };
            st.Bad.Add("1.0.5");
            CoreHost.WriteState(st);
            var back = CoreHost.ReadState();
            Assert.Equal(new object[] { "1.2.0", "1.1.0", "1.3.0", "1.2.0", 1 },
                         new object[] { back.Current, back.Previous, back.Staged, back.Trying, back.Tries });
            Assert.Equal(new[] { "1.0.5" }, back.Bad);

            // Fields holding a path-like version or a value of the wrong JSON type (trying as a
            // number, tries as a string) come back null or 0. Bad keeps only valid version
            // strings, and its duplicate 1.0 is dropped.
            File.WriteAllText(CurrentJson, "{\"version\":\"..\\\\x\",\"previous\":\"1.0\",\"staged\":\"1/2\",\"trying\":5,"
                + "\"tries\":\"2\",\"bad\":[\"1.0\",\"../1\",\"1.0\",7]}");
            back = CoreHost.ReadState();
            Assert.Null(back.Current);
            Assert.Equal("1.0", back.Previous);
            Assert.Null(back.Staged);
            Assert.Null(back.Trying);
            Assert.Equal(0, back.Tries);
            Assert.Equal(new[] { "1.0" }, back.Bad);

            // Unparseable JSON gives a state with no Current instead of throwing.
            File.WriteAllText(CurrentJson, "{ not json");
            Assert.Null(CoreHost.ReadState().Current);
        }
    }
}
