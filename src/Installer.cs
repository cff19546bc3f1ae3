using System;
using System.IO;

namespace RiftConduit
{
    /// <summary>
    /// Installs the missing Microsoft OpenSSH capabilities from the bundled packages for Setup.
    /// </summary>
    internal static class Installer
    {
        internal static void EnsureOpenSSH(State state, Action<string> report)
        {
            bool installServer = !File.Exists(WindowsSupport.SystemFile("OpenSSH\\sshd.exe"));
            bool installClient = !File.Exists(WindowsSupport.SystemFile("OpenSSH\\ssh-keygen.exe"));
            // Recorded before anything changes, so recovery knows which sshd service and which
            // firewall rules were there before the install. SaveState writes the current header, so
            // a journal read in the older format is no longer legacy.
            state.Phase = 1;
            state.Installing = true;
            state.Legacy = false;
            state.HadDefaultService = WindowsSupport.ServiceExists("sshd");
            state.FirewallNames = Firewall.Names();
            WindowsSupport.SaveState(state);
            string log = Path.Combine(WindowsSupport.DataDir, "openssh-install.log");
            bool restart = false;
            using (OfflineOpenSSH.PreparedSource source = OfflineOpenSSH.PrepareSource(installServer, report))
            {
                foreach (string[] command in OfflineOpenSSH.BuildDismArguments(source.SourceDirectory, log, installClient, installServer))
                {
                    ProcessResult result = WindowsSupport.Run(WindowsSupport.SystemFile("dism.exe"), command, 0, report, "Installing bundled Microsoft OpenSSH (" + command[2].Substring("/CapabilityName:".Length) + ")...", true);
                    // 3010: installed, but Windows must restart before it is complete.
                    if (result.Code == 3010) restart = true;
                    else if (result.Code != 0)
                        throw new IOException("DISM could not install Microsoft OpenSSH (code " + result.Code + "). See " + Path.GetFileName(log) + " in " + WindowsSupport.DataDir + ".");
                }
            }
            if (restart)
            {
                OpenSshRestart.Record(state);
                throw new RestartRequiredException("Windows must restart to finish installing Microsoft OpenSSH. Restart Windows, then open RiftConduit.");
            }
            StopNewDefault(state);
            Firewall.RemoveInstallRules(state, message => WindowsSupport.Say(report, message));
            OfflineOpenSSH.VerifyInstalled();
        }

        /// <summary>
        /// Stops an sshd service that the recorded install created and leaves it on demand start,
        /// since Turn On refuses an sshd that runs or starts automatically.
        /// </summary>
        internal static void StopNewDefault(State state)
        {
            if (!state.Installing || state.HadDefaultService || !WindowsSupport.ServiceExists("sshd")) return;
            WindowsSupport.StopService("sshd");
            WindowsSupport.SetDemandStart("sshd");
        }
    }

    /// <summary>
    /// Removes the firewall rules of the previous build's group.
    /// </summary>
    internal static class LegacyCleanup
    {
        internal const string Group = "ZENRITROSecureDrive";

        internal static void Remove(Action<string> report)
        {
            Firewall.RemoveMatching(r => r.Group == Group, "Duplicate previous-build rules were left unchanged: ", "Removed previous-build rule: ", report);
        }
    }
}
