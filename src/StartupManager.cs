/*
 * Lists and switches the current user's startup programs from two places: the HKCU Run registry
 * key and the user's Startup folder. Disabling moves an entry aside instead of deleting it. A Run
 * value is copied into a separate per-user registry key, and a Startup folder file is moved into
 * DisabledStartupFolder. Enabling moves the entry back. GetEntries reads all four places into
 * StartupEntry objects, and Toggle uses an entry's Source and Enabled values to choose the
 * direction, so entries should be reloaded after each toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ShieldPilot
{
    /// <summary>
    /// Source holds one of the two exact strings that Toggle compares against. Target holds the
    /// command line for a Run value and the full file path for a folder entry.
    /// </summary>
    internal sealed class StartupEntry
    {
        public string Source { get; set; }
        public string Name { get; set; }
        public string Target { get; set; }
        public bool Enabled { get; set; }
    }

    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Disabled Run values are kept here under their original name and data, so they can be
        /// restored unchanged.
        /// </summary>
        private const string DisabledRunKey = @"Software\RenlaRia\ShieldPilot\DisabledStartupRun";

        public static IEnumerable<StartupEntry> GetEntries()
        {
            List<StartupEntry> entries = new List<StartupEntry>();

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
            {
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        entries.Add(new StartupEntry
                        {
                            Source = "HKCU Run",
                            Name = name,
                            Target = Convert.ToString(key.GetValue(name)),
                            Enabled = true
                        });
                    }
                }
            }

            // Disabled values report the same Source as live ones, so Toggle routes both to
            // ToggleRunEntry, and Enabled alone picks the direction.
            using (RegistryKey disabled = Registry.CurrentUser.OpenSubKey(DisabledRunKey, false))
            {
                if (disabled != null)
                {
                    foreach (string name in disabled.GetValueNames())
                    {
                        entries.Add(new StartupEntry
                        {
                            Source = "HKCU Run",
                            Name = name,
                            Target = Convert.ToString(disabled.GetValue(name)),
                            Enabled = false
                        });
                    }
                }
            }

            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (Directory.Exists(startupFolder))
            {
                foreach (string file in Directory.GetFiles(startupFolder))
                {
                    entries.Add(new StartupEntry
                    {
                        Source = "Startup Folder",
                        Name = Path.GetFileName(file),
                        Target = file,
                        Enabled = true
                    });
                }
            }

            // Files parked here are listed with the same Source as live Startup folder files, but
            // with Enabled set to false.
            if (Directory.Exists(AppPaths.DisabledStartupFolder))
            {
                foreach (string file in Directory.GetFiles(AppPaths.DisabledStartupFolder))
                {
                    entries.Add(new StartupEntry
                    {
                        Source = "Startup Folder",
                        Name = Path.GetFileName(file),
                        Target = file,
                        Enabled = false
                    });
                }
            }

            // Sorting descending on a bool puts enabled entries (true) first, then orders by
            // source and name.
            return entries.OrderByDescending(entry => entry.Enabled).ThenBy(entry => entry.Source).ThenBy(entry => entry.Name);
        }

        public static void Toggle(StartupEntry entry)
        {
            // Sources are compared exactly, and any other value is ignored without error.
            if (entry.Source == "HKCU Run")
            {
                ToggleRunEntry(entry);
            }
            else if (entry.Source == "Startup Folder")
            {
                ToggleStartupFolderEntry(entry);
            }
        }

        /// <summary>
        /// The value is written to the target key before it is deleted from the source key. A name
        /// that is absent from the source key changes nothing.
        /// </summary>
        private static void ToggleRunEntry(StartupEntry entry)
        {
            if (entry.Enabled)
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunKey, true))
                using (RegistryKey disabledKey = Registry.CurrentUser.CreateSubKey(DisabledRunKey))
                {
                    object value = runKey.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value != null)
                    {
                        disabledKey.SetValue(entry.Name, value, runKey.GetValueKind(entry.Name));
                        runKey.DeleteValue(entry.Name, false);
                    }
                }
            }
            else
            {
                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKey))
                using (RegistryKey disabledKey = Registry.CurrentUser.OpenSubKey(DisabledRunKey, true))
                {
                    object value = disabledKey.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value != null)
                    {
                        runKey.SetValue(entry.Name, value, disabledKey.GetValueKind(entry.Name));
                        disabledKey.DeleteValue(entry.Name, false);
                    }
                }
            }
        }

        private static void ToggleStartupFolderEntry(StartupEntry entry)
        {
            // The parked folder is created on every call, so the move never fails because the
            // folder is missing. File.Move still throws if the destination already has a file of
            // that name.
            Directory.CreateDirectory(AppPaths.DisabledStartupFolder);
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (entry.Enabled)
            {
                string destination = Path.Combine(AppPaths.DisabledStartupFolder, Path.GetFileName(entry.Target));
                File.Move(entry.Target, destination);
            }
            else
            {
                // Re-enabling puts the file back into the Startup folder under the same file name.
                string destination = Path.Combine(startupFolder, Path.GetFileName(entry.Target));
                File.Move(entry.Target, destination);
            }
        }
    }
}
