/*
 * Drives one update run: comparing the local and server manifests, stopping and restarting the
 * main program, downloading the listed files into a temporary folder, unpacking archives there and
 * flattening the release folder. The ConfigList fields are set only by the three-argument
 * constructor. HasNewVersion, the progress DownloadFile, GetFileTotalSize and CheckRootPathFolder
 * read them, so an instance built without arguments can use only the static members and the
 * process helpers. Network calls first ask wininet whether a connection exists and show a message
 * box when it does not.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace AutoUpdate.Common
{
    public class UpdateHelper
    {
        /// <summary>
        /// 本地配置属性结构
        /// </summary>
        private ConfigList localConfig;
        /// <summary>
        /// 服务器端配置属性结构
        /// </summary>
        private ConfigList serverConfig;
        /// <summary>
        /// 本地临时下载目录
        /// </summary>
        private string tempDownloadPath;

        #region dll引用
        /// <summary>
        /// Imports the wininet connection check; only its bool result is used, and the flags
        /// written through dwFlag are ignored.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        public static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);
        #endregion
        #region 构造函数
        public UpdateHelper()
        {
        }

        public UpdateHelper(ConfigList locConfig, ConfigList serConfig, string tempPath)
        {
            this.localConfig = locConfig;
            this.serverConfig = serConfig;
            this.tempDownloadPath = tempPath;
        }
        #endregion

        /// <summary>
        /// 判断是否有新版本
        /// </summary>
        /// <returns>true or false</returns>
        public bool HasNewVersion()
        {
            try
            {
                // Versions are whole numbers with an optional V prefix, so V12 against V10
                // compares 12 > 10 and gives true. Every V is removed, and a value such as 1.2.0
                // or a null manifest makes parsing throw, which is caught and read as no new
                // version.
                int lVersion = Convert.ToInt32(localConfig.ReleaseVersion.Replace("V", ""));//本地版本
                int sVersion = Convert.ToInt32(serverConfig.ReleaseVersion.Replace("V", ""));//服务端版本
                if (sVersion > lVersion)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// 关闭升级应用程序
        /// </summary>
        public void CloseUpdateApp()
        {
            // Environment.Exit ends the whole process with code 0, so nothing after this call
            // runs.
            Environment.Exit(0);
        }

        /// <summary>
        /// 关闭主应用程序
        /// </summary>
        /// <param name="mainAppExe">exe程序全名：xxx.exe</param>
        /// <param name="erroMsg">错误消息</param>
        public void CloseMainApp(string mainAppExe, out string erroMsg)
        {
            erroMsg = string.Empty;
            try
            {
                // GetProcessesByName expects the name without its extension, so .exe is stripped
                // and App.exe becomes App. Every matching process is killed, and the first failure
                // stops the loop and is returned through erroMsg.
                string exeName = mainAppExe.Replace(".exe", "");
                //关闭进程
                Process[] process = Process.GetProcessesByName(exeName);
                foreach (Process p in process)
                {
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                erroMsg = ex.Message;
            }
        }

        /// <summary>
        /// 启动主程序
        /// </summary>
        /// <param name="mainAppExePath">主程序路径</param>
        public void StartMainApp(string mainAppExePath)
        {
            Process p = new Process();
            p.StartInfo.FileName = mainAppExePath;
            // Starts the program by path without waiting for it; a failure to start throws to the
            // caller.
            p.Start();//启动程序
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="tempFolder">本地临时文件夹</param>
        /// <param name="serverFolder">服务器文件夹</param>
        /// <param name="fileName">文件名</param>
        /// <returns>true 成功 false 失败</returns>
        public static bool DownloadFile(string tempFolder, string serverFolder, string fileName)
        {
            bool status = true;
            FileStream fs = null;
            Stream stream = null;
            string serverFilePath = Path.Combine(serverFolder, fileName);//服务器文件地址
            string clientFilePath = Path.Combine(tempFolder, fileName);//本地临时文件地址
            // The connection check runs before anything touches the local file, so an offline run
            // leaves an existing temporary copy untouched.
            if (!IsConnectedInternet())
            {
                MessageBox.Show("网络连接中断，请检查网络是否连接", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            try
            {
                if (File.Exists(clientFilePath))
                {
                    // The old copy is deleted first, so the Append mode below always starts a new,
                    // empty file.
                    File.Delete(clientFilePath);
                }
                fs = new FileStream(clientFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);//下载后保存到本地临时文件夹
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverFilePath);//要下载的文件的目录路径
                httpWebRequest.CookieContainer = new CookieContainer();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();  //向服务器请求文件目录内容                      
                stream = httpWebResponse.GetResponseStream();     //读文件        
                byte[] buffer = new byte[1024];
                int readLeng = 0;
                // Copies the response in 1024-byte blocks until Read returns 0. On an exception
                // the partial file stays on disk and false is returned.
                readLeng = stream.Read(buffer, 0, buffer.Length);
                while (readLeng > 0)
                {
                    fs.Write(buffer, 0, readLeng);//写入文件流
                    readLeng = stream.Read(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                status = false;
                MessageBox.Show(string.Format("文件：{0} 下载异常,异常信息:{1}", fileName, ex.Message), "异常提示");
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            return status;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="tempFolder">本地文件夹目录</param>
        /// <param name="serverFolder">服务器文件夹目录</param>
        /// <param name="pbDownload">进度条</param>
        /// <param name="lblFilename">文件名label标签</param>
        /// <param name="lblProcess">进度label标签</param>
        /// <returns>true 成功 false 失败</returns>
        public bool DownloadFile(string tempFolder, string serverFolder, ProgressBar pbDownload, Label lblFilename, Label lblProcess)
        {
            bool status = true;
            FileStream fs = null;
            Stream stream = null;
            int tempSize = 0;
            // The progress bar spans the sum of the manifest FileSize values, while its value is
            // set to downloaded bytes divided by 1024, so the two line up only when FileSize is
            // counted in kilobytes.
            int totalsize = GetFileTotalSize();
            string serverFilePath = string.Empty;
            string clientFilePath = string.Empty;
            pbDownload.Value = 0;
            pbDownload.Maximum = totalsize;
            // Files are fetched one after another into tempFolder under their manifest names. A
            // failed file shows a message and sets the result to false, and the loop carries on
            // with the next file.
            foreach (UpdateFile file in serverConfig.UpdateFiles)
            {
                serverFilePath = Path.Combine(serverFolder, file.FileName);//服务器文件地址
                clientFilePath = Path.Combine(tempFolder, file.FileName);//本地临时文件地址
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverFilePath);  //要下载的文件的目录路径                
                    HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;  //向服务器请求文件目录内容                      
                    stream = httpWebResponse.GetResponseStream();     //读文件              
                    // The local file is opened only after the response arrives, and
                    // FileMode.Create truncates any older copy.
                    fs = new FileStream(clientFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);//保存到本地临时文件夹
                    lblFilename.Text = string.Format("{0}:{1}", "正在下载", file.FileName);//下载文件名                
                    byte[] buffer = new byte[1024];
                    int readLeng = 0;
                    readLeng = stream.Read(buffer, 0, buffer.Length);
                    while (readLeng > 0)
                    {
                        fs.Write(buffer, 0, readLeng);//写入文件流
                        tempSize += readLeng;
                        float kb = tempSize / 1024f;
                        // rate is a percentage of the manifest total; for example, 512 KB read
                        // against a total of 2048 gives 25. tempSize is not reset between files,
                        // so it counts the whole run.
                        float rate = kb / totalsize * 100f;
                        pbDownload.Value = Convert.ToInt32(kb);
                        lblProcess.Text = string.Format("已下载：{0}", rate.ToString());//已下载百分比 
                        readLeng = stream.Read(buffer, 0, buffer.Length);
                        // The loop runs on the calling thread, so DoEvents lets the form repaint
                        // the labels and the progress bar between blocks.
                        Application.DoEvents();
                    }

                }
                catch (Exception ex)
                {
                    status = false;
                    MessageBox.Show(string.Format("文件：{0} 下载异常,异常信息:{1}", file.FileName, ex.Message), "异常提示");
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// 文件是否存在
        /// </summary>
        public bool ServerFileExist(string fileUrl)
        {
            if (!IsConnectedInternet())
            {
                MessageBox.Show("网络连接中断，请检查网络是否连接", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.CreateDefault(new Uri(fileUrl));
                httpReq.Method = "HEAD";
                // A HEAD request fetches only headers. Any error, including a timeout after one
                // second or a 404, which GetResponse raises as a WebException, is reported as
                // false.
                httpReq.Timeout = 1000;//1s
                using (HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse())
                {
                    return (httpRes.StatusCode == HttpStatusCode.OK);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取文件大小
        /// </summary>
        public int GetFileTotalSize()
        {
            int total = 0;
            // Sums FileSize over the server manifest; an empty list gives 0.
            foreach (UpdateFile file in serverConfig.UpdateFiles)
            {
                total += file.FileSize;
            }
            return total;
        }

        /// <summary>
        /// 解压本地临时目录下所有的压缩包
        /// </summary>
        public void UnzipFolder(string folderPath)
        {
            DirectoryInfo dir = new DirectoryInfo(folderPath);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //获取目录下（不包含子目录）的文件和子目录
            foreach (FileSystemInfo fsinfo in fileinfo)
            {
                // The test is a substring match on the full path, so any entry whose path contains
                // .zip anywhere is passed to UnZipFile.
                if (fsinfo.FullName.Contains(".zip"))
                {
                    // Each archive is unpacked into the folder it sits in and deleted only when
                    // unpacking succeeds; an archive that fails to unpack stays in place.
                    if (ZipHelper.UnZipFile(fsinfo.FullName, folderPath))//解压成功后删除该压缩包
                    {
                        File.Delete(fsinfo.FullName);
                    }
                }
            }
            // Flattening runs only after all archives are unpacked, since unpacking may be what
            // creates the release folder.
            CheckRootPathFolder(folderPath);
        }

        /// <summary>
        /// 检测目录文件解压后是否有多余的文件夹，有则删去
        /// </summary>
        public void CheckRootPathFolder(string srcPath)
        {
            DirectoryInfo dir = new DirectoryInfo(srcPath);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //获取目录下（不包含子目录）的文件和子目录
            foreach (FileSystemInfo fsinfo in fileinfo)
            {
                // When unpacking left a top-level folder named like the server RootPath, its
                // contents are moved up into srcPath and the folder is deleted; for RootPath App,
                // temp\App\main.exe becomes temp\main.exe.
                if (fsinfo.Name == this.serverConfig.RootPath)
                {
                    FileHelper.MoveFolder(Path.Combine(srcPath, this.serverConfig.RootPath), srcPath);
                }
            }
        }

        /// <summary>
        /// 检查网络状态
        /// </summary>
        public static bool IsConnectedInternet()
        {
            int connectionDescription = 0;
            return InternetGetConnectedState(ref connectionDescription, 0);
        }
    }
}
