/*
 * Runs the firewall rule logic against plain in-memory objects that copy the property names of the
 * Windows Firewall COM rule; Firewall's add, verify and remove calls are handed a FakeRules list.
 * The tests check several things: owned rules are replaced, verified and removed while foreign
 * rules stay; an ownership conflict, a duplicate name or a bad address stops a change before any
 * rule moves. They also check how address ranges parse, which OpenSSH rules count as installer
 * additions, and what the generated sshd configuration contains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RiftConduit.Tests
{
    /// <summary>
    /// A rule with the property names of the Windows Firewall COM rule.
    /// </summary>
    public class FakeRule
    {
        public string Name { get; set; }
        public string Grouping { get; set; }
        public string Description { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        /// <summary>
        /// Starts as "*" so a rule made without setting it still has a remote address; the foreign
        /// rule in the first test relies on this.
        /// </summary>
        public string RemoteAddresses { get; set; } = "*";
        public string ApplicationName { get; set; }
        public string ServiceName { get; set; }
        public int Direction { get; set; }
        public int Action { get; set; }
        public int Profiles { get; set; }
        public bool EdgeTraversal { get; set; }
        public bool Enabled { get; set; }
    }

    public class FakeRules : IEnumerable
    {
        public readonly List<FakeRule> Items = new List<FakeRule>();
        public void Add(FakeRule rule) { Items.Add(rule); }
        /// <summary>
        /// First throws when no rule has the name, and only the first match is removed when names
        /// repeat.
        /// </summary>
        public void Remove(string name) { Items.Remove(Items.First(r => r.Name == name)); }
        /// <summary>
        /// Enumerates a copy of the list, so a caller may add or remove rules while iterating
        /// without a collection-modified exception.
        /// </summary>
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class FirewallTests
    {
        /// <summary>
        /// Builds a rule in Firewall.Group for inbound TCP port 22 with the allow action and all
        /// profile bits below the sign bit set; protocol 6 is TCP.
        /// </summary>
        private static FakeRule Owned(string name, string remote)
        {
            return new FakeRule { Name = name, Grouping = Firewall.Group, Protocol = 6, LocalPorts = "22", RemoteAddresses = remote, Direction = 1, Action = 1, Profiles = int.MaxValue, Enabled = true };
        }

        [Fact]
        public void TurnOnAddsVerifiableRulesAndTurnOffRemovesThem()
        {
            FakeRules rules = new FakeRules();
            rules.Add(Owned(Firewall.TailRule, "100.64.0.0/10"));
            rules.Add(new FakeRule { Name = "Someone else's rule", Protocol = 6, LocalPorts = "22", Direction = 1, Action = 1 });
            // With the flag false, AddAllowsTo drops the owned tail rule and appends the primary
            // rule after the foreign one, which stays where it was.
            Firewall.AddAllowsTo(rules, "203.0.113.25", false, () => new FakeRule());
            Assert.Equal(new[] { "Someone else's rule", Firewall.PrimaryRule }, rules.Items.Select(r => r.Name));
            // Verification passes for the address just added, but fails for another address and
            // when the flag asks for a tail rule that is no longer there.
            Firewall.VerifyAllowsIn(rules, "203.0.113.25", false);
            Assert.Throws<InvalidOperationException>(() => Firewall.VerifyAllowsIn(rules, "203.0.113.26", false));
            Assert.Throws<InvalidOperationException>(() => Firewall.VerifyAllowsIn(rules, "203.0.113.25", true));

            Firewall.AddAllowsTo(rules, "203.0.113.25", true, () => new FakeRule());
            Firewall.VerifyAllowsIn(rules, "203.0.113.25", true);
            Assert.Equal("100.64.0.0/10", rules.Items.Single(r => r.Name == Firewall.TailRule).RemoteAddresses);

            var removed = new List<string>();
            // RemoveOwnedFrom reports each deleted name through the callback; after both calls
            // only the foreign rule is left.
            Firewall.RemoveOwnedFrom(rules, Firewall.PrimaryRule, removed.Add);
            Firewall.RemoveOwnedFrom(rules, Firewall.TailRule, removed.Add);
            Assert.Equal(2, removed.Count);
            Assert.Equal("Someone else's rule", rules.Items.Single().Name);
        }

        [Fact]
        public void ARuleOfAnotherOwnerOrADuplicateNameStopsTheChange()
        {
            FakeRules foreign = new FakeRules();
            // Same name and group as an owned rule but a different port; the mismatch makes
            // AddAllowsTo throw, and the list still holds just that one rule.
            FakeRule other = Owned(Firewall.PrimaryRule, "198.51.100.7");
            other.LocalPorts = "3389";
            foreign.Add(other);
            Assert.Throws<InvalidOperationException>(() => Firewall.AddAllowsTo(foreign, "203.0.113.25", true, () => new FakeRule()));
            Assert.Single(foreign.Items);

            FakeRules duplicated = new FakeRules();
            // Two owned rules with one name make RemoveOwnedFrom throw with a Duplicate message
            // and delete neither.
            duplicated.Add(Owned(Firewall.PrimaryRule, "198.51.100.7"));
            duplicated.Add(Owned(Firewall.PrimaryRule, "198.51.100.8"));
            Assert.Contains("Duplicate", Assert.Throws<InvalidOperationException>(() => Firewall.RemoveOwnedFrom(duplicated, Firewall.PrimaryRule, null)).Message);
            Assert.Equal(2, duplicated.Items.Count);
        }

        [Fact]
        public void AnAddressIsRefusedBeforeAnyRuleIsTouched()
        {
            FakeRules rules = new FakeRules();
            rules.Add(Owned(Firewall.PrimaryRule, "198.51.100.7"));
            // A prefix on the address gives an ArgumentException, and the existing rule keeps its
            // old address, so validation happens before any edit.
            Assert.Throws<ArgumentException>(() => Firewall.AddAllowsTo(rules, "10.0.0.1/24", false, () => new FakeRule()));
            Assert.Equal("198.51.100.7", rules.Items.Single().RemoteAddresses);
        }

        [Fact]
        public void ParseAddressAcceptsOnlyAFullRemoteUnicastIPv4Address()
        {
            // Surrounding spaces are trimmed. The refused list covers short and single-number
            // forms, a leading zero, loopback, the 0.x block, multicast, broadcast, IPv6, empty
            // and null.
            Assert.Equal("203.0.113.25", Core.ParseAddress(" 203.0.113.25 ").ToString());
            foreach (string refused in new[] { "1.2", "16909060", "203.0.113.025", "127.0.0.1", "0.1.2.3", "224.0.0.1", "255.255.255.255", "::1", "2001:db8::1", "", null })
                Assert.Throws<ArgumentException>(() => Core.ParseAddress(refused));
        }

        [Fact]
        public void TryRangeReadsAddressesRangesAndMasks()
        {
            uint low, high;
            Assert.True(Firewall.TryRange("100.64.0.0/10", out low, out high));
            Assert.Equal(new[] { 0x64400000u, 0x647FFFFFu }, new[] { low, high });
            Assert.True(Firewall.TryRange("100.64.0.0/255.192.0.0", out low, out high));
            Assert.Equal(0x647FFFFFu, high);
            // A /0 prefix spans every address from 0 to 0xFFFFFFFF.
            Assert.True(Firewall.TryRange("0.0.0.0/0", out low, out high));
            Assert.Equal(new[] { 0u, 0xFFFFFFFFu }, new[] { low, high });
            Assert.True(Firewall.TryRange("203.0.113.1-203.0.113.9", out low, out high));
            Assert.Equal(9u - 1u, high - low);
            // Refused forms: a reversed range, a leading-zero octet, a prefix over 32, a mask with
            // non-contiguous bits, the wildcard, and empty.
            foreach (string refused in new[] { "203.0.113.9-203.0.113.1", "010.0.0.1", "1.2.3.4/33", "1.2.3.4/255.0.255.0", "*", "" })
                Assert.False(Firewall.TryRange(refused, out low, out high));
        }

        [Fact]
        public void OnlyTypicalOpenSshRulesAddedDuringTheRecordedInstallAreInstallerAdditions()
        {
            // Only a rule named OpenSSH-Server-In-TCP whose program is sshd (quoted or not) or the
            // wildcard counts. A name already in FirewallNames, another name, another program, or
            // a state no longer installing all give false.
            State state = new State { Installing = true, FirewallNames = { "OpenSSH SSH Server (sshd)" } };
            Func<string, string, RuleView> rule = (name, program) => new RuleView { Name = name, Protocol = 6, Ports = "22", Direction = 1, Action = 1, Program = program, Service = "" };
            string sshd = @"C:\Windows\System32\OpenSSH\sshd.exe";
            Assert.True(Firewall.IsInstallerAddition(rule("OpenSSH-Server-In-TCP", "\"" + sshd + "\""), state, sshd));
            Assert.True(Firewall.IsInstallerAddition(rule("OpenSSH-Server-In-TCP", "*"), state, sshd));
            Assert.False(Firewall.IsInstallerAddition(rule("OpenSSH SSH Server (sshd)", sshd), state, sshd));
            Assert.False(Firewall.IsInstallerAddition(rule("Custom SSH", sshd), state, sshd));
            Assert.False(Firewall.IsInstallerAddition(rule("OpenSSH-Server-In-TCP", @"C:\other.exe"), state, sshd));
            state.Installing = false;
            Assert.False(Firewall.IsInstallerAddition(rule("OpenSSH-Server-In-TCP", sshd), state, sshd));
        }

        [Fact]
        public void TheServerConfigurationAdmitsOnlyTheGroupWithPasswordsOverSftp()
        {
            // The data path appears with forward slashes and in quotes on the HostKey line, and
            // the group name is lowercased for AllowGroups. A path containing a quote and a
            // newline is refused with an IOException.
            string configuration = Engine.Configuration(@"C:\ProgramData\CynoVan\RiftConduit");
            Assert.Contains("HostKey \"C:/ProgramData/CynoVan/RiftConduit/ssh_host_ed25519_key\"\n", configuration);
            Assert.Contains("\nAllowGroups " + Identity.GroupName.ToLowerInvariant() + "\n", configuration);
            Assert.Contains("\nForceCommand internal-sftp -d C:/\n", configuration);
            Assert.Throws<System.IO.IOException>(() => Engine.Configuration("C:\\Data\"\nPort 23"));
        }
    }
}
