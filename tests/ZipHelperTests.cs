/*
 * Round-trips ZipHelper archives: a folder with and without a password, and a single file. The
 * failure cases must return false rather than throw.
 */
using System.IO;
using Xunit;

namespace AutoUpdate.Common.Tests
{
    public class ZipHelperTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("secret")]
        public void ZipAndUnZipRestoreTheTree(string password)
        {
            string pkg = TestEnv.WriteTree(Path.Combine(TestEnv.NewFolder(), "pkg"));
            string zip = Path.Combine(TestEnv.NewFolder(), "pkg.zip"), dest = TestEnv.NewFolder();

            Assert.True(ZipHelper.Zip(pkg, zip, password));
            Assert.True(ZipHelper.UnZip(zip, dest, password));

            // Unzipping recreates the top folder pkg under dest.
            TestEnv.AssertTree(Path.Combine(dest, "pkg"));
        }

        [Fact]
        public void ZipFileAndUnZipFileRestoreTheFile()
        {
            string folder = TestEnv.WriteTree(TestEnv.NewFolder());
            string zip = Path.Combine(TestEnv.NewFolder(), "a.zip"), dest = TestEnv.NewFolder();

            Assert.True(ZipHelper.ZipFile(Path.Combine(folder, "a.txt"), zip));
            Assert.True(ZipHelper.UnZipFile(zip, dest));

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dest, "a.txt")));
        }

        [Fact]
        public void ZipAndUnZipFailOnAMissingSourceOrAWrongPassword()
        {
            string folder = TestEnv.NewFolder(), zip = Path.Combine(folder, "pkg.zip");
            Assert.False(ZipHelper.Zip(Path.Combine(folder, "missing"), zip));
            // Zipping the missing folder failed and made no archive, so unzipping it must fail
            // too.
            Assert.False(ZipHelper.UnZip(zip, folder));

            Assert.True(ZipHelper.Zip(TestEnv.WriteTree(Path.Combine(folder, "pkg")), zip, "secret"));
            // A wrong password must make UnZip return false.
            Assert.False(ZipHelper.UnZip(zip, TestEnv.NewFolder(), "wrong"));
        }
    }
}
