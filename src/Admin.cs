/*
 * Runs the installer's three silent command-line modes and returns an exit code: 0 for success, 1
 * for failure, 3010 when a restart is required. Run starts a log for the chosen command and builds
 * a report callback that appends each progress message to that log; for prerequisite install it
 * also rewrites a one-line ASCII status file. Upgrade preparation and uninstall cleanup turn the
 * engine off and then stop or remove the license component. Prerequisite install runs only while
 * the maintenance mutex exists, and it checks saved state before ExecutePrerequisiteInstall runs
 * the install-or-clean-up sequence. ReportFailure records every failure.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

namespace RiftConduit
{
    /// <summary>
    /// Signals that setup needs a restart; Run and ExecutePrerequisiteInstall turn it into exit
    /// code 3010 instead of 1.
    /// </summary>
    internal sealed class RestartRequiredException : IOException
    {
        internal RestartRequiredException(string message) : base(message) { }
    }

    internal static class SetupActions
    {
        /// <summary>
        /// Global named mutex; MaintenanceActive only tests whether it exists and never waits on or
        /// owns it.
        /// </summary>
        internal const string MaintenanceMutex = "Global\\ZENRITROSecureDrive-Maintenance-2";

        /// <summary>
        /// The handle is disposed at once, so existence is the only signal; exceptions other than
        /// WaitHandleCannotBeOpenedException reach the caller.
        /// </summary>
        internal static bool MaintenanceActive()
        {
            try
            {
                using (Mutex.OpenExisting(MaintenanceMutex, MutexRights.Synchronize))
                    return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }

        /// <summary>
        /// Exactly one argument is required, so any extra argument makes the command line
        /// non-silent.
        /// </summary>
        internal static bool IsSilentCommand(string[] args)
        {
            return args != null && args.Length == 1 &&
                (args[0] == "--install-prerequisites" ||
                 args[0] == "--uninstall-cleanup" ||
                 args[0] == "--prepare-upgrade");
        }

        /// <summary>
        /// Each command has its own log file; an unknown command throws, which also makes AppendLog
        /// fail for it.
        /// </summary>
        private static string LogPath(string command)
        {
            if (command == "--install-prerequisites")
                return Path.Combine(WindowsSupport.DataDir, "setup-prerequisites.log");
            if (command == "--uninstall-cleanup")
                return Path.Combine(WindowsSupport.DataDir, "uninstall-cleanup.log");
            if (command == "--prepare-upgrade")
                return Path.Combine(WindowsSupport.DataDir, "upgrade-preparation.log");
            throw new ArgumentException("Unknown setup command.");
        }

        /// <summary>
        /// The path is checked for a reparse point and created if missing, so ProtectFile can apply
        /// before any text is appended.
        /// </summary>
        private static void AppendLog(string command, string message)
        {
            string path = LogPath(command);
            WindowsSupport.RejectReparse(path);
            if (!File.Exists(path)) WindowsSupport.WriteText(path, "");
            WindowsSupport.ProtectFile(path);
            File.AppendAllText(path, WindowsSupport.Stamp() + " " + message + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Keeps printable ASCII (32 to 126), turns other characters into spaces, stops after 180
        /// characters and trims; null gives "". Example: "Stopped\r\nretry" becomes "Stopped
        /// retry".
        /// </summary>
        internal static string BoundedPrerequisiteStatus(string message)
        {
            StringBuilder safe = new StringBuilder();
            string source = message ?? "";
            for (int i = 0; i < source.Length && safe.Length < 180; i++)
            {
                char character = source[i];
                safe.Append(character >= 32 && character <= 126 ? character : ' ');
            }
            return safe.ToString().Trim();
        }

        private static void UpdatePrerequisiteStatus(string message)
        {
            try
            {
                string path = Path.Combine(WindowsSupport.DataDir, "setup-prerequisites-status.txt");
                WindowsSupport.RejectReparse(path);
                // The whole file is replaced with one line, not appended; the bounded ASCII text
                // makes Encoding.ASCII lossless.
                WindowsSupport.WriteAtomic(path, Encoding.ASCII.GetBytes(BoundedPrerequisiteStatus(message) + "\r\n"));
            }
            catch { }
        }

        /// <summary>
        /// The command log gets the full exception text, while the status file and general log get
        /// only the message; all errors are swallowed so reporting cannot change Run's exit code.
        /// </summary>
        internal static void ReportFailure(string command, Exception error)
        {
            try
            {
                WindowsSupport.EnsureDataDir();
                AppendLog(command, "FAILED: " + error.ToString());
                if (command == "--install-prerequisites")
                    UpdatePrerequisiteStatus("Setup stopped: " + error.Message);
                WindowsSupport.Log("Installer command " + command + " failed: " + error.Message);
            }
            catch { }
        }

        internal static int Run(string command)
        {
            try
            {
                WindowsSupport.EnsureDataDir();
                // For an unknown command LogPath throws here, so Run returns 1 through the general
                // catch.
                WindowsSupport.WriteText(LogPath(command), "CynoVan RiftConduit 2.1.0" + Environment.NewLine);
                if (command == "--install-prerequisites")
                    UpdatePrerequisiteStatus("Checking the required Windows OpenSSH components...");
                // A logging failure aborts upgrade and cleanup but is only noted for prerequisite
                // install, which still updates its status file.
                Action<string> report = delegate(string message) {
                    try { AppendLog(command, message); }
                    catch (Exception error)
                    {
                        if (command != "--install-prerequisites") throw;
                        WindowsSupport.Log("Prerequisite progress logging failed: " + error.Message);
                    }
                    if (command == "--install-prerequisites")
                        UpdatePrerequisiteStatus(message);
                };
                if (command == "--prepare-upgrade")
                {
                    Engine.TurnOff(report);
                    LicenseGuard.StopForUpgrade();
                    report("SFTP and license protection stopped for upgrade. Saved settings, trial and license records are retained.");
                    return 0;
                }
                if (command == "--uninstall-cleanup")
                {
                    Engine.TurnOff(report);
                    LicenseGuard.RemoveForUninstall();
                    report("Cleanup completed. OpenSSH, accounts, host keys and saved data are retained.");
                    return 0;
                }
                if (command != "--install-prerequisites")
                    throw new ArgumentException("Unknown setup command.");
                // Prerequisite install refuses to run unless another process has created the
                // maintenance mutex.
                if (!MaintenanceActive())
                    throw new InvalidOperationException("Run RiftConduit Setup to install the bundled Windows prerequisites.");
                WindowsSupport.RejectDomainController();
                OpenSshRestart.FinishPending(report);
                // The install is skipped only when both sshd.exe and ssh-keygen.exe exist.
                bool alreadyPresent = File.Exists(WindowsSupport.SystemFile("OpenSSH\\sshd.exe")) &&
                    File.Exists(WindowsSupport.SystemFile("OpenSSH\\ssh-keygen.exe"));
                // state stays null when OpenSSH is present; the install delegate is not called
                // then, and cleanup checks for null.
                State state = null;
                if (!alreadyPresent)
                {
                    state = WindowsSupport.LoadState();
                    WindowsSupport.VerifyManagedService();
                    // Installing requires saved phase 0, no install in progress and the service
                    // stopped.
                    if (state.Phase != 0 || state.Installing || WindowsSupport.Status(Core.ServiceName).CurrentState != WindowsSupport.ServiceStopped)
                        throw new InvalidOperationException("Use Turn Off in RiftConduit to finish recovery before running Setup again.");
                }
                // After EnsureOpenSSH succeeds, phase, install flag and firewall names are reset
                // and saved; cleanup turns the engine off only if state still shows unfinished
                // work.
                return ExecutePrerequisiteInstall(alreadyPresent, delegate() {
                    Installer.EnsureOpenSSH(state, report);
                    state.Phase = 0;
                    state.Installing = false;
                    state.FirewallNames.Clear();
                    WindowsSupport.SaveState(state);
                    report("Microsoft OpenSSH Server is installed. Setup did not start RiftConduit or create an account.");
                }, delegate() {
                    if (state != null && (state.Phase != 0 || state.Installing))
                        Engine.TurnOff(report);
                }, report);
            }
            catch (RestartRequiredException error)
            {
                ReportFailure(command, error);
                return 3010;
            }
            catch (Exception error)
            {
                ReportFailure(command, error);
                return 1;
            }
        }

        /// <summary>
        /// Present: reports and returns 0 without calling install. Success: 0. Failure: cleanup
        /// runs; if cleanup also fails, both messages are wrapped in an IOException, so even a
        /// restart request then ends as exit code 1 in Run.
        /// </summary>
        internal static int ExecutePrerequisiteInstall(bool alreadyPresent, Action install, Action cleanup, Action<string> report)
        {
            if (alreadyPresent)
            {
                report("Microsoft OpenSSH Server is already available. Existing service state was left unchanged.");
                return 0;
            }
            try
            {
                install();
                return 0;
            }
            catch (Exception error)
            {
                try { cleanup(); }
                catch (Exception cleanupError)
                {
                    throw new IOException(error.Message + "\r\nCleanup is incomplete: " + cleanupError.Message + "\r\nKeep the saved recovery data and use Turn Off before retrying Setup.", error);
                }
                if (error is RestartRequiredException)
                {
                    report(error.Message);
                    return 3010;
                }
                // Rethrows with the original stack so Run records the real failure.
                throw;
            }
        }
    }

    /// <summary>
    /// Output starts as an empty string rather than null.
    /// </summary>
    internal sealed class ProcessResult { internal int Code; internal string Output = ""; }

}
