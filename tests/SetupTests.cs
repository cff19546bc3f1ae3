/*
 * Tests the setup actions and the offline OpenSSH install logic. The prerequisite runner skips,
 * installs, or turns a restart request into exit code 3010 after cleaning up. Only three exact
 * arguments count as silent commands, and status text is cut down to printable ASCII. The offline
 * catalog is validated, a profile is chosen by build, a DISM applicability answer is parsed, and
 * DISM argument lists are built only from acceptable paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RiftConduit.Tests
{
    public class SetupTests
    {
        [Fact]
        public void PrerequisiteInstallSkipsWhenPresentAndCleansUpAfterAFailure()
        {
            var said = new List<string>();
            bool installed = false, cleaned = false;
            // True means already present: neither callback runs and a single message is reported.
            Assert.Equal(0, SetupActions.ExecutePrerequisiteInstall(true, () => installed = true, () => cleaned = true, said.Add));
            Assert.False(installed || cleaned);
            Assert.Contains("already available", said.Single());

            // A restart request from the installer runs cleanup, reports the exception's message
            // and returns 3010, the Windows code for success that needs a reboot.
            Assert.Equal(3010, SetupActions.ExecutePrerequisiteInstall(false, () => { throw new RestartRequiredException("Restart Windows."); }, () => cleaned = true, said.Add));
            Assert.True(cleaned);
            Assert.Equal("Restart Windows.", said.Last());

            InvalidOperationException failure = new InvalidOperationException("DISM failed.");
            // Any other failure propagates as the same exception object.
            Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => SetupActions.ExecutePrerequisiteInstall(false, () => { throw failure; }, () => { }, said.Add)));

            // When cleanup itself fails after a restart request, the result is an IOException
            // carrying the cleanup message, with the restart exception kept as InnerException.
            IOException incomplete = Assert.Throws<IOException>(() => SetupActions.ExecutePrerequisiteInstall(false,
                () => { throw new RestartRequiredException("Restart Windows."); }, () => { throw new IOException("Firewall busy."); }, said.Add));
            Assert.IsType<RestartRequiredException>(incomplete.InnerException);
            Assert.Contains("Cleanup is incomplete: Firewall busy.", incomplete.Message);
        }

        [Fact]
        public void OnlyTheExactSetupCommandsAreSilent()
        {
            // Matching is exact and case-sensitive and needs exactly one argument; null gives
            // false.
            Assert.True(SetupActions.IsSilentCommand(new[] { "--install-prerequisites" }));
            Assert.True(SetupActions.IsSilentCommand(new[] { "--uninstall-cleanup" }));
            Assert.True(SetupActions.IsSilentCommand(new[] { "--prepare-upgrade" }));
            Assert.False(SetupActions.IsSilentCommand(new[] { "--Prepare-Upgrade" }));
            Assert.False(SetupActions.IsSilentCommand(new[] { "--cleanup" }));
            Assert.False(SetupActions.IsSilentCommand(new[] { "--prepare-upgrade", "x" }));
            Assert.False(SetupActions.IsSilentCommand(null));
        }

        [Fact]
        public void SetupStatusKeepsPrintableAsciiWithinItsLength()
        {
            // The tab becomes a space and the non-ASCII letter is dropped; null gives an empty
            // string, and 300 characters are cut to 180.
            Assert.Equal("Step 1", SetupActions.BoundedPrerequisiteStatus("Step\t1é"));
            Assert.Equal("", SetupActions.BoundedPrerequisiteStatus(null));
            Assert.Equal(180, SetupActions.BoundedPrerequisiteStatus(new string('a', 300)).Length);
        }

        /// <summary>
        /// Builds a profile for a single build number with two 64-character strings of repeated
        /// letters.
        /// </summary>
        private static OfflineOpenSSHProfile Profile(string id, int build, bool server, string version)
        {
            return new OfflineOpenSSHProfile(id, new[] { build }, server, new string('a', 64), new string('b', 64), version);
        }

        [Fact]
        public void ProfileSelectionPrefersTheExactBuildThenProbesNewestFirst()
        {
            // Every shipped profile must pass validation. Build 22631 selects win11-22621 without
            // calling the probe, which would throw, and 26100 with the server flag picks
            // server-26100.
            Assert.All(OfflineOpenSSHCatalog.Profiles, OfflineOpenSSH.ValidateProfile);
            Assert.Equal("win11-22621", OfflineOpenSSH.SelectProfile(OfflineOpenSSHCatalog.Profiles, 22631, false, 9, p => { throw new Exception("not probed"); }).Id);
            Assert.Equal("server-26100", OfflineOpenSSH.SelectProfile(OfflineOpenSSHCatalog.Profiles, 26100, true, 9).Id);

            var probed = new List<string>();
            OfflineOpenSSHProfile[] profiles = { Profile("old", 100, false, "10.0.100.1"), Profile("new", 300, false, "10.0.300.1"), Profile("mid", 200, false, "10.0.200.1"), Profile("srv", 400, true, "10.0.400.1") };
            // Build 250 matches no profile, so non-server profiles are probed newest first: new
            // (300) fails and mid (200) passes and is chosen. old is never probed, and srv is
            // skipped as a server profile.
            Assert.Equal("mid", OfflineOpenSSH.SelectProfile(profiles, 250, false, 9, p => { probed.Add(p.Id); return p.Id != "new"; }).Id);
            Assert.Equal(new[] { "new", "mid" }, probed);
            // When every probe fails, selection throws IOException; an exact build match also
            // throws when the last argument is 12 instead of 9.
            Assert.Throws<IOException>(() => OfflineOpenSSH.SelectProfile(profiles, 250, false, 9, p => false));
            Assert.Throws<IOException>(() => OfflineOpenSSH.SelectProfile(profiles, 100, false, 12));
        }

        [Fact]
        public void ABadCatalogIsRefused()
        {
            // A repeated id is reported as duplicate, and one build claimed by two profiles as
            // overlapping.
            Assert.Contains("duplicate", Assert.Throws<IOException>(() => OfflineOpenSSH.SelectProfile(new[] { Profile("a", 1, false, "10.0.1.0"), Profile("a", 2, false, "10.0.2.0") }, 1, false, 9)).Message);
            Assert.Contains("overlapping", Assert.Throws<IOException>(() => OfflineOpenSSH.SelectProfile(new[] { Profile("a", 1, false, "10.0.1.0"), Profile("b", 1, false, "10.0.2.0") }, 1, false, 9)).Message);
            // Single profiles are refused for an id starting with a dash and for the version
            // 6.3.1.0.
            Assert.Throws<IOException>(() => OfflineOpenSSH.ValidateProfile(Profile("-a", 1, false, "10.0.1.0")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ValidateProfile(Profile("a", 1, false, "6.3.1.0")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ValidateProfile(new OfflineOpenSSHProfile("a", new[] { 1 }, false, new string('0', 64), new string('b', 64), "10.0.1.0")));
        }

        [Fact]
        public void TheApplicabilityAnswerMustNameTheExactPackage()
        {
            OfflineOpenSSHProfile profile = OfflineOpenSSHCatalog.Profiles[0];
            // Wraps text after a DISM banner line in a successful result, so only the package
            // lines vary between cases.
            Func<string, ProcessResult> answer = text => new ProcessResult { Code = 0, Output = "Deployment Image Servicing\r\n" + text };
            string identity = "Package Identity : OpenSSH-Server-Package~31bf3856ad364e35~amd64~~10.0.22000.1\r\n";
            // Yes and No map to true and false when the identity line names the expected package.
            // The same answer throws with the flag false, as do an unknown answer, a repeated
            // identity line or a nonzero exit code.
            Assert.True(OfflineOpenSSH.ReadApplicabilityResult(profile, true, answer(identity + "Applicable : Yes")));
            Assert.False(OfflineOpenSSH.ReadApplicabilityResult(profile, true, answer(identity + "Applicable : No")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ReadApplicabilityResult(profile, false, answer(identity + "Applicable : Yes")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ReadApplicabilityResult(profile, true, answer(identity + "Applicable : Maybe")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ReadApplicabilityResult(profile, true, answer(identity + identity + "Applicable : Yes")));
            Assert.Throws<IOException>(() => OfflineOpenSSH.ReadApplicabilityResult(profile, true, new ProcessResult { Code = 87, Output = identity + "Applicable : Yes" }));
        }

        [Fact]
        public void DismCommandsInstallOnlyWhatIsMissingFromSafePaths()
        {
            // With neither flag set, no command is built and the paths, a UNC share and a relative
            // log, go unchecked.
            Assert.Empty(OfflineOpenSSH.BuildDismArguments("\\\\server\\share", "relative.log", false, false));
            string[][] commands = OfflineOpenSSH.BuildDismArguments(@"C:\ProgramData\Source", @"C:\ProgramData\dism.log", false, true);
            // Setting only the second flag gives one server capability command: online, from the
            // given source only, no restart, English output and the given log path.
            Assert.Equal(new[] { "/Online", "/Add-Capability", "/CapabilityName:" + OfflineOpenSSH.ServerCapability, @"/Source:C:\ProgramData\Source", "/LimitAccess", "/NoRestart", "/English", @"/LogPath:C:\ProgramData\dism.log" }, commands.Single());
            Assert.Equal(2, OfflineOpenSSH.BuildDismArguments(@"C:\Source", @"C:\dism.log", true, true).Length);
            // Refused sources: UNC, relative, a parent segment, a segment ending in a dot, a
            // quote, an extra colon, and forward slashes.
            foreach (string unsafePath in new[] { @"\\server\share", "Source", @"C:\a\..\b", @"C:\a.\b", @"C:\a\b""c", @"C:\a:stream", "C:/a" })
                Assert.Throws<IOException>(() => OfflineOpenSSH.BuildDismArguments(unsafePath, @"C:\dism.log", true, false));
        }
    }
}
