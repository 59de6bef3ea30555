/*
 * Deletes temporary, prefetch and browser cache, history and cookie files chosen by a
 * CleanupOptions object. Each removed file and its size go into one shared CleanupSummary, and the
 * caller's log delegate gets one line per location. Clean picks the locations, and CleanDirectory
 * and CleanFile handle a folder tree or a single file. Both delete through TryDeleteFile, so a
 * locked or protected file is skipped instead of stopping the run. Folders are emptied in two
 * passes, all files first and then subfolders deepest first, and the final totals also go to the
 * application log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ShieldPilot
{
    internal sealed class CleanupOptions
    {
        public bool UserTemp { get; set; }
        public bool WindowsTemp { get; set; }
        public bool Prefetch { get; set; }
        public bool BrowserData { get; set; }
        public bool KeepBrowserLogins { get; set; }
        public string CookieWhitelist { get; set; }
    }

    internal sealed class CleanupSummary
    {
        public int FilesRemoved { get; set; }
        public long BytesFreed { get; set; }
    }

    internal static class CleanupManager
    {
        /// <summary>
        /// Every enabled option adds to the same summary, so the totals cover all locations cleaned
        /// in this call. log must be non-null because every helper below calls it.
        /// </summary>
        public static CleanupSummary Clean(CleanupOptions options, Action<string> log)
        {
            CleanupSummary summary = new CleanupSummary();

            if (options.UserTemp)
            {
                CleanDirectory(Path.GetTempPath(), "User temp", summary, log);
            }

            if (options.WindowsTemp)
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                CleanDirectory(Path.Combine(windows, "Temp"), "Windows temp", summary, log);
            }

            if (options.Prefetch)
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                CleanDirectory(Path.Combine(windows, "Prefetch"), "Prefetch", summary, log);
            }

            if (options.BrowserData)
            {
                CleanBrowserData(options, summary, log);
            }

            Logger.Write("Cleanup complete. Files removed=" + summary.FilesRemoved + ", bytes freed=" + summary.BytesFreed);
            return summary;
        }

        private static void CleanBrowserData(CleanupOptions options, CleanupSummary summary, Action<string> log)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A null whitelist becomes empty before Trim, so Trim never sees null.
            string whitelist = (options.CookieWhitelist ?? string.Empty).Trim();
            if (whitelist.Length > 0)
            {
                log("Cookie whitelist noted: " + whitelist);
            }

            // Only the Default profile of Chrome and Edge is touched. Cache, history and code
            // cache are always removed, while cookies are removed only when KeepBrowserLogins is
            // false.
            CleanDirectory(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"), "Chrome cache", summary, log);
            CleanFile(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "History"), "Chrome history", summary, log);
            if (!options.KeepBrowserLogins)
            {
                CleanFile(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cookies"), "Chrome cookies", summary, log);
            }
            else
            {
                log("Chrome cookies/logins: preserved.");
            }
            CleanDirectory(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Code Cache"), "Chrome code cache", summary, log);

            CleanDirectory(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"), "Edge cache", summary, log);
            CleanFile(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "History"), "Edge history", summary, log);
            if (!options.KeepBrowserLogins)
            {
                CleanFile(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cookies"), "Edge cookies", summary, log);
            }
            else
            {
                log("Edge cookies/logins: preserved.");
            }
            CleanDirectory(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Code Cache"), "Edge code cache", summary, log);

            string firefoxProfiles = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(firefoxProfiles))
            {
                // Each Firefox profile has its own folder, so every folder under Profiles gets the
                // same cache, history and cookie treatment.
                foreach (string profile in Directory.GetDirectories(firefoxProfiles))
                {
                    CleanDirectory(Path.Combine(profile, "cache2"), "Firefox cache", summary, log);
                    CleanFile(Path.Combine(profile, "places.sqlite"), "Firefox history", summary, log);
                    if (!options.KeepBrowserLogins)
                    {
                        CleanFile(Path.Combine(profile, "cookies.sqlite"), "Firefox cookies", summary, log);
                    }
                    else
                    {
                        log("Firefox cookies/logins: preserved.");
                    }
                }
            }
        }

        /// <summary>
        /// Counts are kept locally and added to the summary only after both passes. A missing
        /// folder adds nothing and is logged as not found.
        /// </summary>
        private static void CleanDirectory(string path, string label, CleanupSummary summary, Action<string> log)
        {
            if (!Directory.Exists(path))
            {
                log(label + ": not found.");
                return;
            }

            int files = 0;
            long bytes = 0;
            // SafeEnumerateFiles yields lazily, so files are deleted while the walk is still
            // running. A file that fails to delete is simply not counted.
            foreach (string file in SafeEnumerateFiles(path))
            {
                long size;
                if (TryDeleteFile(file, out size))
                {
                    files++;
                    bytes += size;
                }
            }

            // Sorting by path length puts deeper folders before their parents (C:\T\a\b before
            // C:\T\a), so a parent is tried only after its children are already gone. Folders
            // still holding undeletable files stay, and the root folder itself is never in this
            // list.
            foreach (string dir in SafeEnumerateDirectories(path).OrderByDescending(item => item.Length))
            {
                TryDeleteDirectory(dir);
            }

            summary.FilesRemoved += files;
            summary.BytesFreed += bytes;
            log(label + ": removed " + files.ToString("N0") + " files, " + FormatBytes(bytes) + ".");
        }

        /// <summary>
        /// Unlike CleanDirectory, the log here tells a missing file apart from one that exists but
        /// could not be deleted.
        /// </summary>
        private static void CleanFile(string path, string label, CleanupSummary summary, Action<string> log)
        {
            if (!File.Exists(path))
            {
                log(label + ": not found.");
                return;
            }

            long size;
            if (TryDeleteFile(path, out size))
            {
                summary.FilesRemoved += 1;
                summary.BytesFreed += size;
                log(label + ": removed " + FormatBytes(size) + ".");
            }
            else
            {
                log(label + ": skipped because it is locked or protected.");
            }
        }

        /// <summary>
        /// Walks the tree with an explicit stack and collects every folder below path, but not path
        /// itself. A folder that cannot be listed is skipped together with everything under it. The
        /// full list is returned at once because the caller sorts it.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateDirectories(string path)
        {
            List<string> results = new List<string>();
            Stack<string> pending = new Stack<string>();
            pending.Push(path);

            while (pending.Count > 0)
            {
                string current = pending.Pop();
                string[] dirs;
                try
                {
                    dirs = Directory.GetDirectories(current);
                }
                catch
                {
                    continue;
                }

                foreach (string dir in dirs)
                {
                    results.Add(dir);
                    pending.Push(dir);
                }
            }

            return results;
        }

        /// <summary>
        /// The size is read before deleting so the freed bytes can be reported. Attributes are
        /// reset to Normal because a read-only file cannot be deleted. Callers use size only when
        /// true is returned.
        /// </summary>
        private static bool TryDeleteFile(string path, out long size)
        {
            size = 0;
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                {
                    return false;
                }

                size = info.Length;
                info.Attributes = FileAttributes.Normal;
                info.Delete();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                // This delete is not recursive, so a folder that still holds anything throws, and
                // the empty catch leaves it in place.
                Directory.Delete(path, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is GB. For example, 1,572,864
        /// bytes becomes 1536 and then 1.5, giving "1.5 MB". The format "0.##" keeps at most two
        /// decimals and drops trailing zeros.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double value = bytes;
            string[] units = new[] { "B", "KB", "MB", "GB" };
            int i = 0;
            while (value >= 1024 && i < units.Length - 1)
            {
                value = value / 1024;
                i++;
            }
            return value.ToString("0.##") + " " + units[i];
        }

        /// <summary>
        /// Works depth-first with a stack and yields each folder's files when that folder is
        /// popped. If GetFiles throws, neither the folder's files nor its subfolders are visited.
        /// If only GetDirectories throws, the files are still yielded but the subfolders are not.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string path)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                string[] files = new string[0];
                string[] subDirs = new string[0];
                try
                {
                    files = Directory.GetFiles(current);
                    subDirs = Directory.GetDirectories(current);
                }
                catch
                {
                }

                foreach (string file in files)
                {
                    yield return file;
                }

                foreach (string subDir in subDirs)
                {
                    pending.Push(subDir);
                }
            }
        }
    }
}
