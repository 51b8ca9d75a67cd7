/*
 * Tests UpdateHelper against real local resources: manifests built in memory, byte files served by
 * FileServer, zips made with ZipHelper, and real processes that are started and killed. Several
 * tests expect a Unix host with /bin/sleep, chmod, sh and mono. The test assembly also runs as a
 * child program through its own Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdate.Common.Tests
{
    public class UpdateHelperTests
    {
        /// <summary>
        /// 子进程入口：经 CloseUpdateApp 退出，退出码为 0
        /// </summary>
        public static int Main()
        {
            new UpdateHelper().CloseUpdateApp();
            return 1;
        }

        private static ConfigList Manifest(string version, string rootPath, params UpdateFile[] files)
        {
            // Only the fields these tests need are set; the rest keep their defaults.
            return new ConfigList { ReleaseVersion = version, RootPath = rootPath, UpdateFiles = files.ToList() };
        }

        private static string WriteFile(string folder, string name, int size)
        {
            string path = Path.Combine(folder, name);
            // Bytes run 0, 1, 2 and wrap at 256, so the content is not all zeros and a truncated
            // or reordered download would differ.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        [Theory]
        [InlineData("V1", "V2", true)]
        [InlineData("V2", "V2", false)]
        [InlineData("V1", "V2.1", false)]
        public void HasNewVersionOnlyWhenServerVersionIsHigher(string local, string server, bool expected)
        {
            var helper = new UpdateHelper(Manifest(local, ""), Manifest(server, ""), TestEnv.NewFolder());
            Assert.Equal(expected, helper.HasNewVersion());
        }

        [Fact]
        public void ServerFileExistAsksTheServer()
        {
            string serverFolder = TestEnv.NewFolder();
            // Contents do not matter here; only the answer for an existing and a missing name is
            // checked.
            WriteFile(serverFolder, "AutoUpdater.config", 10);
            using (var server = new FileServer(serverFolder))
            {
                Assert.True(new UpdateHelper().ServerFileExist(server.Url + "AutoUpdater.config"));
                Assert.False(new UpdateHelper().ServerFileExist(server.Url + "missing.config"));
            }
        }

        [Fact]
        public void StaticDownloadFileFetchesOneFile()
        {
            string serverFolder = TestEnv.NewFolder(), temp = TestEnv.NewFolder();
            // The copy is compared byte for byte after the server is gone, so the download must be
            // complete when DownloadFile returns.
            string source = WriteFile(serverFolder, "AutoUpdater.config", 5000);
            using (var server = new FileServer(serverFolder))
                UpdateHelper.DownloadFile(temp, server.Url, "AutoUpdater.config");
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(temp, "AutoUpdater.config")));
        }

        [Fact]
        public void DownloadFileFetchesEveryFileAndMovesTheBar()
        {
            string serverFolder = TestEnv.NewFolder(), temp = TestEnv.NewFolder();
            WriteFile(serverFolder, "a.zip", 3000);
            string b = WriteFile(serverFolder, "b.zip", 1500);
            // Manifest sizes 3 and 2 differ from the real 3000 and 1500 bytes: the bar's maximum
            // follows the manifest sum 5, while downloaded bytes drive the progress text.
            var helper = new UpdateHelper(Manifest("V1", ""), Manifest("V2", "", new UpdateFile("a.zip", 3), new UpdateFile("b.zip", 2)), temp);
            var bar = new ProgressBar();
            Label lblFilename = new Label(), lblProcess = new Label();

            bool status;
            using (var server = new FileServer(serverFolder))
                status = helper.DownloadFile(temp, server.Url, bar, lblFilename, lblProcess);

            Assert.True(status);
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(temp, "b.zip")));
            Assert.Equal(3000, new FileInfo(Path.Combine(temp, "a.zip")).Length);
            Assert.Equal(5, bar.Maximum);
            Assert.Equal(4, bar.Value);
            // The filename label is left showing the last file fetched.
            Assert.Equal("正在下载:b.zip", lblFilename.Text);
            // 4500 downloaded bytes / 1024 = 4.3945 KB, / manifest total 5 = 0.8789, * 100 = about
            // 87.89, formatted with float ToString.
            Assert.Equal("已下载：" + (4500 / 1024f / 5 * 100f).ToString(), lblProcess.Text);
        }

        [Fact]
        public void DownloadFileGivesFalseAfterItsMessageWhenAFileIsMissing()
        {
            string serverFolder = TestEnv.NewFolder(), temp = TestEnv.NewFolder();
            WriteFile(serverFolder, "a.zip", 100);
            // missing.zip is listed first, so a.zip must still be fetched after the failure; one
            // box titled 异常提示 is expected and the result false.
            var helper = new UpdateHelper(Manifest("V1", ""), Manifest("V2", "", new UpdateFile("missing.zip", 1), new UpdateFile("a.zip", 1)), temp);

            // status starts true, so the assertion proves DownloadFile itself returned false.
            bool status = true;
            List<string> titles;
            using (var server = new FileServer(serverFolder))
                titles = TestEnv.CloseMessageBoxes(() => status = helper.DownloadFile(temp, server.Url, new ProgressBar(), new Label(), new Label()));

            Assert.False(status);
            Assert.Equal(new[] { "异常提示" }, titles);
            Assert.True(File.Exists(Path.Combine(temp, "a.zip")));
        }

        [Fact]
        public void UnzipFolderUnpacksDeletesZipsAndLiftsTheRootPathFolder()
        {
            string temp = TestEnv.NewFolder();
            string pkg = TestEnv.WriteTree(Path.Combine(TestEnv.NewFolder(), "pkg"));
            // The archive holds the pkg folder itself; with RootPath "pkg", UnzipFolder must lift
            // its contents into temp and remove both pkg.zip and the pkg folder.
            Assert.True(ZipHelper.ZipDirectory(pkg, Path.Combine(temp, "pkg.zip")));
            var helper = new UpdateHelper(Manifest("V1", ""), Manifest("V2", "pkg", new UpdateFile("pkg.zip", 1)), temp);

            helper.UnzipFolder(temp);

            TestEnv.AssertTree(temp);
            Assert.False(File.Exists(Path.Combine(temp, "pkg.zip")));
            Assert.False(Directory.Exists(Path.Combine(temp, "pkg")));
        }

        [Fact]
        public void CloseMainAppKillsTheProgramByName()
        {
            // A random eight-character name keeps an unrelated process from matching.
            string name = "aupd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = Path.Combine(TestEnv.NewFolder(), name);
            // A copy of /bin/sleep under that name gives a process whose name is exactly it.
            File.Copy("/bin/sleep", path);
            Process p = Process.Start(new ProcessStartInfo(path, "30") { UseShellExecute = false });

            string err;
            // The .exe suffix is passed though the process has none, so CloseMainApp must match
            // the name without extension; an empty err marks success.
            new UpdateHelper().CloseMainApp(name + ".exe", out err);

            Assert.True(p.WaitForExit(5000));
            Assert.Equal(string.Empty, err);
        }

        [Fact]
        public void StartMainAppStartsTheProgram()
        {
            string path = Path.Combine(TestEnv.NewFolder(), "aupd-main");
            // The script touches a marker next to itself, which proves it ran.
            File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.started\"\n");
            Process.Start("chmod", "+x " + path).WaitForExit();

            new UpdateHelper().StartMainApp(path);

            // Up to 50 polls of 100 ms give the program about five seconds to start.
            for (int i = 0; i < 50 && !File.Exists(path + ".started"); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(path + ".started"));
        }

        [Fact]
        public void CloseUpdateAppEndsTheProcessWithExitCodeZero()
        {
            // Runs this test assembly under mono, which enters the Main above.
            var start = new ProcessStartInfo("mono", "\"" + typeof(UpdateHelperTests).Assembly.Location + "\"") { UseShellExecute = false };
            using (Process p = Process.Start(start))
            {
                Assert.True(p.WaitForExit(30000));
                // Exit code 0 rather than Main's 1 shows CloseUpdateApp ended the process.
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void IsConnectedInternetFollowsTheNetworkInterfaces()
        {
            // The expected value is any non-loopback interface that is up, computed here so the
            // test holds on any machine.
            bool expected = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up);
            Assert.Equal(expected, UpdateHelper.IsConnectedInternet());
        }
    }
}
