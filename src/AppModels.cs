/*
 * Defines immutable scan result types, a finding and a progress report, plus a mutable scan total.
 * Also holds the fixed paths of every file the application keeps under the user's local
 * application data folder, and a logger that appends timestamped lines and never throws.
 */
using System;
using System.IO;

namespace ShieldPilot
{
    /// <summary>
    /// Values are set once in the constructor, and private setters keep them read-only outside the
    /// class.
    /// </summary>
    internal sealed class ThreatFinding
    {
        public ThreatFinding(string path, string reason, int riskScore, string hash)
        {
            Path = path;
            Reason = reason;
            RiskScore = riskScore;
            Hash = hash;
        }

        public string Path { get; private set; }
        public string Reason { get; private set; }
        public int RiskScore { get; private set; }
        public string Hash { get; private set; }
    }

    internal sealed class ScanProgress
    {
        public ScanProgress(int filesScanned, int percent, string currentFile)
        {
            FilesScanned = filesScanned;
            Percent = percent;
            CurrentFile = currentFile;
        }

        public int FilesScanned { get; private set; }
        public int Percent { get; private set; }
        public string CurrentFile { get; private set; }
    }

    /// <summary>
    /// Unlike the two types above, these counts can be set after construction, so totals can be
    /// raised as work goes on.
    /// </summary>
    internal sealed class ScanSummary
    {
        public int FilesScanned { get; set; }
        public int Threats { get; set; }
    }

    /// <summary>
    /// Paths are computed once, when the class is first used. Everything except the legacy
    /// activation file lives under BaseDirectory, which writers create with
    /// Directory.CreateDirectory before writing.
    /// </summary>
    internal static class AppPaths
    {
        public static readonly string BaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ShieldPilot");

        /// <summary>
        /// This second folder is used only to build LegacyActivationFile.
        /// </summary>
        public static readonly string LegacyBaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SentinelCompanion");

        public static readonly string QuarantineDirectory = Path.Combine(BaseDirectory, "Quarantine");
        public static readonly string QuarantineIndex = Path.Combine(BaseDirectory, "quarantine-index.txt");
        public static readonly string LogFile = Path.Combine(BaseDirectory, "shieldpilot.log");
        public static readonly string FirewallHistory = Path.Combine(BaseDirectory, "firewall-history.txt");
        public static readonly string UsedLicensesFile = Path.Combine(BaseDirectory, "used-licenses.txt");
        public static readonly string ActivationFile = Path.Combine(BaseDirectory, "activation.dat");
        public static readonly string LegacyActivationFile = Path.Combine(LegacyBaseDirectory, "activation.dat");
        public static readonly string DisabledStartupFolder = Path.Combine(BaseDirectory, "DisabledStartup");
    }

    internal static class Logger
    {
        /// <summary>
        /// Creates the folder and appends one timestamped line. Any error, such as a locked log
        /// file, is swallowed, so logging never interrupts the caller.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.BaseDirectory);
                File.AppendAllText(
                    AppPaths.LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
