/*
 * Holds an updater manifest as an XML document with an AutoUpdater root, and keeps a string field
 * for each scalar setting alongside the matching element. Either constructor fills the document,
 * from a built-in empty skeleton or from a file, and the file constructor also copies each
 * element's text and the file list into the fields. Property getters read only the fields, while
 * setters write the field and then the element through SetNodeValue, so both stay aligned as long
 * as changes go through the properties. The file list is rebuilt into XML only when UpdateFiles is
 * assigned or GetUpdateFileNodes is called.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace AutoUpdate.Common
{
    public class ConfigList : XmlDocument
    {
        /// <summary>
        /// 临时存储目录
        /// </summary>
        private string rootPath = "";
        /// <summary>
        /// 主程序
        /// </summary>
        private string mainApp;
        /// <summary>
        /// 升级地址
        /// </summary>
        private string releaseUrl;
        /// <summary>
        /// 发行时间
        /// </summary>
        private string releaseDate;
        /// <summary>
        /// 发行版本
        /// </summary>
        private string releaseVersion;
        /// <summary>
        /// 升级信息
        /// </summary>
        private string updateDescription;
        /// <summary>
        /// 升级文件列表
        /// </summary>
        private IList<UpdateFile> updateFileList;

        /// <summary>
        /// 临时存储目录
        /// </summary>
        public string RootPath
        {
            get { return rootPath; }
            set
            {
                rootPath = value;
                // Every setter writes the field before the element, and the element must exist, so
                // setters work only on a document built by one of the constructors or one with the
                // same element layout.
                SetNodeValue("AutoUpdater/RootPath", value);
            }
        }
        /// <summary>
        /// 主程序
        /// </summary>
        public string MainApp
        {
            get { return mainApp; }
            set
            {
                mainApp = value;
                SetNodeValue("AutoUpdater/MainApp", value);
            }
        }
        /// <summary>
        /// 升级地址
        /// </summary>
        public string ReleaseUrl
        {
            get { return releaseUrl; }
            set
            {
                releaseUrl = value;
                // The element is named ReleaseURL, in capitals, and must match the name the file
                // constructor reads back.
                SetNodeValue("AutoUpdater/ReleaseURL", value);
            }
        }
        /// <summary>
        /// 升级发行日期
        /// </summary>
        public string ReleaseDate
        {
            get { return releaseDate; }
            set
            {
                releaseDate = value;
                SetNodeValue("AutoUpdater/ReleaseDate", value);
            }
        }
        /// <summary>
        /// 升级发行版本
        /// </summary>
        public string ReleaseVersion
        {
            get { return releaseVersion; }
            set
            {
                releaseVersion = value;
                SetNodeValue("AutoUpdater/ReleaseVersion", value);
            }
        }
        /// <summary>
        /// 升级发行信息
        /// </summary>
        public string UpdateDescription
        {
            get { return updateDescription; }
            set
            {
                updateDescription = value;
                SetNodeValue("AutoUpdater/UpdateDescription", value);
            }
        }
        /// <summary>
        /// 获取文件集合
        /// </summary>
        public IList<UpdateFile> UpdateFiles
        {
            get { return updateFileList; }
            set
            {
                updateFileList = value;
                // Assigning the list regenerates the UpdateFileList children; adding to or
                // removing from the same list afterwards leaves the XML unchanged until
                // GetUpdateFileNodes runs again.
                GetUpdateFileNodes();
            }
        }

        /// <summary>
        /// 生成xml节点
        /// </summary>
        public void GetUpdateFileNodes()
        {
            // A null list leaves the existing File elements in place rather than clearing them.
            if (updateFileList == null)
                return;
            XmlNode fileNode = this.SelectSingleNode("AutoUpdater/UpdateFileList");
            // RemoveAll drops every existing child and attribute of UpdateFileList, so the loop
            // below writes the whole list from scratch; for example, two files give two File
            // elements, each with name and size attributes in that order.
            fileNode.RemoveAll();
            foreach (UpdateFile file in updateFileList)
            {
                XmlElement element = CreateElement("File");
                XmlAttribute nameAttr = CreateAttribute("name");
                nameAttr.Value = file.FileName;
                XmlAttribute sizeAttr = CreateAttribute("size");
                sizeAttr.Value = file.FileSize.ToString();
                element.Attributes.Append(nameAttr);
                element.Attributes.Append(sizeAttr);
                fileNode.AppendChild(element);
            }
        }

        #region
        /// <summary>
        /// Loads a skeleton with every element present, so the setters and GetUpdateFileNodes can
        /// find their nodes; every field except rootPath stays null until its setter runs.
        /// </summary>
        public ConfigList()
        {
            LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?>
                    <AutoUpdater>
                      <RootPath></RootPath>
                      <MainApp></MainApp>
                      <ReleaseURL></ReleaseURL>
                      <ReleaseDate></ReleaseDate>
                      <ReleaseVersion></ReleaseVersion>
                      <UpdateDescription></UpdateDescription>
                      <UpdateFileList></UpdateFileList>
                    </AutoUpdater>
			");
        }

        public ConfigList(string xmlPath)
        {
            this.Load(xmlPath);

            this.rootPath = this.GetNodeValue("AutoUpdater/RootPath");
            this.mainApp = this.GetNodeValue("AutoUpdater/MainApp");
            this.releaseDate = this.GetNodeValue("AutoUpdater/ReleaseDate");
            this.releaseUrl = this.GetNodeValue("AutoUpdater/ReleaseURL");
            this.releaseVersion = this.GetNodeValue("AutoUpdater/ReleaseVersion");
            this.updateDescription = this.GetNodeValue("AutoUpdater/UpdateDescription");

            XmlNodeList fileList = this.GetNodeList("AutoUpdater/UpdateFileList");
            this.updateFileList = new List<UpdateFile>();
            foreach (XmlNode node in fileList)
            {
                // Attributes are read by position, not by name: the first becomes the file name
                // and the second is parsed with Convert.ToInt32 as the size. Every child therefore
                // needs at least two attributes in name, size order, or the constructor throws.
                this.updateFileList.Add(new UpdateFile(node.Attributes[0].Value, Convert.ToInt32(node.Attributes[1].Value)));
            }
        }

        public XmlNode FindNode(string xPath)
        {
            return this.SelectSingleNode(xPath);
        }

        /// <summary>
        /// SelectSingleNode returns null when the path matches nothing, so this method and
        /// SetNodeValue throw NullReferenceException for a missing element instead of returning an
        /// empty value.
        /// </summary>
        public string GetNodeValue(string xPath)
        {
            XmlNode node = this.SelectSingleNode(xPath);
            return node.InnerText;
        }

        public void SetNodeValue(string xPath, string value)
        {
            XmlNode node = this.SelectSingleNode(xPath);
            node.InnerText = value;
        }

        public XmlNodeList GetNodeList(string xPath)
        {
            // Returns the direct children of the matched node; the file constructor relies on this
            // to enumerate the File elements.
            return this.SelectSingleNode(xPath).ChildNodes;
        }
        #endregion
    }

    /// <summary>
    /// 升级文件属性
    /// </summary>
    public class UpdateFile
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public int FileSize { get; set; }

        public UpdateFile()
        {

        }

        public UpdateFile(string filename, int filesize)
        {
            FileName = filename;
            FileSize = filesize;
        }
    }
}
