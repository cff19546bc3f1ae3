/*
 * Wraps the Windows calls the program needs to run OpenSSH's sshd as a Windows service and to keep
 * its data private. It creates, checks, starts, stops and removes services through the service
 * control manager, and reads the TCP table for port Core.Port to confirm that the service is
 * listening and to detect open sessions. Service calls share WithService, which opens and closes
 * both handles and turns a missing service into a fallback value. Data files under DataDir pass
 * through RejectReparse and get owner and rules for Administrators and SYSTEM only before they
 * appear under their real name. Log and SaveState write inside DataDir and fail if it does not
 * exist yet, so EnsureDataDir comes first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RiftConduit
{
    /// <summary>
    /// Fixed names for the two services, the local group and the restart checkpoint key. Services
    /// are looked up by these names, so changing ServiceName makes EnsureManagedService create a
    /// new service instead of finding one made under the old name.
    /// </summary>
    internal static class Identity
    {
        internal const string ServiceName = "ZENRITRORiftConduit-SFTP";
        internal const string LicenseServiceName = "ZENRITRORiftConduit-License";
        /// <summary>
        /// No spaces: sshd's AllowGroups receives this name lower-cased.
        /// </summary>
        internal const string GroupName = "ZENRITRORiftConduitSFTP";
        /// <summary>
        /// One volatile key directly under SOFTWARE, so no permanent key ever has to be created
        /// beneath a volatile one.
        /// </summary>
        internal const string BootRegistryPath = "SOFTWARE\\ZENRITRORiftConduit-RestartCheckpoint";
    }

    internal static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetDefaultDllDirectories(uint directoryFlags);

        internal static void Check(bool ok, string step)
        {
            // Reads the last Win32 error right after a failed call declared with SetLastError,
            // before any other call can overwrite it.
            if (!ok) throw Failure(Marshal.GetLastWin32Error(), step + " failed");
        }

        internal static Win32Exception Failure(int error, string step)
        {
            // The message joins the step with the system text for the code. Error 5, for example,
            // gives the step followed by ": Access is denied." NativeErrorCode keeps the number.
            return new Win32Exception(error, step + ": " + new Win32Exception(error).Message);
        }
    }

    /// <summary>
    /// SERVICE_STATUS_PROCESS as QueryServiceStatusEx fills it. CurrentState 1 is stopped and 4 is
    /// running.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus
    {
        /// <summary>
        /// The nine uint fields, in this order, make Marshal.SizeOf return 36 bytes, the size
        /// QueryServiceStatusEx expects for this level.
        /// </summary>
        internal uint ServiceType; internal uint CurrentState; internal uint ControlsAccepted;
        internal uint Win32ExitCode; internal uint ServiceSpecificExitCode; internal uint CheckPoint;
        internal uint WaitHint; internal uint ProcessId; internal uint ServiceFlags;
    }

    internal static class WindowsSupport
    {
        internal static readonly SecurityIdentifier AdminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        internal static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        /// <summary>
        /// The machine-wide application data folder, shared by every user. The managed service's
        /// command line also points into it.
        /// </summary>
        internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CynoVan", "RiftConduit");
        /// <summary>
        /// Serializes Log calls within this process only; other processes appending to the same
        /// file are not covered by it.
        /// </summary>
        private static readonly object LogLock = new object();

        internal const uint ServiceStopped = 0x00000001, ServiceRunning = 0x00000004, ServiceStopPending = 0x00000003;
        internal const uint ServiceAutoStart = 0x00000002, ServiceDemandStart = 0x00000003;
        private const uint ScManagerConnect = 0x0001, ScManagerCreateService = 0x0002;
        private const uint ServiceQueryConfig = 0x0001, ServiceChangeConfig = 0x0002, ServiceQueryStatus = 0x0004, ServiceDelete = 0x00010000;
        /// <summary>
        /// ServiceNoChange (SERVICE_NO_CHANGE) tells ChangeServiceConfigW to keep a numeric setting
        /// as it is.
        /// </summary>
        private const uint ServiceAllAccess = 0x000F01FF, ServiceNoChange = 0xFFFFFFFF;
        /// <summary>
        /// 1060 is ERROR_SERVICE_DOES_NOT_EXIST and 122 is ERROR_INSUFFICIENT_BUFFER.
        /// </summary>
        private const int ErrorServiceDoesNotExist = 1060, ErrorInsufficientBuffer = 122;

        private static string StatePath { get { return Path.Combine(DataDir, "state.bin"); } }
        private static string ManagedCommand
        {
            // The exact command line the managed service must have. VerifyManagedService compares
            // the registered command with it, so any change here makes an existing service read as
            // another program.
            get { return Core.QuoteArg(SystemFile("OpenSSH\\sshd.exe")) + " -f " + Core.QuoteArg(Path.Combine(DataDir, "sshd_config")); }
        }

        internal static string SystemFile(string relative)
        {
            // Resolves the path under the Windows system folder. For example, OpenSSH\sshd.exe
            // becomes that folder's OpenSSH\sshd.exe.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), relative);
        }

        internal static void RejectReparse(string path)
        {
            // Only a path that exists is checked, and a missing one passes. Only the final
            // component's attributes are read, not those of its parent folders.
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A link or junction was found where RiftConduit keeps its data: " + path + ". Remove it, then try again.");
        }

        /// <summary>
        /// Owner Administrators, inheritance removed, and full control for Administrators and
        /// SYSTEM only. Directory rules are inherited by the files and folders inside.
        /// </summary>
        internal static T PrivateSecurity<T>(T security, InheritanceFlags inheritance) where T : FileSystemSecurity
        {
            // As owner, Administrators can still read and change the rules, in addition to the
            // rule listed below.
            security.SetOwner(AdminSid);
            // The arguments (true, false) block inheritance and copy none of the parent's
            // inherited rules, so only the two rules added below remain.
            security.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier sid in new[] { AdminSid, SystemSid })
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Protected and without inherited rules, so only full control for Administrators and
        /// SYSTEM applies.
        /// </summary>
        internal static MutexSecurity PrivateMutexSecurity()
        {
            MutexSecurity security = new MutexSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier sid in new[] { AdminSid, SystemSid })
                security.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));
            return security;
        }

        internal static void EnsureDataDir()
        {
            RejectReparse(DataDir);
            DirectorySecurity security = PrivateSecurity(new DirectorySecurity(), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            // An existing folder has its whole rule set replaced. A new folder is created with the
            // rules already in place.
            if (Directory.Exists(DataDir)) Directory.SetAccessControl(DataDir, security);
            else Directory.CreateDirectory(DataDir, security);
        }

        internal static void ProtectFile(string path)
        {
            RejectReparse(path);
            // Resets the owner and rules of an existing file. WriteAtomic applies this to its
            // temporary file before that file takes the real name.
            File.SetAccessControl(path, PrivateSecurity(new FileSecurity(), InheritanceFlags.None));
        }

        internal static void WriteText(string path, string text)
        {
            WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));
        }

        /// <summary>
        /// Writes a protected temporary file beside the target and then swaps it in, so readers
        /// see the old file or the whole new one.
        /// </summary>
        internal static void WriteAtomic(string path, byte[] bytes)
        {
            RejectReparse(path);
            // A random GUID suffix gives a fresh name beside the target. With FileMode.CreateNew,
            // the open throws rather than reuse a file that already has that name.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so the file that takes
                    // the real name is complete.
                    output.Flush(true);
                }
                // The temporary file gets the private owner and rules before it takes the real
                // name.
                ProtectFile(temporary);
                // File.Replace needs an existing target, so a first write uses Move instead. The
                // null argument asks for no backup copy.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        internal static string Stamp()
        {
            // Local time in a fixed pattern. The invariant culture keeps the user's regional
            // settings from changing the digits or separators.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        internal static void Log(string message)
        {
            string path = Path.Combine(DataDir, "activity.log");
            lock (LogLock)
            {
                // Creating the log through WriteText gives it the same owner and rules as the
                // other data files before anything is appended.
                RejectReparse(path);
                if (!File.Exists(path)) WriteText(path, "");
                File.AppendAllText(path, Stamp() + " " + message + Environment.NewLine, Encoding.UTF8);
            }
        }

        internal static void Say(Action<string> report, string message)
        {
            Log(message);
            // The message is logged first, so the entry exists even if the report callback throws.
            if (report != null) report(message);
        }

        internal static State LoadState()
        {
            RejectReparse(StatePath);
            // A missing state file yields a new State. Decoding and encoding belong to State; this
            // method only reads the bytes.
            return File.Exists(StatePath) ? State.Decode(File.ReadAllBytes(StatePath)) : new State();
        }

        internal static void SaveState(State state)
        {
            WriteAtomic(StatePath, state.Encode());
        }

        internal static void RejectDomainController()
        {
            // ProductType is LanmanNt only on a domain controller; workstations report WinNT and
            // other servers ServerNT. A missing value reads as null and passes.
            if (String.Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string, "LanmanNt", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("RiftConduit does not run on a domain controller. Use a workstation or member server.");
        }

        internal static ProcessResult Run(string file, string[] arguments, int timeoutMilliseconds, Action<string> report)
        {
            return Run(file, arguments, timeoutMilliseconds, report, null, false);
        }

        /// <summary>
        /// A timeout of 0 waits without limit; a process that outlives a given timeout is killed
        /// and the call throws.
        /// </summary>
        internal static ProcessResult Run(string file, string[] arguments, int timeoutMilliseconds, Action<string> report, string label, bool showOutput)
        {
            // Each argument is quoted with Core.QuoteArg, and the results are joined with spaces
            // into one command line.
            ProcessStartInfo start = new ProcessStartInfo(file, String.Join(" ", arguments.Select(Core.QuoteArg)))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            StringBuilder output = new StringBuilder();
            DataReceivedEventHandler collect = delegate(object sender, DataReceivedEventArgs e)
            {
                // A null Data marks the end of that stream.
                if (e.Data == null) return;
                // The stdout and stderr handlers can run at the same time on pool threads, so the
                // shared builder is locked. Lines from the two streams interleave in arrival
                // order.
                lock (output) output.AppendLine(e.Data);
                // Blank lines still go into Output but are not passed to report.
                if (showOutput && report != null && e.Data.Trim().Length != 0) report(e.Data);
            };
            using (Process process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                // The label is reported only after Start succeeds, so a file that cannot be
                // started produces no label.
                if (label != null) Say(report, label);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (timeoutMilliseconds != 0 && !process.WaitForExit(timeoutMilliseconds))
                {
                    // Kill can fail if the process exits at that moment, and that failure is
                    // ignored. For a 90000 ms timeout, the message says 90 seconds.
                    try { process.Kill(); } catch { }
                    throw new System.TimeoutException(Path.GetFileName(file) + " did not finish within " + timeoutMilliseconds / 1000 + " seconds and was stopped.");
                }
                // The second wait lets the asynchronous readers deliver the last lines.
                process.WaitForExit();
                // This lock pairs with the one in the handler, so no line is appended while the
                // text is read out.
                lock (output) return new ProcessResult { Code = process.ExitCode, Output = output.ToString() };
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateServiceW(IntPtr manager, string name, string displayName, uint access, uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatus status, int size, out int needed);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryServiceConfigW(IntPtr service, IntPtr buffer, int size, out int needed);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password, string displayName);

        private static Win32Exception ServiceError(string step)
        {
            return Native.Failure(Marshal.GetLastWin32Error(), step);
        }

        private static IntPtr Manager(uint access)
        {
            // A null machine and database mean the local computer's active service database.
            IntPtr manager = OpenSCManagerW(null, null, access);
            if (manager == IntPtr.Zero) throw ServiceError("Open the Windows service manager");
            return manager;
        }

        /// <summary>
        /// Runs action on the opened service, or returns missing when no service has that name.
        /// </summary>
        private static T WithService<T>(string name, uint access, Func<IntPtr, T> action, T missing)
        {
            // Connect rights are enough to open an existing service. The rights on the service
            // itself come from access.
            IntPtr manager = Manager(ScManagerConnect);
            try
            {
                IntPtr service = OpenServiceW(manager, name, access);
                if (service == IntPtr.Zero)
                {
                    // Only error 1060 yields missing. Access denied and every other error throw.
                    if (Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist) return missing;
                    throw ServiceError("Open the Windows service " + name);
                }
                // The service handle closes before the manager handle, whether action returns or
                // throws.
                try { return action(service); }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }

        /// <summary>
        /// A service that does not exist reads as stopped.
        /// </summary>
        internal static ServiceStatus Status(string name)
        {
            return WithService(name, ServiceQueryStatus, delegate(IntPtr service)
            {
                ServiceStatus status; int needed;
                // Level 0 is SC_STATUS_PROCESS_INFO, the level that fills a
                // SERVICE_STATUS_PROCESS.
                if (!QueryServiceStatusEx(service, 0, out status, Marshal.SizeOf(typeof(ServiceStatus)), out needed))
                    throw ServiceError("Read the state of the Windows service " + name);
                return status;
            }, new ServiceStatus { CurrentState = ServiceStopped });
        }

        internal static bool ServiceExists(string name)
        {
            // Asks only for query-status rights. An existing service that cannot be opened with
            // them throws instead of reading as absent.
            return WithService(name, ServiceQueryStatus, service => true, false);
        }

        /// <summary>
        /// QUERY_SERVICE_CONFIG: the start type is its second field and the command line its
        /// fourth, after the error control value.
        /// </summary>
        private static uint ReadConfig(IntPtr service, out string command)
        {
            int needed;
            // The first call, with no buffer, must fail with error 122 and report the size it
            // needs. Success or any other error is treated as a failure.
            if (QueryServiceConfigW(service, IntPtr.Zero, 0, out needed) || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
                throw ServiceError("Read a Windows service configuration");
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!QueryServiceConfigW(service, buffer, needed, out needed)) throw ServiceError("Read a Windows service configuration");
                // The start type is at offset 4 and the error control at 8. The command pointer
                // follows at 12 in a 32-bit process and at 16 in a 64-bit one, where pointers
                // align to 8; 12 + (IntPtr.Size - 4) gives exactly these offsets.
                command = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, 12 + (IntPtr.Size - 4)));
                return (uint)Marshal.ReadInt32(buffer, 4);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        internal static uint StartType(string name)
        {
            string command;
            // A missing service gives 0, a value distinct from ServiceAutoStart and
            // ServiceDemandStart. The command line that was read is discarded.
            return WithService(name, ServiceQueryConfig, service => ReadConfig(service, out command), 0u);
        }

        internal static void CreateService(string name, string displayName, string command, uint startType)
        {
            // The service is created as a Win32 own-process service (0x10) with normal error
            // control (0x1) and no dependencies. Its handle is closed at once, because every later
            // call reopens the service by name.
            IntPtr manager = Manager(ScManagerConnect | ScManagerCreateService);
            try
            {
                // A null account runs the service as LocalSystem.
                IntPtr service = CreateServiceW(manager, name, displayName, ServiceAllAccess, 0x00000010, startType, 0x00000001, command, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) throw ServiceError("Create the Windows service " + name);
                CloseServiceHandle(service);
            }
            finally { CloseServiceHandle(manager); }
        }

        internal static void RemoveService(string name)
        {
            WithService(name, ServiceDelete, delegate(IntPtr service)
            {
                // DeleteService only marks the service for deletion; Windows removes it once it
                // has stopped and all handles are closed. A missing service is not treated as an
                // error here.
                if (!DeleteService(service)) throw ServiceError("Remove the Windows service " + name);
                return true;
            }, false);
        }

        internal static void SetDemandStart(string name)
        {
            WithService(name, ServiceChangeConfig, delegate(IntPtr service)
            {
                // ServiceNoChange keeps the service type and error control, and the null strings
                // keep the command, group, dependencies, account, password and display name.
                if (!ChangeServiceConfigW(service, ServiceNoChange, ServiceDemandStart, ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null))
                    throw ServiceError("Set the Windows service " + name + " to manual start");
                return true;
            }, false);
        }

        internal static void StartService(string name)
        {
            using (ServiceController controller = new ServiceController(name))
            {
                // Start is sent only when the service is not already running. WaitForStatus throws
                // System.ServiceProcess.TimeoutException if Running is not reached within 60
                // seconds.
                if (controller.Status != ServiceControllerStatus.Running) controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Stops the service when it exists and is not stopped, waiting at most a minute.
        /// </summary>
        internal static void StopService(string name)
        {
            // The state is read through Status, so a missing service returns here as stopped
            // instead of making ServiceController throw.
            uint state = Status(name).CurrentState;
            if (state == ServiceStopped) return;
            using (ServiceController controller = new ServiceController(name))
            {
                // A stop that is already under way is only waited on, and no second stop is sent.
                if (state != ServiceStopPending) controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            }
        }

        internal static void EnsureManagedService()
        {
            if (!ServiceExists(Identity.ServiceName))
                CreateService(Identity.ServiceName, "CynoVan RiftConduit SFTP", ManagedCommand, ServiceDemandStart);
            // Verification also runs when the service already existed, so a service with this name
            // but a different command line is refused.
            VerifyManagedService();
        }

        internal static void VerifyManagedService()
        {
            string command = WithService(Identity.ServiceName, ServiceQueryConfig, delegate(IntPtr service)
            {
                string value;
                ReadConfig(service, out value);
                return value;
            }, null);
            // A missing service (null) passes. Otherwise, the registered command, trimmed, must
            // match ManagedCommand ignoring case.
            if (command != null && !String.Equals(command.Trim(), ManagedCommand, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A Windows service named " + Identity.ServiceName + " runs another program. It was left unchanged; remove it before using RiftConduit.");
        }

        internal static void StartManaged()
        {
            StartService(Identity.ServiceName);
            // StartService waits only for the Running state. The loop below then polls every 250
            // ms, for up to 30 seconds, until the service's own process is listening.
            DateTime limit = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                ServiceStatus status = Status(Identity.ServiceName);
                // Matching on the process id means that another program listening on the same port
                // does not count.
                if (status.CurrentState == ServiceRunning && ListenerPids().Contains(status.ProcessId)) return;
                if (DateTime.UtcNow > limit)
                    throw new IOException("The SFTP service did not start listening on TCP 22. See the OpenSSH entries in the Windows event log.");
                Thread.Sleep(250);
            }
        }

        internal static void StopManaged(Action<string> report)
        {
            // Checked here so that nothing is logged or reported when the service is already
            // stopped or absent.
            if (Status(Identity.ServiceName).CurrentState == ServiceStopped) return;
            Say(report, "Stopping the SFTP service...");
            StopService(Identity.ServiceName);
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, uint reserved);

        /// <summary>
        /// State and owning process of every TCP 22 endpoint, IPv4 and IPv6
        /// (TCP_TABLE_OWNER_PID_ALL). Ports are in network byte order in the low 16 bits.
        /// </summary>
        private static List<KeyValuePair<uint, uint>> TcpPort22()
        {
            // Each entry pairs a connection state with the process id that owns it.
            var rows = new List<KeyValuePair<uint, uint>>();
            // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port,
            // process id. MIB_TCP6ROW_OWNER_PID: 16-byte address, scope, port, 16-byte address,
            // scope, port, state, process id.
            foreach (int[] layout in new[] { new[] { 2, 24, 0, 8, 20 }, new[] { 23, 56, 48, 20, 52 } })
            {
                int size = 0;
                // Table class 5 is TCP_TABLE_OWNER_PID_ALL. This first call, with no buffer, only
                // reports the size needed.
                uint error = GetExtendedTcpTable(IntPtr.Zero, ref size, false, layout[0], 5, 0);
                IntPtr table = IntPtr.Zero;
                try
                {
                    // The table can grow between the size query and the read, so the read is
                    // repeated with the newly reported size.
                    while (error == ErrorInsufficientBuffer)
                    {
                        // On the first pass the table is still IntPtr.Zero, and freeing it does
                        // nothing.
                        Marshal.FreeHGlobal(table);
                        table = Marshal.AllocHGlobal(size);
                        error = GetExtendedTcpTable(table, ref size, false, layout[0], 5, 0);
                    }
                    if (error != 0) throw Native.Failure((int)error, "Read the TCP connection table");
                    // The first 4 bytes hold the number of rows, and the rows start right after
                    // them.
                    int count = Marshal.ReadInt32(table);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr row = table + 4 + i * layout[1];
                        uint port = (uint)Marshal.ReadInt32(row, layout[3]);
                        // Swapping the low two bytes turns network order into host order. Port 22,
                        // stored as 0x1600, reads back as 0x0016.
                        if ((((port & 0xFF) << 8) | ((port >> 8) & 0xFF)) == Core.Port)
                            rows.Add(new KeyValuePair<uint, uint>((uint)Marshal.ReadInt32(row, layout[2]), (uint)Marshal.ReadInt32(row, layout[4])));
                    }
                }
                finally { Marshal.FreeHGlobal(table); }
            }
            return rows;
        }

        /// <summary>
        /// Distinct turns one process listening on both IPv4 and IPv6 into a single id.
        /// </summary>
        internal static List<uint> ListenerPids()
        {
            // MIB_TCP_STATE_LISTEN is 2.
            return TcpPort22().Where(row => row.Key == 2).Select(row => row.Value).Distinct().ToList();
        }

        internal static bool HasActiveConnections()
        {
            // Every row that is not listening counts, including established sessions and
            // connections that are closing.
            return TcpPort22().Any(row => row.Key != 2);
        }
    }
}
