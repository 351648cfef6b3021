using System;
using System.IO;
using Xunit;

namespace Dalberex.Tests
{
    public class LauncherTests
    {
        static string NewDir() { return Directory.CreateDirectory(GamePackTests.NewDir()).FullName; }

        [Fact]
        public void LauncherCrash_AppendsVersionAndExceptionToTheFile()
        {
            string dir = NewDir(), log = Path.Combine(dir, "launcher_crash.txt");
            File.WriteAllText(log, "прошлый сбой\n");
            CrashReport.LauncherCrash(dir, "9.9.9", new InvalidOperationException("окно не построилось"));
            string text = File.ReadAllText(log);
            Assert.StartsWith("прошлый сбой\n", text);
            Assert.Contains(" v9.9.9", text);
            Assert.Contains("InvalidOperationException: окно не построилось", text);
        }

        [Fact]
        public void DxFix_ReportsOnlyDllsMissingFromSystemAndGame()
        {
            string game = NewDir();
            File.WriteAllText(Path.Combine(game, "d3dx9_43.dll"), "dll");
            var missing = DxFix.Ensure(game);
            Assert.Contains("d3dx9_25.dll", missing);
            Assert.Contains("d3dcompiler_43.dll", missing);
            Assert.DoesNotContain("d3dx9_43.dll", missing);
        }

        [Fact]
        public void NvOptimus_WithoutNvidiaDriverGivesReasonInsteadOfThrowing()
        {
            Assert.NotEqual("", NvOptimus.ForceDiscrete(@"C:\Games\gta_sa.exe"));
        }
    }
}
