/*
 * Creates and removes outbound block rules in Windows Firewall by running netsh elevated, one rule
 * per program, TCP port or address. Each rule name starts with a fixed prefix. Every change is
 * appended to a history file as a timestamped, pipe-separated line. The read methods rebuild the
 * rule list and recent history from that file rather than querying the firewall. History is
 * written only after netsh succeeds, because RunNetsh throws on a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ShieldPilot
{
    internal sealed class FirewallManager
    {
        /// <summary>
        /// RemoveRule and ExtractRuleName rely on this prefix to recognise rules created here.
        /// </summary>
        private const string Prefix = "ShieldPilot";

        public string BlockApplication(string path)
        {
            if (!File.Exists(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Choose a valid .exe file.");
            }

            // The rule name uses only the file name, so two programs with the same file name in
            // different folders get the same rule name.
            string ruleName = Prefix + " - App - " + Path.GetFileName(path);
            RunNetsh("advfirewall firewall add rule name=\"" + Escape(ruleName) + "\" dir=out action=block program=\"" + Escape(path) + "\" enable=yes");
            // The history line is stored as timestamp|kind|rule name|detail, the shape every write
            // here uses.
            WriteFirewallHistory("APP|" + ruleName + "|" + path);
            return "Created app block rule: " + ruleName;
        }

        public string BlockPort(string portText)
        {
            int port;
            // TryParse rejects non-numeric text, and the range check rejects 0 and values above
            // 65535.
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
            {
                throw new InvalidOperationException("Enter a valid TCP port between 1 and 65535.");
            }

            string ruleName = Prefix + " - Port - " + port;
            RunNetsh("advfirewall firewall add rule name=\"" + Escape(ruleName) + "\" dir=out action=block protocol=TCP remoteport=" + port + " enable=yes");
            WriteFirewallHistory("PORT|" + ruleName + "|" + port);
            return "Created outbound TCP port block rule: " + ruleName;
        }

        public string BlockAddress(string address)
        {
            // ResolveAddress runs first because it rejects null or blank input. Only after that
            // can address.Replace run without a null reference.
            string resolved = ResolveAddress(address);
            // Pipes are removed so the history line still splits into the expected fields.
            string safeAddress = address.Replace("|", "").Trim();
            string ruleName = Prefix + " - Address - " + safeAddress;
            RunNetsh("advfirewall firewall add rule name=\"" + Escape(ruleName) + "\" dir=out action=block remoteip=" + Escape(resolved) + " enable=yes");
            WriteFirewallHistory("ADDRESS|" + ruleName + "|" + safeAddress + " -> " + resolved);
            return "Created domain/IP block rule: " + ruleName + " (" + resolved + ")";
        }

        public string RemoveRule(string ruleName)
        {
            // The prefix check ignores case. A name without the prefix is refused before netsh
            // runs.
            if (string.IsNullOrEmpty(ruleName) || !ruleName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only ShieldPilot rules can be removed here.");
            }

            RunNetsh("advfirewall firewall delete rule name=\"" + Escape(ruleName) + "\"");
            WriteFirewallHistory("REMOVE|" + ruleName + "|removed");
            return "Removed firewall rule: " + ruleName;
        }

        public IEnumerable<string> GetRuleHistory()
        {
            if (!File.Exists(AppPaths.FirewallHistory))
            {
                return new[] { "No firewall changes yet." };
            }

            // Reverses the file and keeps the 25 most recent lines, newest first.
            return File.ReadAllLines(AppPaths.FirewallHistory).Reverse().Take(25);
        }

        public IEnumerable<string> GetKnownRules()
        {
            if (!File.Exists(AppPaths.FirewallHistory))
            {
                return new[] { "No ShieldPilot firewall rules recorded." };
            }

            List<string> rules = new List<string>();
            List<string> removed = new List<string>();
            // Walks from newest to oldest and keeps each rule name once. A name whose newest line
            // is a REMOVE line is left out, and each row is returned as "RULE|" plus the name.
            foreach (string line in File.ReadAllLines(AppPaths.FirewallHistory).Reverse())
            {
                string ruleName = ExtractRuleName(line);
                if (line.Contains("|REMOVE|"))
                {
                    removed.Add(ruleName);
                }
                else if (!string.IsNullOrEmpty(ruleName) && !removed.Contains(ruleName) && rules.All(existing => existing != "RULE|" + ruleName))
                {
                    rules.Add("RULE|" + ruleName);
                }
            }

            if (rules.Count == 0)
            {
                return new[] { "No ShieldPilot firewall rules recorded." };
            }

            return rules;
        }

        /// <summary>
        /// Returns the first pipe-separated field that begins with the prefix. The timestamp and
        /// kind fields never do, so "…|PORT|&lt;prefix&gt; - Port - 443|443" gives "&lt;prefix&gt;
        /// - Port - 443". Null, empty or unmatched lines give an empty string.
        /// </summary>
        public string ExtractRuleName(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return string.Empty;
            }

            string[] parts = line.Split('|');
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed;
                }
            }

            return string.Empty;
        }

        private static string ResolveAddress(string address)
        {
            address = (address ?? string.Empty).Trim();
            if (address.Length == 0)
            {
                throw new InvalidOperationException("Enter a domain or IP address.");
            }

            IPAddress directIp;
            // An IP literal is returned in canonical form without a DNS lookup. A host name uses
            // the first IPv4 address returned, and Dns.GetHostAddresses throws a SocketException
            // if the name cannot be resolved.
            if (IPAddress.TryParse(address, out directIp))
            {
                return directIp.ToString();
            }

            IPAddress[] results = Dns.GetHostAddresses(address);
            IPAddress first = results.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork);
            if (first == null)
            {
                throw new InvalidOperationException("Could not resolve that domain to an IPv4 address.");
            }

            return first.ToString();
        }

        private static void RunNetsh(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "netsh.exe";
            startInfo.Arguments = arguments;
            // The "runas" verb needs UseShellExecute set to true and brings up an elevation
            // prompt. If the prompt is declined, Process.Start throws a Win32Exception instead of
            // returning.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // A non-zero exit code means netsh rejected the command, so the caller never
                // reaches its history write.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Windows Firewall command failed or was cancelled.");
                }
            }
        }

        private static string Escape(string value)
        {
            // Double quotes are removed because they would end the quoted netsh argument early.
            // Null becomes empty.
            return (value ?? string.Empty).Replace("\"", "");
        }

        private static void WriteFirewallHistory(string line)
        {
            // The data folder is created on first use. Unlike Logger.Write, failures here are not
            // caught.
            Directory.CreateDirectory(AppPaths.BaseDirectory);
            File.AppendAllText(
                AppPaths.FirewallHistory,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + line + Environment.NewLine);
        }
    }
}
