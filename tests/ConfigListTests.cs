/*
 * Checks that ConfigList round-trips its manifest. Save must write an AutoUpdater root with one
 * element per property and one File element per UpdateFile, and the path constructor must read
 * that same layout back. The XPath helpers must read and write single nodes in memory. Each test
 * writes into its own temp folder from TestEnv, so no file is shared between tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace AutoUpdate.Common.Tests
{
    public class ConfigListTests
    {
        [Fact]
        public void SaveWritesEveryNodeAndOneFileElementPerFile()
        {
            string path = Path.Combine(TestEnv.NewFolder(), "AutoUpdater.config");
            // The URL holds '&' and the description holds '<' and '&', so reading InnerText back
            // as the raw strings proves Save escapes text.
            var config = new ConfigList
            {
                RootPath = "pkg",
                MainApp = "Main.exe",
                ReleaseUrl = "http://127.0.0.1/update/?v=2&lang=zh",
                ReleaseDate = "2026-12-14",
                ReleaseVersion = "V2",
                UpdateDescription = "修复 <1> & <2>",
                UpdateFiles = new List<UpdateFile> { new UpdateFile("a.zip", 3), new UpdateFile("b.zip", 1) }
            };
            config.Save(path);

            var xml = new XmlDocument();
            xml.Load(path);
            Assert.Equal("pkg", xml.SelectSingleNode("AutoUpdater/RootPath").InnerText);
            Assert.Equal("Main.exe", xml.SelectSingleNode("AutoUpdater/MainApp").InnerText);
            // The element is spelled ReleaseURL while the property is ReleaseUrl; the XPath must
            // use the element's spelling.
            Assert.Equal("http://127.0.0.1/update/?v=2&lang=zh", xml.SelectSingleNode("AutoUpdater/ReleaseURL").InnerText);
            Assert.Equal("2026-12-14", xml.SelectSingleNode("AutoUpdater/ReleaseDate").InnerText);
            Assert.Equal("V2", xml.SelectSingleNode("AutoUpdater/ReleaseVersion").InnerText);
            Assert.Equal("修复 <1> & <2>", xml.SelectSingleNode("AutoUpdater/UpdateDescription").InnerText);
            // Order is kept: files[1] is b.zip, the second item in UpdateFiles, and its size 1 is
            // written as the string "1".
            XmlNodeList files = xml.SelectNodes("AutoUpdater/UpdateFileList/File");
            Assert.Equal(2, files.Count);
            Assert.Equal("b.zip", files[1].Attributes["name"].Value);
            Assert.Equal("1", files[1].Attributes["size"].Value);
        }

        [Fact]
        public void LoadFillsPropertiesAndUpdateFiles()
        {
            string path = Path.Combine(TestEnv.NewFolder(), "AutoUpdater.config");
            // Quotes are doubled inside the verbatim string; the size attributes 12 and 7 must
            // come back as the integer FileSize.
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<AutoUpdater>
  <RootPath>pkg</RootPath>
  <MainApp>Main.exe</MainApp>
  <ReleaseURL>http://127.0.0.1/update/</ReleaseURL>
  <ReleaseDate>2026-12-14</ReleaseDate>
  <ReleaseVersion>V3</ReleaseVersion>
  <UpdateDescription>新版本</UpdateDescription>
  <UpdateFileList>
    <File name=""a.zip"" size=""12"" />
    <File name=""b.zip"" size=""7"" />
  </UpdateFileList>
</AutoUpdater>");

            var config = new ConfigList(path);

            Assert.Equal("pkg", config.RootPath);
            Assert.Equal("Main.exe", config.MainApp);
            Assert.Equal("http://127.0.0.1/update/", config.ReleaseUrl);
            Assert.Equal("2026-12-14", config.ReleaseDate);
            Assert.Equal("V3", config.ReleaseVersion);
            Assert.Equal("新版本", config.UpdateDescription);
            Assert.Equal(2, config.UpdateFiles.Count);
            Assert.Equal("b.zip", config.UpdateFiles[1].FileName);
            Assert.Equal(7, config.UpdateFiles[1].FileSize);
        }

        [Fact]
        public void NodeAccessByXPath()
        {
            // Nothing is loaded from disk; only UpdateFiles is set, so the nodes read below exist
            // only in memory.
            var config = new ConfigList { UpdateFiles = new List<UpdateFile> { new UpdateFile("a.zip", 3) } };

            // Reading the value back through both GetNodeValue and FindNode shows that
            // SetNodeValue changed the same in-memory node.
            config.SetNodeValue("AutoUpdater/MainApp", "Main.exe");

            Assert.Equal("Main.exe", config.GetNodeValue("AutoUpdater/MainApp"));
            Assert.Equal("Main.exe", config.FindNode("AutoUpdater/MainApp").InnerText);
            // A path with no match gives null from FindNode rather than an exception.
            Assert.Null(config.FindNode("AutoUpdater/Missing"));
            // GetNodeList on the list element yields its File children, not the element itself:
            // one UpdateFile gives one node named a.zip.
            XmlNodeList files = config.GetNodeList("AutoUpdater/UpdateFileList");
            Assert.Single(files);
            Assert.Equal("a.zip", files[0].Attributes["name"].Value);
        }
    }
}
