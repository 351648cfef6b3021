/*
 * Collects crash and launch diagnostics for a game started by this launcher and posts each as a
 * flat JSON string map to one HTTP endpoint. Launch sends an inventory of graphics-hook files
 * before play. LauncherCrash records the launcher's own failure to a local text file and to the
 * endpoint. AfterExit waits, looks for a dump, WER or SAMP report written since start, and sends a
 * detailed report only when one exists or the exit code is nonzero. Helpers read file tails, pick
 * the newest artifact, and pull the exception code, module and nearby module addresses out of a
 * minidump; DxFix separately extracts missing DirectX DLLs from bundled cabinets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Dalberex
{
    public static class CrashReport
    {
        /// <summary>
        /// All three report paths serialize a Dictionary&lt;string,string&gt; to JSON and POST it
        /// here, ignoring the response body and status.
        /// </summary>
        const string Url = "https://crash-reports.example/api/crash";
        /// <summary>
        /// Sequential layout so GlobalMemoryStatusEx can fill it in place; len must hold the
        /// structure size (two uints plus seven ulongs = 8 + 56 = 64 bytes) before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMSTAT
        {
            public uint len = 64;
            public uint load;
            public ulong total, avail, tpage, apage, tvirt, avirt, aext;
        }
        [DllImport("kernel32")]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMSTAT m);
        // до начала игры: какие сторонние компоненты стоят (ASI, d3d, ENB, ReShade)
        public static async Task Launch(string gameDir, string nick, string version, string gfx)
        {
            // Every failure, from the directory scan to the network post, is swallowed so
            // launching never depends on this report.
            try
            {
                StringBuilder inv = new StringBuilder();
                // Only top-level files are scanned, and names are lowercased so "D3D9.DLL" matches
                // the same tests.
                foreach (string f in Directory.GetFiles(gameDir))
                {
                    string ln = Path.GetFileName(f).ToLowerInvariant();
                    if (ln.EndsWith(".asi") || ln.StartsWith("d3d") || ln.StartsWith("enb") || ln.StartsWith("reshade"))
                    {
                        long len = new FileInfo(f).Length;
                        string tag = "";
                        if (ln == "d3d9.dll" || ln.EndsWith(".asi"))
                        {
                            // The whole file is decoded as ASCII just to search for marker text;
                            // ENB wins when both markers appear, and an unreadable file simply
                            // gets no tag.
                            try { string s = Encoding.ASCII.GetString(File.ReadAllBytes(f)); if (s.Contains("ENBSeries")) tag = " ENB"; else if (s.Contains("ReShade")) tag = " ReShade"; }
                            catch { }
                        }
                        // Each hit becomes one line such as "d3d9.dll 524288 ENB", or the name and
                        // size alone when untagged.
                        inv.Append(Path.GetFileName(f)).Append(' ').Append(len).Append(tag).AppendLine();
                    }
                }
                foreach (string d in new string[] { "enbseries", "scripts", Path.Combine("dryveplus", "reshade") })
                    if (Directory.Exists(Path.Combine(gameDir, d))) inv.Append("[dir] ").Append(d).AppendLine();
                // Crash-report keys are reused: gfx goes in code, the inventory in log, and exit
                // is LAUNCH instead of a hex exit code.
                var report = new Dictionary<string, string> { { "v", version }, { "nick", nick }, { "exit", "LAUNCH" }, { "code", gfx }, { "log", inv.ToString() }, { "nv", GpuNote } };
                // Last 25 lines of the log, then at most the final 1900 characters of those.
                report["hooks"] = Tail(Path.Combine(gameDir, "deformsync.log"), 25, 1900);
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    await http.PostAsync(Url, new StringContent(new JavaScriptSerializer().Serialize(report), Encoding.UTF8, "application/json"));
            }
            catch { }
        }
        // ошибка самого лаунчера (вне игры): в файл и на сервер
        public static void LauncherCrash(string dataDir, string version, object ex)
        {
            // A null exception is recorded as "?" so the line still carries time and version.
            string info = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + version + Environment.NewLine + (ex == null ? "?" : ex.ToString());
            // The local file is written first and in its own try, so the record survives even when
            // posting fails.
            try { File.AppendAllText(Path.Combine(dataDir, "launcher_crash.txt"), info + Environment.NewLine + Environment.NewLine); } catch { }
            try
            {
                // The log is cut to its first 3500 characters, which keeps the timestamp header
                // and the top of the exception text.
                var d = new Dictionary<string, string>
                {
                    {"v",version},{"nick","launcher"},{"exit","LAUNCHER_CRASH"},
                    {"log", info.Length>3500 ? info.Substring(0,3500) : info},{"nv",GpuNote},
                    {"os", Environment.OSVersion.ToString()},{"dir", AppDomain.CurrentDomain.BaseDirectory.Length.ToString()}
                };
                // Blocks the caller for up to 9 seconds, just past the 8-second client timeout; a
                // faulted task surfaces through Wait and is swallowed.
                using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    h.PostAsync(Url, new StringContent(new JavaScriptSerializer().Serialize(d), Encoding.UTF8, "application/json")).Wait(9000);
            }
            catch { }
        }
        // после выхода из игры: ищем свежий дамп и отчёты WER/SAMP, сообщаем только при признаках сбоя
        public static async Task<bool> AfterExit(string gameDir, int exitCode, DateTime started, string nick, string server, string version)
        {
            try
            {
                await Task.Delay(4000); // доезжает WER-отчёт
                var d = new Dictionary<string, string>();
                string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dmp = Newest(Path.Combine(la, "CrashDumps"), "gta_sa*.dmp", started, false);
                // ReportArchive (обработан) и ReportQueue (в очереди) — оба смотрим
                // и в ProgramData, и в %LocalAppData%
                string program = "";
                string[] pdirs = {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
                // Four folders are searched; program keeps the first non-empty summary in order
                // ProgramData archive, ProgramData queue, local archive, local queue.
                foreach (string pd in pdirs) foreach (string sub in new string[] { "ReportArchive", "ReportQueue" })
                    { string q = Newest(Path.Combine(pd, "Microsoft", "Windows", "WER", sub), "AppCrash_gta_sa*", started, true);
                      if (q != null && program == "") program = WerSummary(Path.Combine(q, "Report.wer")); }
                string sampE = Newest(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "GTA San Andreas User Files", "SAMP"), "crash*.txt", started, false);
                // A clean exit with no dump, WER or SAMP file sends nothing and returns false; a
                // nonzero exit code alone is enough to report.
                if (exitCode == 0 && dmp == null && program == "" && sampE == null) return false;
                d["v"] = version;
                // X8 prints a negative int as its 32-bit pattern, so -1073741819 becomes
                // "0xC0000005".
                d["exit"] = "0x" + exitCode.ToString("X8");
                // Only the last 80 characters of build.txt are kept; a missing or blank file
                // yields "main".
                d["build"] = ReadSmall(Path.Combine(gameDir, "dryveplus", "build.txt"), 80).Trim();
                if (d["build"] == "") d["build"] = "main";
                d["nick"] = nick; d["server"] = server;
                d["when"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                d["uptime"] = ((int)(DateTime.Now - started).TotalSeconds).ToString();
                // A malformed dump only leaves code, addr, module or stack absent; the rest of the
                // report still goes out.
                if (dmp != null) try { ParseDump(dmp, d); } catch { }
                if (program != "") d["wer"] = program;
                // SAMP text is appended under the WER summary on a new line, or stands alone when
                // no summary was found.
                if (sampE != null) d["wer"] = (d.ContainsKey("wer") ? d["wer"] + "\n" : "") + "SAMP: " + ReadSmall(sampE, 2500);
                d["log"] = Tail(Path.Combine(gameDir, "clientside.log"), 120, 11000);
                d["nv"] = GpuNote;
                d["hooks"] = Tail(Path.Combine(gameDir, "Hooks.log"), 8, 600) + "\n--- ModelExtras.log\n" + Tail(Path.Combine(gameDir, "ModelExtras.log"), 20, 1300);
                d["gpu"] = Gpu();
                d["os"] = Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
                // Shifting by 20 turns bytes into MB, e.g. 17179869184 >> 20 = 16384.
                try { MEMSTAT m = new MEMSTAT(); if (GlobalMemoryStatusEx(m)) d["ram"] = (m.total >> 20) + " MB, свободно " + (m.avail >> 20) + " MB"; } catch { }
                string json = new JavaScriptSerializer().Serialize(d);
                if (json.Length > 60000) json = json.Substring(0, 60000);
                // Any JSON of 60000 characters or more is rebuilt with only the last 4000
                // characters of the log.
                if (json.Length >= 60000) { d["log"] = d["log"].Substring(Math.Max(0, d["log"].Length - 4000)); json = new JavaScriptSerializer().Serialize(d); }
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var c = new StringContent(json, Encoding.UTF8, "application/json"))
                    await http.PostAsync(Url, c);
                // True means the post completed, whatever HTTP status came back; any exception on
                // the way gives false.
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns the most recently written entry matching mask in dir, or null; the 5-second
        /// slack accepts items slightly older than start, e.g. start 12:00:00 accepts 11:59:57 but
        /// not 11:59:54.
        /// </summary>
        static string Newest(string dir, string mask, DateTime after, bool dirs)
        {
            try
            {
                if (!Directory.Exists(dir)) return null;
                // WER reports are folders and dumps are files, so the flag picks which enumeration
                // and timestamp call to use.
                var all = (dirs ? (from p in Directory.GetDirectories(dir, mask) select new { p, t = Directory.GetLastWriteTime(p) })
                                : (from p in Directory.GetFiles(dir, mask) select new { p, t = File.GetLastWriteTime(p) })).Where(x => x.t > after.AddSeconds(-5)).OrderByDescending(x => x.t);
                return all.Select(x => x.p).FirstOrDefault();
            }
            catch { return null; }
        }
        /// <summary>
        /// Keeps the end of the file, not the start: a 3000-character file with max 2500 returns
        /// its last 2500 characters.
        /// </summary>
        static string ReadSmall(string f, int max) { try { if (!File.Exists(f)) return ""; string s = File.ReadAllText(f); return s.Length > max ? s.Substring(s.Length - max) : s; } catch { return ""; } }
        static string Tail(string f, int lines, int max)
        {
            try
            {
                if (!File.Exists(f)) return "";
                // ReadWrite sharing lets it open logs another process still holds open for
                // writing.
                using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the final 64 KB are read, so a huge log stays cheap; the first line in
                    // that window may be partial.
                    long start = Math.Max(0, fs.Length - 64 * 1024); fs.Seek(start, SeekOrigin.Begin);
                    byte[] buf = new byte[fs.Length - start]; int n = fs.Read(buf, 0, buf.Length);
                    string all = Encoding.UTF8.GetString(buf, 0, n); string[] L = all.Split('\n');
                    // Lines are split on '\n' only, so any '\r' stays; with 200 lines and lines =
                    // 120, the first 80 are skipped.
                    string s = string.Join("\n", L.Skip(Math.Max(0, L.Length - lines)));
                    return s.Length > max ? s.Substring(s.Length - max) : s;
                }
            }
            catch { return ""; }
        }
        // сигнатура сбоя из Report.wer (строки Sig[..].Value) — читабельная причина
        static string WerSummary(string f)
        {
            try
            {
                if (!File.Exists(f)) return "";
                // Report.wer is read as UTF-16; each "Sig[n].Value=" line keeps the text after its
                // first '=', joined like "WER: a | b". A file with no such lines still returns
                // "WER: ", which AfterExit treats as found.
                var l = from ln in File.ReadAllLines(f, Encoding.Unicode) where ln.StartsWith("Sig[") && ln.Contains(".Value=") select ln.Substring(ln.IndexOf('=') + 1);
                return "WER: " + string.Join(" | ", l);
            }
            catch { return ""; }
        }
        // видеокарты и версии их драйверов из реестра — в отчёт
        static string Gpu()
        {
            try
            {
                List<string> gs = new List<string>();
                using (RegistryKey g = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                    if (g != null) foreach (string k in g.GetSubKeyNames().Where(x => x.Length == 4)) using (RegistryKey d = g.OpenSubKey(k))
                        { string n = d == null ? null : d.GetValue("DriverDesc") as string; string v = d == null ? null : d.GetValue("DriverVersion") as string;
                          if (n != null) gs.Add(n + (v != null ? " (" + v + ")" : "")); }
                return string.Join("; ", gs.Distinct());
            }
            catch { return ""; }
        }
        /// <summary>
        /// Names appended after the hex exception code; unknown codes are reported as hex alone.
        /// </summary>
        static readonly Dictionary<uint, string> Codes = new Dictionary<uint, string>
        {
            {0xC0000005,"ACCESS_VIOLATION"},{0xC00000FD,"STACK_OVERFLOW"},{0xC0000094,"DIVIDE_BY_ZERO"},
            {0xC000001D,"ILLEGAL_INSTRUCTION"},{0xC0000409,"FAIL_FAST"},{0xE06D7363,"CPP_EXCEPTION"},
            {0xC0000374,"HEAP_CORRUPTION"},{0xC0000017,"NO_MEMORY"},{0xC000041D,"CALLBACK_EXCEPTION"}
        };
        /// <summary>
        /// Empty by default and never written in this class; each report copies its current value
        /// into "nv".
        /// </summary>
        public static string GpuNote = "";
        static void ParseDump(string path, Dictionary<string, string> d)
        {
            byte[] b = File.ReadAllBytes(path);
            // Anything shorter than the header or lacking the "MDMP" signature is ignored, adding
            // no keys.
            if (b.Length < 32 || Encoding.ASCII.GetString(b, 0, 4) != "MDMP") return;
            // The header gives the stream count at offset 8 and the directory offset at 12; each
            // 12-byte directory entry holds a type at +0 and a data offset at +8.
            int nStreams = BitConverter.ToInt32(b, 8), dirRva = BitConverter.ToInt32(b, 12);
            var streams = new Dictionary<int, int>();
            for (int i = 0; i < nStreams; i++)
            {
                int type = BitConverter.ToInt32(b, dirRva + i * 12), rva = BitConverter.ToInt32(b, dirRva + i * 12 + 8);
                // When a type repeats, the first entry wins.
                if (!streams.ContainsKey(type)) streams[type] = rva;
            }
            var mods = new List<Tuple<ulong, uint, string>>();
            if (streams.ContainsKey(4))
            {
                int p = streams[4]; int n = BitConverter.ToInt32(b, p);
                for (int i = 0; i < n; i++)
                {
                    // Module records are 108 bytes: base at +0, size at +8, name offset at +20;
                    // the name is a byte-length-prefixed UTF-16 string, stripped to its file name.
                    int o = p + 4 + i * 108;
                    ulong bbase = BitConverter.ToUInt64(b, o);
                    uint size = BitConverter.ToUInt32(b, o + 8);
                    int nameRva = BitConverter.ToInt32(b, o + 20);
                    int nl = BitConverter.ToInt32(b, nameRva);
                    string name = Path.GetFileName(Encoding.Unicode.GetString(b, nameRva + 4, nl));
                    mods.Add(Tuple.Create(bbase, size, name));
                }
            }
            // Linear search over the module ranges, e.g. base 0x400000, size 0x1000000, address
            // 0x4A1234 gives "name+0xA1234"; null when no module holds it.
            Func<ulong, string> resolve = a =>
            {
                foreach (var m in mods) if (a >= m.Item1 && a < m.Item1 + m.Item2) return m.Item3 + "+0x" + (a - m.Item1).ToString("X");
                return null;
            };
            // Without an exception stream no code, address or stack is reported, only nothing
            // beyond the module list being read.
            if (!streams.ContainsKey(6)) return;
            int ep = streams[6];
            uint code = BitConverter.ToUInt32(b, ep + 8);
            ulong addr = BitConverter.ToUInt64(b, ep + 8 + 16);
            string nm; Codes.TryGetValue(code, out nm);
            d["code"] = "0x" + code.ToString("X8") + (nm != null ? " " + nm : "");
            d["addr"] = "0x" + addr.ToString("X8");
            d["module"] = resolve(addr) ?? "(вне модулей)";
            // поток сбоя -> SP; стек не разворачиваем, а ищем адреса модулей в 8 КБ памяти над SP
            int tc = BitConverter.ToInt32(b, ep + 8 + 152 + 4);
            // Reads 32 bits at offset 196 of the thread context as the stack pointer.
            ulong sp = BitConverter.ToUInt32(b, tc + 196);
            if (!streams.ContainsKey(5)) return;
            int mp = streams[5]; int mn = BitConverter.ToInt32(b, mp);
            // Finds the captured memory range containing the stack pointer; without one, no stack
            // key is written.
            for (int i = 0; i < mn; i++)
            {
                ulong rangeBase = BitConverter.ToUInt64(b, mp + 4 + i * 16);
                int size = BitConverter.ToInt32(b, mp + 4 + i * 16 + 8), rva = BitConverter.ToInt32(b, mp + 4 + i * 16 + 12);
                if (sp >= rangeBase && sp < rangeBase + (ulong)size)
                {
                    var f = new List<string>();
                    // Steps 4 bytes from the stack pointer through at most 8192 bytes or the range
                    // end, up to 2048 slots, stopping after 16 distinct module hits.
                    for (int off = (int)(sp - rangeBase); off + 4 <= size && off < (int)(sp - rangeBase) + 8192 && f.Count < 16; off += 4)
                    {
                        string r = resolve(BitConverter.ToUInt32(b, rva + off));
                        if (r != null && !f.Contains(r))
                        {
                            var ln = r.ToLowerInvariant(); // системные модули — мимо
                            if (ln.StartsWith("ntdll") || ln.StartsWith("kernel") || ln.StartsWith("win32u")) continue;
                            f.Add(r);
                        }
                    }
                    // Hits are joined nearest-first, e.g. "a.dll+0x10 < b.dll+0x20"; only the
                    // first matching range is scanned.
                    d["stack"] = string.Join(" < ", f); return;
                }
            }
        }
    }
    // Недостающие DLL DirectX (d3dx9_25.dll и т.д.) распаковываем из cab в папку игры через expand.exe;
    // возвращаем список тех, что так и не появились.
    public static class DxFix
    {
        /// <summary>
        /// Each pair is the DLL expected in the game folder and the cabinet under libs\directx that
        /// holds it.
        /// </summary>
        static readonly string[][] Need = new string[][] { // dll в папку игры, cab
            new[] { "d3dx9_25.dll", "Apr2005_d3dx9_25_x86.cab" },
            new[] { "d3dx9_43.dll", "Jun2010_d3dx9_43_x86.cab" },
            new[] { "d3dcompiler_43.dll", "Jun2010_D3DCompiler_43_x86.cab" },
        };
        public static List<string> Ensure(string game)
        {
            var missing = new List<string>();
            try
            {
                // The cabinets are x86, so the 32-bit system folder is checked: SysWOW64 on 64-bit
                // Windows, System32 otherwise.
                string sys = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System);
                // Trimming the trailing backslash keeps the quoted destination from ending in a
                // backslash right before the closing quote.
                string g = Path.GetFullPath(game).TrimEnd('\\');
                foreach (var need in Need)
                {
                    // A DLL already in the system folder or the game folder needs nothing.
                    if (File.Exists(Path.Combine(sys, need[0])) || File.Exists(Path.Combine(g, need[0]))) continue;
                    string cab = Path.Combine(g, "libs", "directx", need[1]);
                    try
                    {
                        if (File.Exists(cab))
                        {
                            // expand.exe with -F extracts just that DLL from the cabinet into the
                            // game folder; the wait is capped at 60 seconds.
                            using (var p = Process.Start(new ProcessStartInfo
                            {
                                FileName = Path.Combine(Environment.SystemDirectory, "expand.exe"),
                                Arguments = "\"-F:" + need[0] + "\" \"" + cab + "\" \"" + g + "\"",
                                UseShellExecute = false, CreateNoWindow = true
                            })) p.WaitForExit(60000);
                        }
                    }
                    catch { }
                    // Success is judged only by the file now existing, so a missing cabinet,
                    // failed start or timeout all list the DLL.
                    if (!File.Exists(Path.Combine(g, need[0]))) missing.Add(need[0]);
                }
            }
            catch { }
            // Empty when everything is present; an outer failure returns whatever was collected so
            // far.
            return missing;
        }
    }
}
