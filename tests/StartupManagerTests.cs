/*
 * Tests for listing startup programs and for disabling and re-enabling a Run value, in the
 * registry Mono keeps under the test run's own HOME.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ShieldPilot
{
    /// <summary>
    /// Exercises StartupManager by seeding startup sources directly, then reading them back through
    /// GetEntries. One test puts a value under the current user's Run key and a file in the
    /// disabled startup folder, then checks source labels, targets, enabled flags and ordering. The
    /// other test turns one Run value off and on, checking it through a fresh lookup after each
    /// Toggle.
    /// </summary>
    public class StartupManagerTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Single throws when the name matches zero or several entries, so each test uses its own
        /// value name.
        /// </summary>
        private static StartupEntry Find(string name)
        {
            return StartupManager.GetEntries().Single(entry => entry.Name == name);
        }

        private static void AddRunValue(string name, string command)
        {
            // CreateSubKey opens the key or creates it when absent, and the using block disposes
            // the handle after the write.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue(name, command);
            }
        }

        [Fact]
        public void GetEntriesListsEnabledEntriesBeforeDisabledOnes()
        {
            AddRunValue("ListedApp", "/opt/listed --quiet");
            Directory.CreateDirectory(AppPaths.DisabledStartupFolder);
            string parked = Path.Combine(AppPaths.DisabledStartupFolder, "parked.desktop");
            File.WriteAllText(parked, string.Empty);

            StartupEntry listed = Find("ListedApp");
            Assert.Equal("HKCU Run", listed.Source);
            Assert.Equal("/opt/listed --quiet", listed.Target);
            Assert.True(listed.Enabled);
            StartupEntry folderEntry = Find("parked.desktop");
            Assert.Equal("Startup Folder", folderEntry.Source);
            Assert.Equal(parked, folderEntry.Target);
            Assert.False(folderEntry.Enabled);
            // Once the leading enabled entries are skipped, every remaining one must be disabled,
            // so an enabled entry after a disabled one fails this check.
            Assert.True(StartupManager.GetEntries().SkipWhile(entry => entry.Enabled).All(entry => !entry.Enabled));
        }

        [Fact]
        public void ToggleMovesARunValueToTheDisabledKeyAndBack()
        {
            AddRunValue("ToggledApp", "/opt/toggled");

            StartupManager.Toggle(Find("ToggledApp"));
            // The entry is looked up again because Toggle's effect is only checked through a new
            // GetEntries call.
            StartupEntry disabled = Find("ToggledApp");
            Assert.False(disabled.Enabled);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // A null here shows the value left the Run key rather than staying there marked
                // disabled.
                Assert.Null(run.GetValue("ToggledApp"));
            }

            // Toggling the disabled entry turns it back on, and the target check shows the command
            // survived the round trip.
            StartupManager.Toggle(disabled);
            StartupEntry enabled = Find("ToggledApp");
            Assert.True(enabled.Enabled);
            Assert.Equal("/opt/toggled", enabled.Target);
        }
    }
}
