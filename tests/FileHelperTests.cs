/*
 * Exercises FileHelper's copy, move, listing and delete routines on small trees from
 * TestEnv.WriteTree (a.txt and sub/b.txt). Failures inside FileHelper are expected to show message
 * boxes. Those cases therefore run under TestEnv.CloseMessageBoxes and check how many boxes were
 * closed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AutoUpdate.Common.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void CopyFileAndCopyDirectoryCopyTheTree()
        {
            string src = TestEnv.WriteTree(TestEnv.NewFolder());
            // copied does not exist yet while dest already does, so CopyFile is checked against a
            // new target and CopyDirectory against an existing one.
            string copied = Path.Combine(TestEnv.NewFolder(), "copy"), dest = TestEnv.NewFolder();

            FileHelper.CopyFile(src, copied);
            FileHelper.CopyDirectory(src, dest);

            TestEnv.AssertTree(copied);
            TestEnv.AssertTree(dest);
            // The source is asserted too, proving both copies leave it intact.
            TestEnv.AssertTree(src);
        }

        [Fact]
        public void MoveFolderMovesTheTreeAndDeletesTheSource()
        {
            string src = TestEnv.WriteTree(TestEnv.NewFolder()), dest = TestEnv.NewFolder();

            FileHelper.MoveFolder(src, dest);

            TestEnv.AssertTree(dest);
            Assert.False(Directory.Exists(src));

            // 复制失败时保留源文件夹
            src = TestEnv.WriteTree(TestEnv.NewFolder());
            dest = TestEnv.NewFolder();
            // A plain file named sub in dest blocks creating the sub folder, so the copy fails;
            // exactly one box is expected, and the source tree must survive.
            File.WriteAllText(Path.Combine(dest, "sub"), "");
            Assert.Single(TestEnv.CloseMessageBoxes(() => FileHelper.MoveFolder(src, dest)));
            TestEnv.AssertTree(src);
        }

        [Fact]
        public void GetFilesMatchesTheRegexAndRecursesWhenAsked()
        {
            string dir = TestEnv.WriteTree(TestEnv.NewFolder());
            File.WriteAllText(Path.Combine(dir, "c.log"), "");

            // The upper-case pattern still matches a.txt and b.txt, so matching ignores case; true
            // reaches sub/b.txt. Results are sorted because listing order is not fixed.
            Assert.Equal(new[] { "a.txt", "b.txt" }, FileHelper.GetFiles(dir, @"\.TXT$", true).Select(Path.GetFileName).OrderBy(n => n));
            // With defaults every file in the top folder is listed, so c.log is included and
            // sub/b.txt is not.
            Assert.Equal(new[] { "a.txt", "c.log" }, FileHelper.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            string missing = Path.Combine(dir, "missing");
            Assert.Empty(FileHelper.GetFiles(missing));
            // The fourth argument turns a missing folder from an empty result into a
            // DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => FileHelper.GetFiles(missing, null, false, true));
        }

        [Fact]
        public void DelDirAndDeleteDirDeleteTheTree()
        {
            string one = TestEnv.WriteTree(TestEnv.NewFolder()), two = TestEnv.WriteTree(TestEnv.NewFolder());

            FileHelper.DelDir(one);
            FileHelper.DeleteDir(two);

            Assert.False(Directory.Exists(one));
            Assert.False(Directory.Exists(two));
        }

        [Fact]
        public void DeletingAMissingFolderShowsAMessage()
        {
            string missing = Path.Combine(TestEnv.NewFolder(), "missing");

            // Each of the two deletes of a missing folder shows one box, hence a count of 2.
            Assert.Equal(2, TestEnv.CloseMessageBoxes(() =>
            {
                FileHelper.DelDir(missing);
                FileHelper.DeleteDir(missing);
            }).Count);
        }
    }
}
