/*
 * Tests the licensing service with an in-memory store and a transport that always accepts, plus
 * the HTTP transport against a local Python server and against a closed port. They cover the trial
 * lifecycle and clock rollback, held off by the stored latest time. They also cover machine-bound
 * registration, refusal of a blank code before the server is asked, and the blocked and
 * connection-required outcomes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RiftConduit.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Keeps each record in a field so tests can both seed and inspect what the service wrote;
        /// a field left null reads back as null, the state before any trial or registration.
        /// </summary>
        private sealed class MemoryStore : ILicensingStore
        {
            internal LicensingRegistration Registration;
            internal LicensingTrial Trial;
            internal LicensingClockState Clock;
            public LicensingRegistration ReadRegistration() { return Registration; }
            public void WriteRegistration(LicensingRegistration state) { Registration = state; }
            public LicensingTrial ReadTrial() { return Trial; }
            public void WriteTrial(LicensingTrial state) { Trial = state; }
            public LicensingClockState ReadClock() { return Clock; }
            public void WriteClock(LicensingClockState state) { Clock = state; }
        }

        /// <summary>
        /// Returns Registered for any code, so Activate's result depends only on the service's own
        /// checks.
        /// </summary>
        private sealed class AcceptingServer : ILicensingTransport
        {
            public LicensingServerResult Activate(string code, string machineId, string installId)
            {
                return new LicensingServerResult { Status = LicenseStatus.Registered, Message = "Accepted." };
            }
        }

        private static readonly DateTime Start = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TrialStartsOnceAndEndsAfterFourteenDays()
        {
            MemoryStore store = new MemoryStore();
            LicenseCheck before = LicensingService.Evaluate(store, Start, "machine-a");
            Assert.Equal(LicenseStatus.NotStarted, before.Status);
            Assert.False(before.CanRun);

            LicenseCheck started = LicensingService.StartTrial(store, Start, "machine-a");
            Assert.Equal(LicenseStatus.TrialActive, started.Status);
            Assert.True(started.CanRun);
            Assert.Contains("14 day", started.Message);
            // A second start throws, even a day later, rather than restarting the trial.
            Assert.Throws<InvalidOperationException>(() => LicensingService.StartTrial(store, Start.AddDays(1), "machine-a"));

            // At 13.9 days the trial is still active; at exactly 14 days it has expired and CanRun
            // is false.
            Assert.Equal(LicenseStatus.TrialActive, LicensingService.Evaluate(store, Start.AddDays(13.9), "machine-a").Status);
            LicenseCheck expired = LicensingService.Evaluate(store, Start.AddDays(14), "machine-a");
            Assert.Equal(LicenseStatus.TrialExpired, expired.Status);
            Assert.False(expired.CanRun);
        }

        [Fact]
        public void SettingTheClockBackDoesNotLengthenTheTrial()
        {
            MemoryStore store = new MemoryStore();
            LicensingService.StartTrial(store, Start, "machine-a");
            // Evaluating at day 15 records that time as the latest seen. A later evaluation dated
            // day 2 still counts as expired and leaves the stored latest time at day 15.
            LicensingService.Evaluate(store, Start.AddDays(15), "machine-a");
            Assert.Equal(LicenseStatus.TrialExpired, LicensingService.Evaluate(store, Start.AddDays(2), "machine-a").Status);
            Assert.Equal(Start.AddDays(15), store.Clock.LatestUtc);
        }

        [Fact]
        public void RegistrationCountsOnlyForTheMachineItWasMadeFor()
        {
            MemoryStore store = new MemoryStore();
            // The code has spaces around it and is still accepted. The registration lets machine-a
            // run 400 days later, while machine-b sees a trial not yet started.
            LicenseCheck result = LicensingService.Activate(store, new AcceptingServer(), Start, "machine-a", " CODE-1 ");
            Assert.Equal(LicenseStatus.Registered, result.Status);
            Assert.True(LicensingService.Evaluate(store, Start.AddDays(400), "machine-a").CanRun);
            Assert.Equal(LicenseStatus.NotStarted, LicensingService.Evaluate(store, Start, "machine-b").Status);
        }

        [Fact]
        public void ABlankCodeIsRefusedBeforeTheServerIsAsked()
        {
            MemoryStore store = new MemoryStore();
            // A whitespace-only code throws ArgumentException and nothing is written to the store.
            Assert.Throws<ArgumentException>(() => LicensingService.Activate(store, new AcceptingServer(), Start, "machine-a", "  "));
            Assert.Null(store.Registration);
        }

        /// <summary>
        /// Walks up from the test output directory until one holds a stubs folder; if none does,
        /// GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        private static string Repository()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "stubs"))) directory = Path.GetDirectoryName(directory);
            return directory;
        }

        /// <summary>
        /// Binds port 0 on loopback so the system picks a free port, reads that port, and releases
        /// it for the server to use.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start(); int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return port;
        }

        [Fact]
        public void TheLicenceServerStandInRefusesActivation()
        {
            int port = FreePort();
            // Launches python3 with the quoted script path and the port as arguments; standard
            // output is redirected so the test can wait for the server's first line.
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(Repository(), "stubs", "licence_server.py") + "\" " + port)
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process server = Process.Start(start))
            {
                try
                {
                    // Blocks until the server prints a line, taken as its sign of readiness, so
                    // the request is not sent before it listens.
                    server.StandardOutput.ReadLine();
                    MemoryStore store = new MemoryStore();
                    LicensingHttpTransport transport = new LicensingHttpTransport("http://127.0.0.1:" + port + "/activate");
                    LicenseCheck result = LicensingService.Activate(store, transport, Start, "machine-a", "CODE-1");
                    Assert.Equal(LicenseStatus.Blocked, result.Status);
                    Assert.Contains("refused", result.Message);
                    // A refusal still writes a registration, but not with Registered status, and
                    // the machine then cannot run.
                    Assert.NotEqual(LicenseStatus.Registered, store.Registration.Status);
                    Assert.False(LicensingService.Evaluate(store, Start, "machine-a").CanRun);
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void AnUnreachableServerAsksForAConnection()
        {
            int port = FreePort();
            // Nothing listens on the freed port, so the transport must report ConnectionRequired
            // as a result instead of throwing.
            LicensingServerResult result = new LicensingHttpTransport("http://127.0.0.1:" + port + "/activate").Activate("CODE-1", "machine-a", "install");
            Assert.Equal(LicenseStatus.ConnectionRequired, result.Status);
        }
    }
}
