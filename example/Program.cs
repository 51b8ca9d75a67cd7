/*
 * Updates the application folder named by the first argument. It reads the local
 * AutoUpdater.config and checks that the server at its ReleaseUrl has a manifest of the same name,
 * then downloads that manifest into a new temp folder and compares versions. When the server is
 * newer, it closes the main app and downloads every listed file while a small progress form is
 * shown. It then unzips the files in the temp folder, moves the result over the application
 * folder, starts the new main app and ends the updater.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AutoUpdate.Common;

namespace AutoUpdate.Example
{
    /// <summary>
    /// 示例：用 AutoUpdate.Common 升级一个应用程序目录
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // args[0] is required; with no argument this throws before anything is read.
            string appFolder = Path.GetFullPath(args[0]);
            ConfigList local = new ConfigList(Path.Combine(appFolder, "AutoUpdater.config"));
            Console.WriteLine("Local manifest: {0}, update server {1}", local.ReleaseVersion, local.ReleaseUrl);

            UpdateHelper helper = new UpdateHelper();
            if (!helper.ServerFileExist(local.ReleaseUrl + "AutoUpdater.config"))
            {
                Console.WriteLine("The update server has no manifest.");
                return;
            }

            // A GUID in "N" format gives a 32-hex-digit name, so each run downloads into its own
            // empty folder.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            UpdateHelper.DownloadFile(temp, local.ReleaseUrl, "AutoUpdater.config");
            ConfigList server = new ConfigList(Path.Combine(temp, "AutoUpdater.config"));
            Console.WriteLine("Fetched the server's manifest into {0}", temp);

            // The parameterless helper above only probes the server; this one carries both
            // manifests and the temp folder that HasNewVersion, DownloadFile and UnzipFolder work
            // on.
            helper = new UpdateHelper(local, server, temp);
            if (!helper.HasNewVersion())
            {
                Console.WriteLine("Up to date: {0}", local.ReleaseVersion);
                return;
            }
            Console.WriteLine("New version {0}: {1} ({2} KB)", server.ReleaseVersion, server.UpdateDescription, helper.GetFileTotalSize());

            string err;
            // The main app is closed before any of its files are replaced; err is only printed, so
            // a failed close does not stop the update.
            helper.CloseMainApp(local.MainApp, out err);
            Console.WriteLine("Closed {0} {1}", local.MainApp, err);

            // No message loop runs here; the bar and labels are passed to DownloadFile, which
            // updates them as files arrive.
            Form form = new Form { Text = "AutoUpdate", Width = 400, Height = 120 };
            ProgressBar bar = new ProgressBar { Dock = DockStyle.Top };
            Label lblFilename = new Label { Dock = DockStyle.Top }, lblProcess = new Label { Dock = DockStyle.Top };
            // Top-docked controls stack from the last added, so the bar sits on top and lblProcess
            // at the bottom.
            form.Controls.AddRange(new Control[] { lblProcess, lblFilename, bar });
            form.Show();
            bool status = helper.DownloadFile(temp, server.ReleaseUrl, bar, lblFilename, lblProcess);
            form.Close();
            if (!status)
            {
                Console.WriteLine("Download failed.");
                return;
            }
            Console.WriteLine("Downloaded {0} file(s)", server.UpdateFiles.Count);

            // Unzipping must come before the move, or the application folder would receive the
            // archives instead of their contents.
            helper.UnzipFolder(temp);
            Console.WriteLine("Unzipped");
            FileHelper.MoveFolder(temp, appFolder);
            Console.WriteLine("Moved the update into {0}", appFolder);

            // MainApp comes from the server manifest, so the name listed in the new release is the
            // one started.
            helper.StartMainApp(Path.Combine(appFolder, server.MainApp));
            Console.WriteLine("Started {0}", server.MainApp);
            helper.CloseUpdateApp();
        }
    }
}
