using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Dalberex.Tests
{
    public class GamePackTests
    {
        static readonly Dictionary<string, string> Game = new Dictionary<string, string>
        {
            { "gta_sa.exe", "исполняемый файл игры, достаточно длинный, чтобы набор занял не одну часть" },
            { "data/main.scm", new string('s', 150) },
            { "models/gta3.img", "модели" },
        };

        internal static string NewDir() { return Path.Combine(Path.GetTempPath(), "dalberex-test-" + Guid.NewGuid().ToString("N")); }

        static void AssertFiles(string dir, Dictionary<string, string> files)
        {
            foreach (var f in files)
                Assert.Equal(f.Value, File.ReadAllText(Path.Combine(dir, f.Key), System.Text.Encoding.UTF8));
        }

        [Fact]
        public async Task Sync_DownloadsThePackIntoAnEmptyFolder()
        {
            using (var site = new PackServer(Game, deflated: new[] { "data/main.scm" }))
            {
                Assert.True(site.Index.parts.Count >= 2);
                string dir = NewDir();
                Assert.Equal("", await GamePack.Sync(dir, site.Url, null));
                AssertFiles(dir, Game);
            }
        }

        [Fact]
        public async Task Sync_OverACompleteFolderDownloadsNothing()
        {
            using (var site = new PackServer(Game))
            {
                string dir = NewDir();
                Assert.Equal("", await GamePack.Sync(dir, site.Url, null));
                Assert.True(File.Exists(Path.Combine(dir, "dalberex", "pack.json")));
                site.PartRequests = 0;
                Assert.Equal("", await GamePack.Sync(dir, site.Url, null));
                Assert.Equal(0, site.PartRequests);
            }
        }

        [Fact]
        public async Task Sync_BadPartFailsAndLeavesNoFile()
        {
            using (var site = new PackServer(Game))
            {
                site.Index.files[2].h = new string('0', 40);
                string dir = NewDir();
                string err = await GamePack.Sync(dir, site.Url, null);
                Assert.StartsWith("Загрузка игры прервалась (", err);
                Assert.False(File.Exists(Path.Combine(dir, "models", "gta3.img")));
            }
        }

        [Fact]
        public async Task Sync_SkipsListedEscapingAndKeptFiles()
        {
            var files = new Dictionary<string, string>(Game) { { "../outside.txt", "наружу" }, { "samp.cfg", "с сайта" } };
            using (var site = new PackServer(files, bigger: new[] { "samp.cfg" }))
            {
                string dir = NewDir();
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "samp.cfg"), "свои настройки игрока");
                string err = await GamePack.Sync(dir, site.Url, null, new HashSet<string> { "models/gta3.img" });
                Assert.Equal("", err);
                Assert.False(File.Exists(Path.Combine(dir, "models", "gta3.img")));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "outside.txt")));
                Assert.Equal("свои настройки игрока", File.ReadAllText(Path.Combine(dir, "samp.cfg")));
                Assert.True(File.Exists(Path.Combine(dir, "gta_sa.exe")));
            }
        }

        [Fact]
        public async Task Sync_WithoutServerWorksFromCachedIndexOnlyWhenNothingIsMissing()
        {
            string whole = NewDir(), broken = NewDir(), url;
            using (var site = new PackServer(Game))
            {
                url = site.Url;
                Assert.Equal("", await GamePack.Sync(whole, url, null));
                Assert.Equal("", await GamePack.Sync(broken, url, null));
            }
            File.Delete(Path.Combine(broken, "data", "main.scm"));
            var results = await Task.WhenAll(GamePack.Sync(whole, url, null), GamePack.Sync(broken, url, null));
            Assert.Equal("", results[0]);
            Assert.StartsWith("Нет связи с сайтом DALBEREX", results[1]);
        }

        [Fact]
        public async Task Sync_AcceptsWholePartWhenServerIgnoresRange()
        {
            using (var site = new PackServer(Game, deflated: new[] { "models/gta3.img" }) { IgnoreRange = true })
            {
                string dir = NewDir();
                // первый файл пропущен — чтение начинается с середины части
                Assert.Equal("", await GamePack.Sync(dir, site.Url, null, new HashSet<string> { "gta_sa.exe" }));
                Assert.Equal(Game["data/main.scm"], File.ReadAllText(Path.Combine(dir, "data", "main.scm")));
                Assert.Equal(Game["models/gta3.img"], File.ReadAllText(Path.Combine(dir, "models", "gta3.img")));
            }
        }

        [Fact]
        public async Task Sync_UpdatedThemeFileDropsItsBackupAndAppliedMark()
        {
            var files = new Dictionary<string, string>(Game) { { "uiresources/hud.css", "body { color: #ffffff; }" } };
            using (var site = new PackServer(files))
            {
                string dir = NewDir(), orig = Path.Combine(dir, "dalberex", "orig", "hud.css"), applied = Path.Combine(dir, "dalberex", "theme.applied");
                Directory.CreateDirectory(Path.GetDirectoryName(orig));
                File.WriteAllText(orig, "старый оригинал");
                File.WriteAllText(applied, "sha1 темы");
                Assert.Equal("", await GamePack.Sync(dir, site.Url, null));
                Assert.False(File.Exists(orig));
                Assert.False(File.Exists(applied));
            }
        }
    }
}
