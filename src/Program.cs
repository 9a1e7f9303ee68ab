/*
 * Installs and updates a game from files published under /vd/ on a server, then starts it. Main
 * reads the server address, builds a small window and, once the window is shown, runs Work on a
 * background thread; every UI change goes back through Ui. Work reads the maintenance status and a
 * signed manifest, may replace the launcher's own executable, and finds the files whose SHA-256
 * differs, using a saved state file to skip rehashing. Download fetches those files into
 * update_tmp over several ranged HTTP connections and can resume. Work then moves them into the
 * game folder, removes files dropped from the manifest, rewrites the state file and launches the
 * game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 게임 런처. 서버의 /vd/ 아래에 올려 둔 파일로부터 게임을 설치/업데이트한다.
//  - 여러 연결로 동시에 받고 (큰 파일은 조각으로 나눠 병렬로 받고), 끝난 조각을 .parts 에 기록해 중단 후 이어받기
//  - 런처 자신도 검증된 버전으로 바로 교체 (실행 중 .exe 는 .new 로 받아 이름 교체)
//  - RSA 서명(매니페스트)으로 가짜 변경을 거부, 받은 파일의 sha256 으로 무결성 검증
//  - 게임이 실행 중이면 덮어쓰기를 막고 대기, 실패 시 가능하면 기존 설치본으로 실행
//  - 확인한 파일의 크기·시각·해시는 로컬 상태 파일(.vd_state)에 기억
// 서버 주소 변경: launcher.txt 의 첫 줄.
namespace VoxelDestroyerLauncher
{
    static class Program
    {
        const string DefaultUrl = "http://updates.example:7780"; // launcher.txt 에서 바꿀 수 있음
        const string PublicKey = "<RSAKeyValue><Modulus>4f5wltCf9y9T3QWd9vfTlTliAdFQDmUxymI+HHWHHNeeArVR3W6XHWG/aVzhNCZ7zQT9Kr7EVGMP26rTzr+mW98EnEeFyldtJc6xFsP8vbCwWxLSimhCq5PbtS+4h3ZXU3gOiV23q0iXqfzsMB9XtEQ7Vw4ZEeiOOxFnsZ9ujkdshYpUdijhAxDPuBUiG/a686YD4gKGBMEbKEzIlVGYAatSa3RFjwPlNBiXrD88wFyoOwzNUt3+LvjcirmA3ty4h0LGH94uaAVmlxYlcodtjxkxp2wO7W/kNjHC3V1TRYC+p6TlQ1pDHBpVQS+z9EJVezEOE6I4jzKKEXXiepJmfw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        const string GameDirName = "game";
        /// <summary>
        /// Files are split into 1 MiB pieces for download; a 2.5 MiB file becomes three pieces, and
        /// the last one is 0.5 MiB.
        /// </summary>
        const long Piece = 1048576;
        const int Workers = 4;       // 큰 파일은 조각으로 나눠 워커들에게 나눠 준다
        const int NoDataMs = 4000;    // 이 시간 데이터가 없으면 그 연결을 끊고 다른 연결로 다시 받음
        const int SlowWindowMs = 6000;   // 느린 연결 판정 창
        const long SlowMinBytes = 65536; // 이 창에서 64KB 미만이면 교체

        /// <summary>
        /// These are set once in Main before the worker thread starts, and are only read after
        /// that, without locking.
        /// </summary>
        static string root, gameDir, tmpDir, baseUrl;
        static Form form; static Label status; static ProgressBar bar;
        /// <summary>
        /// passArgs is forwarded both to a relaunched launcher and to the game; maintenance stays
        /// null unless ReadStatus finds a maintenance notice.
        /// </summary>
        static string[] passArgs; static string maintenance; // 서버 status.txt 의 점검 메시지

        [STAThread]
        static void Main(string[] args)
        {
            passArgs = args;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            root = Path.GetDirectoryName(Application.ExecutablePath);
            gameDir = Path.Combine(root, GameDirName);
            tmpDir = Path.Combine(root, "update_tmp");
            baseUrl = DefaultUrl;
            // Only the first line of launcher.txt is used; any read error, including an empty file
            // where [0] throws, keeps the default address.
            try { var cfg = Path.Combine(root, "launcher.txt"); if (File.Exists(cfg)) { var s = File.ReadAllLines(cfg)[0].Trim(); if (s.Length > 0) baseUrl = s; } } catch { }
            if (!baseUrl.StartsWith("http")) baseUrl = "http://" + baseUrl;
            // Trailing slashes are removed because every request appends a path that starts with
            // "/vd/".
            baseUrl = baseUrl.TrimEnd('/');
            // The ".old" copy left by a previous self-update is removed here; if it cannot be
            // deleted yet, it is retried on the next start.
            try { var old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }

            Application.EnableVisualStyles();
            form = new Form();
            form.Text = "Voxel Destroyer";
            form.ClientSize = new Size(440, 126);
            form.FormBorderStyle = FormBorderStyle.FixedSingle; form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackColor = Color.FromArgb(27, 29, 34);
            try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var title = new Label { Text = "VOXEL DESTROYER", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.White, Bounds = new Rectangle(16,10,400,30) };
            status = new Label { Text = "업데이트 확인 중…", ForeColor = Color.FromArgb(200, 200, 200), Bounds = new Rectangle(16,44,410,36) };
            bar = new ProgressBar { Bounds = new Rectangle(16,88,408,20) };
            form.Controls.Add(title); form.Controls.Add(status); form.Controls.Add(bar);
            // Work starts only after the form is shown, so the window handle exists for Ui's
            // Invoke; as a background thread it does not keep the process alive once the form
            // closes.
            form.Shown += delegate
            {
                var th = new Thread(Work); th.IsBackground = true; th.Start();
            };
            Application.Run(form);
        }

        /// <summary>
        /// Invoke runs the action synchronously on the UI thread; if the handle is missing or the
        /// form is already disposed, the action is silently dropped.
        /// </summary>
        static void Ui(Action a) { try { if (form.IsHandleCreated) form.Invoke(a); } catch { } }
        static void Say(string s) { Ui(delegate { status.Text = s; }); }

        static void Progress(long done, long total)
        {
            // The bar is scaled to 0..1000, so done 3 of total 8 gives 375; a zero total shows 0,
            // and the result is clamped to the range.
            int v = total > 0 ? (int)(done * 1000 / total) : 0;
            Ui(delegate { bar.Maximum = 1000; bar.Value = Math.Max(0, Math.Min(1000, v)); });
        }

        static void Fail(string msg, bool canRunOld)
        {
            string exe = InstalledExe();
            // With a maintenance notice set, AskDuringMaintenance shows it and returns false, so
            // the form closes without launching.
            if (canRunOld && exe != null && maintenance != null) { if (AskDuringMaintenance()) Launch(exe); else Ui(delegate { form.Close(); }); return; }
            // The pause keeps the message readable before Launch starts the installed copy and
            // closes the form.
            if (canRunOld && exe != null) { Say(msg + " — 설치된 버전으로 실행"); Thread.Sleep(1500); Launch(exe); }
            else Ui(delegate { MessageBox.Show(form, msg + "\n\n서버 주소: " + baseUrl, "Voxel Destroyer", MessageBoxButtons.OK, MessageBoxIcon.Warning); form.Close(); });
        }

        // 서버의 status.txt 가 maintenance 로 시작하면 점검 중. 메시지는 2행부터.
        static void ReadStatus()
        {
            // It is reset first, so a failed or non-maintenance fetch leaves no notice behind.
            maintenance = null;
            // "maintenance\nBack soon" yields "Back soon"; a bare "maintenance" gets the default
            // text; any fetch or decode error is treated as no maintenance.
            try { var st = Encoding.UTF8.GetString(Get(baseUrl + "/vd/status.txt")).Replace("\r", ""); if (st.StartsWith("maintenance")) { int k = st.IndexOf('\n'); maintenance = k >= 0 ? st.Substring(k + 1).Trim() : ""; if (maintenance.Length == 0) maintenance = "서버 점검 중입니다. 잠시 뒤 다시 접속해 주세요."; } } catch { }
        }

        // 점검 중: 안내만 보여 주고 게임은 실행하지 않는다.
        static bool AskDuringMaintenance()
        {
            // Because Invoke is synchronous, this call returns only after the user dismisses the
            // box.
            Say("서버 점검 중"); Ui(delegate { MessageBox.Show(form, "지금 서버 점검 중입니다.\n\n" + maintenance + "\n\n점검이 끝나면 다시 런처를 실행해 주세요.", "Voxel Destroyer — 서버 점검 중", MessageBoxButtons.OK, MessageBoxIcon.Information); });
            return false;
        }

        static void Work()
        {
            // The status is read before the manifest so that the Fail paths below already know
            // about maintenance.
            ReadStatus();
            byte[] manifest, sig;
            // The signature arrives as base64 text and is trimmed of surrounding whitespace before
            // it is decoded.
            try { manifest = Get(baseUrl + "/vd/manifest.txt"); sig = Convert.FromBase64String(Encoding.ASCII.GetString(Get(baseUrl + "/vd/manifest.sig")).Trim()); }
            catch (Exception e) { Fail("업데이트 서버에 연결하지 못했다 (" + e.Message + ")", true); return; }
            // The signature is checked over the raw manifest bytes before any parsing, so nothing
            // from an unverified manifest is acted on.
            if (!Verify(manifest, sig)) { Fail("배포 목록 서명이 맞지 않는다 (올리는 중이거나 변조됨). 잠시 뒤 다시 실행할 것", true); return; }

            string version = "?", exe = "VoxelDestroyer.exe";
            Entry launcherEntry = null;
            var files = new List<Entry>();
            // Recognised lines are "version V", "exe NAME", "launcher SHA SIZE" and "file SHA SIZE
            // PATH"; other lines are ignored, and a repeated version, exe or launcher line
            // overwrites the earlier one.
            foreach (var raw in Encoding.UTF8.GetString(manifest).Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("version ")) version = line.Substring(8);
                else if (line.StartsWith("exe ")) exe = line.Substring(4);
                else if (line.StartsWith("launcher "))
                { var p = line.Split(' '); launcherEntry = new Entry { Sha = p[1], Size = long.Parse(p[2]) }; }
                else if (line.StartsWith("file "))
                {
                    // The split limit of 4 keeps spaces inside the path; forward slashes become
                    // Windows separators.
                    var p = line.Split(new[] { ' ' }, 4); string path = p[3].Replace('/', '\\');
                    // Entries with ".." anywhere in them, or with rooted paths, are skipped, so
                    // every installed path stays under gameDir.
                    if (path.Contains("..") || Path.IsPathRooted(path)) continue;
                    files.Add(new Entry { Sha = p[1], Size = long.Parse(p[2]), Path = path });
                }
            }

            // 1) 런처 업데이트: 실행 파일은 잠겨 있으므로 .new 로 받은 뒤 exe를 옆으로 치우고 .new 를 그 자리에, 새(최신) 런처를 인수와 함께 실행, 이 프로세스는 종료
            try
            {
                // HashFile yields lowercase hex compared ordinally, so only a lowercase manifest
                // hash can match the running executable.
                if (launcherEntry != null && HashFile(Application.ExecutablePath) != launcherEntry.Sha)
                {
                    Say("런처 업데이트 중…");
                    string me = Application.ExecutablePath;
                    string newPath = me + ".new";
                    // With the stale .new gone, Download finds no destination and starts with
                    // every piece undone.
                    if (File.Exists(newPath)) File.Delete(newPath);
                    // The progress range is just the launcher's own size, so the bar covers this
                    // one file.
                    Download(launcherEntry.Sha, newPath, launcherEntry.Size, 0, launcherEntry.Size, "런처 업데이트 받는 중…");
                    // A running executable can be renamed but not overwritten, so renaming it
                    // frees the name for the new file; Main deletes the .old copy on the next
                    // start.
                    File.Move(me, me + ".old");
                    File.Move(newPath, me);
                    // The new launcher gets the same arguments and redoes the whole check, so this
                    // process only closes its window and returns.
                    Process.Start(new ProcessStartInfo(me, JoinArgs(passArgs)) { UseShellExecute = false, WorkingDirectory = root });
                    Ui(delegate { form.Close(); });
                    return;
                }
            }
            catch (Exception e)
            {
                // 런처 자신을 교체하지 못했다
                Say("런처 업데이트 실패, 계속 진행 (" + e.Message + ")"); Thread.Sleep(800);
            }

            // 2) 상태 파일에 기록된 크기·시각이 같으면 해시를 다시 계산하지 않고, 바뀌었거나 없는 파일만 추린다
            Say("파일 확인 중…");
            // The keys are "path|length|ticks" and the values are the SHA-256 recorded at the last
            // save.
            var state = LoadState();
            var todo = new List<Entry>(); long todoBytes = 0; int ci = 0;
            foreach (var f in files)
            {
                // While checking, progress counts files, not bytes.
                Progress(++ci, files.Count);
                string dst = Path.Combine(gameDir, f.Path);
                if (File.Exists(dst))
                {
                    var fi = new FileInfo(dst);
                    // A key matches a stored one only if both the size and the UTC write time
                    // equal what the previous run recorded.
                    string key = f.Path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks, sha;
                    if ((state.TryGetValue(key, out sha) && sha == f.Sha) || (fi.Length == f.Size && HashFile(dst) == f.Sha)) continue; // 이미 최신
                }
                todo.Add(f); todoBytes += f.Size;
            }

            // 3) 업데이트 적용. A list that only drops files also counts, so their clean-up below
            // is not skipped while the rewritten state forgets them.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files) keep.Add(f.Path);
            // The set compares case-insensitively, like the state keys, so a path that differs
            // only in letter case still counts as kept.
            if (todo.Count > 0 || state.Keys.Any(k => !keep.Contains(k.Split('|')[0])))
            {
                // Retry re-checks for processes running from gameDir; Cancel closes the launcher
                // without touching files.
                while (GameRunning())
                {
                    bool retry = false;
                    // retry is assigned inside the delegate, and the synchronous Invoke makes it
                    // visible here afterwards.
                    Ui(delegate { retry = MessageBox.Show(form, "게임이 실행 중이라 업데이트할 수 없다. 게임을 끄고 '다시 시도'를 누를 것.", "Voxel Destroyer", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry; });
                    if (!retry) { Ui(delegate { form.Close(); }); return; } // 취소했으면 조용히 종료
                }
                // Temp files are named by hash, so they survive a restart, and identical contents
                // are downloaded only once.
                Directory.CreateDirectory(tmpDir);
                long doneBytes = 0; int n = 0;
                try
                {
                    foreach (var f in todo)
                    {
                        n++;
                        string tmp = Path.Combine(tmpDir, f.Sha);
                        // A complete temp file from an interrupted run is reused without
                        // downloading it again.
                        bool ok = File.Exists(tmp) && new FileInfo(tmp).Length == f.Size && HashFile(tmp) == f.Sha;
                        if (!ok) Download(f.Sha, tmp, f.Size, doneBytes, todoBytes, "업데이트 " + version + " 받는 중… " + n + "/" + todo.Count + " " + Path.GetFileName(f.Path));
                        // The byte counter advances even for reused files, so the bar reaches the
                        // end.
                        doneBytes += f.Size; Progress(doneBytes, todoBytes);
                    }
                }
                catch (Exception e) { Fail("업데이트 파일을 받지 못했다 (" + e.Message + ")", true); return; } // 조각은 보존됨
                Say("설치 중…");
                try
                {
                    foreach (var f in todo)
                    {
                        string dst = Path.Combine(gameDir, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // File.Move and File.Copy do not overwrite, so an existing target is
                        // removed first.
                        if (File.Exists(dst)) File.Delete(dst);
                        string src = Path.Combine(tmpDir, f.Sha);
                        // When several entries share a hash, each of them copies and the temp file
                        // stays until tmpDir is deleted below.
                        if (todo.FindAll(x => x.Sha == f.Sha).Count > 1) File.Copy(src, dst); else File.Move(src, dst); // 같은 내용의 파일이 두 곳이면 복사
                    }
                    // 배포 목록에서 사라진 파일 정리 (상태 파일 적힌 것만, 게임이 쓰는 데이터는 건드리지 않음)
                    // Only paths recorded by the previous run can be deleted, so files the game
                    // created itself are never touched.
                    foreach (var key in state.Keys)
                    {
                        // The path is everything before the first '|', since Windows file names
                        // cannot contain that character.
                        string p = key.Split('|')[0];
                        // Each delete is tried separately; a locked or missing file is skipped.
                        if (!keep.Contains(p)) { try { File.Delete(Path.Combine(gameDir, p)); } catch { } }
                    }
                    // Temp files are removed only after every file is installed; on an earlier
                    // failure they stay for the next run.
                    try { Directory.Delete(tmpDir, true); } catch { }
                }
                catch (Exception e) { Fail("설치하지 못했다 (" + e.Message + "). 게임이 켜져 있으면 끄고 다시 실행할 것", false); return; }
            }
            // State is rewritten on every successful pass, recording the current size and time of
            // each manifest file that exists on disk.
            SaveState(files);

            // 4) 실행. 점검 중이면 안내만 하고 끝낸다.
            string run = Path.Combine(gameDir, exe);
            if (!File.Exists(run)) { Fail("게임 실행 파일이 없다: " + run, false); return; }
            // AskDuringMaintenance returns false, so during maintenance the form closes here after
            // the notice.
            if (maintenance != null) { Progress(1, 1); if (!AskDuringMaintenance()) { Ui(delegate { form.Close(); }); return; } }
            Say(todo.Count > 0 ? "업데이트 완료 (" + version + "). 실행 중…" : "최신 버전 (" + version + "). 실행 중…");
            Progress(1, 1);
            Launch(run);
        }

        static void Launch(string exe)
        {
            // The game runs with the launcher's own arguments and with its folder as the working
            // directory.
            try { Process.Start(new ProcessStartInfo(exe, JoinArgs(passArgs)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }); }
            catch (Exception e) { Ui(delegate { MessageBox.Show(form, "게임을 실행하지 못했다: " + e.Message); }); }
            // The short pause lets the final status show before the window closes.
            Thread.Sleep(600);
            Ui(delegate { form.Close(); });
        }

        static string InstalledExe()
        {
            try
            {
                if (!Directory.Exists(gameDir)) return null;
                // The default name is preferred; otherwise the first other .exe that GetFiles
                // returns is used, apart from the one excluded name.
                string want = Path.Combine(gameDir, "VoxelDestroyer.exe");
                if (File.Exists(want)) return want;
                foreach (var f in Directory.GetFiles(gameDir, "*.exe"))
                    if (!f.EndsWith("UnityCrashHandler64.exe")) return f;
            }
            catch { }
            return null;
        }

        static bool GameRunning()
        {
            try
            {
                // Reading MainModule can throw for processes this one cannot inspect; those are
                // skipped.
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // The separator is appended so that a sibling folder whose name merely
                        // starts with the same text does not match.
                        if (p.MainModule.FileName.StartsWith(gameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        static string JoinArgs(string[] a)
        {
            var sb = new StringBuilder();
            // Arguments containing spaces are wrapped in quotes, so "-a" and "my dir" become: -a
            // "my dir".
            foreach (var s in a) { if (sb.Length > 0) sb.Append(' '); sb.Append(s.Contains(" ") ? "\"" + s + "\"" : s); }
            return sb.ToString();
        }

        /// <summary>
        /// The whole body is buffered in memory; an error status makes GetResponse throw a
        /// WebException, which callers catch.
        /// </summary>
        static byte[] Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 8000; req.ReadWriteTimeout = 15000;
            req.UserAgent = "VoxelDestroyerLauncher";
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream()) using (var ms = new MemoryStream())
            { s.CopyTo(ms); return ms.ToArray(); }
        }

        // 파일을 조각으로 나눠 여러 연결로 병렬 다운로드
        //  - 끝난 조각은 .parts 에 기록해 중단 후 이어받기
        //  - 조각 기록 없이 파일 크기보다 작은 파일만 있으면 앞쪽의 온전한 조각은 받은 것으로 친다
        //  - 데이터가 끊기거나 느린 연결은 끊고, 그 조각의 받은 곳 다음부터 다시 받는다
        //  - 서버가 HTTP Range(206)를 지원하지 않으면 받지 못한다
        static void Download(string sha, string dest, long size, long doneBefore, long total, string label)
        {
            // This is rounding-up division: 2.5 MiB gives 3 pieces, and a zero size still gets one
            // piece.
            int pieces = (int)Math.Max(1, (size + Piece - 1) / Piece);
            string partsPath = dest + ".parts";
            byte[] done = new byte[pieces];
            // Resume records are trusted only if the destination already has full length and the
            // parts file holds exactly one byte per piece.
            if (File.Exists(dest) && new FileInfo(dest).Length == size && File.Exists(partsPath))
            {
                try
                {
                    byte[] prev = File.ReadAllBytes(partsPath);
                    if (prev.Length == pieces) done = prev;
                }
                catch { }
            }
            else if (File.Exists(dest) && new FileInfo(dest).Length < size)
            {
                // A short file counts only its whole leading pieces: 2.5 MiB on disk marks pieces
                // 0 and 1 as done.
                long have = new FileInfo(dest).Length;
                for (int k = 0; k < pieces && (k + 1) * Piece <= have; k++) done[k] = 1;
            }

            // The file is preallocated to full length so workers can write at any offset;
            // OpenOrCreate keeps the bytes already there.
            using (var f = new FileStream(dest, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(size);
            // The starting record is written at once, so an interruption before any piece finishes
            // still leaves a matching parts file.
            File.WriteAllBytes(partsPath, done);
            var todo = new Queue<int>();
            // Bytes already written into each piece by failed attempts are kept here, so a retry
            // asks only for the rest.
            var pieceHave = new long[pieces];
            long haveBytes = 0;
            for (int k = 0; k < pieces; k++) if (done[k] == 0) todo.Enqueue(k); else haveBytes += PieceLen(k, size);

            object gate = new object();
            var sw = Stopwatch.StartNew();
            long lastProgress = 0; int retries = 0, active = 0; Exception fatal = null;
            // Two minutes with no byte from any connection ends the download with an error.
            const long NoProgressMs = 120000;
            var conns = new List<Conn>();

            // Each worker takes a piece, requests its missing range, writes the data at its offset
            // and reports the bytes; a finished piece is marked and saved, while an unfinished one
            // is requeued.
            ThreadStart work = delegate
            {
                var buf = new byte[65536];
                var me = new Conn();
                lock (gate) conns.Add(me);
                // This counts back-to-back attempts that received nothing, and it sets the retry
                // delay.
                int fails = 0; // 연속으로 받은 데이터가 없는 시도
                while (true)
                {
                    int piece;
                    lock (gate)
                    {
                        // A worker leaves when the queue is empty; a piece requeued after a
                        // failure is picked up again by the worker that requeued it, since that
                        // worker loops.
                        if (fatal != null || todo.Count == 0) break;
                        piece = todo.Dequeue(); active++;
                    }
                    long offset, length, got = 0;
                    // Piece 2 with 300000 bytes already held starts at 2*1048576+300000 and asks
                    // for its remaining length.
                    lock (gate) { offset = piece * Piece + pieceHave[piece]; length = PieceLen(piece, size) - pieceHave[piece]; }
                    bool ok = false;
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(baseUrl + "/vd/f/" + sha);
                        req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.KeepAlive = false;
                        req.UserAgent = "VoxelDestroyerLauncher";
                        // The range end is inclusive, hence offset + length - 1.
                        req.AddRange(offset, offset + length - 1);
                        long now0 = sw.ElapsedMilliseconds;
                        // Publishing Req lets the monitor loop abort this attempt; the stall and
                        // speed timers restart from now.
                        lock (gate) { me.Req = req; me.LastData = now0; me.WindowStart = now0; me.WindowBytes = 0; }
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var s = resp.GetResponseStream())
                        using (var f = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            // A non-206 reply is an IOException, so it is retried like any drop;
                            // only the two-minute no-progress limit ends those retries.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) throw new IOException("서버가 조각 받기를 지원하지 않음");
                            f.Position = offset;
                            int r;
                            // Each read is capped at the bytes still missing, so it never writes
                            // past this piece.
                            while (got < length && (r = s.Read(buf, 0, (int)Math.Min(buf.Length, length - got))) > 0)
                            {
                                f.Write(buf, 0, r);
                                got += r;
                                long now = sw.ElapsedMilliseconds;
                                // haveBytes includes partial bytes, so the shown total grows even
                                // before a piece completes.
                                lock (gate) { me.LastData = now; me.WindowBytes += r; haveBytes += r; lastProgress = now; }
                            }
                        }
                        ok = got == length;
                    }
                    catch (Exception ex) { if (!(ex is WebException || ex is IOException || ex is ObjectDisposedException)) lock (gate) fatal = ex; }
                    lock (gate)
                    {
                        me.Req = null; active--;
                        if (ok)
                        {
                            done[piece] = 1; fails = 0;
                            try { File.WriteAllBytes(partsPath, done); }
                            catch { }
                        }
                        else { pieceHave[piece] += got; todo.Enqueue(piece); retries++; if (got == 0) fails++; else fails = 0; }
                    }
                    // The delay is 150 ms per empty attempt in a row, capped at 3 s: one miss
                    // waits 150 ms and twenty or more wait 3000 ms; an attempt that got data waits
                    // 0.
                    if (!ok) Thread.Sleep(Math.Min(3000, 150 * fails));  // 바로 다시 두드리지 않도록 간격을 늘림
                }
                lock (gate) conns.Remove(me);
            };
            var threads = new List<Thread>();
            // No more threads than Workers or queued pieces, and at least one even when nothing is
            // queued, so the loop below ends promptly. The count is taken once, as started workers
            // already take pieces off the queue.
            for (int i = 0, nw = Math.Min(Workers, Math.Max(1, todo.Count)); i < nw; i++) { var t = new Thread(work); t.IsBackground = true; threads.Add(t); t.Start(); }
            // The no-progress clock starts after the workers are launched.
            lastProgress = sw.ElapsedMilliseconds;

            double lastSec = 0, mbPerSec = -1;
            long lastHave = haveBytes;
            while (true)
            {
                // The monitor runs until every worker thread has ended.
                bool any = false; foreach (var t in threads) if (t.IsAlive) { any = true; break; }
                if (!any) break;
                Thread.Sleep(300);
                long now = sw.ElapsedMilliseconds;
                long h; int rr;
                lock (gate)
                {
                    foreach (var c in conns)
                    {
                        if (c.Req == null) continue;
                        // A connection that has sent no byte for over 4 s counts as stalled.
                        bool nd = now - c.LastData > NoDataMs;
                        bool sl = false;
                        // Every 6 s window is judged on its own; under 64 KB in it marks the
                        // connection slow, and the window restarts.
                        if (now - c.WindowStart >= SlowWindowMs) { sl = c.WindowBytes < SlowMinBytes; c.WindowStart = now; c.WindowBytes = 0; }
                        // Abort makes the worker's blocked read throw, which ends that attempt and
                        // requeues the rest of its piece; clearing Req prevents a second abort.
                        if (nd || sl) { try { c.Req.Abort(); } catch { } c.Req = null; }
                    }
                    if (now - lastProgress > NoProgressMs && fatal == null) fatal = new IOException("서버에서 데이터가 오지 않는다 (인터넷 연결 확인)");
                    // Once there is a fatal error, every in-flight request is aborted so the
                    // workers reach their next dequeue and leave.
                    if (fatal != null) foreach (var c in conns) { if (c.Req != null) try { c.Req.Abort(); } catch { } }
                    // These values are copied under the lock and then used for display outside it.
                    h = haveBytes; rr = retries;
                }
                double sec = now / 1000.0;
                // Speed is averaged over at least 1.5 s; mbPerSec stays -1 until the first window, so
                // no speed is shown before then.
                if (sec - lastSec >= 1.5) { mbPerSec = (h - lastHave) / 1048576.0 / (sec - lastSec); lastHave = h; lastSec = sec; }
                Progress(doneBefore + h, total);
                var speed = mbPerSec >= 0 ? string.Format("  {0:0.0} MB/s", mbPerSec) : "";
                var retry = rr > 0 ? string.Format("  · 느린 연결 {0}번 다시 이음", rr) : "";
                Say(string.Format("{0}\n{1:0.0} / {2:0.0} MB  (전체 {3:0.0} / {4:0.0} MB){5}{6}", label, h / 1048576.0, size / 1048576.0, (doneBefore + h) / 1048576.0, total / 1048576.0, speed, retry));
            }
            // Errors are rethrown only after every worker has ended, so no thread is still writing
            // the file.
            if (fatal != null) throw fatal;
            // The parts file is kept, so the next call resumes from the finished pieces.
            for (int k = 0; k < pieces; k++) if (done[k] == 0) throw new IOException("일부 조각을 받지 못함 (다시 실행하면 이어 받는다)");
            // A hash mismatch deletes both the file and its record, so the next attempt starts
            // from scratch.
            if (HashFile(dest) != sha) { try { File.Delete(dest); File.Delete(partsPath); } catch { } throw new IOException("받은 파일이 손상됨 (다시 실행하면 처음부터 받는다)"); }
            try { File.Delete(partsPath); } catch { }
        }

        /// <summary>
        /// There is one per worker; the monitor loop reads and resets these fields under gate.
        /// </summary>
        class Conn { public HttpWebRequest Req; public long LastData, WindowStart, WindowBytes; }

        /// <summary>
        /// This gives the last piece's shorter length: for 2.5 MiB, piece 2 is 0.5 MiB.
        /// </summary>
        static long PieceLen(int k, long size) { return Math.Min(Piece, size - k * Piece); }

        static string HashFile(string path)
        {
            using (var s = File.OpenRead(path)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(s));
        }

        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // The "x2" format gives lowercase hex, which every hash comparison here relies on.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static bool Verify(byte[] data, byte[] sig)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The signature is checked over a SHA-256 digest with the provider's PKCS#1
                    // v1.5 scheme; any exception, such as a bad key or signature, returns false.
                    return rsa.VerifyData(data, SHA256.Create(), sig);
                }
            }
            catch { return false; }
        }

        // 로컬 설치 기록 (경로|크기|시각 → sha256). 크기·시각이 지난 실행과 달라진 파일은 해시를 다시 계산한다.
        static Dictionary<string, string> LoadState()
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = Path.Combine(gameDir, ".vd_state");
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f))
                    {
                        // The last '|' separates the hash, since the key itself contains '|';
                        // lines without one are skipped.
                        int i = line.LastIndexOf('|');
                        if (i > 0) m[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
            return m;
        }

        static void SaveState(List<Entry> files)
        {
            try
            {
                Directory.CreateDirectory(gameDir);
                var sb = new StringBuilder();
                // Each line is "path|length|ticks|sha", taken from the file as it is now, so an
                // unchanged file matches its key on the next run.
                foreach (var f in files) { var fi = new FileInfo(Path.Combine(gameDir, f.Path)); if (fi.Exists) sb.Append(f.Path).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append('|').Append(f.Sha).Append('\n'); }
                // The whole file is replaced, which drops records for paths no longer in the
                // manifest.
                File.WriteAllText(Path.Combine(gameDir, ".vd_state"), sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// The launcher entry leaves Path null; file entries hold a relative path under gameDir.
        /// </summary>
        class Entry { public string Sha; public long Size; public string Path; }
    }
}
