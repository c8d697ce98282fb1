/*
 * Checks the update path. Updater and AppUpdater fetch a manifest from a local TestServer named by
 * ZENLALOR_DATALOGGER_UPDATE_URL. ManifestSignature verifies signatures and compares versions, and
 * AppUpdater.Decide is given manifests directly. Manifests are signed with Key, and its public
 * half KeyXml is passed where a method takes a key, so any other key yields a signature the code
 * rejects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZenlaLor.Datalogger;
using ZenlaLor.Datalogger.Shared;
using ZenlaLor.Visor.App;

namespace ZenlaLor.Visor.Tests
{
    public sealed class UpdateTests : TestEnv
    {
        /// <summary>
        /// Made once per run. KeyXml holds only the public part, because ToXmlString is called with
        /// false.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        static readonly string KeyXml = Key.ToXmlString(false);
        /// <summary>
        /// A well-formed lower-case 64-digit hex digest. It only has to pass the format check,
        /// since no file here is fetched against it.
        /// </summary>
        const string CoreSha = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

        [Fact]
        public void CoreUpdateCheckReportsAMissingReleaseAndRefusesAForeignSignature()
        {
            using (var server = new TestServer())
            {
                Environment.SetEnvironmentVariable("ZENLALOR_DATALOGGER_UPDATE_URL", server.Root + "latest");
                // The server has no /latest yet, so the request gets a 404, which is reported as
                // nothing released.
                Updater.Instance.CheckOnce();
                Assert.StartsWith("Ingen opdatering udgivet endnu", Updater.Instance.StatusText);

                var core = Encoding.UTF8.GetBytes("ny kerne");
                server.Put("/core.dll", core);
                // This manifest is signed with the test Key, which Updater does not accept, so the
                // dll is neither written to PathFor(9.0.0) nor staged.
                server.Put("/latest", Encoding.UTF8.GetBytes(Manifest(Key, "9.0.0", server.Root + "core.dll",
                    ManifestSignature.Sha256Hex(core), 1, null, new Dictionary<string, string>())));
                Updater.Instance.CheckOnce();
                Assert.StartsWith("Opdateringen er afvist: signaturen passer ikke", Updater.Instance.StatusText);
                Assert.False(File.Exists(CoreHost.PathFor("9.0.0")));
                Assert.Null(CoreHost.ReadState().Staged);
            }
        }

        [Fact]
        public void SignedManifestVerifiesAndAnyChangedFieldDoesNot()
        {
            var files = new Dictionary<string, string> { { "core.dll", CoreSha }, { "ZenlaLor.Visor-Setup-1.8.0.exe", CoreSha } };
            // Verify covers the main fields and VerifyFiles covers the files map, each under its
            // own signature.
            var json = Manifest(Key, "1.8.0", "https://hub.example/core.dll", CoreSha, 3, null, files);
            var m = UpdateManifest.FromJson(json);
            Assert.True(ManifestSignature.Verify(m, KeyXml));
            Assert.True(ManifestSignature.VerifyFiles(m, KeyXml));
            Assert.False(ManifestSignature.Verify(m, new RSACryptoServiceProvider(2048).ToXmlString(false)));

            // Each change alters one signed field or drops the signature, and each starts from a
            // fresh parse so the changes do not pile up.
            foreach (var change in new Action<UpdateManifest>[] {
                x => x.Version = "1.8.1", x => x.Url = "https://hub.example/other.dll",
                x => x.Sha256 = CoreSha.Replace('a', 'b'), x => x.MinLoader = 4, x => x.Sig = null })
            {
                var changed = UpdateManifest.FromJson(json);
                change(changed);
                Assert.False(ManifestSignature.Verify(changed, KeyXml));
            }
            // Changing a hash, adding an entry or removing one must each break files_sig.
            foreach (var change in new Action<UpdateManifest>[] {
                x => x.Files["core.dll"] = CoreSha.Replace('a', 'c'), x => x.Files["extra.exe"] = CoreSha, x => x.Files.Remove("core.dll") })
            {
                var changed = UpdateManifest.FromJson(json);
                change(changed);
                Assert.False(ManifestSignature.VerifyFiles(changed, KeyXml));
            }
        }

        [Fact]
        public void VersionsCompareNumericallyAndOnlyDigitsAndSingleDotsAreSafe()
        {
            // Versions compare part by part as numbers, and missing parts count as zero. Leading
            // zeros don't matter, and a 20-digit part, too long for a 64-bit integer, still
            // compares correctly.
            Assert.True(ManifestSignature.CompareVersions("1.10", "1.9") > 0);
            Assert.True(ManifestSignature.CompareVersions("1.9.9", "2") < 0);
            Assert.Equal(0, ManifestSignature.CompareVersions("1.0", "1"));
            Assert.Equal(0, ManifestSignature.CompareVersions("01.2", "1.2"));
            Assert.True(ManifestSignature.CompareVersions("0.0.1", "0") > 0);
            Assert.True(ManifestSignature.CompareVersions("99999999999999999999", "9999999999999999999") > 0);

            Assert.True(ManifestSignature.IsSafeVersion("0"));
            Assert.True(ManifestSignature.IsSafeVersion("1.8.0"));
            // Empty groups, letters, slashes, a sign, a trailing space, null and empty text are
            // all refused.
            foreach (var bad in new[] { null, "", "1..2", ".1", "1.", "1.a", "..", "1/2", "1.2 ", "-1" })
                Assert.False(ManifestSignature.IsSafeVersion(bad));
        }

        [Fact]
        public void ProgramUpdateIsDownloadedVerifiedAndNotOfferedAgainAfterATry()
        {
            using (var server = new TestServer())
            {
                Environment.SetEnvironmentVariable("ZENLALOR_DATALOGGER_UPDATE_URL", server.Root + "latest");
                var setup = Encoding.UTF8.GetBytes("setup 1.8.0");
                var setupName = "ZenlaLor.Visor-Setup-1.8.0.exe";
                server.Put("/" + setupName, setup);
                // The setup's files entry holds its real digest. Its version 1.8.0 is newer than
                // the 1.7.0 that loader_version reports.
                server.Put("/latest", Encoding.UTF8.GetBytes(Manifest(Key, "1.8.0", server.Root + "core.dll", CoreSha, 3,
                    server.Root + setupName,
                    new Dictionary<string, string> { { "core.dll", CoreSha }, { setupName, ManifestSignature.Sha256Hex(setup) } })));

                // CheckOnce downloads the setup into UpdateDir, and the pending text then replaces
                // the update status that AppServices answers.
                AppUpdater.Instance.CheckOnce(KeyXml);
                Assert.Contains("1.8.0", AppUpdater.Instance.PendingText);
                Assert.Equal(AppUpdater.Instance.PendingText, AppServices.Call("update_status", ""));
                var path = AppUpdater.Instance.TakeVerifiedSetup();
                Assert.Equal(Path.Combine(AppUpdater.UpdateDir, setupName), path);
                Assert.Equal(setup, File.ReadAllBytes(path));

                // A setup changed on disk is refused and removed.
                File.WriteAllText(path, "changed");
                // The setup is checked again on disk when taken, so the edited file is deleted and
                // the offer is withdrawn.
                Assert.Null(AppUpdater.Instance.TakeVerifiedSetup());
                Assert.False(File.Exists(path));
                Assert.False(AppUpdater.Instance.HasPending);

                AppUpdater.Instance.CheckOnce(KeyXml);
                path = AppUpdater.Instance.TakeVerifiedSetup();
                Assert.NotNull(path);
                // After MarkTried the version is not offered again, and the update status falls
                // back to Updater's text.
                AppUpdater.Instance.MarkTried(path);
                AppUpdater.Instance.CheckOnce(KeyXml);
                Assert.False(AppUpdater.Instance.HasPending);
                Assert.Null(AppUpdater.Instance.TakeVerifiedSetup());
                Assert.Equal(Updater.Instance.StatusText, AppServices.Call("update_status", ""));
            }
        }

        [Fact]
        public void DecideRefusesWhatIsNotASignedSetupForANewerVersion()
        {
            const string setupName = "ZenlaLor.Visor-Setup-1.8.0.exe";
            // Builds a signed manifest from a chosen version, core url, setup url, files map and
            // key. CoreSha and min_loader 3 stay fixed.
            Func<string, string, string, Dictionary<string, string>, RSA, UpdateManifest> make = (version, url, launcher, files, key) =>
                UpdateManifest.FromJson(Manifest(key, version, url, CoreSha, 3, launcher, files));
            var good = new Dictionary<string, string> { { "core.dll", CoreSha }, { setupName, CoreSha } };
            const string coreUrl = "https://hub.example/core.dll", setupUrl = "https://hub.example/" + setupName;
            string name; bool stale;

            // A newer, signed setup is accepted: Decide returns null and names the setup file.
            Assert.Null(AppUpdater.Decide(make("1.8.0", coreUrl, setupUrl, good, Key), "1.7.0", null, KeyXml, out name, out stale));
            Assert.Equal(setupName, name);

            // Each entry pairs a manifest with part of its refusal text and the expected stale
            // flag. Only the version that is not newer than 1.7.0 counts as stale. The other
            // entries cover a bad version, a foreign key, a core url whose file is not in files,
            // no setup url, a setup for another version, an encoded slash, a setup missing from
            // files and an upper-case hash.
            var refusals = new[]
            {
                Tuple.Create(make("1.8/0", coreUrl, setupUrl, good, Key), "ugyldig version", false),
                Tuple.Create(make("1.8.0", coreUrl, setupUrl, good, new RSACryptoServiceProvider(1024)), "signatur passer ikke", false),
                Tuple.Create(make("1.8.0", "https://hub.example/other.dll", setupUrl, good, Key), "files hører ikke til", false),
                Tuple.Create(make("1.7.0", coreUrl, "https://hub.example/ZenlaLor.Visor-Setup-1.7.0.exe", good, Key), "er den nyeste", true),
                Tuple.Create(make("1.8.0", coreUrl, null, good, Key), "ingen setup", false),
                Tuple.Create(make("1.8.0", coreUrl, "https://hub.example/ZenlaLor.Visor-Setup-1.9.0.exe", good, Key), "er ikke Brinotra Visor 1.8.0", false),
                Tuple.Create(make("1.8.0", coreUrl, "https://hub.example/setup%2F1.8.0.exe", good, Key), "ugyldigt filnavn", false),
                Tuple.Create(make("1.8.0", coreUrl, setupUrl, new Dictionary<string, string> { { "core.dll", CoreSha } }, Key), "står ikke i files", false),
                Tuple.Create(make("1.8.0", coreUrl, setupUrl, new Dictionary<string, string> { { "core.dll", CoreSha }, { setupName, CoreSha.ToUpperInvariant() } }, Key), "sha256 er ugyldig", false),
            };
            foreach (var r in refusals)
            {
                Assert.Contains(r.Item2, AppUpdater.Decide(r.Item1, "1.7.0", null, KeyXml, out name, out stale));
                Assert.Equal(r.Item3, stale);
                Assert.Null(name);
            }

            var filesSigBroken = make("1.8.0", coreUrl, setupUrl, good, Key);
            filesSigBroken.Files[setupName] = CoreSha.Replace('a', 'b');
            // Editing the files map after signing is refused with a message naming files_sig.
            Assert.Contains("files_sig", AppUpdater.Decide(filesSigBroken, "1.7.0", null, KeyXml, out name, out stale));
            // A version already listed as failed is refused and counts as stale.
            Assert.Contains("fejlede tidligere", AppUpdater.Decide(make("1.8.0", coreUrl, setupUrl, good, Key), "1.7.0", new[] { "1.8.0" }, KeyXml, out name, out stale));
            Assert.True(stale);
        }
    }
}
