// Stand-in for the Čerwars update server, which can't be had here. UpdateServer.exe FOLDER VERSION PORT serves on
// 127.0.0.1:PORT the release manifest channel/stable.json of the files under FOLDER as VERSION, and each of their
// 1 MiB chunks, gzipped, as chunks/<hash>.gz; chunks are read from FOLDER when asked for. Anything else is 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

public class UpdateServer : IDisposable {
    public readonly Release Release = new Release { schema = 1 };
    readonly Dictionary<string, Tuple<string, long, int>> chunks = new Dictionary<string, Tuple<string, long, int>>();
    readonly HttpListener listener = new HttpListener();

    public static void Main(string[] args) {
        using (new UpdateServer(args[0], args[1], int.Parse(args[2]))) {
            Console.WriteLine("Serving {0} as version {1} on http://127.0.0.1:{2}/", args[0], args[1], args[2]); Thread.Sleep(Timeout.Infinite);
        }
    }
    public UpdateServer(string folder, string version, int port) {
        folder = Path.GetFullPath(folder); Release.version = version;
        List<Entry> files = new List<Entry>();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
            Entry entry = new Entry { path = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), bytes = new FileInfo(file).Length };
            List<Chunk> list = new List<Chunk>();
            using (SHA256 whole = SHA256.Create()) using (FileStream f = File.OpenRead(file)) {
                for (long offset = 0; offset < entry.bytes; offset += 1048576) {
                    byte[] data = Read(f, offset, (int)Math.Min(1048576, entry.bytes - offset));
                    whole.TransformBlock(data, 0, data.Length, null, 0);
                    Chunk chunk = new Chunk { hash = Hash(data), bytes = data.Length }; list.Add(chunk); chunks[chunk.hash] = Tuple.Create(file, offset, data.Length);
                }
                whole.TransformFinalBlock(new byte[0], 0, 0); entry.sha256 = Hex(whole.Hash);
            }
            entry.chunks = list.ToArray(); files.Add(entry);
        }
        Release.files = files.ToArray();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }
    void Serve() {
        while (true) {
            HttpListenerContext context; try { context = listener.GetContext(); } catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath; byte[] body = null; Tuple<string, long, int> chunk;
            if (path == "/channel/stable.json") using (MemoryStream ms = new MemoryStream()) { new DataContractJsonSerializer(typeof(Release)).WriteObject(ms, Release); body = ms.ToArray(); }
            else if (path.StartsWith("/chunks/") && path.EndsWith(".gz") && chunks.TryGetValue(path.Substring(8, path.Length - 11), out chunk)) body = Gzip(chunk);
            if (body == null) context.Response.StatusCode = 404; else context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
    static byte[] Gzip(Tuple<string, long, int> chunk) {
        byte[] data; using (FileStream f = File.OpenRead(chunk.Item1)) data = Read(f, chunk.Item2, chunk.Item3);
        using (MemoryStream ms = new MemoryStream()) { using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length); return ms.ToArray(); }
    }
    static byte[] Read(FileStream f, long offset, int count) {
        byte[] data = new byte[count]; int n, done = 0; f.Position = offset;
        while (done < count && (n = f.Read(data, done, count - done)) > 0) done += n;
        return data;
    }
    static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
    static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
    public void Dispose() { listener.Close(); }
}
