/*
 * Decides whether the program may run, using three JSON records in the data folder: a registration
 * accepted by the licence server, a trial start time, and the latest UTC time seen. Evaluate
 * advances the clock record on every check. It grants Registered for a matching machine id,
 * otherwise it works out the trial state. StartTrial and Activate write their records and then
 * evaluate again. The licence window, LicenseSession and a background Windows service all run
 * these checks, and the service turns SFTP off when access ends. OperationLock lets only one Turn
 * On or Turn Off run at a time, across processes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RiftConduit
{
    /// <summary>
    /// Kept when the server has accepted a code; the install id is made once and kept here before
    /// the first activation.
    /// </summary>
    [DataContract]
    internal sealed class LicensingRegistration
    {
        /// <summary>
        /// Created before the first activation request and reused on every later one.
        /// </summary>
        [DataMember] internal string InstallId;
        /// <summary>
        /// Set only when the server answers Registered. Evaluate requires it to equal this
        /// computer's machine id.
        /// </summary>
        [DataMember] internal string MachineId;
        [DataMember] internal LicenseStatus Status;
    }

    /// <summary>
    /// Holds the trial start, which is taken from the clock record so it is never earlier than a
    /// time already seen.
    /// </summary>
    [DataContract]
    internal sealed class LicensingTrial
    {
        [DataMember] internal DateTime StartedUtc;
    }

    /// <summary>
    /// The latest UTC time seen, so setting the clock back does not lengthen a trial.
    /// </summary>
    [DataContract]
    internal sealed class LicensingClockState
    {
        [DataMember] internal DateTime LatestUtc;
    }

    /// <summary>
    /// The server's JSON answer; the transport rejects an undefined status or a blank message.
    /// </summary>
    [DataContract]
    internal sealed class LicensingServerResult
    {
        [DataMember(Name = "status")] internal LicenseStatus Status;
        [DataMember(Name = "message")] internal string Message;
    }

    [DataContract]
    internal sealed class LicensingRequest
    {
        [DataMember(Name = "code")] internal string Code;
        [DataMember(Name = "machineId")] internal string MachineId;
        [DataMember(Name = "installId")] internal string InstallId;
    }

    /// <summary>
    /// CanRun defaults to false, so only the Registered and active-trial results allow running.
    /// </summary>
    internal sealed class LicenseCheck
    {
        internal LicenseStatus Status;
        internal bool CanRun;
        internal string Message = "";
    }

    internal static class LicensingJson
    {
        internal static byte[] Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        internal static T Read<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    /// <summary>
    /// The three records as files in the program's data folder, written like the recovery
    /// journal. A missing record reads as null.
    /// </summary>
    internal sealed class LicensingFileStore : ILicensingStore
    {
        private static T Read<T>(string name) where T : class
        {
            // Each record is the file DataDir\name. A reparse point there is refused before the
            // file is checked or opened.
            string path = Path.Combine(WindowsSupport.DataDir, name);
            WindowsSupport.RejectReparse(path);
            if (!File.Exists(path)) return null;
            using (FileStream input = File.OpenRead(path)) return LicensingJson.Read<T>(input);
        }

        private static void Write<T>(string name, T value)
        {
            WindowsSupport.WriteAtomic(Path.Combine(WindowsSupport.DataDir, name), LicensingJson.Write(value));
        }

        public LicensingRegistration ReadRegistration() { return Read<LicensingRegistration>("license-registration.json"); }
        public void WriteRegistration(LicensingRegistration state) { Write("license-registration.json", state); }
        public LicensingTrial ReadTrial() { return Read<LicensingTrial>("license-trial.json"); }
        public void WriteTrial(LicensingTrial state) { Write("license-trial.json", state); }
        public LicensingClockState ReadClock() { return Read<LicensingClockState>("license-clock.json"); }
        public void WriteClock(LicensingClockState state) { Write("license-clock.json", state); }
    }

    /// <summary>
    /// Posts the activation request as JSON to the licence server and reads back its status and
    /// message.
    /// </summary>
    internal sealed class LicensingHttpTransport : ILicensingTransport
    {
        private readonly string address;

        internal LicensingHttpTransport(string address) { this.address = address; }

        public LicensingServerResult Activate(string code, string machineId, string installId)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                request.Method = "POST";
                request.ContentType = "application/json";
                // 20000 ms bounds both getting the request and response, and each read or write on
                // their streams.
                request.Timeout = request.ReadWriteTimeout = 20000;
                byte[] body = LicensingJson.Write(new LicensingRequest { Code = code, MachineId = machineId, InstallId = installId });
                using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                {
                    LicensingServerResult result = LicensingJson.Read<LicensingServerResult>(input);
                    // An answer that parses but has an undefined status number or no message is
                    // treated like no answer.
                    if (result == null || !Enum.IsDefined(typeof(LicenseStatus), result.Status) || String.IsNullOrWhiteSpace(result.Message))
                        throw new SerializationException("The licence server sent an unreadable answer.");
                    return result;
                }
            }
            catch (Exception error)
            {
                // Every failure, including an HTTP error status raised by GetResponse, becomes
                // ConnectionRequired with the exception's message appended, so this method does
                // not throw.
                return new LicensingServerResult { Status = LicenseStatus.ConnectionRequired, Message = "Activation needs a connection to the licence server. " + error.Message };
            }
        }
    }

    internal static class LicensingService
    {
        internal const int TrialDays = 14;

        /// <summary>
        /// A new store on each use; it holds no state, since everything is in the files.
        /// </summary>
        private static ILicensingStore Store { get { return new LicensingFileStore(); } }

        internal static string MachineId()
        {
            // The 64-bit view is opened so a 32-bit process reads the same MachineGuid as a 64-bit
            // one.
            using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = view.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
            {
                string id = key == null ? null : key.GetValue("MachineGuid") as string;
                // Without a machine id no check can be made, so this throws instead of granting or
                // refusing.
                if (String.IsNullOrWhiteSpace(id)) throw new IOException("This computer's machine id could not be read, so the license cannot be checked.");
                return id;
            }
        }

        internal static LicenseCheck CheckAccess()
        {
            return Evaluate(Store, DateTime.UtcNow, MachineId());
        }

        internal static LicenseCheck Evaluate(ILicensingStore store, DateTime utcNow, string machineId)
        {
            LicensingClockState clock = store.ReadClock();
            // The clock never moves back. With a stored latest time of the 10th and a system time
            // of the 5th, now is the 10th.
            DateTime now = clock != null && clock.LatestUtc > utcNow ? clock.LatestUtc : utcNow;
            // Saved on every check, so even a plain status read advances the stored time.
            store.WriteClock(new LicensingClockState { LatestUtc = now });
            LicensingRegistration registration = store.ReadRegistration();
            // A registration made under another machine id, such as data files copied from
            // elsewhere, falls through to the trial checks.
            if (registration != null && registration.Status == LicenseStatus.Registered && registration.MachineId == machineId)
                return new LicenseCheck { Status = LicenseStatus.Registered, CanRun = true, Message = "RiftConduit is activated on this computer." };
            LicensingTrial trial = store.ReadTrial();
            if (trial == null)
                return new LicenseCheck { Status = LicenseStatus.NotStarted, Message = "Start the " + TrialDays + "-day trial, or enter your activation code." };
            // Example: a trial started on the 1st, with now on the 10th, ends on the 15th, so left
            // is 5 days.
            TimeSpan left = trial.StartedUtc.AddDays(TrialDays) - now;
            // Math.Ceiling rounds part days up: 4.2 days left reads as 5, and any positive
            // fraction of a day reads as 1.
            if (left > TimeSpan.Zero)
                return new LicenseCheck { Status = LicenseStatus.TrialActive, CanRun = true, Message = "Trial active: " + Math.Ceiling(left.TotalDays) + " day(s) left. Enter your activation code to keep using RiftConduit after the trial." };
            // An expired trial can only be passed by activation, because StartTrial refuses once a
            // trial record exists.
            return new LicenseCheck { Status = LicenseStatus.TrialExpired, Message = "The " + TrialDays + "-day trial has ended. Enter your activation code to continue." };
        }

        internal static LicenseCheck StartTrial()
        {
            return StartTrial(Store, DateTime.UtcNow, MachineId());
        }

        internal static LicenseCheck StartTrial(ILicensingStore store, DateTime utcNow, string machineId)
        {
            // Any status other than NotStarted, including Registered, means a record already
            // exists, so no new trial is written.
            if (Evaluate(store, utcNow, machineId).Status != LicenseStatus.NotStarted)
                throw new InvalidOperationException("The trial was already used on this computer. Enter your activation code.");
            // Evaluate has just saved the later of the clock record and now.
            store.WriteTrial(new LicensingTrial { StartedUtc = store.ReadClock().LatestUtc });
            // Evaluating again gives the TrialActive check with the full 14 days left.
            return Evaluate(store, utcNow, machineId);
        }

        internal static LicenseCheck Activate(string code)
        {
            // The server address comes from the LicenseServer application setting.
            return Activate(Store, new LicensingHttpTransport(ConfigurationManager.AppSettings["LicenseServer"]), DateTime.UtcNow, MachineId(), code);
        }

        /// <summary>
        /// Only a Registered answer is recorded; a refusal or a missing connection is returned for
        /// the window to show and changes nothing.
        /// </summary>
        internal static LicenseCheck Activate(ILicensingStore store, ILicensingTransport transport, DateTime utcNow, string machineId, string code)
        {
            if (String.IsNullOrWhiteSpace(code)) throw new ArgumentException("Enter the activation code from your purchase.");
            LicensingRegistration registration = store.ReadRegistration() ?? new LicensingRegistration();
            if (registration.InstallId == null)
            {
                // The install id is saved before the request, so a failed or refused attempt keeps
                // the same id for the next one.
                registration.InstallId = Guid.NewGuid().ToString("D");
                store.WriteRegistration(registration);
            }
            // Surrounding whitespace is trimmed; a blank code never reaches the server.
            LicensingServerResult result = transport.Activate(code.Trim(), machineId, registration.InstallId);
            if (result.Status != LicenseStatus.Registered)
                return new LicenseCheck { Status = result.Status, Message = result.Message };
            registration.MachineId = machineId;
            registration.Status = LicenseStatus.Registered;
            store.WriteRegistration(registration);
            // Re-evaluating gives the Registered check and also advances the clock record.
            return Evaluate(store, utcNow, machineId);
        }
    }

    internal static class LicenseGuard
    {
        internal static void RequireAccess()
        {
            LicenseCheck check = LicensingService.CheckAccess();
            if (!check.CanRun) throw new UnauthorizedAccessException(check.Message);
        }

        /// <summary>
        /// One Turn On or Turn Off at a time across the window, the cleanup window, Setup's
        /// commands and the licence service.
        /// </summary>
        internal sealed class OperationLock : IDisposable
        {
            /// <summary>
            /// A named Global mutex, so the lock holds across processes and sessions, not just
            /// threads.
            /// </summary>
            private readonly Mutex mutex;

            private OperationLock(Mutex mutex) { this.mutex = mutex; }

            /// <summary>
            /// Waits up to the given time and throws if another holder keeps the lock.
            /// </summary>
            internal static OperationLock Acquire(int milliseconds)
            {
                OperationLock held = Take(milliseconds);
                if (held == null) throw new InvalidOperationException("Another RiftConduit operation is still running. Try again when it has finished.");
                return held;
            }

            /// <summary>
            /// Returns null at once, without waiting or throwing, when the lock is held.
            /// </summary>
            internal static OperationLock TryAcquire()
            {
                return Take(0);
            }

            private static OperationLock Take(int milliseconds)
            {
                bool created, taken;
                // Secured like the single-instance mutex: Administrators and SYSTEM only.
                Mutex mutex = new Mutex(false, "Global\\ZENRITROSecureDrive-Operation-1", out created, WindowsSupport.PrivateMutexSecurity());
                // An abandoned mutex passes ownership to this call.
                try { taken = mutex.WaitOne(milliseconds); } catch (AbandonedMutexException) { taken = true; }
                // From here the wrapper owns the mutex; the handle is closed here only when the
                // lock was not obtained.
                if (taken) return new OperationLock(mutex);
                mutex.Dispose();
                return null;
            }

            public void Dispose()
            {
                // A mutex can be released only by the thread that acquired it, so the using block
                // must end on the acquiring thread.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        /// <summary>
        /// Creates the licence protection service when missing and starts it.
        /// </summary>
        internal static void EnsureReady()
        {
            // The service runs this same executable with --license-service and starts
            // automatically.
            if (!WindowsSupport.ServiceExists(Identity.LicenseServiceName))
                WindowsSupport.CreateService(Identity.LicenseServiceName, "CynoVan RiftConduit license protection",
                    Core.QuoteArg(Assembly.GetExecutingAssembly().Location) + " --license-service", WindowsSupport.ServiceAutoStart);
            WindowsSupport.StartService(Identity.LicenseServiceName);
        }

        internal static void TryRunService(string[] args)
        {
            // Blocks while the service control manager runs ProtectionService, and returns when
            // the service stops.
            ServiceBase.Run(new ProtectionService());
        }

        internal static void StopForUpgrade()
        {
            WindowsSupport.StopService(Identity.LicenseServiceName);
        }

        internal static void RemoveForUninstall()
        {
            WindowsSupport.StopService(Identity.LicenseServiceName);
            WindowsSupport.RemoveService(Identity.LicenseServiceName);
        }

        /// <summary>
        /// SFTP stays on when the window closes; once a minute this service turns it off when the
        /// licence no longer allows running.
        /// </summary>
        private sealed class ProtectionService : ServiceBase
        {
            private System.Threading.Timer timer;

            internal ProtectionService() { ServiceName = Identity.LicenseServiceName; }

            protected override void OnStart(string[] args)
            {
                // The first check runs at once (due time zero), then every minute on a thread-pool
                // thread.
                timer = new System.Threading.Timer(delegate { Check(); }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            }

            protected override void OnStop()
            {
                timer.Dispose();
            }

            private static void Check()
            {
                try
                {
                    // The engine is queried only after the licence check has failed.
                    if (LicensingService.CheckAccess().CanRun) return;
                    AppStatus status = Engine.GetStatus();
                    // TryTurnOff is tried for a running or recovering state, and the log line is
                    // written only when it reports success.
                    if ((status.Running || status.Recovery) && Engine.TryTurnOff(null))
                        WindowsSupport.Log("License protection turned SFTP off because the license no longer allows running.");
                }
                catch (Exception error) { WindowsSupport.Log("License protection check failed: " + error.Message); }
            }
        }
    }

    /// <summary>
    /// Checks access once a minute while the main window is open, and on demand; when access has
    /// ended it closes the window and says why.
    /// </summary>
    internal sealed class LicenseSession : IDisposable
    {
        /// <summary>
        /// The open session, so the static DemandAccess can close the window for any caller.
        /// </summary>
        private static LicenseSession current;
        private readonly MainWindow window;
        /// <summary>
        /// A Windows Forms timer ticks on the window's thread, so the check and End run there.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60000 };
        private bool told;

        internal LicenseSession(MainWindow window)
        {
            this.window = window;
            current = this;
            timer.Tick += delegate
            {
                // A failed check is only logged; the window stays open and the next tick tries
                // again.
                try { LicenseCheck check = LicensingService.CheckAccess(); if (!check.CanRun) End(check.Message); }
                catch (Exception error) { WindowsSupport.Log("License check failed: " + error.Message); }
            };
            timer.Start();
        }

        /// <summary>
        /// When access has ended, this closes the window if a session exists and always throws, so
        /// the caller's operation does not go ahead.
        /// </summary>
        internal static void DemandAccess()
        {
            LicenseCheck check = LicensingService.CheckAccess();
            if (check.CanRun) return;
            LicenseSession session = current;
            if (session != null) session.End(check.Message);
            throw new UnauthorizedAccessException(check.Message);
        }

        /// <summary>
        /// Runs on the window's thread. The window refuses to close while an operation runs, so
        /// each later check asks again; the reason is shown once.
        /// </summary>
        private void End(string message)
        {
            if (window.IsDisposed) return;
            // A call from another thread is re-posted to the window's thread with the same
            // message.
            if (window.InvokeRequired) { window.BeginInvoke(new Action<string>(End), message); return; }
            window.CloseForLicenseExpiry();
            if (told) return;
            told = true;
            Theme.Info(null, "License ended", message);
        }

        public void Dispose()
        {
            timer.Dispose();
            // Cleared so DemandAccess no longer tries to close a disposed window.
            current = null;
        }
    }

    internal static class LicensedApplication
    {
        /// <summary>
        /// Unless activated, the licence window comes first; leaving it any other way than by
        /// starting or continuing ends the program.
        /// </summary>
        internal static void Run()
        {
            LicenseCheck check = LicensingService.CheckAccess();
            // Trial users also see the licence window at every start; only Registered skips it.
            if (check.Status != LicenseStatus.Registered)
                using (LicenseWindow license = new LicenseWindow(check))
                    if (license.ShowDialog() != DialogResult.OK) return;
            // The session is disposed before the window when Application.Run returns, which stops
            // its timer.
            using (MainWindow window = new MainWindow())
            using (new LicenseSession(window))
                Application.Run(window);
        }
    }
}
