/*
 * Tests for shredding a file and for the wipe's refusal of a path with no root. A real wipe fills
 * the root file system, so no test runs one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ShieldPilot
{
    public class PrivacyToolsTests
    {
        [Fact]
        public void ShredFileOverwritesAndDeletesTheFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "secret.txt");
            string link = Path.Combine(Path.GetTempPath(), "secret-link.txt");
            File.WriteAllBytes(path, Enumerable.Repeat((byte)0x5A, 200000).ToArray());
            // A hard link keeps the file's data reachable after the delete, so the overwrite shows.
            Process.Start("ln", "\"" + path + "\" \"" + link + "\"").WaitForExit();

            Assert.True(PrivacyTools.ShredFile(path));
            Assert.False(File.Exists(path));
            byte[] left = File.ReadAllBytes(link);
            Assert.Equal(200000, left.Length);
            Assert.All(left, value => Assert.Equal(0, value));
        }

        [Fact]
        public void ShredFileOfMissingFileReturnsFalse()
        {
            Assert.False(PrivacyTools.ShredFile(Path.Combine(Path.GetTempPath(), "missing.txt")));
        }

        [Fact]
        public void WipeFreeSpaceRefusesAPathWithNoRoot()
        {
            Assert.Equal("Invalid drive selected.", Assert.Throws<InvalidOperationException>(() => PrivacyTools.WipeFreeSpace("no-root")).Message);
        }
    }
}
