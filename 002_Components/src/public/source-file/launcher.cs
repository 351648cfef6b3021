/*
 * A WPF launcher for a SA-MP game client. Main installs crash handlers and calls RealMain, which
 * loads settings.json, builds a borderless window from an embedded XAML resource and, once the
 * window has loaded, runs Refresh. Refresh fetches the remote config, queries each server over UDP
 * and may replace the launcher's own exe. Play validates the nickname, refreshes the config
 * without redrawing the server list, and then runs SyncFiles: it closes an old game from the same
 * folder, removes listed paths, syncs a pack and a hashed file manifest, and downloads up to four
 * files at a time. After that, Play prepares the graphics files, UI theme and loading screen,
 * starts the game and waits for it to exit. All state is shared statics (cfg, settings, selected,
 * busy, win/root), so BuildWindow must run before any UI helper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Path = System.IO.Path;

namespace Dalberex
{
    public static class App
    {
        /// <summary>
        /// Refresh compares Version with cfg.latest to decide on a self-update, and Version is
        /// passed to every CrashReport call as well.
        /// </summary>
        public const string Version = "1.4.0";
        public const string AppName = "DALBEREX +";
        public const string ConfigUrl = "https://updates.example/launcherplus/config.json";

        /// <summary>
        /// DataDir holds settings.json, hashcache.json and the cache subfolder written by GetText.
        /// Main creates it before anything tries to write there.
        /// </summary>
        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalberexPlus");
        static readonly string SettingsFile = Path.Combine(DataDir, "settings.json");
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue because JavaScriptSerializer throws on strings
        /// above its default limit, and a large manifest.json could exceed it.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Http serves short text fetches with a 60 s ceiling. DlHttp serves the launcher exe and
        /// game files with a 15 min ceiling, inside which a per-source token or a read watchdog
        /// sets the tighter limit.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        static readonly HttpClient DlHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        /// <summary>
        /// cfg starts as the built-in config so the window can draw servers and news before the
        /// network answers. Refresh replaces it only with a parsed config that has at least one
        /// server.
        /// </summary>
        static Config cfg = DefaultConfig();
        /// <summary>
        /// cfgLoaded becomes true only after a remote config was accepted. Play refuses to launch
        /// without it, since the built-in config carries no inject list.
        /// </summary>
        static bool cfgLoaded;
        static Dictionary<string, object> settings = new Dictionary<string, object>();
        /// <summary>
        /// selected is an index into cfg.servers. It is set by a server card click and reset to 0
        /// by Refresh when a new config has fewer servers.
        /// </summary>
        static int selected = 0;

        // ---------- WinAPI: иконка уже запущенного окна игры под цвета DALBEREX ----------
        [DllImport("user32")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeoutW(IntPtr h, int msg, IntPtr w, string l, uint flags, uint ms, out IntPtr res);
        [DllImport("shell32", CharSet = CharSet.Unicode)] static extern uint ExtractIconExW(string file, int index, out IntPtr large, out IntPtr small, uint n);
        /// <summary>
        /// EnumProc is the callback shape EnumWindows calls once per top-level window; returning
        /// true keeps the enumeration going.
        /// </summary>
        delegate bool EnumProc(IntPtr h, IntPtr l);

        // ---------- WinAPI: ожидание выхода игры ----------
        [DllImport("kernel32", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        /// <summary>
        /// WaitExit uses these calls to wait on the game through its own process handle and read
        /// the exit code.
        /// </summary>
        [DllImport("kernel32")] static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);

        // Конфиг, зашитый в сборку: запасной вариант, если сайт совсем недоступен.
        static Config DefaultConfig() => new Config {
            servers = { new ServerInfo { name = "DALBEREX ONLINE | Сервер 01", host = "203.0.113.10", port = 2897 } },
            news = { "Добро пожаловать в DALBEREX +." }
        };

        /// <summary>
        /// Find returns null, not an exception, when the name is absent or the element has another
        /// type. Callers that dereference the result directly therefore need that element to exist
        /// in ui.xaml, and root must already be set by BuildWindow.
        /// </summary>
        static T Find<T>(string name) where T : class => root.FindName(name) as T;

        // ================================= Точка входа =================================
        [STAThread]
        public static int Main(string[] argv)
        {
            // TLS 1.2 — иначе .NET на старых ОС не сходится с современными сайтами.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The .NET Framework's default per-host limit for desktop apps is 2 connections, which
            // would throttle SyncFiles' four parallel downloads to the same host.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;

            // Crash-report до построения окна: иначе падение при старте лаунчера было бы совсем немым.
            try { Directory.CreateDirectory(DataDir); } catch { }
            // These reports cover exceptions on any thread. UnhandledException cannot stop the
            // process from terminating; it only gets a chance to write the report first.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => CrashReport.LauncherCrash(DataDir, Version, e.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                CrashReport.LauncherCrash(DataDir, Version, e.Exception);
                // After reporting, the task exception is marked observed so the runtime treats it
                // as handled.
                e.SetObserved();
            };
            // Anything thrown synchronously out of RealMain is reported, shown in a message box
            // and turned into exit code 1.
            try { return RealMain(argv); }
            catch (Exception ex)
            {
                CrashReport.LauncherCrash(DataDir, Version, ex);
                MessageBox.Show("Лаунчер не смог запуститься:\n" + ex.Message + "\n\nОтчёт отправлен разработчикам.",
                    "DALBEREX", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        static int RealMain(string[] argv)
        {
            // После самообновления в папке рядом остаётся старый exe — убираем его.
            try
            {
                // Location + ".old" is the exact name SelfUpdate moves the running exe to.
                // Deleting it on the next start completes the swap once the previous process is
                // gone, and a failure (file still locked) just leaves it for a later start.
                string old = Assembly.GetExecutingAssembly().Location + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }

            // Settings must be loaded before BuildWindow, which reads the nick, enb and reshade
            // values from the dictionary.
            LoadSettings();

            var app = new Application();
            // UI-thread exceptions are reported here, but e.Handled is not set, so WPF still
            // treats them as unhandled after the report.
            app.DispatcherUnhandledException += (s, e) => CrashReport.LauncherCrash(DataDir, Version, e.Exception);
            BuildWindow();

            // --shot <png>: режим разработки — отрендерить окно в картинку для вёрстки.
            int si = Array.IndexOf(argv, "--shot");
            // Software rendering is set whenever --shot is present, so RenderTargetBitmap output
            // does not depend on the GPU.
            if (si >= 0) System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // The screenshot path runs only when a file name follows --shot. A trailing --shot
            // with no argument changes the render mode and then starts the launcher normally.
            if (si >= 0 && si + 1 < argv.Length)
            {
                // Sample data: server 0 shows as online with "128 / 500", and any other server has
                // no key, so it shows the grey checking state.
                RenderServers(new Dictionary<int, string> { { 0, "128 / 500" } });
                RenderNews();
                RenderToPng(argv[si + 1]);
                return 0;
            }

            // The first Refresh starts after Loaded, when layout exists, so SetStatus can read the
            // progress track's ActualWidth.
            win.Loaded += async (s, e) => await Refresh();
            app.Run(win);
            return 0;
        }

        // ================================= Окно =================================
        static Window win;
        static FrameworkElement root;

        static void BuildWindow()
        {
            string xaml;
            // Every "DALBEREX ONLINE" in the embedded ui.xaml is replaced with AppName before
            // parsing, so the branding in the markup follows the constant.
            using (var st = typeof(App).Assembly.GetManifestResourceStream("ui.xaml"))
                xaml = new StreamReader(st).ReadToEnd().Replace("DALBEREX ONLINE", AppName);
            // root is the parsed tree. Find, B and FindResource all resolve against it, so it must
            // be set before any Render or SetStatus call does work.
            root = (FrameworkElement)XamlReader.Parse(xaml);

            // The window is borderless and transparent, so dragging, minimizing and closing are
            // wired by hand to the title bar and buttons below.
            win = new Window
            {
                Title = AppName, Width = 1000, Height = 600,
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.CanMinimize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = root
            };
            win.Icon = Res("icon.png");
            Find<System.Windows.Controls.Image>("Logo").Source = Res("logo.png");
            Find<TextBlock>("Ver").Text = Version;

            // DragMove is called only while the left button is actually down, because WPF throws
            // InvalidOperationException if it is called otherwise.
            Find<Grid>("TitleBar").MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };
            Find<System.Windows.Controls.Button>("BtnMin").Click += (s, e) => win.WindowState = WindowState.Minimized;
            Find<System.Windows.Controls.Button>("BtnClose").Click += (s, e) => win.Close();
            Find<System.Windows.Controls.Button>("BtnFolder").Click += (s, e) => PickFolder();

            // Галочка улучшенной графики (ENB). Хранится в settings.json и переживает обновления.
            var cbEnb = root.FindName("CbEnb") as System.Windows.Controls.CheckBox;
            if (cbEnb != null)
            {
                // A missing, non-bool or false "enb" value leaves the box unchecked; only a stored
                // true checks it.
                object o; cbEnb.IsChecked = settings.TryGetValue("enb", out o) && o is bool && (bool)o;
                // Взаимоисключающие сборки: включаем одну — выключаем другую.
                cbEnb.Checked += (s, e) => { settings["enb"] = true; SaveSettings(); var crItem = root.FindName("CbReshade") as System.Windows.Controls.CheckBox; if (crItem != null) crItem.IsChecked = false; };
                cbEnb.Unchecked += (s, e) => { settings["enb"] = false; SaveSettings(); };
            }
            var cb = root.FindName("CbReshade") as System.Windows.Controls.CheckBox;
            if (cb != null)
            {
                object o; cb.IsChecked = settings.TryGetValue("reshade", out o) && o is bool && (bool)o;
                // This mirrors the ENB handler through the captured cbEnb, so checking ReShade
                // clears ENB and saves enb=false through ENB's Unchecked handler.
                cb.Checked += (s, e) => { settings["reshade"] = true; SaveSettings(); if (cbEnb != null) cbEnb.IsChecked = false; };
                cb.Unchecked += (s, e) => { settings["reshade"] = false; SaveSettings(); };
            }

            // The handler only awaits Play. Re-entry from repeated clicks is blocked inside Play
            // by the busy flag and by disabling the button.
            Find<System.Windows.Controls.Button>("BtnPlay").Click += async (s, e) => await Play();

            var nick = Find<System.Windows.Controls.TextBox>("Nick");
            nick.Text = Get("nick", "");
            // Each keystroke writes settings.json with the trimmed text, so the last typed nick
            // survives a restart even if Play is never pressed.
            nick.TextChanged += (s, e) => { settings["nick"] = nick.Text.Trim(); SaveSettings(); };

            // The first render passes no online map, so every server card shows the muted dot and
            // the checking text until Refresh supplies results.
            RenderServers(null);
            RenderNews();
        }

        static System.Windows.Media.Imaging.BitmapImage Res(string name)
        {
            // Res reads an embedded image by resource name. A missing resource yields a null
            // stream and CopyTo throws, which makes the name a hard requirement.
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            using (var st = typeof(App).Assembly.GetManifestResourceStream(name))
            {
                // BitmapImage читает поток позже (при рендере), а поток ресурса короткоживущий —
                // поэтому сначала копируем байты в память.
                var ms = new MemoryStream();
                st.CopyTo(ms); ms.Position = 0;
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
                // Freezing makes the bitmap immutable, so it can be shared and used from any
                // thread.
                bi.Freeze();
            }
            return bi;
        }

        static void RenderToPng(string path)
        {
            // A WPF element can have only one parent, so root is detached from the window before
            // it becomes the Border's child.
            win.Content = null;
            var host = new Border { Background = new SolidColorBrush(Color.FromRgb(32, 36, 44)), Padding = new Thickness(20), Child = root };
            // The 20 px padding on each side makes the rendered canvas 1040×640, which W and H
            // below match.
            host.Measure(new Size(1000 + 40, 600 + 40));
            host.Arrange(new Rect(0, 0, 1000 + 40, 600 + 40));
            host.UpdateLayout();

            // Для скриншота показываем рабочее состояние.
            Find<TextBlock>("Status").Text = "Скачиваю models/gta3.img — 412.6 из 980.0 МБ";
            // A fixed bar width stands in for the progress shown in the sample status text.
            Find<Border>("Bar").Width = 392;
            Find<System.Windows.Controls.TextBox>("Nick").Text = "Ivan_Petrov";
            host.UpdateLayout();

            int W = 1000 + 40, H = 600 + 40;
            // At 96 DPI one device-independent unit maps to one pixel, so the PNG is exactly
            // 1040×640 pixels.
            var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(host);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var f = File.Create(path)) enc.Save(f);
        }

        // ---------- UI ----------
        static Brush B(string key) => (Brush)root.FindResource(key);

        /// <summary>
        /// The online map's key is the server index. A missing key means not yet queried (Muted
        /// dot), an empty string means no reply (Crit dot, "no answer" text), and any other text is
        /// shown as the player count with an Ok dot. Refresh stores "" for a null Query result.
        /// </summary>
        static void RenderServers(Dictionary<int, string> online)
        {
            var host = Find<StackPanel>("Servers"); host.Children.Clear();
            for (int i = 0; i < cfg.servers.Count; i++)
            {
                // idx is copied per iteration because a for-loop variable is shared by all
                // closures. Without the copy, every card's click would see the final value of i.
                int idx = i; var s = cfg.servers[i];
                string on = online != null && online.ContainsKey(i) ? online[i] : null;
                var dot = new Ellipse
                {
                    Width = 9, Height = 9,
                    Fill = on == null ? B("Muted") : (on == "" ? B("Crit") : B("Ok")),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
                };
                var name = new TextBlock { Text = s.name, Foreground = B("Ink"), FontSize = 15, FontWeight = FontWeights.SemiBold,
                    FontFamily = (System.Windows.Media.FontFamily)root.FindResource("Sans"), TextTrimming = TextTrimming.CharacterEllipsis };
                var sub = new TextBlock { Text = on == null ? "проверяю…" : (on == "" ? "не отвечает" : "в сети: " + on),
                    Foreground = B("Ink2"), FontSize = 12.5,
                    FontFamily = (System.Windows.Media.FontFamily)root.FindResource("Mono"), Margin = new Thickness(0, 3, 0, 0) };
                var col = new StackPanel();
                col.Children.Add(name); col.Children.Add(sub);
                var wrap = new DockPanel();
                DockPanel.SetDock(dot, Dock.Left);
                wrap.Children.Add(dot);
                wrap.Children.Add(col);

                var card = new Border
                {
                    CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 12, 16, 12),
                    Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand,
                    Child = wrap,
                    Background = idx == selected ? new SolidColorBrush(Color.FromArgb(0x33, 0x1E, 0x6B, 0xFF)) : B("Glass2"),
                    BorderBrush = idx == selected ? B("Accent") : B("Line"), BorderThickness = new Thickness(1)
                };
                // A click stores the index and redraws the whole list with the same online map, so
                // the statuses already shown survive the redraw.
                card.MouseLeftButtonUp += (a, b) => { selected = idx; RenderServers(online); };
                host.Children.Add(card);
            }
        }

        static void RenderNews()
        {
            // The tagline comes straight from cfg. Only the first four news items are shown; extra
            // entries are ignored and fewer simply leave less text.
            Find<TextBlock>("Tagline").Text = cfg.tagline;
            var host = Find<StackPanel>("News"); host.Children.Clear();
            foreach (var n in cfg.news.Take(4))
                host.Children.Add(new TextBlock { Text = n, Foreground = B("Ink2"), FontSize = 14,
                    FontFamily = (System.Windows.Media.FontFamily)root.FindResource("Sans"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), LineHeight = 20 });
        }

        /// <summary>
        /// A negative progress collapses the bar to 0. Otherwise progress is clamped to [0,1] and
        /// multiplied by the parent track's ActualWidth, so 0.4 on a 980 px track gives 392 px.
        /// Before layout that width is 0 and the bar stays empty.
        /// </summary>
        static void SetStatus(string text, double progress = -1)
        {
            // Before BuildWindow has set root, the call does nothing, so early callers cannot fail
            // here.
            if (root == null) return;
            Find<TextBlock>("Status").Text = text;
            var bar = Find<Border>("Bar");
            var trackW = ((FrameworkElement)bar.Parent);
            bar.Width = progress < 0 ? 0 : Math.Max(0, Math.Min(1, progress)) * trackW.ActualWidth;
        }

        /// <summary>
        /// Get returns the stored value's ToString or the default. A number saved into settings,
        /// such as loadingIndex, therefore comes back as text like "3", and callers parse it
        /// themselves.
        /// </summary>
        static string Get(string k, string def) { object v; return settings.TryGetValue(k, out v) && v != null ? v.ToString() : def; }

        // ---------- Кэш хэшей: путь → размер|время|sha1. Полная сверка гигабайт файлов занимает минуты при каждом запуске. ----------
        static string HashCacheFile => Path.Combine(DataDir, "hashcache.json");
        /// <summary>
        /// The cache loads lazily on first access. A missing or unreadable hashcache.json gives an
        /// empty dictionary, so each file is hashed once and then cached again.
        /// </summary>
        static Dictionary<string, string> hashCache;
        static Dictionary<string, string> HashCache
        {
            get
            {
                if (hashCache == null)
                {
                    try { hashCache = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(HashCacheFile, Encoding.UTF8)); } catch { }
                    if (hashCache == null) hashCache = new Dictionary<string, string>();
                }
                return hashCache;
            }
        }
        /// <summary>
        /// Write failures are ignored because the cache only saves time; losing it just forces a
        /// full rehash next time.
        /// </summary>
        static void SaveHashCache() { try { File.WriteAllText(HashCacheFile, Json.Serialize(HashCache), Encoding.UTF8); } catch { } }

        static void LoadSettings()
        {
            // A null result or any exception keeps the current dictionary, which is empty at
            // startup, so a corrupt settings.json resets everything to defaults.
            try { settings = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile, Encoding.UTF8)) ?? settings; }
            catch { }
        }
        static void SaveSettings()
        {
            try { File.WriteAllText(SettingsFile, Json.Serialize(settings), Encoding.UTF8); } catch { }
        }

        // ================================= Игра =================================
        static string GameDir()
        {
            // With no stored gameDir, the first call picks a drive and persists the path, so every
            // later call returns the same folder even if free space changes.
            string d = Get("gameDir", "");
            if (d != "") return d;
            d = Path.Combine(BestDrive(), "Games", AppName);
            settings["gameDir"] = d;
            SaveSettings();
            return d;
        }

        // Диск с самым большим свободным местом.
        static string BestDrive()
        {
            try
            {
                // Only fixed, ready drives count, ordered by free space. With C: at 20 GB free and
                // D: at 200 GB, the folder becomes D:\Games\DALBEREX +.
                var best = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                    .OrderByDescending(x => x.AvailableFreeSpace).FirstOrDefault();
                if (best != null) return best.RootDirectory.FullName;
            }
            catch { }
            // If no drive qualifies or enumeration throws, the root of the system directory
            // (typically C:\) is used.
            return Path.GetPathRoot(Environment.SystemDirectory);
        }

        static void PickFolder()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите любой файл в папке игры (например, gta_sa.exe)",
                CheckFileExists = true,
                Filter = "Файлы игры|*.exe;*.dll|Все файлы|*.*"
            };
            if (Directory.Exists(GameDir())) dlg.InitialDirectory = GameDir();
            if (dlg.ShowDialog(win) == true)
            {
                // Пользователь указал файл в папке игры — берём её родительский каталог.
                settings["gameDir"] = Path.GetDirectoryName(dlg.FileName);
                SaveSettings();
                SetStatus("Папка игры: " + GameDir());
            }
        }

        // ---------- Самообновление лаунчера ----------
        static async Task<bool> SelfUpdate()
        {
            // The new exe is downloaded to exe + ".new" from one or two sources, checked against
            // cfg.launcherSha1 and swapped in by renames, then the launcher restarts. Returns true
            // only when a restart was issued; every failure ends in false with a status message.
            try
            {
                SetStatus("Обновляю лаунчер до версии " + cfg.latest + "…");
                string me = Assembly.GetExecutingAssembly().Location;
                string tmp = me + ".new", old = me + ".old";
                string mir = GamePack.MirrorOf(cfg.launcherUrl, GamePack.EffectiveMirror(cfg.mirror));
                // With a mirror and UseMirror already set, the mirror is tried first and the
                // direct URL second. With a mirror but no preference, the direct URL comes first.
                // Without a mirror, only the direct URL is tried.
                string[] ord = GamePack.UseMirror && mir != null ? new[] { mir, cfg.launcherUrl } : mir != null ? new[] { cfg.launcherUrl, mir } : new[] { cfg.launcherUrl };
                Exception lastEx = null; bool got = false;
                foreach (var u in ord)
                {
                    try
                    {
                        // Each source gets five minutes in total, including the body copy. The
                        // "?v=" suffix makes the URL differ for each advertised version.
                        using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                        using (var resp = await DlHttp.GetAsync(u + "?v=" + cfg.latest, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (var src = await resp.Content.ReadAsStreamAsync())
                            using (var o = File.Create(tmp)) await src.CopyToAsync(o);
                        }
                        // Новый exe ставим, только если его sha1 совпал с указанным в config.json
                        if (Sha1(tmp) != cfg.launcherSha1.ToLowerInvariant()) throw new InvalidDataException("файл скачался с ошибкой");
                        got = true; break;
                    }
                    catch (Exception e) { lastEx = e; try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                }
                // When every source failed, the last source's exception is rethrown to the outer
                // catch, which shows its message.
                if (!got) throw lastEx ?? new Exception("нет связи");
                // A file under 100000 bytes is discarded and the current launcher keeps running.
                if (new FileInfo(tmp).Length < 100000) { File.Delete(tmp); return false; }

                // Переименование производит сам запущенный exe — дальше его место займёт новый.
                if (File.Exists(old)) File.Delete(old);
                // Windows allows renaming a running exe but not deleting or overwriting it, so the
                // running file moves aside to .old, which RealMain removes on a later start.
                File.Move(me, old);
                File.Move(tmp, me);
                Process.Start(new ProcessStartInfo { FileName = me, UseShellExecute = true });
                // The new process is already started when this instance shuts down. Its attempt to
                // delete .old may fail while this one still holds the file, and RealMain ignores
                // that failure.
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось обновить лаунчер: " + ex.Message);
                return false;
            }
        }

        // Скачать текст с сайта, выдерживая нестабильный канал: несколько попыток, короткий таймаут
        // на попытку и запасной адрес через зеркало (если задано). Последняя копия сохраняется на диск.
        static async Task<string> GetText(string url, string cacheName, int tries = 4)
        {
            // Each cacheName gets one file under DataDir\cache, holding the last successful
            // response for offline fallback.
            var cacheFile = System.IO.Path.Combine(DataDir, "cache", cacheName);
            Exception last = null;
            string mUrl = GamePack.MirrorOf(url, GamePack.EffectiveMirror(cfg == null ? null : cfg.mirror));
            // С запасным адресом пробуем оба, даже если попыток задано меньше.
            if (tries < 3 && mUrl != null) tries = 3;
            for (int attempt = 1; attempt <= tries; attempt++)
            {
                // If the mirror is already preferred, odd attempts use it (1 and 3 mirror, 2 and 4
                // direct). Otherwise attempt 1 goes direct and every later one uses the mirror.
                bool viaM = mUrl != null && (GamePack.UseMirror ? attempt % 2 == 1 : attempt >= 2);
                string u = viaM ? mUrl : url;
                try
                {
                    // The first attempt gets 15 s, later ones 30 s, independent of the client's 60
                    // s ceiling.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(attempt == 1 ? 15 : 30)))
                    using (var resp = await Http.GetAsync(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, cts.Token))
                    {
                        resp.EnsureSuccessStatusCode();
                        string t = await resp.Content.ReadAsStringAsync();
                        // One success through the mirror makes it preferred for the rest of the
                        // process, which changes the order in GetText, SelfUpdate and file
                        // downloads.
                        if (viaM) GamePack.UseMirror = true;
                        // The text goes to a .tmp file first and is moved into place only after a
                        // full write, so a failed write cannot replace the previous good copy with
                        // a partial one.
                        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cacheFile)); File.WriteAllText(cacheFile + ".tmp", t, Encoding.UTF8); if (File.Exists(cacheFile)) File.Delete(cacheFile); File.Move(cacheFile + ".tmp", cacheFile); }
                        catch { }
                        return t;
                    }
                }
                catch (Exception ex) { last = ex; }
                // The status predicts the next attempt's route with the same formula as above. The
                // pause grows 1 s per attempt, so tries=4 waits 1, 2 and 3 s.
                if (attempt < tries) { SetStatus("Сайт DALBEREX отвечает медленно — пробую " + ((mUrl != null && (GamePack.UseMirror ? (attempt + 1) % 2 == 1 : attempt + 1 >= 2)) ? "запасной адрес" : "ещё раз") + " (" + (attempt + 1) + " из " + tries + ")…"); await Task.Delay(1000 * attempt); }
            }
            // After all attempts fail, the last cached copy is returned however old it is; only
            // when no copy exists does the caller get an exception.
            try { if (File.Exists(cacheFile)) return File.ReadAllText(cacheFile, Encoding.UTF8); } catch { }
            // A timeout (the cancelled token surfaces as OperationCanceledException) gets a fixed
            // "did not answer in time" message; other failures pass on the last exception's
            // message.
            throw new Exception(last is OperationCanceledException ? "сайт не ответил вовремя" : (last != null ? last.Message : "нет связи с сайтом"));
        }

        // ---------- Конфиг и серверы ----------
        // forPlay=true: обновляем состояние с сайта, но НЕ трогаем список серверов в окне —
        // иначе кнопка «Играть» запустила бы не тот сервер, что сейчас подсвечен.
        static async Task Refresh(bool forPlay = false)
        {
            SetStatus(forPlay ? "Готовлю запуск: настройки…" : "Загружаю настройки…");
            try
            {
                string txt = await GetText(ConfigUrl, "config.json");
                var c = Json.Deserialize<Config>(txt);
                // The result is accepted only if it parses and lists at least one server; any
                // failure keeps the previous cfg, built-in or earlier download.
                if (c != null && c.servers != null && c.servers.Count > 0) { cfg = c; cfgLoaded = true; }
            }
            catch { }
            // This keeps selected a valid index even when the new list is shorter, so
            // cfg.servers[selected] in Play cannot go out of range.
            if (selected >= cfg.servers.Count) selected = 0;
            // For Play, the server list and news are left untouched, and no query or self-update
            // happens.
            if (forPlay) { SetStatus("Готовлю запуск…"); return; }

            RenderNews();
            RenderServers(null);

            var online = new Dictionary<int, string>();
            // Each server is queried on the thread pool at once. Awaiting in list order only
            // collects the results, so the total wait is about that of the slowest server.
            var tasks = cfg.servers.Select((s, i) =>
                Task.Run(() => new { i, r = Query(s.host, s.port) })).ToList();
            foreach (var t in tasks) { var r = await t; online[r.i] = r.r ?? ""; }
            RenderServers(online);

            // A self-update starts when latest is non-empty, differs from Version in any way, and
            // a launcher URL is set.
            bool self = cfg.latest != "" && cfg.latest != Version && cfg.launcherUrl != "";
            if (self) self = await SelfUpdate();
            if (self) return; // сейчас лаунчер перезапустится

            // This is reached when no update was needed or SelfUpdate returned false; in the
            // second case it replaces SelfUpdate's error text with the new-version notice.
            SetStatus(cfg.latest != "" && cfg.latest != Version
                ? "Вышла новая версия лаунчера: " + cfg.latest
                : "Готово к игре");
        }

        // Запрос информации у SA-MP сервера.
        static string Query(string host, int port)
        {
            try
            {
                // Only the first IPv4 address is used. A host with none makes First throw, which
                // the catch turns into null, shown as "no answer".
                var ip = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                using (var udp = new UdpClient())
                {
                    // A missing reply makes Receive throw after 2.5 s, which becomes null.
                    udp.Client.ReceiveTimeout = 2500;
                    var p = new List<byte>(Encoding.ASCII.GetBytes("SAMP"));
                    // The request is "SAMP", the four IPv4 bytes, the port low byte then high
                    // byte, and the opcode 'i'. Port 2897 is 0x0B51, so it adds 0x51 then 0x0B.
                    p.AddRange(ip.GetAddressBytes()); p.Add((byte)(port & 0xFF)); p.Add((byte)(port >> 8)); p.Add((byte)'i');
                    udp.Send(p.ToArray(), p.Count, new IPEndPoint(ip, port));
                    IPEndPoint from = null; var r = udp.Receive(ref from);
                    // Replies shorter than 16 bytes are rejected. Bytes 12–13 and 14–15 are read
                    // as UInt16 in machine byte order (little-endian on x86/x64) and formatted as,
                    // for example, "128 / 500".
                    if (r.Length < 16) return null;
                    return BitConverter.ToUInt16(r, 12) + " / " + BitConverter.ToUInt16(r, 14);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The output is lowercase hex with no dashes, the same form every caller compares against
        /// after lowercasing the expected hash.
        /// </summary>
        static string Sha1(string file)
        {
            using (var sha = SHA1.Create())
            using (var f = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        // ---------- Проверка и догрузка файлов игры ----------
        static async Task<bool> SyncFiles()
        {
            // Игру из этой папки закрываем до сверки: запущенная игра держит свои файлы,
            // и замена сорвалась бы со сбоем «Доступ запрещён».
            await Task.Run(() => CloseOldGame(GameDir()));

            // Чистка устаревшего: файлы и папки, которых уже нет в сборке.
            if (!string.IsNullOrEmpty(cfg.removeUrl)) try
                {
                    // The removal list is optional and fetched with two tries; any failure here
                    // skips the whole cleanup and does not stop the sync.
                    string txt = await GetText(cfg.removeUrl, "remove.json", 2);
                    var rm = Json.Deserialize<List<string>>(txt) ?? new List<string>();
                    // The trailing separator in gd makes the prefix check strict, so C:\Games\X
                    // does not accept C:\Games\XY\file.
                    string gd = Path.GetFullPath(GameDir()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (var r in rm)
                    {
                        // Leading slashes are stripped so each entry stays relative. GetFullPath
                        // resolves ".." segments, and an entry that lands outside the game folder
                        // is skipped.
                        string p = Path.GetFullPath(Path.Combine(gd, r.Replace('/', Path.DirectorySeparatorChar).TrimStart('\\', '/')));
                        if (!p.StartsWith(gd, StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            // An entry ending in "/" names a directory, deleted with its contents;
                            // any other entry names a single file. Missing targets are ignored.
                            if (r.EndsWith("/")) { if (Directory.Exists(p)) Directory.Delete(p, true); }
                            else if (File.Exists(p)) File.Delete(p);
                        }
                        catch { }
                    }
                }
                catch { }

            // Основной список файлов.
            List<FileEntry> files = null;
            // The manifest is optional, but once configured, failing to fetch or parse it stops
            // the whole sync with a message.
            if (!string.IsNullOrEmpty(cfg.manifestUrl))
                try { string txt = await GetText(cfg.manifestUrl, "manifest.json", 4); files = Json.Deserialize<List<FileEntry>>(txt); }
                catch (Exception e) { SetStatus("Не удалось получить список файлов: " + e.Message + ". Проверьте интернет и нажмите «Играть» ещё раз."); return false; }

            // Набор игры одним пакетом. Файлы основного списка и из keep.txt пакет не перезаписывает.
            if (!string.IsNullOrEmpty(cfg.packUrl))
            {
                // mine is the set of relative paths the pack must not overwrite: every manifest
                // path plus each line of keep.txt.
                var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (files != null) foreach (var f in files) mine.Add(f.path);
                try
                {
                    string kf = Path.Combine(GameDir(), "dryveplus", "keep.txt");
                    // keep.txt lines are trimmed and backslashes turned into '/'. Blank lines and
                    // lines starting with '#' are skipped.
                    if (File.Exists(kf)) foreach (var ln in File.ReadAllLines(kf)) { string p = ln.Trim().Replace('\\', '/'); if (p != "" && !p.StartsWith("#")) mine.Add(p); }
                }
                catch { }
                // Progress<T> posts to the context captured here (the UI thread). Updates are
                // shown only while Play is running.
                var gprog = new Progress<Tuple<double, string>>(t => { if (busy) SetStatus(t.Item2, t.Item1); });
                // A non-empty return string is treated as an error message for the user and stops
                // the sync.
                string gerr = await GamePack.Sync(GameDir(), cfg.packUrl, gprog, mine, GamePack.EffectiveMirror(cfg.mirror));
                if (gerr != "") { SetStatus(gerr); return false; }
            }

            // Without a manifest, only the pack and the cleanup run.
            if (files == null) return true; // список файлов не настроен — пропускаем сверку файлов
            SetStatus("Проверяю файлы игры…", 0);

            string dir = GameDir();
            Directory.CreateDirectory(dir);
            string full = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;

            // Недостающие и изменившиеся файлы.
            var need = new List<FileEntry>();
            int n = 0;
            foreach (var fe in files)
            {
                n++;
                string dst = Path.GetFullPath(Path.Combine(dir, fe.path.Replace('/', Path.DirectorySeparatorChar)));
                if (!dst.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue; // защита от пути вне папки
                bool ok = false;
                var fi = new FileInfo(dst);
                // The size must match first. The cache key is the relative path and the stamp is
                // length|write-ticks|expected-sha1, for example "1048576|<ticks>|ab12…", so a
                // changed file or a changed expected hash both miss the cache.
                if (fi.Exists && fi.Length == fe.size)
                {
                    // Хэш не пересчитываем, если размер и время изменения совпали с прошлой проверкой.
                    string key = fe.path, stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fe.sha1.ToLowerInvariant();
                    string cached;
                    if (HashCache.TryGetValue(key, out cached) && cached == stamp) ok = true;
                    else { ok = await Task.Run(() => Sha1(dst) == fe.sha1.ToLowerInvariant()); if (ok) HashCache[key] = stamp; }
                }
                if (!ok) need.Add(fe);
                // The status is refreshed every 25 files, so for 1000 files it reports 25, 50, …
                // with progress n/1000.
                if (n % 25 == 0) SetStatus("Проверяю файлы игры: " + n + " из " + files.Count, (double)n / files.Count);
            }
            // Сбрасываем накопленные хэши один раз после всей проверки.
            SaveHashCache();

            // total is the byte sum of the files to fetch. done is shared by the parallel tasks
            // below and changed only through Interlocked.
            long total = need.Sum(x => x.size), done = 0;
            string failMsg = null; // первая осмысленная причина сбоя загрузки

            // Скачиваем параллельно (несколько потоков — заметно быстрее одного).
            var gate = new System.Threading.SemaphoreSlim(4);
            var tasks = need.Select(async fe =>
            {
                await gate.WaitAsync();
                try
                {
                    string dst = Path.GetFullPath(Path.Combine(dir, fe.path.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    string tmp = dst + ".part";
                    string lastErr = "";
                    // Передача по интернету нередко рвётся посередине: повторяем несколько раз с паузой.
                    long mine = 0;
                    // Up to five attempts per file. Once any file has recorded failMsg, other
                    // files stop retrying after their current attempt.
                    for (int attempt = 1; attempt <= 5 && failMsg == null; attempt++)
                    {
                        // При повторе убираем из общего счётчика то, что успела скачать прошлая попытка.
                        Interlocked.Add(ref done, -mine); mine = 0;
                        try
                        {
                            // EscapeUriString escapes characters like spaces but keeps '/', so
                            // manifest subfolders stay as URL path segments.
                            string u = cfg.filesUrl.TrimEnd('/') + "/" + Uri.EscapeUriString(fe.path);
                            string um = GamePack.MirrorOf(u, GamePack.EffectiveMirror(cfg.mirror));
                            // Without a mirror preference, attempts 2 and 4 use the mirror. With
                            // it, every attempt except the 3rd uses the mirror.
                            bool viaM = um != null && (GamePack.UseMirror ? attempt % 3 != 0 : attempt % 2 == 0); // первый раз напрямую, затем чередуем
                            // This request has no per-request token; the 45 s read watchdog below
                            // limits a stalled body, and the client's 15 min ceiling limits
                            // everything else.
                            using (var resp = await DlHttp.GetAsync(viaM ? um : u, HttpCompletionOption.ResponseHeadersRead))
                            {
                                resp.EnsureSuccessStatusCode();
                                using (var src = await resp.Content.ReadAsStreamAsync())
                                using (var o = File.Create(tmp))
                                {
                                    var buf = new byte[64 * 1024]; int r;
                                    while (true)
                                    {
                                        // Зависшее соединение иначе не выходит из чтения.
                                        var rt = src.ReadAsync(buf, 0, buf.Length);
                                        // If 45 s pass with no data, disposing the response aborts
                                        // the pending read. The continuation reads that read's
                                        // Exception so it is not left unobserved.
                                        if (await Task.WhenAny(rt, Task.Delay(45000)) != rt) { resp.Dispose(); rt.ContinueWith(x => { var _ = x.Exception; }); throw new IOException("загрузка зависла"); }
                                        r = await rt;
                                        if (r <= 0) break;
                                        await o.WriteAsync(buf, 0, r);
                                        mine += r;
                                        long now = Interlocked.Add(ref done, r);
                                        // Sizes are shown in MB with one decimal: 432537600 bytes
                                        // gives "412.5". When total is 0, the progress is 0.
                                        SetStatus("Скачиваю файлы DALBEREX + — " + (now / 1048576.0).ToString("0.0") + " из " + (total / 1048576.0).ToString("0.0") + " МБ",
                                            total > 0 ? (double)now / total : 0);
                                    }
                                }
                            }
                            // Проверка целостности: неверный хэш — удаляем и повторяем.
                            if (Sha1(tmp) != fe.sha1.ToLowerInvariant()) { File.Delete(tmp); lastErr = "файл скачался с ошибкой"; await Task.Delay(2000 * attempt); continue; }
                            // PutFile moves the verified file into place even when the old copy is
                            // locked.
                            PutFile(tmp, dst);
                            if (viaM) GamePack.UseMirror = true;
                            lastErr = "";
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastErr = ex.Message;
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                            // The waits grow 2, 4, 6, 8 and 10 s; the .part file is removed so the
                            // next attempt starts from zero.
                            await Task.Delay(2000 * attempt);
                        }
                    }
                    // Only the first failing file sets the message. Error text containing "access"
                    // or one of the two Russian words gets the "file is busy, close the game"
                    // hint.
                    if (lastErr != "" && failMsg == null)
                        failMsg = (lastErr.IndexOf("доступ", StringComparison.OrdinalIgnoreCase) >= 0 || lastErr.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 || lastErr.IndexOf("занят", StringComparison.OrdinalIgnoreCase) >= 0)
                            ? "Файл игры занят: " + fe.path + ". Закройте игру (и окно ошибки, если есть) и нажмите «Играть» ещё раз."
                            : "Не скачался файл " + fe.path + ": " + lastErr + ". Нажмите «Играть» ещё раз.";
                }
                finally { gate.Release(); }
            });
            // All tasks finish, failed or not, before the result is judged, so no download is
            // still writing when Play moves on.
            await Task.WhenAll(tasks);
            if (failMsg != null) { SetStatus(failMsg); return false; }

            SetStatus("Файлы игры в порядке", 1);
            return true;
        }

        // ============================== Запуск игры ================================
        static bool busy;

        static async Task Play()
        {
            // A second press while a launch is in progress is ignored. busy is set only after the
            // nickname passes validation.
            if (busy) return;
            string nick = Find<System.Windows.Controls.TextBox>("Nick").Text.Trim();
            // Two parts of 2–15 Latin letters, each a capital followed by lowercase letters,
            // joined by '_'. "Ivan_Petrov" passes; "ivan_petrov", "Ivan_P" and "IvanPetrov" fail.
            if (!Regex.IsMatch(nick, "^[A-Z][a-z]{1,14}_[A-Z][a-z]{1,14}$"))
            {
                SetStatus("Имя персонажа — латиницей в виде Имя_Фамилия, например Ivan_Petrov");
                Find<System.Windows.Controls.TextBox>("Nick").Focus();
                return;
            }
            busy = true;
            Find<System.Windows.Controls.Button>("BtnPlay").IsEnabled = false;
            try
            {
                // forPlay reloads the config without redrawing servers, so the highlighted card
                // remains the one launched.
                await Refresh(true);
                // A launch needs a config actually fetched from the site, with a non-empty inject
                // list.
                if (!cfgLoaded || cfg.inject == null || cfg.inject.Count == 0)
                {
                    SetStatus("Нет связи с сайтом DALBEREX — не получил настройки. Проверьте интернет/антивирус и нажмите «Играть» ещё раз.");
                    return;
                }
                if (!await SyncFiles()) return;

                var s = cfg.servers[selected];
                string exe = Path.Combine(GameDir(), cfg.exe);
                if (!File.Exists(exe))
                {
                    SetStatus("В папке игры нет файла " + cfg.exe + ". Нажмите «Папка игры» и укажите, где стоит игра.");
                    return;
                }
                // The nickname is also stored under HKCU\Software\SAMP as PlayerName; failures are
                // ignored.
                try { Registry.SetValue(@"HKEY_CURRENT_USER\Software\SAMP", "PlayerName", nick); } catch { }

                // {host}, {port} and {nick} in cfg.args are replaced with the selected server and
                // the nickname.
                string args = cfg.args.Replace("{host}", s.host).Replace("{port}", s.port.ToString()).Replace("{nick}", nick);
                if (!string.IsNullOrWhiteSpace(cfg.tokenArg))
                    args = args + " " + cfg.tokenArg.Replace("{tokenPort}", StartTokenServer().ToString());

                // Библиотеки для внедрения — только из папки игры.
                string gdir = Path.GetFullPath(GameDir());
                string gfull = gdir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var dlls = new List<string>();
                // Each inject entry is resolved inside the game folder. Entries outside it are
                // skipped, and a missing file aborts the launch with a message.
                foreach (var i in cfg.inject ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(i)) continue;
                    string p = Path.GetFullPath(Path.Combine(gdir, i.Replace('/', Path.DirectorySeparatorChar)));
                    if (!p.StartsWith(gfull, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(p))
                    {
                        SetStatus("В папке игры нет файла " + i + ". Переустановите игру или укажите верную папку.");
                        return;
                    }
                    dlls.Add(p);
                }

                SetStatus("Готовлю игру…");
                // Просим Windows запускать игру на производительной видеокарте.
                try { Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\DirectX\UserGpuPreferences", Path.GetFullPath(exe), "GpuPreference=2;"); } catch { }
                try
                {
                    // An empty string from NvOptimus is recorded as ok. The result and the names
                    // of all video adapters go into CrashReport.GpuNote.
                    string nv = await Task.Run(() => NvOptimus.ForceDiscrete(exe));
                    string gpus = "";
                    try
                    {
                        using (var q = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                            foreach (ManagementBaseObject o in q.Get()) gpus = gpus + o["Name"]?.ToString() + "; ";
                    }
                    catch { }
                    CrashReport.GpuNote = "nvapi=" + (nv == "" ? "ok" : nv) + " | gpus=" + gpus;
                }
                catch (Exception ex) { CrashReport.GpuNote = "nvapi exception: " + ex.Message; }

                // DxFix.Ensure runs on the thread pool so the window stays responsive.
                await Task.Run(() => DxFix.Ensure(gdir));

                // Графика: ENB, ReShade или без обработки; плюс файлы из своей папки игрока (gfxdir).
                try
                {
                    object o;
                    // cfg.gfx "enb" forces ENB, an empty gfx defers to the user's checkbox, and
                    // any other value means ENB is off.
                    bool enb = cfg.gfx == "enb" || (cfg.gfx == "" && settings.TryGetValue("enb", out o) && o is bool && (bool)o);
                    string d3d9 = Path.Combine(gdir, "d3d9.dll");
                    if (!enb)
                    {
                        // With ENB off, its files are deleted. A locked file is renamed with ticks
                        // and the .dryveold suffix, which CloseOldGame removes before the next
                        // sync.
                        foreach (var name in new[] { "d3d9.dll", "enbseries.asi", "enbseries.ini", "enblocal.ini", "enbhelper.dll", Path.Combine("scripts", "enbseries.asi") })
                        {
                            string p = Path.Combine(gdir, name);
                            try { if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } }
                            catch { try { File.Move(p, p + "." + DateTime.UtcNow.Ticks + ".dryveold"); } catch { } }
                        }
                        try { string ed = Path.Combine(gdir, "enbseries"); if (Directory.Exists(ed)) Directory.Delete(ed, true); } catch { }
                    }
                    // ReShade applies only when ENB is off, and only if dryveplus\reshade\d3d9.dll
                    // exists; its ReShade.ini is copied when present.
                    bool reshade = !enb && (cfg.gfx == "reshade" || (cfg.gfx == "" && settings.TryGetValue("reshade", out o) && o is bool && (bool)o));
                    string rs = Path.Combine(gdir, "dryveplus", "reshade");
                    if (reshade && File.Exists(Path.Combine(rs, "d3d9.dll")))
                    {
                        File.Copy(Path.Combine(rs, "d3d9.dll"), d3d9, true);
                        string ini = Path.Combine(rs, "ReShade.ini");
                        if (File.Exists(ini)) File.Copy(ini, Path.Combine(gdir, "ReShade.ini"), true);
                    }
                    // The files in the player's gfxdir are copied last, so they overwrite anything
                    // ENB or ReShade steps placed.
                    string extra = settings.TryGetValue("gfxdir", out o) ? o as string : null;
                    if (!string.IsNullOrEmpty(extra) && Directory.Exists(extra))
                        foreach (var f in Directory.GetFiles(extra, "*", SearchOption.AllDirectories))
                        {
                            // The relative part is taken after the trimmed root plus one
                            // separator: gfxdir D:\Gfx\ and file D:\Gfx\a\b.dat give gdir\a\b.dat.
                            string dst = Path.Combine(gdir, f.Substring(extra.TrimEnd('\\', '/').Length + 1));
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            File.Copy(f, dst, true);
                        }
                }
                catch { }

                // Флажок shaders/enable: с ENB встроенные шейдеры выключаем, без него — включаем.
                try
                {
                    object o;
                    // The same ENB decision is recomputed here, since this block has its own try.
                    bool enb = cfg.gfx == "enb" || (cfg.gfx == "" && settings.TryGetValue("enb", out o) && o is bool && (bool)o);
                    string sh = Path.Combine(gdir, "shaders"), flag = Path.Combine(sh, "enable");
                    // With ENB, the shaders\enable flag file is removed. Without it, an empty flag
                    // is created, but only if the shaders folder exists.
                    if (enb) { if (File.Exists(flag)) File.Delete(flag); }
                    else if (Directory.Exists(sh) && !File.Exists(flag)) File.WriteAllText(flag, "");
                }
                catch { }

                CrashReport.Launch(gdir, nick, Version, cfg.gfx);
                // The theme, the loading screen and the crash-report launch note are all prepared
                // before the game process starts.
                await Task.Run(() => ApplyTheme(gdir));
                RotateLoading(gdir);

                DateTime started = DateTime.Now;
                int pid;
                // Without DLLs, the game starts directly and the Process object is disposed right
                // after reading its Id. With DLLs, GameStart.Run returns the pid. Either way,
                // WaitExit later reopens the process by pid.
                if (dlls.Count == 0)
                {
                    using (var p = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = args, WorkingDirectory = gdir, UseShellExecute = false }))
                        pid = p.Id;
                }
                else pid = await Task.Run(() => GameStart.Run(exe, args, gdir, dlls));

                SetStatus("Игра запущена. Приятной игры!");
                int code = 0;
                var prev = win.WindowState;
                // Branding runs on a background thread so its sleeps never block, and the thread
                // cannot keep the launcher alive.
                new Thread(() => BrandGameWindow(pid)) { IsBackground = true }.Start();
                win.WindowState = WindowState.Minimized;
                // The wait runs on the thread pool. If it throws, code stays 0 and the closing
                // status reads as a normal exit.
                try { code = await Task.Run(() => WaitExit(pid)); } catch { }
                // A launcher that was already minimized comes back as Normal, so it always
                // reappears after the game ends.
                win.WindowState = prev == WindowState.Minimized ? WindowState.Normal : prev;
                win.Activate();
                CrashReport.AfterExit(gdir, code, started, nick, s.name, Version);
                SetStatus(code == 0 ? "Игра закрыта. Ждём вас снова!" : "Игра закрылась с ошибкой (код " + code + "). Если повторяется — сообщите администрации.");
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
            {
                // Игре нужны права администратора — перезапускаем лаунчер с повышением.
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = Assembly.GetExecutingAssembly().Location, UseShellExecute = true, Verb = "runas" });
                    Application.Current.Shutdown();
                }
                catch { SetStatus("Игре нужны права администратора: запустите лаунчер правой кнопкой → «Запуск от имени администратора»."); }
            }
            catch (Exception ex) { SetStatus("Не удалось запустить игру: " + ex.Message); }
            finally
            {
                // The button and the busy flag are always restored, including after the early
                // returns above.
                busy = false;
                Find<System.Windows.Controls.Button>("BtnPlay").IsEnabled = true;
            }
        }

        // ---------- Тема интерфейса игры ----------
        // Latin-1: каждый байт файла — ровно один символ, так что кодировка файлов не важна.
        static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        /// <summary>
        /// The UTF-8 bytes of a theme string are mapped to one char per byte, matching how files
        /// are read. "é" becomes the two chars "Ã©", the same form it takes in a UTF-8 file read as
        /// Latin-1.
        /// </summary>
        static string AsBytes(string s) => Bytes.GetString(Encoding.UTF8.GetBytes(s ?? ""));

        /// <summary>
        /// An empty pattern or "*" matches every file. "*.css" matches by suffix ".css". Anything
        /// else must equal the path relative to uiresources, with '/' separators, ignoring case.
        /// </summary>
        static bool RuleFits(string files, string rel)
        {
            if (string.IsNullOrEmpty(files) || files == "*") return true;
            if (files.StartsWith("*.")) return rel.EndsWith(files.Substring(1), StringComparison.OrdinalIgnoreCase);
            return string.Equals(files.Replace('\\', '/'), rel, StringComparison.OrdinalIgnoreCase);
        }

        // Перекраска uiresources по dalberex/theme.json. Оригиналы хранятся в dalberex/orig, поэтому тему
        // можно менять повторно; уже применённая тема (по sha1 файла) пропускается.
        static void ApplyTheme(string gdir)
        {
            try
            {
                string themeFile = Path.Combine(gdir, "dalberex", "theme.json");
                string appliedFile = Path.Combine(gdir, "dalberex", "theme.applied");
                string ui = Path.Combine(gdir, "uiresources");
                string orig = Path.Combine(gdir, "dalberex", "orig");
                if (!File.Exists(themeFile) || !Directory.Exists(ui)) return;
                string stamp = Sha1(themeFile);
                // theme.applied holds the sha1 of theme.json, so an unchanged theme is skipped and
                // any edit makes the next launch repaint.
                if (File.Exists(appliedFile) && File.ReadAllText(appliedFile).Trim() == stamp) return;
                var theme = Json.Deserialize<Theme>(File.ReadAllText(themeFile, Encoding.UTF8));
                if (theme == null) return;

                // Цвета задаются как #rrggbb; заменяем и hex-запись, и r,g,b.
                var hex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var rgb = new Dictionary<string, string>();
                // A hex colour becomes a decimal triple: "1e6bff" gives "30,107,255". A non-hex
                // character throws, and the outer catch abandons the whole theme.
                Func<string, string> toRgb = h => Convert.ToInt32(h.Substring(0, 2), 16) + "," + Convert.ToInt32(h.Substring(2, 2), 16) + "," + Convert.ToInt32(h.Substring(4, 2), 16);
                foreach (var kv in theme.colors ?? new Dictionary<string, string>())
                {
                    string oldC = kv.Key.Trim().TrimStart('#').ToLowerInvariant();
                    string newC = kv.Value.Trim().TrimStart('#').ToLowerInvariant();
                    // Entries that are not six characters after stripping '#', such as "#fff", are
                    // skipped.
                    if (oldC.Length != 6 || newC.Length != 6) continue;
                    hex[oldC] = newC;
                    rgb[toRgb(oldC)] = toRgb(newC);
                }
                // The alternation of all old hex keys matches ignoring case. The lookup works
                // because the hex dictionary is case-insensitive, so "#1E6BFF" becomes "#" plus
                // the new lowercase value.
                var hexRe = hex.Count == 0 ? null : new Regex("#(" + string.Join("|", hex.Keys) + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                // Any comma-separated triple of 1–3 digit numbers not touching other digits or
                // dots is a candidate; only triples found in rgb are replaced. "rgba(30, 107, 255,
                // .5)" has its triple swapped for the new one, written without spaces.
                var rgbRe = rgb.Count == 0 ? null : new Regex(@"(?<![\d.])(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})(?![\d.])", RegexOptions.Compiled);
                var rules = theme.rules ?? new List<ThemeRule>();

                // The trailing backslash makes the Substring below yield a clean relative path
                // such as "css/main.css".
                string uiFull = Path.GetFullPath(ui).TrimEnd('\\') + "\\";
                foreach (var file in Directory.EnumerateFiles(uiFull, "*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    // Only .css, .js and .html files are edited; every other file in uiresources
                    // stays as it is.
                    if (ext != ".css" && ext != ".js" && ext != ".html") continue;
                    string rel = file.Substring(uiFull.Length).Replace('\\', '/');
                    string backup = Path.Combine(orig, rel.Replace('/', '\\'));
                    string current = File.ReadAllText(file, Bytes);
                    // Красим всегда от оригинала, а не от уже перекрашенного файла.
                    string source = File.Exists(backup) ? File.ReadAllText(backup, Bytes) : current;
                    string text = source;
                    if (hexRe != null) text = hexRe.Replace(text, m => "#" + hex[m.Groups[1].Value]);
                    if (rgbRe != null) text = rgbRe.Replace(text, m => { string r; return rgb.TryGetValue(m.Groups[1].Value + "," + m.Groups[2].Value + "," + m.Groups[3].Value, out r) ? r : m.Value; });
                    foreach (var rule in rules)
                        if (!string.IsNullOrEmpty(rule.from) && RuleFits(rule.files, rel))
                            text = rule.regex ? Regex.Replace(text, AsBytes(rule.from), AsBytes(rule.to)) : text.Replace(AsBytes(rule.from), AsBytes(rule.to));
                    // When the result already equals the file on disk, nothing is written and no
                    // backup is made.
                    if (text == current) continue;
                    // The backup is made only the first time a file really changes. At that point
                    // no backup exists, so source equals current and the copy is the untouched
                    // original.
                    if (text != source && !File.Exists(backup))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Copy(file, backup);
                    }
                    File.WriteAllText(file, text, Bytes);
                }
                // The stamp is written only after every file succeeded; an exception midway leaves
                // it absent, so the next launch retries.
                File.WriteAllText(appliedFile, stamp);
            }
            catch { }
        }

        // Ждём выхода игры и читаем код выхода через собственный дескриптор процесса.
        static int WaitExit(int pid)
        {
            // If the handle cannot be opened, the Process class is used instead; an unreadable
            // exit code there counts as 0.
            var h = OpenProcess(0x00100000 /*SYNCHRONIZE*/ | 0x00001000 /*QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) { using (var p = Process.GetProcessById(pid)) { p.WaitForExit(); try { return p.ExitCode; } catch { return 0; } } }
            // uint.MaxValue is INFINITE, so this blocks until the process ends; a failed
            // GetExitCodeProcess also counts as 0.
            try { WaitForSingleObject(h, uint.MaxValue); uint c; return GetExitCodeProcess(h, out c) ? (int)c : 0; }
            finally { CloseHandle(h); }
        }


        // Иконка и заголовок лаунчера для окон запущенной игры.
        static void BrandGameWindow(int pid)
        {
            try
            {
                IntPtr big, small;
                // ExtractIconExW returns how many icons it extracted from the launcher exe. Zero
                // means there is nothing to apply, so the method returns.
                if (ExtractIconExW(Assembly.GetExecutingAssembly().Location, 0, out big, out small, 1) == 0) return;
                // Ждём, пока игра покажет окно; если она закрылась — выходим.
                for (int i = 0; i < 30; i++)
                {
                    // The first loop sleeps 30 × 2 s = 60 s before any branding, checking each
                    // time and leaving early if the game has exited.
                    Thread.Sleep(2000);
                    try { using (var p = Process.GetProcessById(pid)) { if (p.HasExited) return; } } catch { return; }
                }
                // Несколько раз проходим по всем видимым окнам процесса — не только MainWindowHandle.
                for (int i = 0; i < 10; i++)
                {
                    try { using (var p = Process.GetProcessById(pid)) { if (p.HasExited) return; } } catch { return; }
                    // The second loop makes 10 passes, 2 s apart, over all visible windows of the
                    // pid, so windows that appear later are also covered.
                    EnumWindows((h, l) =>
                    {
                        uint owner; GetWindowThreadProcessId(h, out owner);
                        if ((int)owner != pid || !IsWindowVisible(h)) return true;
                        // WM_SETICON is posted, not sent, so the enumeration never waits on the
                        // game's message loop.
                        PostMessage(h, 0x0080 /*WM_SETICON*/, (IntPtr)1, big);   // 1 = большая
                        PostMessage(h, 0x0080, (IntPtr)0, small);                // 0 = маленькая
                        // Flag 0x0002 (SMTO_ABORTIFHUNG) and a 300 ms timeout keep a hung game
                        // window from stalling the enumeration.
                        IntPtr r; SendMessageTimeoutW(h, 0x000C /*WM_SETTEXT*/, IntPtr.Zero, AppName, 0x0002, 300, out r);
                        return true;
                    }, IntPtr.Zero);
                    Thread.Sleep(2000);
                }
            }
            catch { }
        }

        // ----- Локальный ответчик на GET /token; порт передаётся игре в аргументах -----
        static int tokenPort = 0;
        static int StartTokenServer()
        {
            // Only one listener exists per process, so later launches reuse the same port.
            if (tokenPort != 0) return tokenPort;
            // Port 0 asks the OS for any free port, and only on the loopback interface.
            var lst = new TcpListener(IPAddress.Loopback, 0);
            lst.Start();
            tokenPort = ((IPEndPoint)lst.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var c = lst.AcceptTcpClient())
                        {
                            c.ReceiveTimeout = 3000; c.SendTimeout = 3000;
                            var st = c.GetStream(); var buf = new byte[4096];
                            // One read of up to 4096 bytes decides the reply. A request starting
                            // with "GET /token" gets 200 with an empty body; anything else gets
                            // 404 "Not found". Content-Length counts ASCII chars, which equal
                            // bytes.
                            int n = st.Read(buf, 0, buf.Length);
                            bool ok = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n)).StartsWith("GET /token");
                            string body = ok ? "" : "Not found";
                            var resp = Encoding.ASCII.GetBytes("HTTP/1.1 " + (ok ? "200 OK" : "404 Not Found") +
                                "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                            st.Write(resp, 0, resp.Length);
                        }
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            return tokenPort;
        }

        // ---------- Ротация кадра загрузки ----------
        // Перед стартом кладём следующий loadscs.txd по кругу; прошлый номер — в настройках лаунчера,
        // чтобы он переживал перезапуски и обновления.
        static void RotateLoading(string gdir)
        {
            try
            {
                string src = Path.Combine(gdir, "dalberex", "loading");
                string dst = Path.Combine(gdir, "CustomSAA2", "loadscs.txd");
                if (!Directory.Exists(src) || !Directory.Exists(Path.GetDirectoryName(dst))) return;
                // File names are sorted as strings ignoring case, so loadscs-1, loadscs-10,
                // loadscs-2 is the rotation order.
                var files = Directory.GetFiles(src, "loadscs-*.txd").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                if (files.Length == 0) return;
                // The stored index comes back as text through Get. A missing or unparsable value
                // becomes -1, so the first launch uses files[0].
                int i; if (!int.TryParse(Get("loadingIndex", "-1"), out i)) i = -1;
                // The modulo wraps the rotation. With 3 files and last index 2, the next index is
                // 0; if files were removed, a stale larger index also wraps into range.
                i = (i + 1) % files.Length;
                File.Copy(files[i], dst, true);
                settings["loadingIndex"] = i; SaveSettings();
            }
            catch { }
        }

        // Закрыть игру, оставшуюся от прошлой сессии: она могла не отдать файлы на замену,
        // а запущенный exe замене не подлежит. Ждём её завершения.
        static void CloseOldGame(string gdir)
        {
            // Only gta_sa processes whose exe lies under this game folder are killed. Reading
            // MainModule can throw for processes the launcher cannot inspect, and those are
            // skipped.
            string full = Path.GetFullPath(gdir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcessesByName("gta_sa"))
                try
                {
                    // After Kill, the wait is at most 5 s, so a process slow to exit does not
                    // block the sync.
                    if (p.MainModule.FileName.StartsWith(full, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
                finally { p.Dispose(); }
            // Остатки прошлых замен чистим, пока их никто не держит.
            try { foreach (var f in Directory.EnumerateFiles(full, "*.dryveold", SearchOption.AllDirectories)) { try { File.Delete(f); } catch { } } }
            catch { }
        }

        // Положить готовый файл на место. Запертый игрой файл удалить нельзя, но переименовать можно:
        // старый уезжает в *.dryveold (его почистит следующий запуск).
        static void PutFile(string tmp, string dst)
        {
            // Read-only is cleared first because File.Delete fails on a read-only file.
            try { if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); } }
            catch (Exception)
            {
                // A locked file is renamed to a unique ticks-stamped .dryveold name. If even the
                // rename fails, the exception reaches the download loop, which counts it as a
                // failed attempt.
                var old = dst + "." + DateTime.UtcNow.Ticks + ".dryveold";
                File.Move(dst, old);
                try { File.Delete(old); } catch { }
            }
            // File.Move fails if the destination exists; by now the old file has been deleted or
            // renamed, so the name is free.
            File.Move(tmp, dst);
        }

        // ---------- Данные ----------
        public class ThemeRule
        {
            /// <summary>
            /// When regex is true, from is a .NET regular expression and to its replacement, which
            /// may use $1 groups; otherwise both are literal text. Rules with an empty from are
            /// skipped.
            /// </summary>
            public bool regex;
            public string files = "*";
            public string from = "";
            public string to = "";
        }

        /// <summary>
        /// colors maps old hex to new hex and is applied before rules, which run in list order,
        /// each seeing the previous rule's output. version is not read by ApplyTheme.
        /// </summary>
        public class Theme
        {
            public int version;
            public Dictionary<string, string> colors = new Dictionary<string, string>();
            public List<ThemeRule> rules = new List<ThemeRule>();
        }
    }
}
