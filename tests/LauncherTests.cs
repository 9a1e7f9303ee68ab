using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using VoxelDestroyerStubs;
using Xunit;

// The jobs run as users run them: the built launcher as a process in an install folder, talking to
// the stand-in server. Where the launcher would show a dialog, Program's methods run in-process
// with no form, so Ui drops the dialog. Program's state is static: the tests of this one class run
// one at a time.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The output folder is &lt;project&gt;/bin/&lt;Config&gt;/net48, so four levels up is the
    /// folder that holds src, stubs and tests, which Built relies on.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// The name of the configuration folder above net48, for example Debug, so the launchers and
    /// stubs are taken from the same configuration as the tests.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
    static readonly string SrcLauncher = Built("src", "VoxelDestroyerLauncher.exe");
    static readonly string KeyedLauncher = Built("stubs/Launcher", "VoxelDestroyerLauncher.exe");
    /// <summary>
    /// Resolved by assembly-qualified name, so the launcher assembly must be loadable from the test
    /// output folder; otherwise P is null and Call, Get and Set all fail.
    /// </summary>
    static readonly Type P = Type.GetType("VoxelDestroyerLauncher.Program, VoxelDestroyerLauncher");
    /// <summary>
    /// The launcher's piece size, as the counts below show: 2 MiB + 5 bytes take 3 requests.
    /// </summary>
    const long MiB = 1048576;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and server.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "vd-" + Guid.NewGuid().ToString("N"));
    readonly string pub, site, install, game;
    readonly List<string> log = new List<string>();
    readonly List<HttpListener> servers = new List<HttpListener>();
    readonly string url;

    public LauncherTests()
    {
        pub = Path.Combine(dir, "pub"); site = Path.Combine(dir, "site"); install = Path.Combine(dir, "install"); game = Path.Combine(install, "game");
        // Only pub and game are created here; install exists as game's parent, and Publish creates
        // site.
        Directory.CreateDirectory(pub); Directory.CreateDirectory(game);
        File.Copy(Built("stubs/Game", "VoxelDestroyer.exe"), Path.Combine(pub, "VoxelDestroyer.exe"));
        int port = FreePort();
        // The server answers on pool threads, so log is locked both here and wherever it is read.
        servers.Add(UpdateServer.Serve(site, port, s => { lock (log) log.Add(s); }));
        url = "127.0.0.1:" + port;
    }

    /// <summary>
    /// Closing a listener makes its GetContext throw, which ends that server's loop; a failed
    /// delete is ignored.
    /// </summary>
    public void Dispose() { foreach (var s in servers) s.Close(); try { Directory.Delete(dir, true); } catch { } }

    static string Built(string project, string exe) { return Path.Combine(Root, project, "bin", Config, "net48", exe); }
    /// <summary>
    /// Port 0 lets the system pick a port; the listener is stopped so the HttpListener can take
    /// that port.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    static string Sha(byte[] b) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A fixed seed gives the same bytes for the same length on every call.
    /// </summary>
    static byte[] Random(long n) { var b = new byte[n]; new Random(1).NextBytes(b); return b; }
    /// <summary>
    /// Keeps only downloads from the file store, so manifest and signature requests are not
    /// counted.
    /// </summary>
    string[] Fetched() { lock (log) return log.Where(l => l.Contains("/vd/f/")).ToArray(); }

    // Puts a launcher build in the install folder, the stand-in game beside it when asked.
    void Install(string launcher, bool withGame)
    {
        File.Copy(launcher, Path.Combine(install, "VoxelDestroyerLauncher.exe"));
        File.WriteAllText(Path.Combine(install, "launcher.txt"), url + "\n");
        if (withGame) File.Copy(Path.Combine(pub, "VoxelDestroyer.exe"), Path.Combine(game, "VoxelDestroyer.exe"));
    }

    void Run(params string[] args)
    {
        // Each argument is quoted, so "a b" reaches the launcher and then the game as a single
        // argument.
        var si = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "VoxelDestroyerLauncher.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, WorkingDirectory = install };
        // Lets Mono resolve paths that differ in case or use backslashes.
        si.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(si))
            if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the launcher did not end"); }
    }

    // What the stand-in game recorded: its working folder, then its arguments.
    string[] Record()
    {
        string f = Path.Combine(game, "args.txt");
        // Polls for up to 30 s (150 × 200 ms) because the game may start after the launcher has
        // exited; the extra wait lets it finish writing.
        for (int i = 0; i < 150 && !File.Exists(f); i++) Thread.Sleep(200);
        Thread.Sleep(300);
        return File.ReadAllLines(f);
    }

    /// <summary>
    /// Exceptions thrown inside the launcher arrive wrapped in TargetInvocationException, as the
    /// hash test expects.
    /// </summary>
    static object Call(string name, params object[] a) { return P.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a); }
    static object Get(string field) { return P.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    static void Set(string field, object v) { P.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v); }

    void InProcess()
    {
        // Gives the launcher the same folders and server that the process tests use, and no
        // arguments to pass on.
        Set("root", install); Set("gameDir", game); Set("tmpDir", Path.Combine(install, "update_tmp"));
        Set("baseUrl", "http://" + url); Set("passArgs", new string[0]);
    }

    [Fact]
    public void PublisherBuildReadsSettingRefusesStandInListAndRunsInstalledGame()
    {
        // new.dat appears only in the refused list, so the empty Fetched at the end shows nothing
        // was downloaded.
        File.WriteAllText(Path.Combine(pub, "new.dat"), "only in the refused list");
        UpdateServer.Publish(pub, site, "1", "VoxelDestroyer.exe", null);
        Install(SrcLauncher, true);
        // A trailing slash, to check that the setting still yields the right URLs.
        File.WriteAllText(Path.Combine(install, "launcher.txt"), url + "/\n");
        // The leftover .old file from an earlier self-update must be removed by this run.
        File.WriteAllText(Path.Combine(install, "VoxelDestroyerLauncher.exe.old"), "old");
        Run("a b", "c");
        Assert.Equal(new[] { game, "a b", "c" }, Record());
        Assert.Contains("GET /vd/manifest.sig 200", log);
        Assert.False(File.Exists(Path.Combine(install, "VoxelDestroyerLauncher.exe.old")));
        Assert.Empty(Fetched());
    }

    [Fact]
    public void InstallsGameThenFetchesOnlyWhatChanged()
    {
        Directory.CreateDirectory(Path.Combine(pub, "sub dir"));
        File.WriteAllBytes(Path.Combine(pub, "big.dat"), Random(2 * MiB + 5));
        File.WriteAllText(Path.Combine(pub, "sub dir", "a.txt"), "same");
        File.WriteAllText(Path.Combine(pub, "b.txt"), "same");
        File.WriteAllText(Path.Combine(pub, "old.txt"), "dropped later");
        UpdateServer.Publish(pub, site, "1", "VoxelDestroyer.exe", null);
        Install(KeyedLauncher, false);
        Run("x y", "z");
        Assert.Equal(new[] { game, "x y", "z" }, Record());
        foreach (var f in new[] { "big.dat", "sub dir/a.txt", "b.txt", "old.txt", "VoxelDestroyer.exe" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(pub, f)), File.ReadAllBytes(Path.Combine(game, f)));
        Assert.Equal(6, Fetched().Length); // big.dat in 3 pieces; a.txt and b.txt share one download

        // save.dat is not in any list, and the second run must leave it in place.
        File.WriteAllText(Path.Combine(game, "save.dat"), "made by the game");
        File.WriteAllText(Path.Combine(pub, "b.txt"), "changed");
        File.Delete(Path.Combine(pub, "old.txt"));
        UpdateServer.Publish(pub, site, "2", "VoxelDestroyer.exe", null);
        lock (log) log.Clear();
        // Deleting args.txt makes Record wait for the second run rather than read the first.
        File.Delete(Path.Combine(game, "args.txt"));
        Run();
        Assert.Equal(new[] { game }, Record());
        // "changed" is 7 bytes, so the one request is for bytes 0-6 of its new hash.
        Assert.Equal(new[] { "GET /vd/f/" + Sha(File.ReadAllBytes(Path.Combine(pub, "b.txt"))) + " bytes=0-6 206" }, Fetched());
        Assert.Equal("changed", File.ReadAllText(Path.Combine(game, "b.txt")));
        Assert.False(File.Exists(Path.Combine(game, "old.txt")));
        Assert.True(File.Exists(Path.Combine(game, "save.dat")));
    }

    [Fact]
    public void SelfUpdateReplacesLauncherAndRestartsItWithSameArguments()
    {
        // Listing SrcLauncher as the launcher entry makes the keyed build download it and replace
        // itself.
        UpdateServer.Publish(pub, site, "1", "VoxelDestroyer.exe", SrcLauncher);
        Install(KeyedLauncher, true);
        Run("p q");
        // The new build refuses the stand-in's list and runs the installed game.
        Assert.Equal(new[] { game, "p q" }, Record());
        Assert.Equal(File.ReadAllBytes(SrcLauncher), File.ReadAllBytes(Path.Combine(install, "VoxelDestroyerLauncher.exe")));
        // No .new copy may be left once the swap is done.
        Assert.False(File.Exists(Path.Combine(install, "VoxelDestroyerLauncher.exe.new")));
    }

    [Fact]
    public void MaintenanceShowsMessageAndDoesNotRunGame()
    {
        UpdateServer.Publish(pub, site, "1", "VoxelDestroyer.exe", null);
        Install(SrcLauncher, true);
        InProcess();
        string status = Path.Combine(site, "vd", "status.txt");
        // The first line turns maintenance on and the second line is the message shown.
        File.WriteAllText(status, "maintenance\n22시까지 점검\n");
        Call("Work");
        Assert.Equal("22시까지 점검", Get("maintenance"));
        Thread.Sleep(2500); // longer than the fallback's wait before it starts the game
        Assert.False(File.Exists(Path.Combine(game, "args.txt")));

        // With no message line, the launcher falls back to a built-in text.
        File.WriteAllText(status, "maintenance");
        Call("ReadStatus");
        Assert.StartsWith("서버 점검 중", (string)Get("maintenance"));
        // Only the first line counts: ok clears maintenance even though a later line says
        // maintenance.
        File.WriteAllText(status, "ok\nmaintenance");
        Call("ReadStatus");
        Assert.Null(Get("maintenance"));
    }

    [Fact]
    public void GameRunningSeesOnlyProcessesUnderGameFolder()
    {
        InProcess();
        string game2 = Path.Combine(install, "game2");
        Directory.CreateDirectory(game2);
        // game2's path begins with game's path as a string, so it checks that only processes whose
        // folder is game itself count.
        File.Copy("/bin/sleep", Path.Combine(game, "sleep"));
        File.Copy("/bin/sleep", Path.Combine(game2, "sleep"));
        using (var sibling = Process.Start(Path.Combine(game2, "sleep"), "30"))
        {
            using (var p = Process.Start(Path.Combine(game, "sleep"), "30"))
            {
                Assert.True((bool)Call("GameRunning"));
                p.Kill(); p.WaitForExit();
            }
            Assert.False((bool)Call("GameRunning"));
            sibling.Kill();
        }
    }

    [Fact]
    public void ManifestIgnoresEscapingPathsAndStateSkipsHashing()
    {
        File.WriteAllText(Path.Combine(pub, "data.txt"), "AAAA");
        UpdateServer.Publish(pub, site, "1", "VoxelDestroyer.exe", null);
        byte[] evil = { 1, 2, 3 };
        string sha = Sha(evil), rooted = Path.Combine(dir, "rooted.txt");
        File.WriteAllBytes(Path.Combine(site, "vd", "f", sha), evil);
        // One entry climbs out with .. and one is rooted; both point at a stored blob so only the
        // path can stop them.
        File.AppendAllText(Path.Combine(site, "vd", "manifest.txt"), "file " + sha + " 3 ../evil.txt\nfile " + sha + " 3 " + rooted + "\n");
        // The hand-edited list is signed again, so the keyed launcher accepts it.
        UpdateServer.Sign(site);
        Install(KeyedLauncher, true);
        // The state says the changed data.txt is current, and is believed without hashing.
        string data = Path.Combine(game, "data.txt");
        File.WriteAllText(data, "BBBB");
        // The state line is path|size|write ticks|hash. It gives data.txt's current size and time
        // with the published hash, so BBBB is taken as current.
        File.WriteAllText(Path.Combine(game, ".vd_state"), "data.txt|4|" + new FileInfo(data).LastWriteTimeUtc.Ticks + "|" + Sha(File.ReadAllBytes(Path.Combine(pub, "data.txt"))) + "\n");
        Run();
        Assert.Equal(new[] { game }, Record());
        Assert.Empty(Fetched());
        Assert.Equal("BBBB", File.ReadAllText(data));
        Assert.False(File.Exists(Path.Combine(install, "evil.txt")));
        Assert.False(File.Exists(rooted));
    }

    [Fact]
    public void InstalledExePrefersGameAndNeverTakesCrashHandler()
    {
        InProcess();
        // A crash handler alone yields null; any other exe is taken, and VoxelDestroyer.exe wins
        // over it.
        File.WriteAllText(Path.Combine(game, "UnityCrashHandler64.exe"), "");
        Assert.Null(Call("InstalledExe"));
        File.WriteAllText(Path.Combine(game, "Other.exe"), "");
        Assert.Equal(Path.Combine(game, "Other.exe"), Call("InstalledExe"));
        File.WriteAllText(Path.Combine(game, "VoxelDestroyer.exe"), "");
        Assert.Equal(Path.Combine(game, "VoxelDestroyer.exe"), Call("InstalledExe"));
    }

    // Download from the stand-in server, of a file whose .parts or partial copy is on disk.
    [Fact]
    public void DownloadResumesFromPartsAndWholePiecesOnly()
    {
        InProcess();
        // 2 MiB + 100 bytes make three pieces, the last being 100 bytes.
        byte[] data = Random(2 * MiB + 100);
        string sha = Sha(data), dest = Path.Combine(dir, "f");
        Directory.CreateDirectory(Path.Combine(site, "vd", "f"));
        File.WriteAllBytes(Path.Combine(site, "vd", "f", sha), data);
        var copy = (byte[])data.Clone();
        Array.Clear(copy, (int)MiB, (int)MiB);
        File.WriteAllBytes(dest, copy);
        // The .parts bytes mark pieces 0 and 2 as done, so only the zeroed middle MiB is asked
        // for.
        File.WriteAllBytes(dest + ".parts", new byte[] { 1, 0, 1 });
        Call("Download", sha, dest, (long)data.Length, 0L, (long)data.Length, "");
        Assert.Equal(new[] { "GET /vd/f/" + sha + " bytes=1048576-2097151 206" }, Fetched());
        Assert.False(File.Exists(dest + ".parts"));

        lock (log) log.Clear();
        // A 1.5 MiB copy with no .parts keeps only its whole first piece, so the half piece is
        // fetched again from 1048576. The requests are sorted because their order is not fixed.
        File.WriteAllBytes(dest, data.Take((int)(MiB + MiB / 2)).ToArray());
        Call("Download", sha, dest, (long)data.Length, 0L, (long)data.Length, "");
        Assert.Equal(new[] { "bytes=1048576-2097151", "bytes=2097152-2097251" }, Fetched().Select(l => l.Split(' ')[2]).OrderBy(s => s));
        Assert.Equal(data, File.ReadAllBytes(dest));
    }

    // A server of the test's own: answers any path with Range from data, except that the first
    // request for a piece after the first gets odd(response, start) instead.
    void Own(byte[] data, Action<HttpListenerResponse, long> odd)
    {
        // used is read and set under the log lock, so only one request gets the odd answer.
        int port = FreePort(); bool used = false;
        var l = new HttpListener(); l.Prefixes.Add("http://127.0.0.1:" + port + "/"); l.Start(); servers.Add(l);
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = l.GetContext();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Assumes a bytes=A-B header, as the launcher sends.
                        var r = c.Request.Headers["Range"].Substring(6).Split('-'); long a = long.Parse(r[0]), b = long.Parse(r[1]);
                        bool o; lock (log) { log.Add(a + "-" + b); o = a > 0 && !used; used |= o; }
                        var rs = c.Response;
                        try
                        {
                            if (o) odd(rs, a);
                            else { rs.StatusCode = 206; rs.AddHeader("Content-Range", "bytes " + a + "-" + b + "/" + data.Length); rs.ContentLength64 = b - a + 1; rs.OutputStream.Write(data, (int)a, (int)(b - a + 1)); }
                            rs.Close();
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        Set("baseUrl", "http://127.0.0.1:" + port);
    }

    [Fact]
    public void DownloadRefusesWholeFileAnswerAndDeletesFileWithWrongHash()
    {
        InProcess();
        byte[] data = Random(2 * MiB + 100);
        // The odd answer is a 200 with the whole file where a piece was asked for.
        Own(data, (rs, a) => { rs.StatusCode = 200; rs.ContentLength64 = data.Length; rs.OutputStream.Write(data, 0, data.Length); });
        string dest = Path.Combine(dir, "f");
        Call("Download", Sha(data), dest, (long)data.Length, 0L, (long)data.Length, "");
        Assert.Equal(data, File.ReadAllBytes(dest));
        // Three pieces plus one repeat make 4 requests.
        Assert.Equal(4, log.Count); // the piece answered with 200 was asked for again

        File.Delete(dest);
        // The hash of an empty array cannot match these bytes, so the download fails with an
        // IOException and must leave no file or .parts behind.
        var e = Assert.Throws<TargetInvocationException>(() => Call("Download", Sha(new byte[0]), dest, (long)data.Length, 0L, (long)data.Length, ""));
        Assert.IsType<IOException>(e.InnerException);
        Assert.False(File.Exists(dest) || File.Exists(dest + ".parts"));
    }

    [Fact]
    public void DownloadCutsStalledConnectionAndFinishesPieceFromWhereItStopped()
    {
        InProcess();
        // Exactly 2 MiB make two pieces, and the second is the one that stalls.
        byte[] data = Random(2 * MiB);
        Own(data, (rs, a) =>
        {
            // Sends 100000 bytes of the second piece, then goes silent for 15 s.
            rs.StatusCode = 206; rs.AddHeader("Content-Range", "bytes " + a + "-" + (a + MiB - 1) + "/" + data.Length); rs.ContentLength64 = MiB;
            rs.OutputStream.Write(data, (int)a, 100000); rs.OutputStream.Flush();
            Thread.Sleep(15000);
        });
        string dest = Path.Combine(dir, "f");
        var sw = Stopwatch.StartNew();
        Call("Download", Sha(data), dest, (long)data.Length, 0L, (long)data.Length, "");
        Assert.InRange(sw.ElapsedMilliseconds, 0, 10000); // cut after 4 s with no data, long before the server goes on
        Assert.Equal(data, File.ReadAllBytes(dest));
        // The piece is resumed from byte MiB + 100000, not refetched from its start.
        Assert.Contains(MiB + 100000 + "-" + (2 * MiB - 1), log);
    }
}
