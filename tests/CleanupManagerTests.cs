/*
 * Tests for cleanup: user temp and browser files made under the test run's own TMPDIR and HOME
 * are removed and counted, and KeepBrowserLogins keeps the cookie files. Clean empties the whole
 * temp folder, so the tests of this assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShieldPilot
{
    public class CleanupManagerTests
    {
        private static readonly string Chrome = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default");
        private static readonly string Firefox = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "test.default");

        private static string MakeFile(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void CleanRemovesUserTempAndBrowserFiles()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TMPDIR")), "Run the tests with a TMPDIR of their own, as the README's test command does.");
            string junk = Path.Combine(Path.GetTempPath(), "junk");
            MakeFile(Path.Combine(junk, "deep", "a.tmp"), 100);
            MakeFile(Path.Combine(Chrome, "Cache", "data_1"), 200);
            string history = MakeFile(Path.Combine(Chrome, "History"), 300);
            string cookies = MakeFile(Path.Combine(Firefox, "cookies.sqlite"), 400);
            List<string> log = new List<string>();

            CleanupSummary summary = CleanupManager.Clean(new CleanupOptions { UserTemp = true, BrowserData = true, CookieWhitelist = " example.com " }, log.Add);

            Assert.False(Directory.Exists(junk));
            Assert.False(File.Exists(history));
            Assert.False(File.Exists(cookies));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Chrome, "Cache")));
            Assert.True(summary.FilesRemoved >= 4);
            Assert.True(summary.BytesFreed >= 1000);
            Assert.Contains("Cookie whitelist noted: example.com", log);
            Assert.Contains("Chrome history: removed 300 B.", log);
            Assert.Contains("Edge cache: not found.", log);
            Assert.DoesNotContain(log, line => line.StartsWith("Windows temp"));
        }

        [Fact]
        public void KeepBrowserLoginsKeepsCookieFiles()
        {
            string chromeCookies = MakeFile(Path.Combine(Chrome, "Cookies"), 10);
            string firefoxCookies = MakeFile(Path.Combine(Firefox, "cookies.sqlite"), 10);
            string places = MakeFile(Path.Combine(Firefox, "places.sqlite"), 10);
            List<string> log = new List<string>();

            CleanupSummary summary = CleanupManager.Clean(new CleanupOptions { BrowserData = true, KeepBrowserLogins = true }, log.Add);

            Assert.True(File.Exists(chromeCookies));
            Assert.True(File.Exists(firefoxCookies));
            Assert.False(File.Exists(places));
            Assert.Equal(1, summary.FilesRemoved);
            Assert.Contains("Chrome cookies/logins: preserved.", log);
        }
    }
}
