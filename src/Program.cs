/*
 * Entry point that runs the program in one of four ways: a background license service, a silent
 * setup command, a cleanup window, or the normal licensed interface. It first requires 64-bit
 * Windows, limits library loading, and demands administrator rights. Every mode except the license
 * service then takes a machine-wide mutex so only one instance runs, and releases it on exit.
 * Failures end with exit code 1 and are reported by a log entry, a setup failure report, or a
 * message box, depending on the mode.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RiftConduit
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The license service is chosen only when this flag is the sole argument; the flag
            // anywhere else does not select it.
            bool localLicenseServiceMode = args != null && args.Length == 1 && args[0] == "--license-service";
            // Silent modes skip the visual style setup below, since they show no windows.
            bool silentSetupMode = localLicenseServiceMode || SetupActions.IsSilentCommand(args);
            if (!silentSetupMode)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }
            try
            {
                // A 32-bit process on 64-bit Windows also fails this check.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || !Environment.Is64BitProcess)
                    throw new PlatformNotSupportedException("Run the x64 EXE on Windows 11 Pro or Windows Server with Desktop Experience.");
                // System32 plus explicitly added user directories.
                Native.Check(Native.SetDefaultDllDirectories(0x00000C00u), "Set Windows library search path");
                using (System.Security.Principal.WindowsIdentity current = System.Security.Principal.WindowsIdentity.GetCurrent())
                    if (!new System.Security.Principal.WindowsPrincipal(current).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                        throw new UnauthorizedAccessException("Run RiftConduit as an administrator.");
                // The service returns before the mutex is taken, so a running instance never
                // blocks it, and it exits 0 whatever TryRunService does.
                if (localLicenseServiceMode)
                {
                    RiftConduit.LicenseGuard.TryRunService(args);
                    return 0;
                }
                System.Security.AccessControl.MutexSecurity mutexSecurity = WindowsSupport.PrivateMutexSecurity();
                bool created, singleInstance;
                // The Global prefix makes the mutex shared across all sessions; `created` is not
                // read afterwards.
                using (Mutex single = new Mutex(false, "Global\\ZENRITROSecureDrive-Controller-1", out created, mutexSecurity))
                {
                    // A zero timeout tests without waiting; an abandoned mutex still passes
                    // ownership to this thread, so it counts as acquired.
                    try { singleInstance = single.WaitOne(0); } catch (AbandonedMutexException) { singleInstance = true; }
                    if (!singleInstance)
                    {
                        // Throwing routes the conflict to the catch block's failure report instead
                        // of a dialog.
                        if (silentSetupMode)
                            throw new InvalidOperationException("Close the other RiftConduit window or session before continuing Setup.");
                        Theme.Info(null, "RiftConduit is already open", "Close the other RiftConduit window or session before continuing.");
                        return 1;
                    }
                    try
                    {
                        // Only the interactive paths refuse to start while maintenance is active;
                        // setup commands skip this check.
                        if (!silentSetupMode && SetupActions.MaintenanceActive())
                            throw new InvalidOperationException("RiftConduit setup or uninstall is in progress. Wait for it to finish before opening the application.");
                        WindowsSupport.EnsureDataDir();
                        if (silentSetupMode)
                            return SetupActions.Run(args[0]);
                        if (args.Length == 1 && args[0] == "--cleanup")
                        {
                            using (CleanupWindow window = new CleanupWindow()) { Application.Run(window); return window.ResultCode; }
                        }
                        // Any other argument, or more than one, is rejected here.
                        if (args.Length != 0) throw new ArgumentException("Supported options: --cleanup, --install-prerequisites, --uninstall-cleanup, --prepare-upgrade.");
                        LicensedApplication.Run();
                    }
                    finally { single.ReleaseMutex(); }
                    // Reached only after the finally block has released the mutex.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Silent modes never show a dialog on failure.
                if (silentSetupMode)
                {
                    if (localLicenseServiceMode)
                    {
                        // A failure while logging is swallowed so the exit code is still 1.
                        try { WindowsSupport.Log("License service failed: " + ex.Message); } catch { }
                        return 1;
                    }
                    SetupActions.ReportFailure(args[0], ex);
                    return 1;
                }
                // If the themed error dialog itself throws, a plain message box shows the original
                // error.
                try { Theme.Error(null, ex); }
                catch { MessageBox.Show(ex.Message, "CynoVan RiftConduit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                return 1;
            }
        }
    }
}
