// Stand-in for the shard's web servers, which cannot be had here. It serves on 127.0.0.1 what the
// launcher downloads: the component manifest (ClassicUO, Razor and compatibility zips), the patch
// notes page and the packaged Ultima Online data. Every file is made at its start from the
// stand-in client and placeholder files, and every size and SHA-256 is computed from them.
// Usage: ShardHost [port] [componentVersion] [launcherVersion] [launcherRequired]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public sealed class ShardHost : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public string Root { get; private set; }
        public string BaseUrl { get; private set; }

        public ShardHost(string root, int port, string componentVersion, string launcherVersion, bool launcherRequired)
        {
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            string here = AppDomain.CurrentDomain.BaseDirectory;

            var packages = new List<object>();
            foreach (var package in new[] { Tuple.Create("classicuo", "ClassicUO.exe", File.ReadAllBytes(Path.Combine(here, "ClassicUO.exe"))),
                Tuple.Create("razor", "Razor.dll", Placeholder("Razor.dll")), Tuple.Create("compat", "Cliloc.enu", Placeholder("Cliloc.enu")) })
            {
                string zip = WriteZip("launcher/" + package.Item1 + ".zip", new Dictionary<string, byte[]> { { package.Item2, package.Item3 } });
                packages.Add(new { name = package.Item1, url = BaseUrl + "launcher/" + package.Item1 + ".zip", sha256 = Sha256(File.ReadAllBytes(zip)) });
            }
            string launcherFile = "launcher/TeldeVik-" + launcherVersion + ".txt";
            Write(launcherFile, Encoding.UTF8.GetBytes("Stand-in for the download of launcher " + launcherVersion + ".\n"));
            Write("launcher/manifest.json", Encoding.UTF8.GetBytes(json.Serialize(new { version = componentVersion, packages,
                launcher = new { version = launcherVersion, url = BaseUrl + launcherFile, required = launcherRequired } })));
            Write("notes/index.html", File.ReadAllBytes(Path.Combine(here, "patch-notes.html")));

            // Two packages of placeholder files; the second holds a nested folder.
            var parts = new[] {
                new Dictionary<string, byte[]> { { "client.exe", Placeholder("client.exe") }, { "tiledata.mul", Placeholder("tiledata.mul") }, { "art.mul", Placeholder("art.mul") } },
                new Dictionary<string, byte[]> { { "Cliloc.enu", Placeholder("Cliloc.enu") }, { "Music/Digital/Intro.mp3", Placeholder("Intro.mp3") } } };
            var assets = new List<object>();
            var inventory = new List<object>();
            long expanded = 0, download = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string fileName = "uo-part" + (i + 1) + ".zip";
                string zip = WriteZip("uo/" + fileName, parts[i]);
                long bytes = new FileInfo(zip).Length, partExpanded = parts[i].Values.Sum(v => (long)v.Length);
                assets.Add(new { name = "Ultima Online " + (i + 1), fileName, url = BaseUrl + "uo/" + fileName, sha256 = Sha256(File.ReadAllBytes(zip)), bytes, expandedBytes = partExpanded, fileCount = parts[i].Count });
                foreach (KeyValuePair<string, byte[]> file in parts[i]) inventory.Add(new { relativePath = file.Key, package = fileName, bytes = (long)file.Value.Length, sha256 = Sha256(file.Value) });
                expanded += partExpanded; download += bytes;
            }
            byte[] inventoryText = Encoding.UTF8.GetBytes(json.Serialize(inventory));
            Write("uo/uo-inventory.json", inventoryText);
            Write("uo/uo-manifest.json", Encoding.UTF8.GetBytes(json.Serialize(new { schemaVersion = 1, version = "1.0.1", sanitizedFileCount = inventory.Count,
                expandedBytes = expanded, downloadBytes = download, inventory = new { fileName = "uo-inventory.json", sha256 = Sha256(inventoryText) },
                essentialFiles = new[] { "client.exe", "tiledata.mul", "art.mul", "Cliloc.enu" }, packages = assets })));

            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static byte[] Placeholder(string name) { return Encoding.ASCII.GetBytes("placeholder " + name + "\n"); }
        static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        string Write(string relative, byte[] data)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        string WriteZip(string relative, Dictionary<string, byte[]> files)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, byte[]> file in files)
                    using (Stream entry = zip.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
            return path;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        // Files under Root, "index.html" for a folder, and "Range: bytes=N-" for a resumed download.
        void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                // Mono's listener can drop a kept-alive connection just as the launcher reuses it
                // (ReceiveFailure), so each answer closes its connection.
                response.KeepAlive = false;
                string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                if (relative.Length == 0 || relative.EndsWith("/")) relative += "index.html";
                string path = Path.GetFullPath(Path.Combine(Root, relative));
                if (!path.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(path)) { response.StatusCode = 404; return; }
                byte[] data = File.ReadAllBytes(path);
                int from = 0;
                Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
                // Only the open-ended form "bytes=N-" is honoured here. Any other Range form, or a
                // start at or past the end of the file, gets the whole file with status 200. A
                // server following the HTTP range rules could instead answer a start past the end
                // with 416 or serve "bytes=N-M" slices.
                if (range.Success && long.Parse(range.Groups[1].Value) < data.Length)
                {
                    from = int.Parse(range.Groups[1].Value);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                }
                response.ContentType = path.EndsWith(".html") ? "text/html; charset=utf-8" : path.EndsWith(".json") ? "application/json" : "application/octet-stream";
                response.ContentLength64 = data.Length - from;
                try { response.OutputStream.Write(data, from, data.Length - from); } catch (HttpListenerException) { }
            }
        }

        public void Dispose() { listener.Close(); }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var host = new ShardHost(Path.Combine(Path.GetTempPath(), "shard-host-" + port), port, args.Length > 1 ? args[1] : "1.0.0",
                args.Length > 2 ? args[2] : "1.0.0", args.Length > 3 && bool.Parse(args[3]));
            Console.WriteLine("Stand-in shard host on " + host.BaseUrl + ", serving " + host.Root);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
