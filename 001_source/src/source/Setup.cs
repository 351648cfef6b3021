/*
 * Installs or removes a game launcher through a borderless WPF window built from embedded XAML.
 * Main reads the switches and picks default launcher and game folders, and BuildWindow wires the
 * buttons. When the window loads, the remote config is fetched and DetectGame looks for an
 * existing game. Install copies the launcher, writes shortcuts and an uninstall registry entry,
 * then fills the game folder in stages: a copy from a found install, a bulk pack through GamePack,
 * a per-file manifest sync and a DirectX and runtime check, all feeding one progress range. Static
 * state such as paths, cfg, busy and syncFrom links these stages. A --shot mode renders one page
 * to a PNG instead of running the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Dalberex
{
    public static class Setup
    {
        /// <summary>
        /// Shown in the window header and written to the registry as DisplayVersion by Register.
        /// </summary>
        public const string Version = "1.4.0";
        private const string AppName = "DALBEREX +";
        private const string ConfigUrl = "https://updates.example/launcherplus/config.json";
        private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalberexPlus";
        private const string LauncherExe = "DalberexPlusLauncher.exe";
        /// <summary>
        /// IsOurs treats a game folder that contains this subfolder and is writable as an existing
        /// install to update in place, not as a source to copy from.
        /// </summary>
        private const string Marker = "dryveplus"; // папка, которой помечены файлы DALBEREX +

        /// <summary>
        /// BuildWindow sets win and root once. Every Find and B lookup goes through root, so those
        /// helpers work only after BuildWindow has run.
        /// </summary>
        private static Window win;
        private static FrameworkElement root;
        /// <summary>
        /// shot is set by Main when --shot has two following arguments; it turns off animations and
        /// skips the application loop. busy stops Install and Uninstall from starting again while
        /// one is already running.
        /// </summary>
        private static bool shot, busy;
        /// <summary>
        /// Set by /auto. The uninstall page then runs without clicks, and the install page installs
        /// on load and closes with an exit code.
        /// </summary>
        private static bool auto;
        private static string[] args = new string[0];
        /// <summary>
        /// An empty foundGameDir means no existing game was detected. ShowFound is the only code
        /// that sets it.
        /// </summary>
        private static string launcherDir, newGameDir, foundGameDir = "";
        /// <summary>
        /// Replaced by the downloaded config when the window loads. If the download or parse fails,
        /// this default stays, and any stage whose URL is empty (pack, manifest, remove list) is
        /// skipped.
        /// </summary>
        private static Config cfg = new Config();
        /// <summary>
        /// The fraction of the progress bar where file sync starts. CopyGame uses it as its end
        /// point and SyncGame as its start, and Install raises it to 0.55 or 0.9 before a copy and
        /// to 0.95 after a pack, so the bar never moves backwards between stages.
        /// </summary>
        private static double syncFrom = 0.2;

        private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string DataDir = Path.Combine(Local, "DalberexPlus");
        private static readonly string SettingsFile = Path.Combine(DataDir, "settings.json");
        private static readonly string DesktopLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
        private static readonly string StartLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
        /// <summary>
        /// The order matches the indices Install passes to Step: 0 is the launcher copy, 1 is
        /// shortcuts and registry, 2 is game files. Step(3) marks all three as done.
        /// </summary>
        private static readonly string[] StepNames = { "Файлы лаунчера", "Ярлыки и запись в «Программах»", "Файлы игры" };
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Http serves small JSON requests, and each try in GetStrM also has its own 20-second
        /// limit. DlHttp has a 20-minute timeout because whole game files are streamed through it.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly System.Net.Http.HttpClient DlHttp = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(20) };

        // страховка: если связь с сайтом пропала в середине установки, качаем с того же адреса на другом домене
        private static async System.Threading.Tasks.Task<string> GetStrM(string url)
        {
            // Try order: with a mirror and UseMirror already set, the order is mirror, original,
            // mirror; with a mirror not yet preferred, it is original, mirror, mirror; without a
            // mirror the original is tried twice. The first success returns the body, and the last
            // failure is rethrown once every try has failed.
            var mir = GamePack.MirrorOf(url, GamePack.EffectiveMirror(null));
            Exception last = null;
            var order = mir != null
                ? (GamePack.UseMirror ? new[] { mir, url, mir } : new[] { url, mir, mir })
                : new[] { url, url };
            foreach (var u in order)
            {
                try
                {
                    // Each try gets a fresh 20-second token, and a t=<ticks> query value is
                    // appended so no cached copy is returned. For example "a.json" becomes
                    // "a.json?t=…", and "a.json?x=1" becomes "a.json?x=1&t=…".
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    using (var r = await Http.GetAsync(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, cts.Token))
                    {
                        r.EnsureSuccessStatusCode();
                        var s = await r.Content.ReadAsStringAsync();
                        // A success from the mirror sets the shared UseMirror flag, so later
                        // GetStrM and GetFileM calls try the mirror first.
                        if (u == mir) GamePack.UseMirror = true;
                        return s;
                    }
                }
                catch (Exception ex) { last = ex; }
            }
            throw last ?? new Exception("нет связи с сайтом");
        }

        // файл: если сайт недоступен, берём с того же адреса на другом домене
        private static async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> GetFileM(string url)
        {
            // Same mirror logic as GetStrM, but each host is tried only once, with no cache-buster
            // and no per-try token. Only DlHttp's 20-minute timeout applies.
            var mir = GamePack.MirrorOf(url, GamePack.EffectiveMirror(null));
            Exception last = null;
            var order = mir != null
                ? (GamePack.UseMirror ? new[] { mir, url } : new[] { url, mir })
                : new[] { url };
            foreach (var u in order)
            {
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the caller can
                    // stream the body. The caller owns the returned response and must dispose it.
                    var r = await DlHttp.GetAsync(u, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                    if (r.IsSuccessStatusCode)
                    {
                        if (u == mir) GamePack.UseMirror = true;
                        return r;
                    }
                    last = new System.Net.Http.HttpRequestException("сайт ответил " + (int)r.StatusCode);
                    // A non-success response is disposed before the next host is tried, and its
                    // status code becomes the error thrown if no host succeeds.
                    r.Dispose();
                }
                catch (Exception ex) { last = ex; }
            }
            throw last ?? new Exception("нет связи с сайтом");
        }

        /// <summary>
        /// Exact, case-insensitive match of a whole argument, for switches such as /auto or
        /// /nodesktop.
        /// </summary>
        private static bool Has(string k) { return args.Any(a => a.Equals(k, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Prefix match that returns the rest of the argument without surrounding quotes. For
        /// example, /game="D:\G" with key "/game=" gives D:\G. A missing switch and an empty value
        /// both give "".
        /// </summary>
        private static string Arg(string k) { var a = args.FirstOrDefault(x => x.StartsWith(k, StringComparison.OrdinalIgnoreCase)); return a != null ? a.Substring(k.Length).Trim('"') : ""; }
        private static T Find<T>(string name) where T : class { return root.FindName(name) as T; }
        private static Brush B(string key) { return (Brush)root.FindResource(key); }

        [STAThread]
        public static int Main(string[] argv)
        {
            // Forces TLS 1.2 for every HttpClient request made by this process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            args = argv;
            auto = Has("/auto");
            var uninstall = Has("/uninstall");
            var si = Array.IndexOf(argv, "--shot");
            // --shot needs two following arguments: the PNG path at si+1 and the page name at
            // si+2. Software rendering is used so RenderTargetBitmap output does not depend on the
            // GPU.
            shot = si >= 0 && si + 2 < argv.Length;
            if (shot) RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // куда устанавливать: по умолчанию — туда же, куда раньше, или LocalAppData\Programs\DALBEREX +
            launcherDir = RegValue("InstallLocation");
            // Reuses the InstallLocation that Register saved last time; without it, the launcher
            // goes under LocalApplicationData\Programs\AppName.
            if (launcherDir == "") launcherDir = Path.Combine(Local, "Programs", AppName);
            // папка игры: сохранённая в прошлый раз или диск с наибольшим свободным местом.
            // Её можно поменять кнопкой "Изменить".
            newGameDir = SavedGameDir();
            // BestDrive returns a drive root, for example "E:\", giving E:\Games\AppName.
            if (newGameDir == "") newGameDir = Path.Combine(BestDrive(), "Games", AppName);

            var app = new Application();
            BuildWindow(uninstall);
            // Screenshot mode lays out one page, writes the PNG and exits with 0 without ever
            // starting the dispatcher loop.
            if (shot) { ShotPage(argv[si + 2]); RenderToPng(argv[si + 1]); return 0; }
            app.Run(win);
            // Auto install sets ExitCode before it closes the window; in every other path it stays
            // at its default.
            return Environment.ExitCode;
        }

        // ===================== окно =====================
        private static void BuildWindow(bool uninstall)
        {
            // The XAML comes from an embedded resource. Every occurrence of the fixed title text
            // in it is replaced with AppName before parsing.
            using (var s = typeof(Setup).Assembly.GetManifestResourceStream("setup.xaml"))
                root = (FrameworkElement)XamlReader.Parse(new StreamReader(s).ReadToEnd().Replace("DALBEREX ONLINE", AppName));
            // The window has no system frame and a transparent background, so the TitleBar drag
            // handler and the min and close buttons below are the only way to move, minimise or
            // close it.
            win = new Window
            {
                Title = uninstall ? "Удаление " + AppName : "Установка " + AppName,
                Width = 860, Height = 560, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ResizeMode = ResizeMode.CanMinimize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root,
                Icon = Res("icon.png")
            };
            Find<Image>("Logo").Source = Res("logo.png");
            Find<TextBlock>("Ver").Text = "версия " + Version;
            // DragMove is called only while the left button is still down, because it throws
            // otherwise.
            Find<Grid>("TitleBar").MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };
            Find<Button>("BtnMin").Click += (s, e) => win.WindowState = WindowState.Minimized;
            Find<Button>("BtnClose").Click += (s, e) => win.Close();

            if (uninstall)
            {
                // In uninstall mode the program runs as Uninstall.exe inside the launcher folder,
                // so the folder of the running assembly is the folder to clean up.
                launcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Find<TextBlock>("Caption").Text = AppName + "  ·  Удаление";
                Find<TextBlock>("UnPath").Text = launcherDir;
                Find<Button>("BtnUnCancel").Click += (s, e) => win.Close();
                Find<Button>("BtnUninstall").Click += async (s, e) => await Uninstall();
                ShowPage("PageUninstall", false);
                // With /auto, uninstall runs as soon as the window is loaded and the window then
                // closes, whatever the result.
                if (auto) win.Loaded += async (s, e) => { await Uninstall(); win.Close(); };
                return;
            }

            ShowPaths();
            // A chosen folder is kept only if its name already ends with AppName. For example,
            // D:\Apps becomes D:\Apps\AppName, while D:\Apps\AppName stays as it is.
            Find<Button>("BtnLauncherDir").Click += (s, e) =>
            {
                var p = PickFolder("Куда поставить лаунчер", launcherDir);
                if (p == null) return;
                // Выбранную папку используем, только если это уже папка лаунчера;
                // иначе ставим в подпапку "DALBEREX +", чтобы рядом не разбрасывать файлы.
                launcherDir = p.TrimEnd('\\').EndsWith(AppName, StringComparison.OrdinalIgnoreCase)
                    ? p : Path.Combine(p, AppName);
                ShowPaths();
            };
            Find<Button>("BtnGameDir").Click += (s, e) =>
            {
                // A folder that holds the game exe or is empty is used directly; any other folder
                // gets an AppName subfolder. cfg.exe comes from the loaded config.
                var p = PickFolder("Папка игры: уже установленная или пустая для новой", newGameDir);
                if (p == null) return;
                // папка с игрой или пустая — берём её, иначе ставим в подпапку "DALBEREX +", чтобы не разбрасывать файлы
                newGameDir = File.Exists(Path.Combine(p, cfg.exe)) || !Directory.EnumerateFileSystemEntries(p).Any()
                    ? p : Path.Combine(p, AppName);
                // Picking a folder with the game in it, or having no detected game, selects the
                // "new folder" option, so Install uses newGameDir and updates that folder in
                // place.
                if (foundGameDir == "" || File.Exists(Path.Combine(p, cfg.exe))) Find<RadioButton>("RbNew").IsChecked = true;
                ShowPaths();
            };
            Find<Button>("BtnInstall").Click += async (s, e) => await Install();

            win.Loaded += async (s, e) =>
            {
                // A failed config download or parse is ignored and the default Config stays in
                // use.
                try { var json = await GetStrM(ConfigUrl); cfg = Json.Deserialize<Config>(json) ?? cfg; }
                catch { }
                // Detection walks the registry, shortcuts and disks, so it runs on the thread
                // pool; only its result comes back to the UI thread.
                ShowFound(await System.Threading.Tasks.Task.Run(() => DetectGame()));
                if (!auto) return;
                // для /auto можно указать папку игры: /from=<папка с игрой> или /game=<куда поставить>
                if (Arg("/from=") != "") ShowFound(Arg("/from="));
                // /from replaces the detected game; /game sets the target and, when /from is
                // absent, makes Install use newGameDir instead of any detected folder.
                if (Arg("/game=") != "") { newGameDir = Arg("/game="); if (Arg("/from=") == "") Find<RadioButton>("RbNew").IsChecked = true; }
                if (Arg("/dir=") != "") launcherDir = Arg("/dir=");
                Find<CheckBox>("CbDesktop").IsChecked = !Has("/nodesktop");
                Find<CheckBox>("CbStart").IsChecked = !Has("/nostart");
                ShowPaths();
                await Install();
                // Install shows PageDone whenever it gets past the launcher stage, even if game
                // files failed and only a note was shown. Exit code 1 therefore means a folder
                // check failed or the launcher copy failed.
                Environment.ExitCode = Find<Grid>("PageDone").Visibility == Visibility.Visible ? 0 : 1;
                win.Close();
            };
        }

        private static void ShowPaths()
        {
            Find<TextBlock>("LauncherPath").Text = launcherDir;
            Find<TextBlock>("NewPath").Text = newGameDir;
            // Hides any earlier error, so changing a folder clears a message about the previous
            // choice.
            Find<TextBlock>("Error").Visibility = Visibility.Collapsed;
        }

        // нашли игру — показываем её; не нашли — предлагаем скачать с сайта
        private static void ShowFound(string found)
        {
            // A null argument is stored as "" and handled like "nothing found".
            foundGameDir = found ?? "";
            var rbFound = Find<RadioButton>("RbFound");
            var hint = Find<TextBlock>("GameHint");
            if (foundGameDir != "")
            {
                Find<TextBlock>("FoundPath").Text = foundGameDir;
                rbFound.Visibility = Visibility.Visible;
                rbFound.IsChecked = true;
                // The hint shows which of Install's two paths the found folder leads to: update in
                // place, or copy into newGameDir.
                hint.Text = IsOurs(foundGameDir)
                    ? "DALBEREX + уже установлен в этой папке — обновлю на месте."
                    : "Игра найдена. Её не трогаю: сделаю свою копию (около 13 ГБ) в папке ниже — кнопкой «Изменить» можно выбрать другую.";
            }
            else
            {
                rbFound.Visibility = Visibility.Collapsed;
                Find<RadioButton>("RbNew").IsChecked = true;
                Find<TextBlock>("NewTitle").Text = "Папка игры";
                // Without a packUrl in the config the game cannot be downloaded, so the hint only
                // suggests pointing to an existing folder.
                hint.Text = string.IsNullOrEmpty(cfg.packUrl)
                    ? "Установленная игра не найдена. Если она есть — нажмите «Изменить» и укажите её папку."
                    : "Игра будет скачана с нашего сайта (около 13 ГБ на диске). Папку можно поменять кнопкой «Изменить».";
            }
        }

        /// <summary>
        /// The resource is copied into a MemoryStream and loaded with OnLoad, then frozen. The
        /// bitmap then holds its own pixels after the resource stream is disposed and can be used
        /// from any thread.
        /// </summary>
        private static BitmapImage Res(string name)
        {
            var bmp = new BitmapImage();
            using (var s = typeof(Setup).Assembly.GetManifestResourceStream(name))
            {
                var ms = new MemoryStream();
                s.CopyTo(ms);
                ms.Position = 0;
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
            }
            return bmp;
        }

        // ===================== выбор папки =====================
        // Диалог открывается на ближайшей существующей папке из текущего пути.
        private static string PickFolder(string title, string start)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                ShowNewFolderButton = true
            })
            {
                // Walks up parent folders until one exists; Path.GetDirectoryName returns null
                // above a root, which ends the loop. For example, a path like D:\Games\AppName
                // that does not exist yet opens at D:\Games.
                var dir = start;
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
                if (!string.IsNullOrEmpty(dir)) d.SelectedPath = dir;
                // Returns null on cancel, and both folder buttons treat null as "keep the current
                // path".
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
            }
        }

        // ===================== страницы и шаги =====================
        private static void ShowPage(string name, bool animate = true)
        {
            // Exactly one of the four page grids is visible after this call; an unknown name hides
            // all of them.
            foreach (var n in new[] { "PageOptions", "PageProgress", "PageDone", "PageUninstall" })
                Find<Grid>(n).Visibility = n == name ? Visibility.Visible : Visibility.Collapsed;
            // Fades in and slides the page up 12 px over 320 ms. This is skipped in shot mode so
            // the rendered PNG shows the final state.
            if (animate && !shot)
            {
                var g = Find<Grid>(name);
                var tr = new TranslateTransform(0, 12);
                g.RenderTransform = tr;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                g.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
                tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            }
        }

        /// <summary>
        /// Rebuilds the step list each call. Steps before cur get the Ok brush, the step at cur
        /// gets the accent and bold text, and later steps get a faint white dot; cur values past
        /// the end mark every step as done.
        /// </summary>
        private static void Step(int cur)
        {
            var steps = Find<StackPanel>("Steps");
            steps.Children.Clear();
            for (int i = 0; i < StepNames.Length; i++)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
                row.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center,
                    Fill = i < cur ? B("Ok") : (i == cur ? B("AccentGrad") : new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)))
                });
                row.Children.Add(new TextBlock
                {
                    Text = StepNames[i], Margin = new Thickness(14, 0, 0, 0), FontSize = 14.5,
                    FontFamily = (FontFamily)root.FindResource("Sans"),
                    Foreground = i == cur ? B("Ink") : (i < cur ? B("Ink2") : B("Muted")),
                    FontWeight = i == cur ? FontWeights.SemiBold : FontWeights.Normal
                });
                steps.Children.Add(row);
            }
        }

        /// <summary>
        /// The fraction is clamped to 0..1, and the bar width is the Track width times the
        /// fraction. For example, 0.62 on a 400 px track gives 248 px and "62%".
        /// </summary>
        private static void Progress(double frac, string text = null)
        {
            if (text != null) Find<TextBlock>("Status").Text = text;
            frac = Math.Max(0, Math.Min(1, frac));
            Find<TextBlock>("Percent").Text = ((int)Math.Round(frac * 100)) + "%";
            var bar = Find<Border>("Bar");
            var w = Find<Border>("Track").ActualWidth * frac;
            // In shot mode the width is set directly, because an animation would not advance
            // before the frame is rendered.
            if (shot) { bar.Width = w; return; }
            bar.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(w, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        private static void Error(string text)
        {
            var e = Find<TextBlock>("Error");
            e.Text = text;
            e.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Creates the folder as a side effect, then proves write access by writing and deleting an
        /// empty probe file. Any exception means the folder is not writable.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try { Directory.CreateDirectory(dir); var f = Path.Combine(dir, ".dalberex-write-test"); File.WriteAllText(f, ""); File.Delete(f); return true; }
            catch { return false; }
        }

        // ===================== установка =====================
        private static async System.Threading.Tasks.Task Install()
        {
            // Guards against a second click, or auto mode, starting another install while one
            // runs. busy is set only after the checks below pass.
            if (busy) return;
            var dir = launcherDir;
            // Three cases: a found folder that is not ours is copied from (src) into newGameDir; a
            // found folder that is ours is updated in place (src empty, game set to it); otherwise
            // newGameDir is filled directly.
            var useFound = Find<RadioButton>("RbFound").IsChecked == true && foundGameDir != "";
            var src = useFound && !IsOurs(foundGameDir) ? foundGameDir : "";
            var game = useFound && src == "" ? foundGameDir : newGameDir;
            var desktop = Find<CheckBox>("CbDesktop").IsChecked == true;
            var start = Find<CheckBox>("CbStart").IsChecked == true;

            if (!CanWrite(dir))
            { Error("В папку лаунчера нельзя записать. Выберите другую — например, в «Документах» или на другом диске."); return; }
            if (!CanWrite(game))
            { Error("В папку игры нельзя записать. Выберите другую папку или запустите установку от имени администратора."); return; }
            // если выбрали уже установленную игру, докачиваем её на месте и не затираем себя же копией
            if (src != "" && string.Equals(Path.GetFullPath(src).TrimEnd('\\'), Path.GetFullPath(game).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) src = "";
            // When copying, the bytes still to copy plus 300 MB of headroom must fit in the target
            // drive's free space. If the estimate itself fails, the check is skipped and the
            // install goes on.
            if (src != "")
            {
                try
                {
                    var need = await System.Threading.Tasks.Task.Run(() => CopyPlan(src, game).Sum(x => x.Item3));
                    var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(game)));
                    if (di.AvailableFreeSpace < need + (long)300 * 1024 * 1024)
                    { Error(string.Format("На диске {0} не хватает места для игры: нужно {1:0.0} ГБ, свободно {2:0.0} ГБ. Выберите другую папку игры.", di.Name, need / 1073741824.0, di.AvailableFreeSpace / 1073741824.0)); return; }
                }
                catch { }
            }

            // Past this point the install leaves the options page; only a failure in the launcher
            // stage below brings it back.
            busy = true;
            ShowPage("PageProgress");
            Step(0);
            // The short delay lets the dispatcher draw the progress page before the background
            // work starts.
            await System.Threading.Tasks.Task.Delay(60);
            var exe = Path.Combine(dir, LauncherExe);
            try
            {
                Progress(0.03, "Копирую лаунчер…");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The running launcher from this folder must exit first, otherwise its exe
                    // could not be overwritten.
                    StopLauncher(exe);
                    Extract("DalberexLauncher.exe", exe);
                    Extract("DalberexLauncher.exe.config", exe + ".config");
                    // сам установщик = деинсталлятор (запуск с ключом /uninstall)
                    var self = Assembly.GetExecutingAssembly().Location;
                    var un = Path.Combine(dir, "Uninstall.exe");
                    // When the installer is itself running as this folder's Uninstall.exe, the
                    // copy is skipped, since a file cannot be copied onto itself while it runs.
                    if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(un), StringComparison.OrdinalIgnoreCase))
                        File.Copy(self, un, true);
                });
                Progress(0.12);
                await System.Threading.Tasks.Task.Delay(250);
                Step(1);
                Progress(0.14, "Создаю ярлыки…");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // An unticked box removes a shortcut left by an earlier install instead of
                    // only not creating one.
                    if (desktop) Shortcut(DesktopLnk, exe, dir); else TryDelete(DesktopLnk);
                    if (start) Shortcut(StartLnk, exe, dir); else TryDelete(StartLnk);
                    Register(dir, exe);
                    // Saved so the next run's SavedGameDir and DetectGame check this folder first.
                    SaveGameDir(game);
                });
                Progress(0.20);
                await System.Threading.Tasks.Task.Delay(250);
            }
            catch (Exception ex)
            {
                // Only the launcher and shortcut stage sends failures back to the options page;
                // the game stages below return text notes instead of throwing.
                busy = false;
                ShowPage("PageOptions");
                Error("Установка не удалась: " + ex.Message);
                return;
            }

            Step(2);
            string note = "";
            // всё идёт в один диапазон 20–100%, чтобы установка не скакала назад,
            // когда сначала копируем с другого диска, а потом докачиваем файлы.
            bool pack = !string.IsNullOrEmpty(cfg.packUrl);
            // The copy gets progress 0.2 to 0.55 when a pack follows, or 0.2 to 0.9 when only the
            // per-file sync follows.
            if (src != "")
            {
                // Полная копия игры — её лаунчер будет обновлять на месте, не трогая старое
                syncFrom = pack ? 0.55 : 0.9;
                note = await CopyGame(src, game);
            }
            // The pack runs only if the copy succeeded or was not needed; a non-empty note skips
            // every later stage.
            if (note == "" && pack)
            {
                // Быстрый путь: архив игры одним потоком с распаковкой на лету.
                // Файлы из списка пропускаем — они догонятся поштучной проверкой ниже.
                var bulk = syncFrom;
                var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Paths listed in the manifest are passed to GamePack.Sync as a skip set; a
                    // failure to fetch or read the manifest just leaves the set empty.
                    if (!string.IsNullOrEmpty(cfg.manifestUrl))
                    {
                        var mj = await GetStrM(cfg.manifestUrl);
                        foreach (var f in Json.Deserialize<List<Dictionary<string, object>>>(mj) ?? new List<Dictionary<string, object>>())
                        { object p; if (f.TryGetValue("path", out p) && p != null) skip.Add(p.ToString()); }
                    }
                }
                catch { }
                // The first item of each report is scaled into the range from bulk to 0.95, and
                // the second item becomes the status text. Reports arriving after busy is cleared
                // are ignored.
                note = await GamePack.Sync(game, cfg.packUrl, new Progress<Tuple<double, string>>(t =>
                {
                    if (busy) Progress(bulk + (0.95 - bulk) * t.Item1, t.Item2);
                }), skip, null);
                // SyncGame then covers only 0.95 to 1.
                syncFrom = 0.95;
            }
            // Per-file verification runs after the pack and also alone when there is no pack; it
            // is skipped only if an earlier stage left a note.
            if (note == "") note = await SyncGame(game);

            // системные компоненты, без которых игра падает при запуске
            bool hasGame = File.Exists(Path.Combine(game, cfg.exe));
            // The component check runs only when the game exe exists and no earlier stage failed.
            if (hasGame && note == "")
            {
                Progress(0.99, "Проверяю системные компоненты…");
                note = await System.Threading.Tasks.Task.Run(() => Components(game));
            }

            // Step(3) is past the last index, so all three steps show as done.
            Step(3);
            Progress(1, "Готово");
            await System.Threading.Tasks.Task.Delay(350);
            Find<TextBlock>("DoneText").Text = "Лаунчер установлен: " + dir + "\nПапка игры: " + game;
            // Success without a game exe (no pack, no copy and no manifest files) still ends on
            // the done page, with this advice in place of an error.
            if (note == "" && !hasGame)
                note = "Игра на этом компьютере не найдена. Установите игру и запустите этот установщик ещё раз — он найдёт её и подготовит сам.";
            var hint = Find<TextBlock>("DoneNote");
            hint.Text = note;
            hint.Visibility = note == "" ? Visibility.Collapsed : Visibility.Visible;
            // The launcher is started only if the run box is ticked; a start failure is ignored
            // and the window closes anyway.
            Find<Button>("BtnDone").Click += (s, e) =>
            {
                if (Find<CheckBox>("CbRun").IsChecked == true)
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = exe, WorkingDirectory = dir, UseShellExecute = true }); } catch { }
                win.Close();
            };
            busy = false;
            ShowPage("PageDone");
        }

        /// <summary>
        /// File.Create overwrites any existing file at dst.
        /// </summary>
        private static void Extract(string res, string dst)
        {
            using (var s = typeof(Setup).Assembly.GetManifestResourceStream(res))
            using (var fs = File.Create(dst)) s.CopyTo(fs);
        }

        /// <summary>
        /// Stops only processes with the launcher's name whose main module path equals exe, so
        /// copies running from other folders are left alone. Each one is asked to close, gets 1.5
        /// s, and is then killed and given up to 3 s more.
        /// </summary>
        private static void StopLauncher(string exe)
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe)))
                try
                {
                    // MainModule can throw for processes this one cannot inspect; the catch skips
                    // such a process.
                    if (!string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    p.CloseMainWindow();
                    if (!p.WaitForExit(1500)) { p.Kill(); p.WaitForExit(3000); }
                }
                catch { }
        }

        private static void TryDelete(string file) { try { if (File.Exists(file)) File.Delete(file); } catch { } }

        /// <summary>
        /// Uses the WScript.Shell COM object by late binding, so no interop assembly is needed.
        /// Save writes the .lnk, replacing an existing one.
        /// </summary>
        private static void Shortcut(string lnk, string target, string dir)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var sh = Activator.CreateInstance(t);
            object sc = null;
            try
            {
                sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { AppName + " — лаунчер" });
                // ",0" selects the first icon inside the launcher exe.
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            finally
            {
                // Both COM objects are released in finally, so a failed property set does not
                // leave them alive.
                if (sc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
            }
        }

        /// <summary>
        /// Reuses the caller's shell object and returns "" on any failure, so one broken shortcut
        /// does not stop a scan.
        /// </summary>
        private static string ShortcutTarget(object sh, Type t, string lnk)
        {
            object sc = null;
            try
            {
                sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                return (sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) ?? "").ToString();
            }
            catch { return ""; }
            finally { if (sc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc); }
        }

        /// <summary>
        /// Writes a per-user uninstall entry under HKCU. Its InstallLocation is what Main reads
        /// back as the default launcher folder.
        /// </summary>
        private static void Register(string dir, string exe)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(UninstKey))
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "DALBEREX ONLINE");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", dir);
                // This command line is how the program later starts in uninstall mode (Main checks
                // for /uninstall).
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is given in kilobytes, so 1024 means about 1 MB.
                k.SetValue("EstimatedSize", 1024, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Returns "" if the key or value is missing or the registry read fails.
        /// </summary>
        private static string RegValue(string name)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(UninstKey)) return k == null ? "" : (k.GetValue(name) ?? "").ToString(); }
            catch { return ""; }
        }

        /// <summary>
        /// A missing or unreadable settings file gives an empty dictionary, so callers never see
        /// null.
        /// </summary>
        private static Dictionary<string, object> LoadSettings()
        {
            try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile, System.Text.Encoding.UTF8)) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        private static string SavedGameDir()
        {
            object v;
            return LoadSettings().TryGetValue("gameDir", out v) && v != null ? v.ToString() : "";
        }

        /// <summary>
        /// Read, change, write: other keys already in settings.json are kept.
        /// </summary>
        private static void SaveGameDir(string game)
        {
            Directory.CreateDirectory(DataDir);
            var d = LoadSettings();
            d["gameDir"] = game;
            File.WriteAllText(SettingsFile, Json.Serialize(d), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Fixed, ready drives are sorted by free space and the largest wins. If none qualify or
        /// enumeration throws, the system drive root is used.
        /// </summary>
        private static string BestDrive()
        {
            // диск с наибольшим свободным местом — туда поставится новая копия игры
            try
            {
                var d = DriveInfo.GetDrives()
                    .Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                    .OrderByDescending(x => x.AvailableFreeSpace).FirstOrDefault();
                if (d != null) return d.RootDirectory.FullName;
            }
            catch { }
            return Path.GetPathRoot(Environment.SystemDirectory);
        }

        // ===================== поиск игры =====================
        private static string FindExe(string dir, int depth)
        {
            // Checks dir for cfg.exe, then recurses depth-first into subfolders with one less
            // depth. With depth 2 it looks in the folder, its children and its grandchildren; an
            // unreadable folder returns null for that branch.
            try
            {
                var p = Path.Combine(dir, cfg.exe);
                if (File.Exists(p)) return p;
                if (depth > 0)
                    foreach (var d in Directory.GetDirectories(dir))
                    {
                        var r = FindExe(d, depth - 1);
                        if (r != null) return r;
                    }
            }
            catch { }
            return null;
        }

        // «Radmir» в любом регистре — папка игры, ярлык или запись в реестре
        private static bool IsRadmir(string s) { return s != null && s.IndexOf("radmir", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Returns the first folder that really contains cfg.exe, in this order: saved gameDir, the
        /// gameDir of an older install's settings.json, uninstall registry entries, shortcuts, then
        /// a folder scan of the drives. Returns "" if none matches.
        /// </summary>
        private static string DetectGame()
        {
            // папку игры запоминали в прошлый раз — проверим её первой
            try { var g = SavedGameDir(); if (g != "" && File.Exists(Path.Combine(g, cfg.exe))) return g; } catch { }
            // если уже стоит предыдущий DALBEREX ONLINE — игра в его папке
            try { var f = Path.Combine(Local, "DalberexOnline", "settings.json"); var d = File.Exists(f) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f)) : null;
                // Reads settings.json from an older install's own LocalApplicationData folder; its
                // gameDir is used only if the exe exists there.
                object g; if (d != null && d.TryGetValue("gameDir", out g) && g != null && File.Exists(Path.Combine(g.ToString(), cfg.exe))) return g.ToString(); } catch { }
            // собираем кандидатов: папки, в имени или пути которых есть radmir
            var cands = new List<string>();
            // Normalises a candidate: trims spaces and quotes, swaps a file path for its folder,
            // and adds it only if that folder exists.
            Action<string> add = d =>
            {
                if (string.IsNullOrWhiteSpace(d)) return;
                try
                {
                    d = d.Trim().Trim('"');
                    if (File.Exists(d)) d = Path.GetDirectoryName(d);
                    if (Directory.Exists(d)) cands.Add(d);
                }
                catch { }
            };
            // из реестра: записи в «Установке и удалении программ» с radmir в имени
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    try
                    {
                        // Each of the two hives is opened in both the 64-bit and the 32-bit
                        // registry views, so entries written by 32-bit installers are found too.
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var un = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (un == null) continue;
                            foreach (var name in un.GetSubKeyNames())
                                using (var k = un.OpenSubKey(name))
                                {
                                    // An entry counts if its key name or DisplayName contains the
                                    // substring IsRadmir looks for.
                                    if (k == null || (!IsRadmir(name) && !IsRadmir((k.GetValue("DisplayName") ?? "").ToString()))) continue;
                                    foreach (var v in new[] { "InstallLocation", "DisplayIcon", "UninstallString" })
                                    {
                                        var x = (k.GetValue(v) ?? "").ToString(); var i = x.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                                        add(i >= 0 ? x.Substring(0, i + 4) : x);
                                    }
                                }
                        }
                    }
                    catch { }
            // через ярлыки на рабочем столе и в меню «Пуск»
            try
            {
                // One shell object serves every shortcut read, and a failure inside one folder
                // only skips that folder.
                var t = Type.GetTypeFromProgID("WScript.Shell"); var sh = Activator.CreateInstance(t);
                foreach (var dir in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
                    Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
                    try { foreach (var lnk in Directory.EnumerateFiles(Environment.GetFolderPath(dir), "*.lnk", SearchOption.AllDirectories))
                    { var tg = ShortcutTarget(sh, t, lnk); if (IsRadmir(lnk) || IsRadmir(tg)) add(tg); } } catch { }
                // Released only when the scan completes; an exception before this line skips the
                // release.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
            }
            catch { }
            // и поиск по дискам: папка на любой букве, в имени которой есть radmir
            try
            {
                var roots = new List<string>();
                // Search roots are each fixed drive root plus its Games, Игры and Program Files
                // folders, and the user's Desktop, Documents and Downloads.
                foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
                { var r = d.RootDirectory.FullName; roots.Add(r); foreach (var s in new[] { "Games", "Игры", "Program Files", "Program Files (x86)" }) roots.Add(Path.Combine(r, s)); }
                var prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                foreach (var s in new[] { "Desktop", "Documents", "Downloads" }) roots.Add(Path.Combine(prof, s));
                // Only the immediate subfolders of each root are checked by name; the recursion
                // happens later in FindExe.
                foreach (var root in roots)
                    try { foreach (var dir in Directory.GetDirectories(root)) if (IsRadmir(Path.GetFileName(dir))) add(dir); }
                    catch { }
            }
            catch { }
            // Candidates are checked in the order they were added, so registry hits win over
            // shortcuts, and shortcuts over the disk scan.
            foreach (var c in cands) { var exe = FindExe(c, 2); if (exe != null) return Path.GetDirectoryName(exe); }
            return "";
        }

        // ===================== файлы игры =====================
        private static string Sha1(string file)
        {
            // Returns the hash as 40 lowercase hex characters without dashes, the same form the
            // manifest's sha1 is lowered to before comparing.
            using (var sha = System.Security.Cryptography.SHA1.Create())
            using (var fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // путь из файла списка: не выходит из папки игры, из него убрано "/" в начале
        private static string Inside(string dir, string rel)
        {
            // Resolves rel under dir and accepts it only if it stays strictly inside. For example,
            // with dir D:\G, "/data/a.img" gives D:\G\data\a.img, while "../x" gives D:\x and "/"
            // gives D:\G\ itself, and both return null.
            var root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            var p = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\').TrimStart('\\')));
            return p.StartsWith(root, StringComparison.OrdinalIgnoreCase) && p.Length > root.Length ? p : null;
        }

        // в этой папке уже стоит DALBEREX + — её файлы лаунчер обновит по списку
        private static bool IsOurs(string dir)
        {
            // A folder counts as ours only when it holds the Marker subfolder and is writable; any
            // error counts as not ours.
            try { return Directory.Exists(Path.Combine(dir, Marker)) && CanWrite(dir); }
            catch { return false; }
        }

        // Что и куда копировать: список с размерами; уже скопированные файлы (тот же размер и время) пропускаем.
        private static List<Tuple<string, string, long>> CopyPlan(string src, string dst)
        {
            // Each entry is (source file, target file, size). Logs, debug symbols, leftover .part
            // files and dumps are never copied.
            var list = new List<Tuple<string, string, long>>();
            var srcRoot = Path.GetFullPath(src).TrimEnd('\\') + "\\";
            try
            {
                foreach (var f in Directory.EnumerateFiles(srcRoot, "*", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".log" || ext == ".pdb" || ext == ".part" || ext == ".dmp") continue;
                    var fi = new FileInfo(f);
                    var dstFile = Path.Combine(dst, f.Substring(srcRoot.Length));
                    var di = new FileInfo(dstFile);
                    // A target with the same length and a write time within 3 seconds counts as
                    // already copied. This works because CopyGame sets each copied file's write
                    // time to the source's.
                    if (di.Exists && di.Length == fi.Length && Math.Abs((di.LastWriteTimeUtc - fi.LastWriteTimeUtc).TotalSeconds) < 3)
                        continue;
                    list.Add(Tuple.Create(f, dstFile, fi.Length));
                }
            }
            catch (Exception ex) { throw new IOException("папка " + src + " читается не вся: " + ex.Message, ex); } // иначе скопировалась бы только часть игры
            return list;
        }

        // Копируем саму игру с другого диска. Файл льём в соседний .part и только потом
        // переименовываем, так что оборванное копирование можно продолжить, а не начинать заново.
        private static async System.Threading.Tasks.Task<string> CopyGame(string src, string dst)
        {
            // Progress runs from 0.2 up to the current syncFrom. A failure returns a note instead
            // of throwing, and Install then skips the later stages.
            double from = 0.2, to = syncFrom;
            try
            {
                Progress(from, "Считаю файлы игры…");
                var list = await System.Threading.Tasks.Task.Run(() => CopyPlan(src, dst));
                long total = list.Sum(x => x.Item3), done = 0, mark = 0, tick = 0;
                double speed = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // крупный буфер: мелкими блоками копирование с диска на диск идёт дольше
                var buf = new byte[1 << 20];

                foreach (var it in list)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(it.Item2));
                    // Each file is written to a .part file that FileMode.Create overwrites, so
                    // resuming works per whole file: a file cut off midway is copied again from
                    // its start.
                    var part = it.Item2 + ".part";
                    using (var inp = new FileStream(it.Item1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true))
                    using (var outp = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                    {
                        int n;
                        while ((n = await inp.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await outp.WriteAsync(buf, 0, n);
                            done += n;
                            var now = sw.ElapsedMilliseconds;
                            if (now - tick >= 400)
                            {
                                // Speed is measured over windows of at least 400 ms. For example,
                                // 200 MB written in 500 ms gives 200 / 0.5 = 400 MB/s.
                                speed = (done - mark) / 1048576.0 / ((now - tick) / 1000.0);
                                mark = done; tick = now;
                                // Math.Max keeps the division valid when the plan has zero bytes,
                                // for example a list of only empty files.
                                Progress(from + (to - from) * done / Math.Max(1, total),
                                    string.Format("Копирую игру — {0:0.0} из {1:0.0} ГБ · {2:0} МБ/с", done / 1073741824.0, total / 1073741824.0, speed));
                            }
                        }
                    }
                    // Replaces any older target, then moves the finished .part into place. Copying
                    // the source's write time over is what lets CopyPlan skip this file on the
                    // next run.
                    if (File.Exists(it.Item2)) File.Delete(it.Item2);
                    File.Move(part, it.Item2);
                    try { File.SetLastWriteTimeUtc(it.Item2, File.GetLastWriteTimeUtc(it.Item1)); } catch { }
                }
                Progress(to, "Игра скопирована");
                return "";
            }
            catch (Exception ex)
            {
                return "Скопировать игру не удалось (" + ex.Message + "). Запустите установщик ещё раз — копирование продолжится с того же места.";
            }
        }

        // Системные компоненты, без которых игра падает при первом запуске.
        private static string Components(string game)
        {
            // Returns "" when nothing is missing, otherwise a note naming each missing component.
            var missing = new List<string>();
            try
            {
                // On a 64-bit OS the 32-bit system folder (SystemX86) is checked, because the
                // archives and runtime checked here are x86.
                var sys = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System);
                var gameDir = Path.GetFullPath(game).TrimEnd('\\');
                // Each pair is a DLL name and the cabinet file under the game's libs\directx
                // folder that can supply it.
                var dx = new[] { new[] { "d3dx9_25.dll", "Apr2005_d3dx9_25_x86.cab" }, new[] { "d3dx9_43.dll", "Jun2010_d3dx9_43_x86.cab" },
                    new[] { "d3dcompiler_43.dll", "Jun2010_D3DCompiler_43_x86.cab" } };
                foreach (var d in dx)
                {
                    // библиотека «стоит», только если есть у системы или лежит в папке самой игры
                    if (File.Exists(Path.Combine(sys, d[0]))) continue;
                    if (File.Exists(Path.Combine(gameDir, d[0]))) continue;
                    // иначе распаковываем её из архива в папке libs\directx игры, если он там есть
                    var cab = Path.Combine(gameDir, "libs", "directx", d[1]);
                    // expand.exe with -F: extracts just that DLL from the cabinet into the game
                    // folder. The wait is capped at 60 s, and any error falls through to the check
                    // below.
                    try { if (File.Exists(cab)) { using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = Path.Combine(Environment.SystemDirectory, "expand.exe"),
                      Arguments = "\"-F:" + d[0] + "\" \"" + cab + "\" \"" + gameDir + "\"",
                      UseShellExecute = false, CreateNoWindow = true })) p.WaitForExit(60000); } } catch { }
                    if (!File.Exists(Path.Combine(gameDir, d[0]))) missing.Add("DirectX 9 (" + d[0] + ")");
                }
                // The Visual C++ runtime is only checked in the system folder and never extracted;
                // if it is missing, it is only reported.
                if (!File.Exists(Path.Combine(sys, "vcruntime140.dll")))
                    missing.Add("Visual C++ 2015–2022 x86");
            }
            catch { }
            // An unexpected exception leaves the list as it was, so only the components found
            // missing before the error are reported.
            return missing.Count == 0 ? "" :
                "Не хватает системных компонентов: " + string.Join(", ", missing) + ". Установите их из папки игры libs — без них игра не запустится.";
        }

        private static async System.Threading.Tasks.Task<string> SyncGame(string dir)
        {
            double from = syncFrom;
            // Maps a stage fraction x onto the rest of the bar. For example, with from = 0.95,
            // f(0.5) = 0.975; the first 15% of the range goes to checking and the remaining 85% to
            // downloading.
            Func<double, double> f = x => from + (1 - from) * x;
            try
            {
                // сначала снимаем то, что больше не нужно (старые файлы)
                if (!string.IsNullOrEmpty(cfg.removeUrl))
                {
                    Progress(f(0), "Убираю лишние файлы…");
                    var rj = await GetStrM(cfg.removeUrl);
                    var rm = Json.Deserialize<List<string>>(rj) ?? new List<string>();
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        foreach (var rel in rm)
                        {
                            // Entries that resolve outside the game folder, or to the folder
                            // itself, are skipped.
                            var p = Inside(dir, rel); if (p == null) continue;
                            try
                            {
                                // An entry ending in a slash names a directory, which is deleted
                                // with all its contents; other entries delete one file. A failed
                                // delete is ignored.
                                if (rel.EndsWith("/") || rel.EndsWith("\\"))
                                { if (Directory.Exists(p)) Directory.Delete(p, true); }
                                else if (File.Exists(p)) File.Delete(p);
                            }
                            catch { }
                        }
                    });
                }
                // Without a manifest there is nothing to verify, so the bar just moves to the end
                // of this range.
                if (string.IsNullOrEmpty(cfg.manifestUrl)) { Progress(f(1), "Проверяю папку игры…"); await System.Threading.Tasks.Task.Delay(300); return ""; }
                Progress(f(0), "Получаю список файлов игры…");
                var json = await GetStrM(cfg.manifestUrl);
                var list = Json.Deserialize<System.Collections.Generic.List<FileEntry>>(json);
                var need = new System.Collections.Generic.List<FileEntry>();
                int n = 0;
                foreach (var fe in list)
                {
                    n++;
                    var dst = Inside(dir, fe.path); if (dst == null) continue;
                    // Size is compared first, and the costly SHA-1 runs only when the size already
                    // matches. Missing, wrong-size or wrong-hash files go into need.
                    bool ok = File.Exists(dst) && new FileInfo(dst).Length == fe.size;
                    if (ok) ok = await System.Threading.Tasks.Task.Run(() => Sha1(dst) == fe.sha1.ToLowerInvariant());
                    if (!ok) need.Add(fe);
                    // Updates progress every 20 files and on the last one. For example, file 40 of
                    // 200 gives f(0.03).
                    if (n % 20 == 0 || n == list.Count) Progress(f(0.15 * n / list.Count), "Проверяю файлы игры: " + n + " из " + list.Count);
                }
                // The download total counts only the files that failed verification, so the size
                // text shows what is left, not the whole game.
                long total = need.Sum(x => x.size), done = 0, mark = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long tick = 0; double speed = 0;
                foreach (var fe in need)
                {
                    var dst = Inside(dir, fe.path);
                    var tmp = dst + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // The file URL is filesUrl without a trailing slash, then "/", then the
                    // escaped manifest path. GetFileM can switch this to the mirror.
                    using (var resp = await GetFileM(cfg.filesUrl.TrimEnd('/') + "/" + Uri.EscapeUriString(fe.path)))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var src = await resp.Content.ReadAsStreamAsync())
                        using (var outp = File.Create(tmp))
                        {
                            var buf = new byte[131072]; int r;
                            while ((r = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                            {
                                await outp.WriteAsync(buf, 0, r);
                                done += r;
                                var now = sw.ElapsedMilliseconds;
                                if (now - tick >= 400) { speed = (done - mark) / 1048576.0 / ((now - tick) / 1000.0); mark = done; tick = now;
                                    Progress(f(0.15 + 0.85 * done / Math.Max(1, total)), string.Format("Скачиваю игру — {0:0.0} из {1:0.0} МБ · {2:0.0} МБ/с", done / 1048576.0, total / 1048576.0, speed)); }
                            }
                        }
                    }
                    // A downloaded file whose hash does not match is deleted and ends the whole
                    // sync with a note; files already moved into place stay and pass verification
                    // next time.
                    if (await System.Threading.Tasks.Task.Run(() => Sha1(tmp)) != fe.sha1.ToLowerInvariant())
                    { File.Delete(tmp); throw new IOException("файл " + fe.path + " скачался с ошибкой"); }
                    // The old file is replaced only after the new one has been verified.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                }
                return "";
            }
            catch (Exception ex)
            {
                // Errors become a note shown on the done page instead of failing the install.
                return "Игру докачать не удалось (" + ex.Message + "). Лаунчер продолжит с того же места — нажмите в нём «Играть».";
            }
        }

        // ===================== удаление =====================
        private static async System.Threading.Tasks.Task Uninstall()
        {
            // Deletes the launcher exe and config, both shortcuts, the uninstall registry key and,
            // if the box is ticked, settings.json. The game folder is never touched.
            if (busy) return;
            busy = true;
            var dir = launcherDir;
            var exe = Path.Combine(dir, LauncherExe);
            var settings = Find<CheckBox>("CbSettings").IsChecked == true;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    StopLauncher(exe);
                    // Unlike the TryDelete calls, this delete throws if it fails, for example when
                    // the exe is locked, and sends the user to the error text instead of the done
                    // page.
                    File.Delete(exe);
                    TryDelete(exe + ".config");
                    TryDelete(DesktopLnk);
                    TryDelete(StartLnk);
                    if (settings) TryDelete(SettingsFile);
                    try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }
                });
            }
            catch (Exception ex)
            {
                busy = false;
                var err = Find<TextBlock>("UnError");
                err.Text = "Не удалось удалить: " + ex.Message;
                err.Visibility = Visibility.Visible;
                return;
            }
            // сам установщик/деинсталлятор запущен из папки лаунчера — удалим его после выхода
            var self = Assembly.GetExecutingAssembly().Location;
            // After the window closes, a detached cmd waits about two seconds (three pings),
            // deletes the running uninstaller and removes the launcher folder. rmdir without /s
            // succeeds only if the folder is empty by then.
            win.Closed += (s, e) =>
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" & rmdir \"" + dir + "\"",
                        CreateNoWindow = true, UseShellExecute = false,
                        WorkingDirectory = Path.GetTempPath()
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch { }
            };
            // The shared done page is reused, with its title, text and buttons swapped for
            // uninstall.
            Find<TextBlock>("DoneTitle").Text = "Удалено";
            Find<TextBlock>("DoneText").Text = "Лаунчер " + AppName + " удалён с этого компьютера. Папка игры осталась на месте.";
            Find<CheckBox>("CbRun").Visibility = Visibility.Collapsed;
            Find<Button>("BtnDone").Content = "Закрыть";
            Find<Button>("BtnDone").Click += (s, e) => win.Close();
            busy = false;
            ShowPage("PageDone");
        }

        // ===================== скриншоты (для проверки вида окна) =====================
        private static void ShotPage(string page)
        {
            // Fills the window with fixed sample paths so the screenshots do not depend on this
            // machine.
            launcherDir = @"C:\Users\User\AppData\Local\Programs\DALBEREX ONLINE";
            newGameDir = @"D:\Games\DALBEREX ONLINE";
            ShowPaths();
            // The page keys are options, nogame, uninstall and done; any other value shows the
            // progress page at step 2.
            if (page == "options") ShowFound(@"D:\Games\CRMP");
            else if (page == "nogame") ShowFound("");
            else if (page == "uninstall") { Find<TextBlock>("Caption").Text = AppName + "  ·  Удаление"; Find<TextBlock>("UnPath").Text = launcherDir; ShowPage("PageUninstall"); }
            else if (page == "done")
            {
                Find<TextBlock>("DoneText").Text = "Лаунчер установлен: " + launcherDir + "\nПапка игры: D:\\Games\\CRMP";
                ShowPage("PageDone");
            }
            else { ShowPage("PageProgress"); Step(2); }
        }

        private static void RenderToPng(string path)
        {
            // Notes whether the progress page is showing before root is moved, so a sample
            // progress value can be drawn into it.
            var page = Find<Grid>("PageProgress").Visibility == Visibility.Visible ? "progress" : "";
            // root has to leave the window first, because an element can have only one parent and
            // it is placed inside a new Border next.
            win.Content = null;
            var bg = new Border { Background = new SolidColorBrush(Color.FromRgb(32, 36, 44)), Padding = new Thickness(20), Child = root };
            bg.Measure(new Size(900, 600));
            bg.Arrange(new Rect(0, 0, 900, 600));
            bg.UpdateLayout();
            // Progress reads Track.ActualWidth, so it has to run after layout has sized the track;
            // a second layout pass then applies the bar width.
            if (page == "progress") { Progress(0.62, "Скачиваю игру — 412.6 из 980.0 МБ · 8.4 МБ/с"); bg.UpdateLayout(); }
            // Renders at 900x600 and 96 DPI, the size the Border was just measured and arranged
            // to.
            var rtb = new RenderTargetBitmap(900, 600, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(bg);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(path)) enc.Save(fs);
        }
    }
}
