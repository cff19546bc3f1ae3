/*
 * Manages inbound TCP port 22 allow rules in Windows Firewall through its late-bound COM objects
 * HNetCfg.FwPolicy2 and HNetCfg.FWRule. Check throws unless every profile is on, blocks inbound by
 * default and accepts local changes. AddAllows replaces the app's rules with one for a primary
 * IPv4 scope and, on request, one for Core.TailscaleRange, then reads them back to verify them.
 * Each operation opens a fresh policy through WithRules and releases the COM objects it touches,
 * copying rules into RuleView values where later checks need them. Removal deletes only rules
 * whose name, group, port, direction and action all match, and refuses duplicate names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RiftConduit
{
    internal static class Firewall
    {
        /// <summary>
        /// The app's own rule names; IsOwned accepts them only together with Group, so a same-named
        /// rule in another group is never treated as the app's.
        /// </summary>
        internal const string PrimaryRule = "ZENRITRO RiftConduit 1 - Primary IP {D3FA0D23}";
        internal const string TailRule = "ZENRITRO RiftConduit 1 - Tailscale {D3FA0D23}";
        internal const string Group = "ZENRITRORiftConduit";

        /// <summary>
        /// The second argument of GetTypeFromProgID makes an unknown ProgID throw instead of
        /// returning null.
        /// </summary>
        private static object NewCom(string progId)
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        /// <summary>
        /// The policy and its Rules collection live only for the action; both are released in
        /// finally even when the action throws, so the action must not keep the collection.
        /// </summary>
        private static void WithRules(Action<object> action)
        {
            object policy = NewCom("HNetCfg.FwPolicy2");
            object rules = null;
            try
            {
                rules = policy.GetType().InvokeMember("Rules", BindingFlags.GetProperty, null, policy, null);
                action(rules);
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Each enumerated rule is released as soon as its action returns or throws, so actions
        /// copy what they need (see Read) rather than keeping the item.
        /// </summary>
        private static void EachRule(object rules, Action<object> action)
        {
            foreach (object item in (IEnumerable)rules)
            {
                try { action(item); } finally { Release(item); }
            }
        }

        /// <summary>
        /// Copies every property needed for ownership and verification into a RuleView so the COM
        /// rule can be released. Ports is read only for protocol 6 (TCP); any other protocol gets
        /// "*", which never equals "22", so IsOwned rejects it.
        /// </summary>
        private static RuleView Read(object rule)
        {
            int protocol = (int)rule.GetType().InvokeMember("Protocol", BindingFlags.GetProperty, null, rule, null);
            return new RuleView
            {
                Name = (string)rule.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, rule, null),
                Group = (string)rule.GetType().InvokeMember("Grouping", BindingFlags.GetProperty, null, rule, null),
                Protocol = protocol,
                Ports = protocol == 6 ? (string)rule.GetType().InvokeMember("LocalPorts", BindingFlags.GetProperty, null, rule, null) : "*",
                Remote = (string)rule.GetType().InvokeMember("RemoteAddresses", BindingFlags.GetProperty, null, rule, null),
                Program = (string)rule.GetType().InvokeMember("ApplicationName", BindingFlags.GetProperty, null, rule, null),
                Service = (string)rule.GetType().InvokeMember("ServiceName", BindingFlags.GetProperty, null, rule, null),
                Direction = (int)rule.GetType().InvokeMember("Direction", BindingFlags.GetProperty, null, rule, null),
                Action = (int)rule.GetType().InvokeMember("Action", BindingFlags.GetProperty, null, rule, null),
                Profiles = (int)rule.GetType().InvokeMember("Profiles", BindingFlags.GetProperty, null, rule, null),
                Enabled = (bool)rule.GetType().InvokeMember("Enabled", BindingFlags.GetProperty, null, rule, null)
            };
        }

        internal static bool IsOwnName(string name)
        {
            return name == PrimaryRule || name == TailRule;
        }

        /// <summary>
        /// A second name pair that counts as owned only under LegacyCleanup.Group; it is removed
        /// here but never created or verified.
        /// </summary>
        internal static bool IsLegacyName(string name)
        {
            return name == "ZENRITRO Secure Drive 1 - Primary IP {D3FA0D23}" ||
                name == "ZENRITRO Secure Drive 1 - Tailscale {D3FA0D23}";
        }

        /// <summary>
        /// In the firewall API protocol 6 is TCP, direction 1 inbound and action 1 allow, so
        /// ownership needs a matching name and group plus an inbound TCP 22 allow. Name checks use
        /// case-sensitive ordinal equality.
        /// </summary>
        internal static bool IsOwned(RuleView rule)
        {
            bool ownedName = (IsOwnName(rule.Name) && rule.Group == Group) ||
                (IsLegacyName(rule.Name) && rule.Group == LegacyCleanup.Group);
            return ownedName &&
                rule.Protocol == 6 && rule.Ports == "22" && rule.Direction == 1 && rule.Action == 1;
        }

        /// <summary>
        /// Reads the policy and throws before anything changes. LocalPolicyModifyState 0 means
        /// local rules take effect; any other value stops here.
        /// </summary>
        internal static void Check()
        {
            object policy = NewCom("HNetCfg.FwPolicy2");
            try
            {
                if ((int)policy.GetType().InvokeMember("LocalPolicyModifyState",
                    BindingFlags.GetProperty, null, policy, null) != 0)
                    throw new InvalidOperationException("Windows policy prevents local firewall changes. No access was enabled.");

                // Profile types 1, 2 and 4 are Domain, Private and Public; the three getters below
                // take the profile as an indexed-property argument.
                foreach (int profile in new[] { 1, 2, 4 })
                {
                    object key = profile;
                    if (!(bool)policy.GetType().InvokeMember("FirewallEnabled",
                        BindingFlags.GetProperty, null, policy, new[] { key }))
                        throw new InvalidOperationException("Windows Firewall must already be enabled on Domain, Private and Public profiles. Its settings were not changed.");
                    if ((bool)policy.GetType().InvokeMember("BlockAllInboundTraffic",
                        BindingFlags.GetProperty, null, policy, new[] { key }))
                        throw new InvalidOperationException("A firewall profile blocks all incoming connections. Its settings were not changed.");
                    // Default inbound action 0 is block; an allow default would make the app's
                    // allow rules pointless, so it is refused.
                    if ((int)policy.GetType().InvokeMember("DefaultInboundAction",
                        BindingFlags.GetProperty, null, policy, new[] { key })
                        != 0)
                        throw new InvalidOperationException("Windows Firewall must already use the default inbound Block policy. Its settings were not changed.");
                }
            }
            finally { Release(policy); }
        }

        internal static List<string> Names()
        {
            var result = new List<string>();
            WithRules(rules => EachRule(rules, r => result.Add((string)r.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, r, null))));
            return result;
        }

        /// <summary>
        /// First scans every rule with this name and throws if any is not owned, so a foreign rule
        /// stops the call before anything is removed. Zero matches is a no-op; two or more throw
        /// because Remove deletes by name and could not tell them apart.
        /// </summary>
        internal static void RemoveOwnedFrom(object rules, string name, Action<string> report)
        {
            int count = 0;
            EachRule(rules, item =>
            {
                if ((string)item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null) != name)
                    return;
                if (!IsOwned(Read(item)))
                    throw new InvalidOperationException("A rule with the app's name has another owner or port. Left unchanged: " + name);
                count++;
            });
            if (count == 0) return;
            if (count != 1)
                throw new InvalidOperationException("Duplicate rule names were left unchanged: " + name);
            ((dynamic)rules).Remove(name);
            if (report != null) report("Removed app rule: " + name);
        }

        internal static void RemoveAllows(Action<string> report)
        {
            WithRules(rules =>
            {
                RemoveOwnedFrom(rules, PrimaryRule, report);
                RemoveOwnedFrom(rules, TailRule, report);
                RemoveOwnedFrom(rules, "ZENRITRO Secure Drive 1 - Primary IP {D3FA0D23}", report);
                RemoveOwnedFrom(rules, "ZENRITRO Secure Drive 1 - Tailscale {D3FA0D23}", report);
            });
        }

        private static void AddAllow(object rules, string name, string remote, Func<object> createRule)
        {
            dynamic rule = createRule();
            try
            {
                rule.Name = name;
                rule.Grouping = Group;
                rule.Description = "CynoVan RiftConduit: inbound TCP 22 from this IPv4 scope. Turn Off removes this rule.";
                rule.Protocol = 6;
                rule.LocalPorts = "22";
                rule.RemoteAddresses = remote;
                rule.Direction = 1;
                // Int32.MaxValue sets every profile bit; VerifyAllowsIn checks that bits 1, 2 and
                // 4 are set.
                rule.Profiles = Int32.MaxValue;
                rule.Action = 1;
                rule.EdgeTraversal = false;
                rule.Enabled = true;
                ((dynamic)rules).Add(rule);
            }
            finally { Release(rule); }
        }

        /// <summary>
        /// Core.ParseAddress runs on primary before any rule is removed. All four owned names are
        /// cleared first, so a call without tailscale also removes an existing TailRule.
        /// </summary>
        internal static void AddAllowsTo(object rules, string primary, bool tailscale, Func<object> createRule)
        {
            Core.ParseAddress(primary);
            RemoveOwnedFrom(rules, PrimaryRule, null);
            RemoveOwnedFrom(rules, TailRule, null);
            RemoveOwnedFrom(rules, "ZENRITRO Secure Drive 1 - Primary IP {D3FA0D23}", null);
            RemoveOwnedFrom(rules, "ZENRITRO Secure Drive 1 - Tailscale {D3FA0D23}", null);
            AddAllow(rules, PrimaryRule, primary, createRule);
            if (tailscale)
            {
                AddAllow(rules, TailRule, Core.TailscaleRange, createRule);
            }
        }

        internal static void AddAllows(string primary, bool tailscale)
        {
            // Verification opens a new policy after the first is released, so it reads the rules
            // as the firewall now holds them.
            WithRules(rules => AddAllowsTo(rules, primary, tailscale, () => NewCom("HNetCfg.FWRule")));
            VerifyAllows(primary, tailscale);
        }

        internal static void VerifyAllows(string primary, bool tailscale)
        {
            WithRules(rules => VerifyAllowsIn(rules, primary, tailscale));
        }

        /// <summary>
        /// Only the two current names are checked; each must be owned, enabled, active in all three
        /// profiles, limited to the expected IPv4 range and not tied to a program or service.
        /// </summary>
        internal static void VerifyAllowsIn(object rules, string primary, bool tailscale)
        {
            int primaryCount = 0, tailCount = 0;
            EachRule(rules, item =>
            {
                string name = (string)item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null);
                if (!IsOwnName(name)) return;
                RuleView rule = Read(item);
                uint remoteLow, remoteHigh, expectedLow, expectedHigh;
                string expected = name == PrimaryRule ? primary : Core.TailscaleRange;
                if (!IsOwned(rule) || !rule.Enabled || (rule.Profiles & 7) != 7 ||
                    !TryRange(rule.Remote, out remoteLow, out remoteHigh) ||
                    !TryRange(expected, out expectedLow, out expectedHigh) ||
                    remoteLow != expectedLow || remoteHigh != expectedHigh ||
                    !Any(rule.Program) || !Any(rule.Service))
                {
                    throw new InvalidOperationException("The app's IPv4 firewall rule could not be verified: " + name);
                }
                if (name == PrimaryRule) primaryCount++; else tailCount++;
            });
            // Exactly one primary rule is required, and one tail rule only when tailscale is set;
            // a leftover tail rule without it also fails.
            if (primaryCount != 1 || tailCount != (tailscale ? 1 : 0))
                throw new InvalidOperationException("The requested IPv4 firewall rules are missing or duplicated.");
        }

        /// <summary>
        /// Empty, whitespace or "*" means the rule is not restricted to a program or service.
        /// </summary>
        private static bool Any(string value)
        {
            return String.IsNullOrWhiteSpace(value) || value.Trim() == "*";
        }

        private static bool TryIPv4(string text, out uint value)
        {
            value = 0;
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts)
            {
                byte octet;
                if (part.Length == 0 || (part.Length > 1 && part[0] == '0') ||
                    !Byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out octet))
                {
                    return false;
                }
                value = (value << 8) | octet;
            }
            return true;
        }

        /// <summary>
        /// Accepts "a-b" (low must not exceed high), a single address, "addr/prefix" or
        /// "addr/mask". Any other number of dashes or more than one slash fails.
        /// </summary>
        internal static bool TryRange(string text, out uint low, out uint high)
        {
            low = high = 0;
            if (String.IsNullOrWhiteSpace(text)) return false;
            string trimmed = text.Trim();
            string[] dash = trimmed.Split('-');
            if (dash.Length == 2)
                return TryIPv4(dash[0], out low) && TryIPv4(dash[1], out high) && low <= high;
            if (dash.Length != 1) return false;

            string[] slash = trimmed.Split('/');
            uint network;
            if (slash.Length > 2 || !TryIPv4(slash[0], out network)) return false;
            uint mask = 0xffffffff;
            if (slash.Length == 2)
            {
                int prefix;
                if (Int32.TryParse(slash[1], NumberStyles.None, CultureInfo.InvariantCulture, out prefix))
                {
                    if (prefix < 0 || prefix > 32) return false;
                    // Prefix 0 is special-cased because C# masks a uint shift count to five bits,
                    // so shifting by 32 would leave all ones. Example: prefix 8 gives 0xFF000000.
                    mask = prefix == 0 ? 0 : 0xffffffff << (32 - prefix);
                }
                else if (!TryIPv4(slash[1], out mask))
                    return false;
                uint inverted = ~mask;
                if ((inverted & (inverted + 1)) != 0) return false;
            }
            low = network & mask;
            high = low | ~mask;
            return true;
        }

        /// <summary>
        /// True only while installing, for a name not in state.FirewallNames (case-insensitive) and
        /// one of the two listed names, on an inbound TCP 22 allow. It must also have an
        /// unrestricted program or sshPath after environment expansion and quote stripping, and
        /// service unrestricted or "sshd".
        /// </summary>
        internal static bool IsInstallerAddition(RuleView rule, State state, string sshPath)
        {
            if (!state.Installing || state.FirewallNames.Contains(rule.Name, StringComparer.OrdinalIgnoreCase) ||
                rule.Protocol != 6 || rule.Ports != "22" || rule.Direction != 1 || rule.Action != 1)
                return false;
            bool typical = rule.Name == "OpenSSH-Server-In-TCP" ||
                rule.Name == "OpenSSH SSH Server (sshd)";
            if (!typical) return false;
            return (Any(rule.Program) ||
                    String.Equals(Environment.ExpandEnvironmentVariables(rule.Program).Trim('"'), sshPath, StringComparison.OrdinalIgnoreCase)) &&
                (Any(rule.Service) || rule.Service == "sshd");
        }

        /// <summary>
        /// Removes each rule that match selects. The prefixes start the error for a shared name and
        /// each removal's report.
        /// </summary>
        internal static void RemoveMatching(Func<RuleView, bool> match, string duplicate, string removed, Action<string> report)
        {
            WithRules(rules =>
            {
                // All rules are copied before any removal so the collection is not changed while
                // it is being enumerated, and duplicate counts use this snapshot.
                var all = new List<RuleView>();
                EachRule(rules, r => all.Add(Read(r)));
                foreach (RuleView rule in all.Where(match))
                {
                    // The duplicate check runs per match, so matches removed before a duplicate is
                    // found stay removed when it throws.
                    if (all.Count(r => r.Name == rule.Name) != 1)
                        throw new InvalidOperationException(duplicate + rule.Name);
                    ((dynamic)rules).Remove(rule.Name);
                    if (report != null) report(removed + rule.Name);
                }
            });
        }

        internal static void RemoveInstallRules(State state, Action<string> report)
        {
            // Outside installation nothing is read or removed.
            if (!state.Installing) return;
            RemoveMatching(r => IsInstallerAddition(r, state, WindowsSupport.SystemFile(@"OpenSSH\sshd.exe")),
                "Duplicate OpenSSH rules were left unchanged: ", "Removed installer-added TCP 22 rule recorded by this app: ", report);
        }
    }
}
