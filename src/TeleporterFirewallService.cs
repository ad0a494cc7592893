/*
 * Checks and, on request, creates Windows Firewall inbound allow rules so this executable can
 * receive UDP discovery on one fixed port and TCP transfers on any port. It uses the HNetCfg COM
 * firewall policy through late-bound dynamic calls. GetStatus reads the active profiles and walks
 * every rule. EnsureAccess calls GetStatus and, when blocked, asks the user before
 * TryAllowThroughWindowsFirewall relaunches this executable elevated with a command-line switch;
 * it then calls GetStatus again to confirm. ApplyRules writes the two named rules by deleting and
 * re-adding them, so it needs rights to change firewall policy; each call creates its own policy
 * object and no state is kept between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Toolbox
{
    internal static class TeleporterFirewallService
    {
        /// <summary>
        /// These names are what ApplyRules deletes and re-creates; GetStatus ignores names and
        /// judges each rule only by its enabled state, direction, action, application, profiles,
        /// protocol and ports.
        /// </summary>
        private const string UdpRuleName = "Toolbox Teleporter - UDP Discovery";
        private const string TcpRuleName = "Toolbox Teleporter - TCP Transfers";
        private const int DiscoveryPort = 42852;

        /// <summary>
        /// Bit flags in the profile mask; a rule or the current policy can combine them, so 7 means
        /// all three profiles.
        /// </summary>
        private const int ProfileDomain = 0x00000001;
        private const int ProfilePrivate = 0x00000002;
        private const int ProfilePublic = 0x00000004;
        private const int DirectionInbound = 1;
        private const int ActionAllow = 1;
        private const int ProtocolTcp = 6;
        private const int ProtocolUdp = 17;
        /// <summary>
        /// 256 is the firewall API's any-protocol value, which GetStatus accepts as covering both
        /// UDP and TCP.
        /// </summary>
        private const int ProtocolAny = 256;

        internal static TeleporterFirewallStatus GetStatus()
        {
            try
            {
                dynamic policy = CreatePolicy();
                int currentProfiles = Convert.ToInt32(policy.CurrentProfileTypes);
                // Compared case-insensitively against each rule's ApplicationName, so a rule for a
                // copy of Toolbox in another folder does not count.
                string executablePath = Path.GetFullPath(Application.ExecutablePath);
                bool udpFound = false;
                bool tcpFound = false;

                // With the firewall off for the active profiles nothing can block traffic, so the
                // rule scan is skipped and the result is reported as allowed.
                if (!IsFirewallEnabledForCurrentProfiles(policy, currentProfiles))
                    return new TeleporterFirewallStatus(true, false, "Windows Firewall is disabled for the active network profile; it is not blocking Teleporter.");

                foreach (dynamic rule in policy.Rules)
                {
                    if (!IsMatchingAllowRule(rule, executablePath, currentProfiles))
                        continue;

                    int protocol = Convert.ToInt32(rule.Protocol);
                    string localPorts = Convert.ToString(rule.LocalPorts);
                    // UDP counts only when the rule's ports include the discovery port, while TCP
                    // counts for any port list, which fits the "*" that ApplyRules writes.
                    if ((protocol == ProtocolUdp || protocol == ProtocolAny) && PortMatches(localPorts, DiscoveryPort))
                        udpFound = true;
                    if (protocol == ProtocolTcp || protocol == ProtocolAny)
                        tcpFound = true;
                    if (udpFound && tcpFound)
                        break;
                }

                // The first two constructor flags are (true, false) for full access and (false,
                // true) when one or both directions lack a rule; the catch below passes both as
                // false.
                if (udpFound && tcpFound)
                    return new TeleporterFirewallStatus(true, false, "Allowed for this Toolbox executable (UDP discovery and TCP transfers).");
                if (!udpFound && !tcpFound)
                    return new TeleporterFirewallStatus(false, true, "No matching inbound allow rules were found. Windows Firewall may be blocking Teleporter.");
                return new TeleporterFirewallStatus(false, true, "Firewall access is incomplete. Teleporter needs both UDP discovery and TCP transfer access.");
            }
            catch (Exception exception)
            {
                return new TeleporterFirewallStatus(false, false, "Could not inspect Windows Firewall: " + exception.Message);
            }
        }

        internal static bool TryAllowThroughWindowsFirewall(IWin32Window owner, out string message)
        {
            // Runs this same executable through the shell's runas verb with a switch, so Windows
            // shows an elevation prompt; WaitForExit blocks the caller until the helper ends, and
            // only exit code 0 counts as success.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--configure-teleporter-firewall",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        message = "Windows Firewall rules were added for this Toolbox executable.";
                        return true;
                    }

                    message = "Windows Firewall could not be updated. The elevated helper returned exit code " + process.ExitCode + ".";
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                message = "The Windows Firewall permission request was canceled.";
                return false;
            }
            catch (Exception exception)
            {
                message = "Windows Firewall could not be updated: " + exception.Message;
                return false;
            }
        }

        internal static bool EnsureAccess(IWin32Window owner)
        {
            TeleporterFirewallStatus status = GetStatus();
            if (!status.IsBlocked)
                return true;

            DialogResult result = MessageBox.Show(owner,
                status.Message + "\r\n\r\nWould you like Toolbox to request administrator permission and add the required firewall rules now?",
                "Teleporter Network Access",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes)
                return false;

            string fixMessage;
            if (!TryAllowThroughWindowsFirewall(owner, out fixMessage))
            {
                MessageBox.Show(owner, fixMessage, "Teleporter Network Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Exit code 0 only says the helper finished, so the policy is read again to confirm
            // rules now match this executable and the active profiles; IsAllowed is checked rather
            // than IsBlocked, so an inconclusive result also returns false.
            TeleporterFirewallStatus refreshed = GetStatus();
            if (!refreshed.IsAllowed)
            {
                MessageBox.Show(owner, fixMessage + "\r\n\r\n" + refreshed.Message, "Teleporter Network Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        internal static bool ApplyRules()
        {
            try
            {
                dynamic policy = CreatePolicy();
                string executable = Path.GetFullPath(Application.ExecutablePath);
                // Removing by name first keeps repeated runs from stacking rules with the same
                // name; both new rules carry all three profiles, so the profile test in
                // IsMatchingAllowRule passes for any active profile mask.
                RemoveRule(policy, UdpRuleName);
                RemoveRule(policy, TcpRuleName);
                AddRule(policy, UdpRuleName, executable, ProtocolUdp, DiscoveryPort.ToString());
                AddRule(policy, TcpRuleName, executable, ProtocolTcp, "*");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static object CreatePolicy()
        {
            // The ProgID resolves only where the Windows Firewall COM API is registered; a null
            // type becomes an exception that GetStatus and ApplyRules turn into a failure result.
            Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType == null)
                throw new InvalidOperationException("The Windows Firewall API is not available.");
            return Activator.CreateInstance(policyType);
        }

        private static void RemoveRule(dynamic policy, string name)
        {
            try
            {
                // The rule collection removes by name and throws a COMException when no rule has
                // that name, which is swallowed below.
                policy.Rules.Remove(name);
            }
            catch (COMException)
            {
                // Missing rules are normal the first time Toolbox is configured.
            }
        }

        private static void AddRule(dynamic policy, string name, string executablePath, int protocol, string localPorts)
        {
            Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule");
            if (ruleType == null)
                throw new InvalidOperationException("The Windows Firewall rule API is not available.");

            dynamic rule = Activator.CreateInstance(ruleType);
            rule.Name = name;
            rule.Description = "Allows Toolbox Teleporter traffic for the current application.";
            rule.ApplicationName = executablePath;
            rule.Protocol = protocol;
            rule.LocalPorts = localPorts;
            rule.Direction = DirectionInbound;
            rule.Action = ActionAllow;
            rule.Enabled = true;
            rule.Profiles = ProfileDomain | ProfilePrivate | ProfilePublic;
            policy.Rules.Add(rule);
        }

        /// <summary>
        /// A rule counts only if it is enabled, inbound, allows traffic and names exactly this
        /// executable, before profiles are checked.
        /// </summary>
        private static bool IsMatchingAllowRule(dynamic rule, string executablePath, int currentProfiles)
        {
            if (!(bool)rule.Enabled)
                return false;
            if (Convert.ToInt32(rule.Direction) != DirectionInbound)
                return false;
            if (Convert.ToInt32(rule.Action) != ActionAllow)
                return false;
            string ruleApplication = Convert.ToString(rule.ApplicationName);
            if (!string.Equals(ruleApplication, executablePath, StringComparison.OrdinalIgnoreCase))
                return false;
            int profiles = Convert.ToInt32(rule.Profiles);
            // A rule must cover every active profile, unless either mask is 0: with active Private
            // (2) a rule for Private|Public (6) matches since 6 & 2 = 2, but with active
            // Domain|Private (3) a Private-only rule fails since 2 & 3 = 2, not 3.
            return profiles == 0 || currentProfiles == 0 || (profiles & currentProfiles) == currentProfiles;
        }

        private static bool IsFirewallEnabledForCurrentProfiles(dynamic policy, int currentProfiles)
        {
            // A zero mask is treated as firewall off, which makes GetStatus report access as
            // allowed.
            if (currentProfiles == 0)
                return false;

            int[] profiles = new int[] { ProfileDomain, ProfilePrivate, ProfilePublic };
            bool anyProfileChecked = false;
            foreach (int profile in profiles)
            {
                if ((currentProfiles & profile) != 0)
                {
                    anyProfileChecked = true;
                    // FirewallEnabled takes a profile as an index argument, so it is read through
                    // InvokeMember with that profile rather than as a plain property.
                    object enabled = policy.GetType().InvokeMember(
                        "FirewallEnabled",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        policy,
                        new object[] { profile });
                    if (Convert.ToBoolean(enabled))
                        return true;
                }
            }

            // Reached with true only when the mask has none of the three known bits, in which case
            // the firewall is assumed to be on and the rule scan runs.
            return !anyProfileChecked;
        }

        private static bool PortMatches(string ports, int port)
        {
            // An empty list or "*" means all ports, the same as ProtocolAny covers every protocol.
            if (string.IsNullOrWhiteSpace(ports) || ports == "*")
                return true;
            string[] segments = ports.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                // Each segment is a single port or a range: "80, 42850-42860" splits to "80" and
                // "42850-42860", and the range matches because 42850 <= 42852 <= 42860; segments
                // whose start is not a number are skipped.
                string[] parts = segment.Trim().Split('-');
                int first;
                if (!int.TryParse(parts[0], out first))
                    continue;
                if (parts.Length == 1 && first == port)
                    return true;
                int last;
                if (parts.Length == 2 && int.TryParse(parts[1], out last) && first <= port && port <= last)
                    return true;
            }
            return false;
        }
    }
}
