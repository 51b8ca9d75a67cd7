/*
 * Shared fixtures for the tests: unique temp folders, a fixed two-file tree with its check, a
 * timer that closes every open form while an action runs, and a loopback HTTP server for a
 * folder's files. Parallel runs are turned off for the assembly. If tests ran side by side,
 * CloseMessageBoxes would also close forms belonging to another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Common.Tests
{
    /// <summary>
    /// 测试用的临时目录、目录树、本机文件服务器与消息框关闭器
    /// </summary>
    static class TestEnv
    {
        public static string NewFolder()
        {
            // The aupd- prefix plus a GUID keeps names unique; these helpers never remove the
            // folders.
            string path = Path.Combine(Path.GetTempPath(), "aupd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// 建一个含子目录的目录树：a.txt, sub/b.txt
        /// </summary>
        public static string WriteTree(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "beta");
            return root;
        }

        /// <summary>
        /// Contents are compared, not just existence, so an empty or swapped file fails.
        /// </summary>
        public static void AssertTree(string root)
        {
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(root, "sub", "b.txt")));
        }

        /// <summary>
        /// 在 Timer 中关闭所有打开的窗体（消息框），记下其标题
        /// </summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            var titles = new List<string>();
            // A Windows Forms timer ticks on the thread that runs the action; a modal message box
            // pumps messages, which lets Tick fire while action is blocked inside it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToArray takes a snapshot first, because closing a form removes it from
                    // OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        titles.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            // Titles are in closing order; an action that opens no form gives an empty list.
            return titles;
        }
    }

    /// <summary>
    /// 只监听 127.0.0.1 的文件服务器，根目录下没有的文件回 404
    /// </summary>
    sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;

        public string Url { get; private set; }

        public FileServer(string root)
        {
            this.root = root;
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in '/', and callers append file names straight after
            // Url.
            Url = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener; returning ends the loop and
                // the thread.
                try { context = listener.GetContext(); }
                catch { return; }
                // The URL path is taken relative to root, so "/a.zip" maps to root/a.zip.
                string file = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (!File.Exists(file))
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = data.Length;
                    // A HEAD request gets the same Content-Length but no body.
                    if (context.Request.HttpMethod != "HEAD")
                        context.Response.OutputStream.Write(data, 0, data.Length);
                }
                // Closing the response sends it, including a 404 with no body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
