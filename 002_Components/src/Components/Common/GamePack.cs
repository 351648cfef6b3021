/*
 * Brings a game folder in line with a JSON index fetched from a server, falling back to a mirror
 * host and, when offline, to a cached copy of the index. Sync first fetches the index, then checks
 * each local file against the saved state, its size or a full SHA-1. Missing entries are grouped
 * into byte ranges of the pack and downloaded by four workers. RunJob streams each range through
 * RangeReader, which issues HTTP range requests per pack part, and Limited, which bounds each
 * entry. The workers share the ok map, the got byte counter, the fail message and the static
 * UseMirror flag, and ok is saved as pack.json at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Dalberex
{
    /// <summary>
    /// One index entry as Sync and RunJob use it: p is passed to Inside as the relative path, s is
    /// compared with the unpacked length, z == 1 selects deflate, o and c give the entry's offset
    /// and byte count in the concatenated pack, h is compared with lowercase hex SHA-1, and m == 1
    /// lets a present file pass without the size check.
    /// </summary>
    public class PackFile
    {
        public string p = "";
        public long s;
        public int z;
        public long o;
        public long c;
        public string h = "";
        public int m;
    }

    /// <summary>
    /// One downloadable piece of the pack, fetched from the base URL plus n; size bounds the range
    /// requested from that piece.
    /// </summary>
    public class PackPart
    {
        public string n = "";
        public long size;
        public string sha1 = "";
    }

    /// <summary>
    /// Deserialized index; part is the fixed stride that maps a pack offset to parts[offset /
    /// part], and base is appended to the index URL's directory to locate the parts.
    /// </summary>
    public class PackIndex
    {
        public long part;
        public long total;
        public long packed;
        public string build = "";
        public string @base = "";
        public List<PackPart> parts = new List<PackPart>();
        public List<PackFile> files = new List<PackFile>();
    }

    /// <summary>
    /// Saved in dalberex/pack.json; files maps each path already verified to its hash, so a later
    /// run can skip rehashing when the hash still matches the index.
    /// </summary>
    public class PackState
    {
        public string build = "";
        public Dictionary<string, string> files = new Dictionary<string, string>();
    }

    public static class GamePack
    {
        /// <summary>
        /// Number of concurrent download tasks, each holding one HTTP response at a time.
        /// </summary>
        private const int Workers = 4;
        /// <summary>
        /// 48 MiB, that is 50331648 bytes; a job stops growing once the span from its first entry's
        /// offset reaches this.
        /// </summary>
        private const long Chunk = 48L << 20;
        /// <summary>
        /// The default JSON length limit would reject a large index, so it is lifted to the
        /// maximum.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Shared by every call and every worker thread; set after any successful mirror request,
        /// which changes the retry schedules so later attempts prefer the mirror.
        /// </summary>
        public static volatile bool UseMirror;
        /// <summary>
        /// Used by EffectiveMirror whenever the supplied mirror is empty or not https.
        /// </summary>
        public const string HttpsMirror = "https://mirror.example";

        // Полный путь внутри папки игры; null, если путь уводит за её пределы.
        private static string Inside(string dir, string rel)
        {
            // The trailing separator keeps a sibling such as C:\Game2 from passing as inside
            // C:\Game, and the length check rejects a path that resolves to the root itself;
            // leading slashes are trimmed so Path.Combine does not treat rel as rooted.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\').TrimStart('\\')));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
        }

        /// <summary>
        /// Hashes in streaming fashion and opens with FileShare.ReadWrite so a file held open
        /// elsewhere can still be read; the output format matches the index hashes.
        /// </summary>
        private static string Sha1(string file)
        {
            using (SHA1 sha = SHA1.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Bytes to GiB with two decimals, e.g. 1610612736 gives 1.50.
        /// </summary>
        private static string Gb(long b) { return (b / 1073741824.0).ToString("0.00"); }

        /// <summary>
        /// Returns an empty string on success or when packUrl is empty, otherwise a message for the
        /// user; progress runs 0–0.02 while checking and 0.02–1 while downloading, and paths in
        /// skip are neither checked nor downloaded.
        /// </summary>
        public static async Task<string> Sync(string dir, string packUrl, IProgress<Tuple<double, string>> progress, ICollection<string> skip = null, string mirror = null)
        {
            if (string.IsNullOrEmpty(packUrl)) return "";
            var say = new Action<double, string>((f, t) => { if (progress != null) progress.Report(Tuple.Create(f, t)); });
            // The default per-host limit would throttle the workers, so it is raised to at least
            // 16.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);

            // --- что хранится у сервера ---
            PackIndex idx = null;
            bool offline = false;
            string idxCache = Path.Combine(dir, "dalberex", "pack_index.json");
            Exception lastErr = null;
            say(0, "Получаю список файлов игры…");
            mirror = EffectiveMirror(mirror);
            string mirrorPack = MirrorOf(packUrl, mirror);
            bool mirrorTls = mirror != null && mirror.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            for (int attempt = 1; attempt <= 4 && idx == null; attempt++)
            {
                try
                {
                    // Without UseMirror attempt 1 goes to the primary and attempts 2–4 to the
                    // mirror; with UseMirror attempts 1 and 3 use the mirror and 2 and 4 the
                    // primary.
                    bool viaMirror = mirrorPack != null && (UseMirror ? attempt % 2 == 1 : attempt >= 2);
                    // The ticks query parameter makes each request URL unique so caches return a
                    // fresh index.
                    string page = await Task.Run(() => GetString((viaMirror ? mirrorPack : packUrl) + "?t=" + DateTime.UtcNow.Ticks));
                    if (viaMirror && mirrorTls) UseMirror = true;
                    else if (viaMirror)
                    {
                        string want = null;
                        for (int k = 0; k < 3 && want == null; k++)
                        {
                            try
                            {
                                // The checksum always comes from the primary host's directory,
                                // tried up to three times with a one-second pause after each
                                // failure; only a 40-character value is accepted.
                                string sha = (await Task.Run(() => GetString(ShaUrl(packUrl) + "?t=" + DateTime.UtcNow.Ticks))).Trim().ToLowerInvariant();
                                if (sha.Length == 40) want = sha;
                            }
                            catch { await Task.Delay(1000); }
                        }
                        // The page is hashed as UTF-8 after decoding; a missing or different
                        // checksum throws, so the loop moves on to the next attempt.
                        string have = BitConverter.ToString(SHA1.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(page))).Replace("-", "").ToLowerInvariant();
                        if (want == null || want != have) throw new InvalidDataException("список с запасного адреса не прошёл проверку");
                        UseMirror = true;
                    }
                    var parsed = Json.Deserialize<PackIndex>(page);
                    // A parsed but malformed index returns at once, without retrying or using the
                    // cache; part must be positive because RangeReader divides offsets by it.
                    if (parsed == null || parsed.files == null || parsed.parts == null || parsed.part <= 0)
                        return "Список файлов игры на сайте повреждён. Попробуйте позже.";
                    idx = parsed;
                    // The cache is written to a .tmp file and then moved into place; any failure
                    // is ignored because the cache is only read when offline.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(idxCache));
                        File.WriteAllText(idxCache + ".tmp", page, System.Text.Encoding.UTF8);
                        if (File.Exists(idxCache)) File.Delete(idxCache);
                        File.Move(idxCache + ".tmp", idxCache);
                    }
                    catch { }
                }
                catch (Exception e)
                {
                    lastErr = e;
                    // Waits 1.5 s, 3 s and 4.5 s between the four attempts, with no wait after the
                    // last.
                    if (attempt < 4)
                    {
                        say(0, "Сайт DALBEREX отвечает медленно — пробую ещё раз (" + (attempt + 1) + " из 4)…");
                        await Task.Delay(1500 * attempt);
                    }
                }
            }
            // When every attempt failed the cached index is used, and offline marks that only
            // verification, not downloading, can succeed.
            if (idx == null)
            {
                // Интернет пропал — работаем по запомненному списку.
                try { if (File.Exists(idxCache)) { idx = Json.Deserialize<PackIndex>(File.ReadAllText(idxCache, System.Text.Encoding.UTF8)); offline = true; } }
                catch { idx = null; }
                if (idx == null || idx.files == null || idx.parts == null || idx.part <= 0)
                    return "Не удалось получить список файлов игры: " + (lastErr is WebException && ((WebException)lastErr).Status == WebExceptionStatus.Timeout ? "сайт не ответил вовремя" : lastErr != null ? lastErr.Message : "нет связи") + ". Проверьте интернет и нажмите «Играть» ещё раз.";
            }

            string baseUrl = packUrl.Substring(0, packUrl.LastIndexOf('/') + 1) + idx.@base;
            string mirrorBase = MirrorOf(baseUrl, mirror);
            Directory.CreateDirectory(dir);
            string stateFile = Path.Combine(dir, "dalberex", "pack.json");
            PackState state = null;
            // An unreadable state file is treated as absent.
            try { if (File.Exists(stateFile)) state = Json.Deserialize<PackState>(File.ReadAllText(stateFile, System.Text.Encoding.UTF8)); }
            catch { /* без записи всё равно можно продолжить проверкой по размерам */ }
            // A state without a files map is dropped so the lookups below never hit null.
            if (state != null && state.files == null) state = null;

            // --- что уже есть ---
            var need = new List<PackFile>();
            // Case-insensitive map from path to hash, filled by the check and by workers; it
            // becomes the next saved state.
            var ok = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int n = 0, total = idx.files.Count;
            long hashed = 0;
            // Runs on the thread pool; need and n are touched only inside this one task.
            await Task.Run(() =>
            {
                long last = 0;
                foreach (var f in idx.files)
                {
                    n++;
                    // Skipped entries end up in neither ok nor need, so they disappear from the
                    // saved state.
                    if (skip != null && skip.Contains(f.p)) continue;
                    string dst = Inside(dir, f.p);
                    if (dst == null) continue;
                    var fi = new FileInfo(dst);
                    bool good;
                    string known;
                    // Decision order: a missing file is fetched; a state entry is trusted if its
                    // hash equals h and the size equals s (or m == 1); with no state entry, m == 1
                    // trusts any present file; a size mismatch is fetched; only otherwise is the
                    // file fully hashed.
                    if (!fi.Exists)
                        good = false;
                    else if (state != null && state.files.TryGetValue(f.p, out known))
                        good = known == f.h && (f.m == 1 || fi.Length == f.s);
                    else if (f.m == 1)
                        good = true;
                    else if (fi.Length != f.s)
                        good = false;
                    else
                    {
                        good = Sha1(dst) == f.h;
                        hashed += f.s;
                    }
                    if (good) ok[f.p] = f.h;
                    else need.Add(f);
                    // Progress is reported at most about every 300 ms.
                    long now = Environment.TickCount;
                    if (now - last > 300) { last = now; say(0.02 * n / total, "Проверяю файлы игры: " + n + " из " + total); }
                }
            });
            // needBytes is the unpacked size used for the disk check; needPack is the packed byte
            // count that the download progress is measured against.
            long needBytes = need.Sum(f => f.s);
            long needPack = need.Sum(f => f.c);
            // Nothing to fetch: the state is still rewritten so it records this build and the
            // verified hashes.
            if (need.Count == 0)
            {
                SaveState(stateFile, idx.build, ok);
                say(1, "Файлы игры в порядке");
                return "";
            }
            // The cached index can verify files but cannot be used to download them.
            if (offline)
                return "Нет связи с сайтом DALBEREX, а часть файлов игры нужно докачать. Проверьте интернет и нажмите «Играть» ещё раз.";

            // --- место ---
            try
            {
                // Requires needBytes plus 500 MiB of headroom; errors while querying the drive are
                // ignored and the download proceeds.
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                if (di.AvailableFreeSpace < needBytes + 500L * 1024 * 1024)
                    return "На диске " + di.Name + " не хватает места: нужно " + Gb(needBytes + 500L * 1024 * 1024) + " ГБ, свободно " + Gb(di.AvailableFreeSpace) + " ГБ. Укажите папку игры на другом диске.";
            }
            catch { }

            // --- загрузка ---
            need.Sort((a, b) => a.o.CompareTo(b.o));
            // need is sorted by pack offset, and a new job starts when the gap after the previous
            // entry exceeds 2 MiB (2097152 bytes) or the job's span already reaches Chunk; e.g. an
            // entry ending at 1 MiB followed by one at 5 MiB splits. The check precedes the add,
            // so a job may overshoot Chunk by its last entry.
            var queue = new ConcurrentQueue<List<PackFile>>();
            var jobs = new List<PackFile>();
            // Offset of the first entry in the job being built.
            long first = 0;
            foreach (var f in need)
            {
                if (jobs.Count > 0)
                {
                    var tail = jobs[jobs.Count - 1];
                    if (f.o - (tail.o + tail.c) > 2 << 20 || tail.o + tail.c - first >= Chunk)
                    {
                        queue.Enqueue(jobs);
                        jobs = new List<PackFile>();
                    }
                }
                if (jobs.Count == 0) first = f.o;
                jobs.Add(f);
            }
            if (jobs.Count > 0) queue.Enqueue(jobs);
            // got counts packed bytes consumed and is updated with Interlocked; the first error
            // message stored in fail stops workers from taking further jobs.
            long got = 0;
            string fail = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool themeTouched = false;
            using (var stop = new CancellationTokenSource())
            {
                // Every 500 ms reports progress; every 2 s the speed becomes a moving average
                // weighting the latest window 0.4, e.g. 2 MB/s before and 4 MB/s now gives 2.8
                // MB/s. Remaining minutes are ceil(remaining / speed / 60), at least 1.
                var reporter = Task.Run(async () =>
                {
                    long mark = 0; double speed = 0; long t0 = 0;
                    while (!stop.IsCancelled())
                    {
                        await Task.Delay(500).ConfigureAwait(false);
                        long now = Interlocked.Read(ref got), t = sw.ElapsedMilliseconds;
                        if (t - t0 >= 2000)
                        {
                            speed = speed == 0 ? (now - mark) * 1000d / Math.Max(1, t - t0) : speed * 0.6 + 0.4 * (now - mark) * 1000d / Math.Max(1, t - t0);
                            mark = now; t0 = t;
                        }
                        string tail = speed > 1 ? " · осталось ~" + Math.Max(1, (int)Math.Ceiling((needPack - now) / speed / 60.0)) + " мин" : "";
                        say(0.02 + 0.98 * now / Math.Max(1L, needPack), "Скачиваю игру — " + Gb(now) + " из " + Gb(needPack) + " ГБ · " + (speed / 1048576.0).ToString("0.0") + " МБ/с" + tail);
                    }
                });
                Task[] workers = Enumerable.Range(0, Workers).Select(i => Task.Run(() =>
                {
                    List<PackFile> job;
                    while (fail == null && queue.TryDequeue(out job))
                    {
                        int attempt = 1;
                        while (true)
                        {
                            var todo = job.Where(f => !ok.ContainsKey(f.p)).ToList();
                            if (todo.Count == 0) break;
                            long pending = 0;
                            try
                            {
                                // Without UseMirror attempts 2, 4 and 6 use the mirror; with it
                                // every attempt except 3 and 6 does.
                                bool viaMirror = mirrorBase != null && (UseMirror ? attempt % 3 != 0 : attempt % 2 == 0);
                                RunJob(dir, viaMirror ? mirrorBase : baseUrl, idx, todo, ok, ref got, ref pending);
                                if (viaMirror) UseMirror = true;
                                if (todo.Any(f => f.p.StartsWith("uiresources/", StringComparison.OrdinalIgnoreCase))) themeTouched = true;
                                break;
                            }
                            catch (Exception e)
                            {
                                Interlocked.Add(ref got, -pending); // недокачанный файл скачается заново — его байты из счёта убираем
                                // After the sixth failure fail is set; other workers finish their
                                // current job and then stop dequeuing.
                                if (attempt >= 6) { fail = e.Message; break; }
                                Thread.Sleep(1500 * attempt);
                                attempt++;
                            }
                        }
                    }
                })).ToArray();
                await Task.WhenAll(workers);
                // The reporter loops until cancelled, so it is stopped only after all workers end;
                // its exceptions are swallowed.
                stop.Cancel();
                try { await reporter; } catch { }
            }

            // When any uiresources/ entry was downloaded, the matching files under dalberex/orig
            // and the theme.applied marker are deleted.
            if (themeTouched)
            {
                foreach (var f in need.Where(x => x.p.StartsWith("uiresources/", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Inside keeps the derived path within dalberex/orig.
                        string seen = Inside(Path.Combine(dir, "dalberex", "orig"), f.p.Substring("uiresources/".Length));
                        if (seen != null && File.Exists(seen)) File.Delete(seen);
                    }
                    catch { }
                }
                try { File.Delete(Path.Combine(dir, "dalberex", "theme.applied")); } catch { }
            }
            // State is saved even after a failure, so entries already finished are trusted next
            // time and the download picks up where it stopped.
            SaveState(stateFile, idx.build, ok);
            if (fail != null)
                return "Загрузка игры прервалась (" + fail + "). Нажмите ещё раз — продолжится с того же места.";
            say(1, "Игра скачана");
            return "";
        }
        public static string EffectiveMirror(string mirror) { if (string.IsNullOrEmpty(mirror) || !mirror.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return HttpsMirror; return mirror; }

        private static bool IsCancelled(this CancellationTokenSource c) { return c.IsCancellationRequested; }

        // Тот же адрес, только на запасном хосте
        public static string MirrorOf(string url, string mirror)
        {
            if (string.IsNullOrEmpty(mirror) || string.IsNullOrEmpty(url)) return null;
            try
            {
                var u = new Uri(url);
                return mirror.TrimEnd('/') + u.PathAndQuery;
            }
            catch { return null; }
        }

        private static string ShaUrl(string packUrl)
        {
            return packUrl.Substring(0, packUrl.LastIndexOf('/') + 1) + "current.sha1.txt";
        }

        /// <summary>
        /// Snapshots the concurrent map into a plain dictionary, writes a .tmp file and moves it
        /// into place; any error is ignored.
        /// </summary>
        private static void SaveState(string file, string build, ConcurrentDictionary<string, string> ok)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var st = new PackState { build = build, files = ok.ToDictionary(k => k.Key, v => v.Value) };
                File.WriteAllText(file + ".tmp", Json.Serialize(st), System.Text.Encoding.UTF8);
                if (File.Exists(file)) File.Delete(file);
                File.Move(file + ".tmp", file);
            }
            catch { }
        }

        /// <summary>
        /// 25 s to get a response, 30 s per read, gzip or deflate accepted, body decoded as UTF-8.
        /// </summary>
        private static string GetString(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 25000;
            req.ReadWriteTimeout = 30000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>
        /// Streams the pack range from the first entry's offset to the end of the last, with files
        /// in offset order because the reader cannot move back; got grows with packed bytes as the
        /// reader advances, and pending holds the current entry's share so the caller can subtract
        /// it on failure.
        /// </summary>
        private static void RunJob(string dir, string baseUrl, PackIndex idx, List<PackFile> files, ConcurrentDictionary<string, string> ok, ref long got, ref long pending)
        {
            long start = files[0].o, end = files[files.Count - 1].o + files[files.Count - 1].c;
            using (var reader = new RangeReader(baseUrl, idx, start, end))
            {
                var buf = new byte[128 * 1024];
                foreach (var f in files)
                {
                    // Reads through or reopens past any gap before this entry.
                    reader.SkipTo(f.o);
                    string dst = Inside(dir, f.p);
                    // An entry whose path escapes the folder is stepped over without writing.
                    if (dst == null) { reader.SkipTo(f.o + f.c); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    string part = dst + ".part";
                    // from is the reader position already added to got.
                    long from = reader.Position;
                    using (var sha = SHA1.Create())
                    using (var lim = new Limited(reader, f.c))
                    using (Stream src = f.z == 1 ? (Stream)new DeflateStream(lim, CompressionMode.Decompress, true) : lim)
                    using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        int n; long done = 0;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            done += n;
                            // Из файла не должно выйти больше, чем записано в списке
                            if (done > f.s) throw new InvalidDataException("файл " + f.p + " больше ожидаемого");
                            // Adds the packed bytes consumed since the last update, which can
                            // differ from n when the entry is compressed.
                            long now = reader.Position;
                            Interlocked.Add(ref got, now - from); pending += now - from;
                            from = now;
                        }
                        // The decompressor may stop before its c bytes are consumed; draining
                        // leaves the reader exactly at o + c for the next entry.
                        lim.Drain();
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // A size or hash mismatch deletes the .part file and throws, so the worker
                        // retries the remaining entries.
                        if (done != f.s || BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != f.h)
                        {
                            fs.Close(); TryDelete(part);
                            throw new InvalidDataException("файл " + f.p + " скачался с ошибкой");
                        }
                    }
                    Interlocked.Add(ref got, reader.Position - from); pending += reader.Position - from;
                    // Clears attributes such as read-only so the delete below can succeed.
                    try { File.SetAttributes(dst, FileAttributes.Normal); } catch { }
                    try
                    {
                        if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
                    }
                    catch (Exception)
                    {
                        // If the old file cannot be deleted it is renamed aside and then deleted
                        // if possible; if that rename fails, the exception reaches the worker's
                        // retry loop.
                        string old = dst + "." + DateTime.UtcNow.Ticks + ".dryveold";
                        File.Move(dst, old);
                        try { File.Delete(old); } catch { }
                    }
                    File.Move(part, dst);
                    // pending is reset so a later failure in the same job does not subtract bytes
                    // of an entry already in place.
                    ok[f.p] = f.h; pending = 0;
                }
            }
        }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// Forward-only stream over the concatenated parts: pos is the logical pack offset, a
        /// ranged request for the current part is opened lazily, and reading stops at end.
        /// </summary>
        private class RangeReader : Stream
        {
            private readonly string baseUrl;
            private readonly PackIndex idx;
            private readonly long end;
            private long pos;
            private HttpWebResponse resp;
            private Stream body;
            /// <summary>
            /// Logical offset where the current response's data ends.
            /// </summary>
            private long bodyEnd;

            public RangeReader(string baseUrl, PackIndex idx, long start, long end)
            {
                this.baseUrl = baseUrl; this.idx = idx; this.pos = start; this.end = end;
            }

            private void Open()
            {
                CloseResponse();
                // E.g. part 104857600 and pos 250000000 give part 2, starting at 209715200, so the
                // range starts at byte 40284800 of that part.
                int i = (int)(pos / idx.part);
                if (i >= idx.parts.Count) throw new InvalidDataException("в списке игры нет части " + i);
                long partStart = i * idx.part;
                long partEnd = Math.Min(partStart + idx.parts[i].size, end);
                var req = (HttpWebRequest)WebRequest.Create(baseUrl + idx.parts[i].n);
                req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = true;
                // AddRange takes an inclusive last byte, hence the -1.
                req.AddRange(pos - partStart, partEnd - partStart - 1);
                resp = (HttpWebResponse)req.GetResponse();
                body = resp.GetResponseStream();
                // A 200 reply carries the part from its start, so the bytes before pos are read
                // and discarded; any status other than 200 or 206 throws.
                if (resp.StatusCode == HttpStatusCode.OK && pos > partStart)
                    Discard(body, pos - partStart); // сервер не понял диапазона
                else if (resp.StatusCode != HttpStatusCode.PartialContent && resp.StatusCode != HttpStatusCode.OK)
                    throw new IOException("сайт ответил " + (int)resp.StatusCode);
                bodyEnd = partEnd;
            }

            /// <summary>
            /// Reads and drops exactly n bytes and throws if the stream ends first.
            /// </summary>
            private static void Discard(Stream s, long n)
            {
                var b = new byte[64 * 1024];
                while (n > 0)
                {
                    int k = s.Read(b, 0, (int)Math.Min(b.Length, n));
                    if (k <= 0) throw new EndOfStreamException();
                    n -= k;
                }
            }

            /// <summary>
            /// Gaps over 4 MiB (4194304 bytes) close the response so the next Read opens at target;
            /// smaller gaps are read through. Job grouping limits gaps to 2 MiB, so within a job
            /// the same response usually continues.
            /// </summary>
            public void SkipTo(long target)
            {
                if (target < pos) throw new InvalidOperationException("назад в потоке нельзя");
                if (target - pos > 4 << 20) { pos = target; CloseResponse(); return; } // дальше дочитывать не выгоднее
                var b = new byte[64 * 1024];
                while (pos < target)
                    if (Read(b, 0, (int)Math.Min(b.Length, target - pos)) <= 0) throw new EndOfStreamException();
            }

            /// <summary>
            /// Returns 0 only at end; reaching bodyEnd opens the next part, and a zero read before
            /// that is treated as a dropped connection.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (pos >= end) return 0;
                if (body == null || pos >= bodyEnd) Open();
                int n = body.Read(buffer, offset, (int)Math.Min(count, bodyEnd - pos));
                if (n <= 0) throw new EndOfStreamException("связь с сайтом оборвалась");
                pos += n;
                return n;
            }

            /// <summary>
            /// Errors while closing are ignored and both references are cleared, so Read knows to
            /// reopen.
            /// </summary>
            private void CloseResponse()
            {
                try { if (body != null) body.Dispose(); } catch { }
                try { if (resp != null) resp.Close(); } catch { }
                body = null; resp = null;
            }

            protected override void Dispose(bool disposing) { CloseResponse(); base.Dispose(disposing); }
            public override long Position { get { return pos; } set { throw new NotSupportedException(); } }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        // Не даёт распаковщику читать дальше своей части — иначе он
        // захватит начало следующего файла и родит ошибку проверки
        private class Limited : Stream
        {
            /// <summary>
            /// left is the number of bytes this entry may still take; at zero Read reports end of
            /// stream, and a short underlying read throws.
            /// </summary>
            private readonly Stream s; private long left;
            public Limited(Stream s, long n) { this.s = s; this.left = n; }

            public override int Read(byte[] b, int o, int c)
            {
                if (left <= 0) return 0;
                int n = s.Read(b, o, (int)Math.Min(c, left));
                if (n <= 0) throw new EndOfStreamException();
                left -= n; return n;
            }

            /// <summary>
            /// Reads out whatever remains of the entry so the underlying position moves past it.
            /// </summary>
            public void Drain()
            {
                var b = new byte[64 * 1024];
                while (left > 0) Read(b, 0, b.Length);
            }

            protected override void Dispose(bool disposing) { /* базовый поток закрывает RangeReader */ }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }
    }
}
