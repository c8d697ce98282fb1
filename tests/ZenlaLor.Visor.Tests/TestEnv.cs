using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using ZenlaLor.Datalogger;
using ZenlaLor.Datalogger.Shared;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaLor.Visor.Tests
{
    // Every test class derives from this, so the data folder is set before CoreHost is touched.
    public abstract class TestEnv
    {
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "visor-tests");

        // The runtime may set up CoreHost's statics as soon as a method that names it is compiled,
        // so only Prepare, called after this, names it.
        static TestEnv()
        {
            // One folder, emptied by each run.
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("ZENLALOR_DATALOGGER_DATA_DIR", DataDir);
        }

        protected TestEnv() { Prepare(); }

        // Each test starts without cores, state or downloaded setups.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Prepare()
        {
            Assert.Equal(DataDir, CoreHost.DataDir);
            CoreHost.TryClearAfterMs = Timeout.Infinite;
            foreach (var dir in new[] { "app-core", "app-update" })
                if (Directory.Exists(Path.Combine(DataDir, dir))) Directory.Delete(Path.Combine(DataDir, dir), true);
        }

        public static string Manifest(RSA key, string version, string url, string sha256, int minLoader,
                                      string launcherUrl, Dictionary<string, string> files)
        {
            var fo = new Dictionary<string, object>();
            foreach (var f in files) fo[f.Key] = f.Value;
            var o = new Dictionary<string, object> { { "version", version }, { "url", url }, { "sha256", sha256 },
                { "min_loader", (long)minLoader }, { "launcher_url", launcherUrl }, { "files", fo } };
            // Signed as the program reads it back.
            var m = UpdateManifest.FromJson(MiniJson.Serialize(o));
            o["sig"] = Sign(key, ManifestSignature.SignedText(m));
            o["files_sig"] = Sign(key, ManifestSignature.SignedFilesText(m));
            return MiniJson.Serialize(o);
        }

        static string Sign(RSA key, string text)
        {
            return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    // Answers GET requests on 127.0.0.1 from a table of paths; anything else is a 404.
    public sealed class TestServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        public readonly string Root;

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); } catch (Exception) { return; }
                byte[] body;
                lock (_files) _files.TryGetValue(c.Request.Url.AbsolutePath, out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        public void Put(string path, byte[] body) { lock (_files) _files[path] = body; }

        public void Dispose() { _listener.Close(); }
    }
}
