using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace gdwzcx.Tests
{
    /// <summary>
    /// 像用户一样启动编译好的 gdwzcx.exe：复制程序输出到临时目录，conf.xml 的 Url 指向一个 file:// 升级包目录
    /// </summary>
    public class UpdaterTests
    {
        const string OldDate = "20090801152350";
        const string NewDate = "20261201120000";

        /// <summary>
        /// 源代码目录 src
        /// </summary>
        internal static readonly string SrcDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src"));

        /// <summary>
        /// 新建临时目录 root，其下 app 为程序目录（程序输出的副本），返回 app 的路径
        /// </summary>
        static string MakeProgram(string root, string url)
        {
            // Needs gdwzcx.exe already built for Debug net48. Directories are created first so
            // each copied file has a target folder, and Replace rebases each path from output to
            // app.
            string output = Path.Combine(SrcDir, "bin", "Debug", "net48");
            string app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            foreach (string dir in Directory.GetDirectories(output, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dir.Replace(output, app));
            }
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(output, app));
            }
            // Overwrites any conf.xml from the build output, so the program always starts at
            // OldDate with the given Url.
            File.WriteAllText(Path.Combine(app, "conf.xml"), "<configuration><appSettings><add key=\"Url\" value=\"" + url
                + "\" /><add key=\"CurrentVesionDate\" value=\"" + OldDate + "\" /></appSettings></configuration>");
            return app;
        }

        /// <summary>
        /// 在程序目录中启动 mono gdwzcx.exe，等待它退出
        /// </summary>
        static void Run(string app)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "gdwzcx.exe");
            info.WorkingDirectory = app;
            // Must be false for EnvironmentVariables to reach the process.
            info.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono resolve file paths case-insensitively and accept backslash
            // separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Fails after 60 seconds if the program has not exited, and requires exit code 0
                // even when nothing is updated.
                Assert.True(process.WaitForExit(60000), "gdwzcx.exe did not exit");
                Assert.Equal(0, process.ExitCode);
            }
        }

        static string Root()
        {
            string root = Path.Combine(Path.GetTempPath(), "gdwzcx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        [Fact]
        public void UpdateReplacesListedFilesInProgramFolder()
        {
            string root = Root();
            string package = Path.Combine(root, "package", "AutoUpdater");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(package, "b.txt"), "new b");
            // Size 10 matches the listed files: "new a" and "new b" are 5 characters each.
            File.WriteAllText(Path.Combine(package, "AutoUpdater.xml"), "<AutoUpdater><UpdateTime Date=\"" + NewDate
                + "\" /><UpdateSize Size=\"10\" /><UpdateFile FileName=\"a.txt\" /><UpdateFile FileName=\"b.txt\" /></AutoUpdater>");
            string app = MakeProgram(root, new Uri(Path.Combine(root, "package")).AbsoluteUri + "/");
            // a.txt exists with old content and b.txt does not, so the run must both replace and
            // create files.
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");

            Run(app);

            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(app, "b.txt")));
            Assert.Equal(NewDate, CheckUpdateStatus.GetConfigValue(Path.Combine(app, "conf.xml"), "CurrentVesionDate"));

            //第二次启动：已是最新版本，不再下载
            File.WriteAllText(Path.Combine(app, "a.txt"), "local a");
            Run(app);

            // The local edit survives because conf.xml now holds NewDate, the same as the package
            // date.
            Assert.Equal("local a", File.ReadAllText(Path.Combine(app, "a.txt")));
        }

        [Fact]
        public void ZeroSizeOrFailedDownloadEndsUpdate()
        {
            string root = Root();
            string package = Path.Combine(root, "package", "AutoUpdater");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "a.txt"), "new a");
            string app = MakeProgram(root, new Uri(Path.Combine(root, "package")).AbsoluteUri + "/");
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");

            //升级包大小为0：关闭更新器，不下载
            File.WriteAllText(Path.Combine(package, "AutoUpdater.xml"), "<AutoUpdater><UpdateTime Date=\"" + NewDate
                + "\" /><UpdateSize Size=\"0\" /><UpdateFile FileName=\"a.txt\" /></AutoUpdater>");
            Run(app);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(app, "a.txt")));
            // GetFiles throws if app/AutoUpdater is absent, so this also requires that folder to
            // exist, with no files downloaded into it.
            Assert.Empty(Directory.GetFiles(Path.Combine(app, "AutoUpdater")));

            //所列文件下载失败：更新器退出，不记录新版本
            File.WriteAllText(Path.Combine(package, "AutoUpdater.xml"), "<AutoUpdater><UpdateTime Date=\"" + NewDate
                + "\" /><UpdateSize Size=\"5\" /><UpdateFile FileName=\"missing.txt\" /><UpdateFile FileName=\"a.txt\" /></AutoUpdater>");
            // missing.txt is listed before a.txt, so a.txt must stay "old a" even though the
            // package holds it; Size 5 is the length of "new a".
            Run(app);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal(OldDate, CheckUpdateStatus.GetConfigValue(Path.Combine(app, "conf.xml"), "CurrentVesionDate"));
        }

        [Fact]
        public void MissingPackageChangesNoFile()
        {
            string root = Root();
            Directory.CreateDirectory(Path.Combine(root, "empty"));
            // The empty folder holds no AutoUpdater/AutoUpdater.xml, yet Run still requires exit
            // code 0.
            string app = MakeProgram(root, new Uri(Path.Combine(root, "empty")).AbsoluteUri + "/");
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");

            Run(app);

            Assert.Equal("old a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal(OldDate, CheckUpdateStatus.GetConfigValue(Path.Combine(app, "conf.xml"), "CurrentVesionDate"));
            Assert.Empty(Directory.GetFiles(Path.Combine(app, "AutoUpdater")));
        }
    }
}
