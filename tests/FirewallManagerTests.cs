/*
 * Tests for the firewall tools: blocking a program, a port and an address, removing a rule, and
 * the known-rule and history lists, all run through stubs/netsh.exe on PATH, whose rules file
 * under HOME shows what reached the firewall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ShieldPilot
{
    public class FirewallManagerTests
    {
        private readonly FirewallManager firewall = new FirewallManager();

        private static string NetshRules()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".netsh-firewall-rules");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        [Fact]
        public void BlockApplicationAddsAnOutboundRuleForTheProgram()
        {
            string exe = Path.Combine(Path.GetTempPath(), "blocked-tool.exe");
            File.WriteAllText(exe, string.Empty);

            Assert.Equal("Created app block rule: ShieldPilot - App - blocked-tool.exe", firewall.BlockApplication(exe));
            Assert.Contains("name=ShieldPilot - App - blocked-tool.exe\tdir=out\taction=block\tprogram=" + exe, NetshRules());
            Assert.EndsWith("|APP|ShieldPilot - App - blocked-tool.exe|" + exe, firewall.GetRuleHistory().First());
        }

        [Fact]
        public void BlockPortAddsAnOutboundTcpRule()
        {
            Assert.Equal("Created outbound TCP port block rule: ShieldPilot - Port - 8443", firewall.BlockPort("8443"));
            Assert.Contains("name=ShieldPilot - Port - 8443\tdir=out\taction=block\tprotocol=TCP\tremoteport=8443", NetshRules());
        }

        [Fact]
        public void BlockAddressBlocksTheResolvedAddress()
        {
            Assert.Equal("Created domain/IP block rule: ShieldPilot - Address - localhost (127.0.0.1)", firewall.BlockAddress(" localhost "));
            Assert.Contains("name=ShieldPilot - Address - localhost\tdir=out\taction=block\tremoteip=127.0.0.1", NetshRules());
            Assert.EndsWith("|ADDRESS|ShieldPilot - Address - localhost|localhost -> 127.0.0.1", firewall.GetRuleHistory().First());
        }

        [Fact]
        public void RemoveSelectedRuleDeletesItFromTheFirewall()
        {
            firewall.BlockPort("2525");
            string row = firewall.GetKnownRules().First();

            Assert.Equal("Removed firewall rule: ShieldPilot - Port - 2525", firewall.RemoveRule(firewall.ExtractRuleName(row)));
            Assert.DoesNotContain("ShieldPilot - Port - 2525", NetshRules());
            Assert.DoesNotContain("RULE|ShieldPilot - Port - 2525", firewall.GetKnownRules());
            Assert.EndsWith("|REMOVE|ShieldPilot - Port - 2525|removed", firewall.GetRuleHistory().First());
        }

        [Fact]
        public void KnownRulesAndHistoryListNewestFirst()
        {
            for (int port = 7000; port <= 7025; port++)
            {
                firewall.BlockPort(port.ToString());
            }
            firewall.BlockPort("7000");

            List<string> rules = firewall.GetKnownRules().ToList();
            Assert.Equal("RULE|ShieldPilot - Port - 7000", rules[0]);
            Assert.Equal("RULE|ShieldPilot - Port - 7025", rules[1]);
            Assert.Single(rules, "RULE|ShieldPilot - Port - 7000");

            List<string> history = firewall.GetRuleHistory().ToList();
            Assert.Equal(25, history.Count);
            Assert.EndsWith("|PORT|ShieldPilot - Port - 7000|7000", history[0]);
            Assert.EndsWith("|PORT|ShieldPilot - Port - 7002|7002", history[24]);
        }

        [Fact]
        public void InvalidInputIsRefusedBeforeNetshRuns()
        {
            string notes = Path.Combine(Path.GetTempPath(), "notes.txt");
            File.WriteAllText(notes, string.Empty);
            string before = NetshRules();

            Assert.Equal("Enter a valid TCP port between 1 and 65535.", Assert.Throws<InvalidOperationException>(() => firewall.BlockPort("http")).Message);
            Assert.Throws<InvalidOperationException>(() => firewall.BlockPort("0"));
            Assert.Throws<InvalidOperationException>(() => firewall.BlockPort("65536"));
            Assert.Equal("Choose a valid .exe file.", Assert.Throws<InvalidOperationException>(() => firewall.BlockApplication(notes)).Message);
            Assert.Equal("Enter a domain or IP address.", Assert.Throws<InvalidOperationException>(() => firewall.BlockAddress("  ")).Message);
            Assert.Equal("Only ShieldPilot rules can be removed here.", Assert.Throws<InvalidOperationException>(() => firewall.RemoveRule("Other - Port - 443")).Message);
            Assert.Equal(before, NetshRules());
        }

        [Fact]
        public void FailedNetshLeavesNoHistoryLine()
        {
            firewall.BlockPort("9001");

            Assert.Equal("Windows Firewall command failed or was cancelled.", Assert.Throws<InvalidOperationException>(() => firewall.RemoveRule("ShieldPilot - Port - 9999")).Message);
            Assert.EndsWith("|PORT|ShieldPilot - Port - 9001|9001", firewall.GetRuleHistory().First());
        }
    }
}
