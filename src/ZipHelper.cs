/*
 * Creates and unpacks zip archives through SharpZipLib's stream classes. Compression reads each
 * file fully into memory and writes it as an entry with its own CRC. For folders it recurses, so
 * entry names keep the folder hierarchy under the zipped folder's own name. UnZip takes an
 * optional password, while UnZipFile, which the updater calls, has none. Both pass every target
 * path through IsInsideFolder and skip entries that would land outside the destination. The public
 * methods report most errors as false instead of throwing.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace AutoUpdate.Common
{
    class ZipHelper
    {
        #region 压缩方法

        /// <summary>
        /// 压缩目录
        /// </summary>
        /// <param name="folderToZip">要压缩的目录完全限定路径</param>
        /// <param name="zipStream">文件压缩流</param>
        /// <param name="parentFolderName">压缩文件内的跟容器</param>
        static bool ZipDirectory(string folderToZip, ZipOutputStream zipStream, string parentFolderName)
        {
            // result tracks only this folder's own files; subfolder results are checked after the
            // try block.
            bool result = true;
            string[] folders, filenames;
            ZipEntry entry = null;
            FileStream fs = null;
            Crc32 crc = new Crc32();

            try
            {
                //创建当前文件夹的压缩条目，并置于压缩流中
                entry = new ZipEntry(Path.Combine(parentFolderName, Path.GetFileName(folderToZip) + "/"));
                // Adds a directory entry, marked by its trailing slash, so empty folders also
                // appear in the archive; at the top level parentFolderName is empty, so C:\data
                // gives data/.
                zipStream.PutNextEntry(entry);
                zipStream.Flush();

                //先压缩文件，再递归压缩文件夹
                filenames = Directory.GetFiles(folderToZip);
                foreach (string file in filenames)
                {
                    fs = File.OpenRead(file);
                    // The whole file is read into one buffer sized by its length, and the entry's
                    // size and CRC are set from that buffer before the entry is written.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    // Entry names join the parent path, this folder's name and the file name, as
                    // in data/a.txt.
                    entry = new ZipEntry(Path.Combine(parentFolderName, Path.GetFileName(folderToZip) + "/" + Path.GetFileName(file)));
                    entry.DateTime = DateTime.Now;
                    entry.Size = fs.Length;
                    
                    fs.Close();
                    crc.Reset();
                    crc.Update(buffer);
                    entry.Crc = crc.Value;
                    zipStream.PutNextEntry(entry);
                    zipStream.Write(buffer, 0, buffer.Length);
                }
            }
            catch
            {
                // A failure skips the remaining files of this folder, but the subfolders below are
                // still attempted.
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (entry != null)
                {
                    entry = null;
                }
                GC.Collect();
                GC.Collect(1);
            }

            folders = Directory.GetDirectories(folderToZip);
            // Each subfolder is zipped under the parent path extended by this folder's name, and
            // its failure returns false at once.
            foreach (string folder in folders)
                if (!ZipDirectory(folder, zipStream, Path.Combine(parentFolderName, Path.GetFileName(folderToZip))))
                    return false;
            return result;
        }

        /// <summary>
        /// 压缩目录
        /// </summary>
        /// <param name="folderToZip">要压缩的目录路径</param>
        /// <param name="zipedFile">压缩文件完全限定名</param>
        /// <param name="password">密码</param>
        /// <returns>是否压缩成功</returns>
        public static bool ZipDirectory(string folderToZip, string zipedFile, string password)
        {
            bool result = false;
            // A missing source folder returns false before any archive file is created.
            if (!Directory.Exists(folderToZip))
                return result;

            ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipedFile));
            // Level 6 sits midway on the 0 to 9 scale; a null or empty password leaves the archive
            // unencrypted.
            zipStream.SetLevel(6);
            if (!string.IsNullOrEmpty(password))
                zipStream.Password = password;
            try
            {
                result = ZipDirectory(folderToZip, zipStream, "");
                // Finish writes the archive's central directory before Close, which runs in
                // finally even when the recursive ZipDirectory throws.
                zipStream.Finish();
            }
            finally
            {
                zipStream.Close();
            }

            return result;
        }

        /// <summary>
        /// 压缩目录
        /// </summary>
        public static bool ZipDirectory(string folderToZip, string zipedFile)
        {
            return ZipDirectory(folderToZip, zipedFile, null);
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="fileToZip">要压缩的文件全名</param>
        /// <param name="zipedFile">压缩后的文件名</param>
        /// <param name="password">密码</param>
        /// <returns>压缩结果</returns>
        public static bool ZipFile(string fileToZip, string zipedFile, string password)
        {
            bool result = true;

            ZipOutputStream zipStream = null;
            FileStream fileStream = null;
            ZipEntry ent = null;

            if (!File.Exists(fileToZip))
                return false;

            try
            {
                fileStream = File.OpenRead(fileToZip);
                // The source is read whole into memory and closed before the target archive is
                // created.
                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);
                fileStream.Close();

                fileStream = File.Create(zipedFile);//生成压缩文件
                zipStream = new ZipOutputStream(fileStream);
                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // The single entry is named by the file name alone, so the archive holds no folder
                // path.
                ent = new ZipEntry(Path.GetFileName(fileToZip));//创建压缩条目
                zipStream.PutNextEntry(ent);

                //压缩级别取值0-9(从低到高),值越小速度越快
                zipStream.SetLevel(6);
                zipStream.Write(buffer, 0, buffer.Length);
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (zipStream != null)
                {
                    // Finish and Close run in finally, so the archive is completed even after a
                    // write error, though the result is then false.
                    zipStream.Finish();
                    zipStream.Close();
                }

                if (ent != null)
                {
                    ent = null;
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }

            }

            GC.Collect();
            GC.Collect(1);

            return result;
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        public static bool ZipFile(string fileToZip, string zipedFile)
        {
            return ZipFile(fileToZip, zipedFile, null);
        }

        /// <summary>
        /// 文件或目录压缩
        /// </summary>
        /// <param name="fileToZip">要压缩的文件或目录路径</param>
        /// <param name="zipedFile">压缩后的文件名</param>
        /// <param name="password">密码</param>
        public static bool Zip(string fileToZip, string zipedFile, string password)
        {
            bool result = false;
            // Directories are checked first; a path that is neither an existing folder nor an
            // existing file returns false.
            if (Directory.Exists(fileToZip))
                result = ZipDirectory(fileToZip, zipedFile, password);
            else if (File.Exists(fileToZip))
                result = ZipFile(fileToZip, zipedFile, password);

            return result;
        }

        /// <summary>
        /// 文件或目录压缩
        /// </summary>
        public static bool Zip(string fileToZip, string zipedFile)
        {
            return Zip(fileToZip, zipedFile, null);
        }

        #endregion

        #region 解压方法

        /// <summary>
        /// 解压功能(解压压缩文件到指定目录)
        /// </summary>
        /// <param name="fileToUnZip">待解压的文件</param>
        /// <param name="zipedFolder">指定解压目标目录</param>
        /// <param name="password">密码</param>
        /// <returns>解压结果</returns>
        public static bool UnZip(string fileToUnZip, string zipedFolder, string password)
        {
            bool result = true;
            FileStream fs = null;
            ZipInputStream zipStream = null;
            ZipEntry ent = null;

            if (!File.Exists(fileToUnZip))
                return false;

            // The destination is created up front, so it exists even when the archive turns out to
            // be empty or unreadable.
            if (!Directory.Exists(zipedFolder))
                Directory.CreateDirectory(zipedFolder);

            try
            {
                zipStream = new ZipInputStream(File.OpenRead(fileToUnZip));
                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // Entries are read in archive order, and an entry with an empty name is skipped.
                while ((ent = zipStream.GetNextEntry()) != null)
                {
                    if (!string.IsNullOrEmpty(ent.Name))
                    {
                        string filePath = Path.Combine(zipedFolder, ent.Name);
                        // Entry names use forward slashes; converting them to backslashes lets the
                        // trailing-separator checks below work. IsInsideFolder then drops any
                        // entry that resolves outside zipedFolder.
                        filePath = filePath.Replace('/', '\\');
                        if (!IsInsideFolder(zipedFolder, filePath))
                            continue;

                        //判断文件路径是否是文件夹
                        if (ent.Name.LastIndexOf('/') != -1 || filePath.EndsWith("\\"))
                        {
                            // For a name with a slash, the folder is everything up to the last
                            // backslash. docs/ gives dest\docs\, which equals filePath, so the
                            // folder is only created and skipped. docs/a.txt also gives
                            // dest\docs\, the file's parent, before the file is written.
                            string folderName = (ent.Name.LastIndexOf('/') != -1 ? filePath.Substring(0, filePath.LastIndexOf('\\')) : filePath) + "\\";
                            if (!Directory.Exists(folderName))
                            {
                                Directory.CreateDirectory(folderName);
                            }

                            //如果是纯粹文件夹，则跳到下个循环体
                            if (folderName == filePath)
                                continue;
                        }

                        // File.Create overwrites an existing file, and the entry's data is copied
                        // in 2048-byte blocks until Read returns 0 at the end of the entry.
                        fs = File.Create(filePath);
                        int size = 2048;
                        byte[] buffer = new byte[size];
                        while (true)
                        {
                            size = zipStream.Read(buffer, 0, buffer.Length);
                            if (size > 0)
                                fs.Write(buffer, 0, size);
                            else
                                break;
                        }
                        fs.Close();
                    }
                }
            }
            catch
            {
                // Any exception stops extraction and returns false, leaving files already
                // extracted in place.
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }

                if (zipStream != null)
                {
                    zipStream.Close();
                    zipStream.Dispose();
                }
                if (ent != null)
                {
                    ent = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            return result;
        }

        /// <summary>
        /// 解压缩文件
        /// </summary>
        public static bool UnZip(string fileToUnZip, string zipedFolder)
        {
            return UnZip(fileToUnZip, zipedFolder, null);
        }

        #endregion

        /// <summary>
        /// 解压文件 没有解决密码问题的解决方案
        /// </summary>
        public static bool UnZipFile(string targetFile, string desDir)
        {
            ZipInputStream s = null;
            FileStream streamWriter = null;
            try
            {
                //读取压缩文件(zip文件)，准备解压缩
                s = new ZipInputStream(File.OpenRead(targetFile.Trim()));
                ZipEntry theEntry;
                string rootDir = desDir;//当前解压到的目录
                string rootFolder = " ";//根目录下的第一级子文件夹的名称
                //获取根目录下的第一级子文件夹的名称
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // rootFolder is cut to the first path segment plus a backslash, so bin\sub
                    // gives bin\.
                    rootFolder = Path.GetDirectoryName(theEntry.Name);
                    if (rootFolder.IndexOf("\\") >= 0)
                    {
                        rootFolder = rootFolder.Substring(0, rootFolder.IndexOf("\\") + 1);
                    }
                    // GetDirectoryName and GetFileName split the entry name: bin/app.dll gives bin
                    // and app.dll, and a folder entry such as bin/ gives an empty file name.
                    string dir = Path.GetDirectoryName(theEntry.Name); //获得单个实体的目录(子目录名/或者空)
                    string fileName = Path.GetFileName(theEntry.Name); //文件名/或者空(如果存在子目录)
                    //创建子目录
                    if (dir != " ")
                    {
                        // The entry's directory is appended to desDir, checked with IsInsideFolder
                        // and created if missing; rootDir then remains the write location for the
                        // entry's file.
                        rootDir = desDir + "\\" + dir;//根目录下的子目录
                        if (!IsInsideFolder(desDir, rootDir))
                        {
                            continue;
                        }
                        if (!Directory.Exists(rootDir))
                        {
                            Directory.CreateDirectory(rootDir);
                        }
                    }
                    else if (dir == " " && fileName != "")//根目录下的文件
                    {
                        rootDir = desDir;
                    }
                    else if (dir != " " && fileName != "")//根目录下的第一级子目录的子目录
                    {
                        if (dir.IndexOf("\\") > 0)
                        {
                            rootDir = desDir + "\\" + dir;
                        }
                    }
                    if (dir == rootFolder)
                    {
                        rootDir = desDir + "\\" + rootFolder;
                    }

                    //以下为解压缩zip文件的基本步骤
                    //基本思路就是遍历压缩文件里的所有文件，创建一个相同的文件。
                    if (fileName != String.Empty)
                    {
                        // Files are written under rootDir and skipped when the combined path
                        // resolves outside desDir; folder entries with an empty file name only
                        // create their directory.
                        string targetPath = rootDir + "\\" + fileName;
                        if (!IsInsideFolder(desDir, targetPath))
                        {
                            continue;
                        }
                        // The entry's data is copied in 2048-byte blocks until Read returns 0,
                        // overwriting any existing file at that path.
                        streamWriter = File.Create(targetPath);
                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        streamWriter.Close();
                    }
                }
                // True is returned once every entry is processed, even when some were skipped by
                // the folder check.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (streamWriter != null)
                    streamWriter.Close();
                if (s != null)
                    s.Close();
            }
        }

        /// <summary>
        /// 判断路径是否位于指定目录内
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // Both paths are made absolute, with an empty base meaning the current directory. The
            // base gets a trailing separator, so C:\out does not accept C:\output\x. Comparison
            // ignores case, and the base path itself, without a trailing separator, does not count
            // as inside.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
