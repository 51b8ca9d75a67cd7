/*
 * Static helpers for copying, moving, listing and deleting directory trees with the file system
 * APIs. Copying walks a folder recursively and overwrites files of the same name. MoveFolder
 * chains CopyDirectory and DeleteDir, deleting the source only when the copy reports success. Most
 * methods catch their own exceptions and report them in a message box instead of rethrowing, so
 * callers learn of a failure only through a bool result or not at all.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AutoUpdate.Common
{
    /// <summary>
    /// FileHelper的摘要说明
    /// 文件操作类
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="path">目录的绝对路径</param>
        private static void CreateDirectory(string path)
        {
            // Splits the path on backslashes and creates each prefix except the last segment,
            // which is taken as a file name; for C:\a\b\f.txt it makes sure C:\, C:\a\ and C:\a\b\
            // exist.
            if (!File.Exists(path))
            {
                string[] arrPath = path.Split('\\');
                string sPath = string.Empty;
                for (int i = 0; i < arrPath.Length - 1; i++)
                {
                    sPath += arrPath[i].Trim() + "\\";
                    if (!Directory.Exists(sPath))
                        Directory.CreateDirectory(sPath);
                }
            }
        }

        /// <summary>
        /// 复制文件夹下文所有文件（不包括文件夹）
        /// </summary>
        /// <param name="sourcePath">源路径</param>
        /// <param name="objPath">目标路径</param>
        public static void CopyFile(string sourcePath, string objPath)
        {
            if (!Directory.Exists(objPath)) //检查目的文件夹是否存在，不存在则创建
            {
                Directory.CreateDirectory(objPath);
            }

            string[] files = Directory.GetFiles(sourcePath); //得到原文件根目录下的所有文件
            foreach (string file in files)
            {
                // The file name is the last segment after splitting on either separator, so
                // C:\src\x.dll gives x.dll, and File.Copy overwrites an existing target.
                string[] name = file.Split('\\', '/');
                File.Copy(file, objPath + "\\" + name[name.Length - 1], true);
            }

            //递归
            string[] dirs = Directory.GetDirectories(sourcePath); //得到原文件根目录下的所有文件夹
            foreach (string dir in dirs)
            {
                string[] name = dir.Split('\\', '/');
                // Each subfolder is copied into a folder of the same name under objPath, which the
                // recursive call creates at its start.
                CopyFile(dir, objPath + "\\" + name[name.Length - 1]);
            }
        }

        /// <summary>
        /// 复制文件夹下文所有文件(包括文件夹）
        /// </summary>
        /// <param name="srcPath">源路径</param>
        /// <param name="destPath">目标路径</param>
        /// <returns>true 成功 false 失败</returns>
        public static bool CopyDirectory(string srcPath, string destPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //获取目录下（不包含子目录）的文件和子目录
                foreach (FileSystemInfo fsinfo in fileinfo)
                {
                    if (fsinfo is DirectoryInfo)     //判断是否文件夹
                    {
                        // Subfolders are created in the destination, but destPath itself is not,
                        // so it must already exist; otherwise the first copy throws and the method
                        // returns false.
                        if (!Directory.Exists(destPath + "\\" + fsinfo.Name))
                        {
                            Directory.CreateDirectory(destPath + "\\" + fsinfo.Name);   //目标目录下不存在此文件夹即创建子文件夹
                        }
                        // A failed subfolder copy stops the walk at once and passes false up,
                        // leaving whatever was copied so far in place.
                        if (!CopyDirectory(fsinfo.FullName, destPath + "\\" + fsinfo.Name))   //递归调用复制子文件夹
                            return false;
                    }
                    else
                    {
                        File.Copy(fsinfo.FullName, destPath + "\\" + fsinfo.Name, true);      //不是文件夹即复制文件，true表示可以覆盖同名文件
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("CopyDirectory方法异常:" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 移动文件夹下文所有文件(包括文件夹）
        /// </summary>
        /// <param name="sourcePath">源路径</param>
        /// <param name="destPath">目标路径</param>
        public static void MoveFolder(string sourcePath, string destPath)
        {
            // The source is deleted only after a fully successful copy, so a failed copy leaves
            // both trees in place.
            if (CopyDirectory(sourcePath, destPath))//让文件夹下文所有文件(包括文件夹）复制到目标目录下
                DeleteDir(sourcePath);//删除资源文件夹
        }

        /// <summary>
        /// 获取指定目录下的所有文件，可以进行正则匹配，返回匹配后的绝对路径
        /// </summary>
        public static string[] GetFiles(string dir, string regexPattern = null, bool recurse = false, bool throwEx = false)
        {
            var retVal = new List<string>();
            try
            {
                foreach (var f in Directory.GetFileSystemEntries(dir))
                {
                    try
                    {
                        // An entry counts as a file when its attributes lack the Directory flag.
                        // The pattern is tested against the file name only, ignoring case, and a
                        // null pattern accepts every file.
                        var isFile = (File.GetAttributes(f) & FileAttributes.Directory) != FileAttributes.Directory;
                        if (isFile && (regexPattern == null || Regex.IsMatch(Path.GetFileName(f), regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline)))
                        {
                            retVal.Add(f);
                        }
                        if (recurse && !isFile)
                        {
                            // Recursion passes throwEx along, so with throwEx false an unreadable
                            // subfolder is skipped and its files are missing from the result.
                            retVal.AddRange(GetFiles(f, regexPattern, true, throwEx));
                        }
                    }
                    catch
                    {
                        if (throwEx) throw;
                    }
                }
            }
            catch
            {
                // With throwEx false, an error while listing dir itself yields whatever was
                // gathered, which at this level is an empty array.
                if (throwEx) throw;
            }
            return retVal.ToArray();
        }

        /// <summary>
        /// 删除文件夹
        /// </summary>
        public static void DelDir(string srcPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //获取目录下（不包含子目录）的文件和子目录
                foreach (FileSystemInfo fsinfo in fileinfo)
                {
                    if (fsinfo is DirectoryInfo)     //判断是否文件夹
                    {
                        DirectoryInfo subdir = new DirectoryInfo(fsinfo.FullName);
                        // Subfolders are deleted recursively in one call and files one by one,
                        // which leaves srcPath empty so the non-recursive Directory.Delete can
                        // remove it.
                        subdir.Delete(true);          //递归删除子文件夹
                    }
                    else
                    {
                        File.Delete(fsinfo.FullName);    //删除指定文件
                    }
                }
                Directory.Delete(srcPath); //删除源文件夹
            }
            catch (Exception ex)
            {
                MessageBox.Show("DelDir方法异常:" + ex.Message);
            }
        }

        public static void DeleteDir(string path)
        {
            try
            {
                // Deletes the tree recursively in one call. Failures are only shown in a message
                // box, so MoveFolder cannot tell whether the source is gone.
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                MessageBox.Show("DeleteDir方法异常:" + e.Message);
            }

        }
    }
}
