/*
 * Runs the Launcher against an in-process UpdateServer on a free loopback port, with XDG_DATA_HOME
 * and CERWARS_UPDATE_ORIGIN pointed into a fresh temp folder, so installs land under
 * temp/data/Cerwars/install. Each test publishes the release folder, which holds the game
 * executable and a 2.5 MiB random pack, as some version. It then calls Install and checks the
 * installed files, the chunk cache, current.txt and the launcher's counters. Parallel runs are
 * turned off because environment variables are process-wide and every test would overwrite them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateTests : IDisposable {
    readonly string temp = Path.Combine(Path.GetTempPath(), "cerwars-" + Guid.NewGuid().ToString("N")), release, install, origin;
    readonly int port;
    UpdateServer server;

    public UpdateTests() {
        // Binding port 0 lets the OS choose a free port; the listener is stopped again so
        // UpdateServer can bind that port itself.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        origin = "http://127.0.0.1:" + port + "/"; release = Path.Combine(temp, "release"); install = Path.Combine(temp, "data", "Cerwars", "install");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data")); Environment.SetEnvironmentVariable("CERWARS_UPDATE_ORIGIN", origin);
        Directory.CreateDirectory(Path.Combine(release, "data"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cerwars.exe"), Path.Combine(release, "Cerwars.exe"));
        // Seed 7 makes the pack the same on every run. 2621440 bytes split into chunks of 1 MiB, 1
        // MiB and 0.5 MiB.
        byte[] pack = new byte[2621440]; new Random(7).NextBytes(pack); File.WriteAllBytes(Path.Combine(release, "data", "pack.bin"), pack);
    }
    public void Dispose() { if (server != null) server.Dispose(); Directory.Delete(temp, true); }

    /// <summary>
    /// The old server must be closed first because the new one binds the same port. The new one
    /// hashes the release folder as it is at that moment.
    /// </summary>
    void Publish(string version) { if (server != null) server.Dispose(); server = new UpdateServer(release, version, port); }
    /// <summary>
    /// Writing ~b flips all eight bits, so the byte always changes, and only the 1 MiB chunk
    /// holding offset changes with it.
    /// </summary>
    void ChangeByte(long offset) { using (FileStream f = File.Open(Path.Combine(release, "data", "pack.bin"), FileMode.Open)) { f.Position = offset; int b = f.ReadByte(); f.Position = offset; f.WriteByte((byte)~b); } }
    long Served(string relative) { using (WebClient web = new WebClient()) return web.DownloadData(origin + relative).Length; }
    /// <summary>
    /// Reading Handle creates the form's window handle before any Install call.
    /// </summary>
    static Launcher Open() { Launcher launcher = new Launcher(); IntPtr statusNeedsAHandle = launcher.Handle; return launcher; }
    string Current() { return File.ReadAllText(Path.Combine(install, "current.txt")); }

    [Fact] public void InstallsRepairsThenReusesThenDownloadsOnlyTheChangedChunk() {
        Publish("1.0");
        using (Launcher first = Open()) {
            Assert.Equal(Path.Combine(install, "versions", "1.0", "Cerwars.exe"), first.Install());
            foreach (string file in new[] { "Cerwars.exe", "data/pack.bin" }) Assert.Equal(File.ReadAllBytes(Path.Combine(release, file)), File.ReadAllBytes(Path.Combine(install, "versions", "1.0", file)));
            // Four cached chunks means the three pack chunks plus one chunk for the executable.
            // Nothing can be reused on a first install.
            Assert.Equal("1.0", Current()); Assert.Equal(4, Directory.GetFiles(Path.Combine(install, "chunks")).Length); Assert.Equal(0, first.reused);
            File.WriteAllText(Path.Combine(install, "versions", "1.0", "data", "pack.bin"), "damaged");
            // This call only checks that the damaged install still yields the same game path.
            Assert.Equal(Path.Combine(install, "versions", "1.0", "Cerwars.exe"), first.Install());
        }
        using (Launcher again = Open()) {
            Assert.Equal(Path.Combine(install, "versions", "1.0", "Cerwars.exe"), again.Install());
            // A fresh launcher over an intact install downloads exactly as many bytes as the
            // manifest, so no chunks are fetched.
            Assert.Equal(Served("channel/stable.json"), again.fetched);
        }
        // Offset 1048581 lies in the second pack chunk, so version 1.1 differs from 1.0 in that
        // chunk alone.
        ChangeByte(1048576 + 5); Publish("1.1");
        byte[] pack = File.ReadAllBytes(Path.Combine(release, "data", "pack.bin"));
        using (Launcher update = Open()) {
            Assert.Equal(Path.Combine(install, "versions", "1.1", "Cerwars.exe"), update.Install());
            Assert.Equal(pack, File.ReadAllBytes(Path.Combine(install, "versions", "1.1", "data", "pack.bin")));
            Assert.Equal(5, Directory.GetFiles(Path.Combine(install, "chunks")).Length);
            // The reused count is 2621440 − 1048576 = 1572864 pack bytes plus the unchanged
            // executable; the cache grows from four chunks to five.
            Assert.Equal(pack.Length - 1048576 + new FileInfo(Path.Combine(release, "Cerwars.exe")).Length, update.reused);
            Assert.Equal("1.1", Current()); Assert.Equal("1.0", File.ReadAllText(Path.Combine(install, "current.txt.previous")));
        }
    }

    [Fact] public async Task StartedLauncherInstallsStartsTheGameAndExits() {
        Publish("1.0");
        // Runs the built launcher as a separate process under mono and captures its standard
        // output.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CerwarsLauncher.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process launcher = Process.Start(start)) {
            Task<string> output = launcher.StandardOutput.ReadToEndAsync();
            if (!launcher.WaitForExit(60000)) { launcher.Kill(); Assert.Fail("the launcher did not exit"); }
            // The stub game writes to the same captured output, so the read ends only once the
            // game has closed it too.
            Assert.True(await Task.WhenAny(output, Task.Delay(10000)) == output, "the game did not exit");
            // The stub prints its working directory, so this checks that the game was started
            // inside versions/1.0.
            Assert.Contains("Čerwars started in " + Path.Combine(install, "versions", "1.0"), await output);
        }
    }

    [Fact] public void FailedUpdateKeepsThePreviousVersionOnOffer() {
        Publish("1.0");
        using (Launcher launcher = Open()) {
            string previous = launcher.Install();
            // Version 1.1 is hashed after the first change, but the server reads chunks from disk
            // only when they are requested. After the second change the served chunk therefore no
            // longer matches the manifest.
            ChangeByte(10); Publish("1.1"); ChangeByte(20);
            Assert.Equal("Chunk SHA256 mismatch", Assert.Throws<IOException>(() => launcher.Install()).Message);
            server.Dispose(); server = null;
            // With no server listening, the next Install fails at the network step instead.
            Assert.Throws<WebException>(() => launcher.Install());
            Assert.Equal("1.0", Current()); Assert.Equal(previous, launcher.CurrentGame());
        }
    }

    [Theory, InlineData("../Cerwars.exe"), InlineData("/etc/Cerwars.exe"), InlineData("data\\Cerwars.exe"), InlineData("C:Cerwars.exe")]
    public void SafePathRefusesPathsOutsideTheVersion(string relative) {
        Assert.Equal(Path.Combine(temp, "data", "pack.bin"), Launcher.SafePath(temp, "data/pack.bin"));
        // The four cases are a parent step, a rooted path, a backslash and a drive-relative name.
        Assert.Throws<IOException>(() => Launcher.SafePath(temp, relative));
    }

    [Fact] public void RefusesAManifestWithAnotherSchemaWithoutTheGameOrWithAPathTwice() {
        foreach (var broken in new (Action<Release>, string)[] {
            (r => r.schema = 2, "Invalid release manifest"),
            (r => r.files = r.files.Where(f => f.path != "Cerwars.exe").ToArray(), "Missing game executable"),
            (r => r.files = r.files.Concat(r.files.Take(1)).ToArray(), "Invalid file manifest") }) {
            // The server serializes Release on every manifest request, so changing it in place
            // alters what the launcher receives.
            Publish("1.0"); broken.Item1(server.Release);
            using (Launcher launcher = Open()) Assert.Equal(broken.Item2, Assert.Throws<IOException>(() => launcher.Install()).Message);
            // The install folder is kept between iterations, so no rejected manifest may leave a
            // current version behind.
            Assert.False(File.Exists(Path.Combine(install, "current.txt")));
        }
    }
}
