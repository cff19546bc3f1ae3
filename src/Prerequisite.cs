/*
 * Prepares the Microsoft OpenSSH client and server packages that ship beside the executable so
 * DISM can install them without Windows Update, and carries an install across a required Windows
 * restart. PrepareSource reads the real Windows version and the native processor architecture.
 * SelectProfile then picks a catalog profile by exact build, or else asks DISM whether each
 * bundled package applies to this system. The chosen pair of cab files is hashed where it ships,
 * copied into a fresh private staging folder under the data directory, and hashed again there. The
 * caller owns the returned PreparedSource and disposes it to remove the copies, while
 * BuildDismArguments produces the Add-Capability command lines for that folder. OpenSshRestart
 * writes a marker tied to a per-boot registry token, so a later run can tell whether Windows has
 * restarted before it finishes cleanup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RiftConduit
{
    internal static class OfflineOpenSSH
    {
        /// <summary>
        /// The two cab names always travel as a pair: both are hashed, copied, staged and deleted
        /// together, even when only one role is queried or installed.
        /// </summary>
        internal const string ServerCabName = "OpenSSH-Server-Package~31bf3856ad364e35~amd64~~.cab";
        internal const string ClientCabName = "OpenSSH-Client-Package~31bf3856ad364e35~amd64~~.cab";
        /// <summary>
        /// Passed to DISM as /CapabilityName values by BuildDismArguments.
        /// </summary>
        internal const string ServerCapability = "OpenSSH.Server~~~~0.0.1.0";
        internal const string ClientCapability = "OpenSSH.Client~~~~0.0.1.0";
        /// <summary>
        /// Compared with the architecture from GetNativeSystemInfo, which reports the machine's own
        /// processor rather than the one an emulated x64 process sees.
        /// </summary>
        internal const ushort Amd64Architecture = 9;

        /// <summary>
        /// Returns an NTSTATUS, where zero means success, and fills the structure only after the
        /// caller has set its Size field.
        /// </summary>
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int RtlGetVersion(ref VersionInformation version);

        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(out SystemInformation system);

        /// <summary>
        /// Returns the exception instead of throwing it, so each caller writes "throw
        /// InvalidCatalog(...)". The message always tells the user to get a complete installer.
        /// </summary>
        private static IOException InvalidCatalog(string detail)
        {
            return new IOException("The bundled OpenSSH prerequisite catalog is invalid: " + detail + " Obtain the complete RiftConduit installer for this Windows version and run Setup again.");
        }

        /// <summary>
        /// Throws for any profile that cannot be trusted to build paths, DISM identities or sort
        /// keys. Later code relies on this: Id becomes a folder name and PackageVersion is parsed
        /// again without a check.
        /// </summary>
        internal static void ValidateProfile(OfflineOpenSSHProfile profile) {
            if (profile == null || String.IsNullOrEmpty(profile.Id) ||
                profile.Id.Length > 64) throw InvalidCatalog("missing profile identifier.");
            // The Id must be 1 to 64 characters of lowercase letters, digits and inner hyphens.
            // "win11-22621" passes, while "Win11", "-win11" and "win11-" fail. With no dots or
            // separators allowed, it cannot step out of its payload folder.
            for (int i = 0; i < profile.Id.Length; i++) {
                char c = profile.Id[i];
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-') ||
                    (c == '-' && (i == 0 || i == profile.Id.Length - 1)))
                    throw InvalidCatalog("unsafe profile identifier.");
            }
            if (profile.Builds == null || profile.Builds.Length == 0)
                throw InvalidCatalog("no explicit Windows builds for " + profile.Id + ".");
            // This rejects repeats only inside one profile; overlap between profiles is caught in
            // SelectProfile.
            HashSet<int> builds = new HashSet<int>();
            foreach (int build in profile.Builds) {
                if (build <= 0 || !builds.Add(build)) throw InvalidCatalog("invalid or repeated Windows build in " + profile.Id + ".");
            }
            ValidateDigest(profile.ServerCabSha256);
            ValidateDigest(profile.ClientCabSha256);
            // All four version parts are needed: "10.0.22000" parses with Revision -1 and is
            // rejected, while "10.0.22000.1" passes.
            Version version;
            if (!Version.TryParse(profile.PackageVersion, out version) ||
                version.Major != 10 || version.Minor != 0 || version.Build <= 0 ||
                version.Revision < 0)
                throw InvalidCatalog("missing or invalid package version for " + profile.Id + ".");
        }

        /// <summary>
        /// Accepts upper- and lowercase hex, since ValidateCab compares digests ignoring case.
        /// </summary>
        private static void ValidateDigest(string value) {
            if (value == null || value.Length != 64) throw InvalidCatalog("a SHA-256 digest is missing.");
            bool nonZero = false;
            foreach (char c in value) {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    throw InvalidCatalog("a SHA-256 digest is malformed.");
                nonZero |= c != '0';
            }
            if (!nonZero) throw InvalidCatalog("a SHA-256 digest is an unfilled placeholder.");
        }

        /// <summary>
        /// Passes no applicability probe, so only an exact build match can succeed and every other
        /// build ends in the exception.
        /// </summary>
        internal static OfflineOpenSSHProfile SelectProfile(OfflineOpenSSHProfile[] profiles,
            int build, bool isServer, ushort nativeArchitecture) {
            return SelectProfile(profiles, build, isServer, nativeArchitecture, null);
        }

        /// <summary>
        /// Returns the profile whose build list holds this exact build for the same role. Failing
        /// that, it returns the newest same-role profile the probe accepts. It throws when neither
        /// exists, or when the catalog breaks any rule.
        /// </summary>
        internal static OfflineOpenSSHProfile SelectProfile(OfflineOpenSSHProfile[] profiles,
            int build, bool isServer, ushort nativeArchitecture,
            Func<OfflineOpenSSHProfile, bool> isApplicable) {
            // The architecture is checked before the catalog, so non-x64 machines fail with this
            // message even when the catalog is empty or invalid.
            if (nativeArchitecture != Amd64Architecture) {
                throw new IOException("Bundled OpenSSH prerequisites require native x64 Windows. An emulated x64 application does not select an ARM64 package.");
            }
            if (profiles == null || profiles.Length == 0) {
                throw new IOException("This RiftConduit installer has no verified offline OpenSSH packages. Obtain the complete installer for this Windows version and run Setup again.");
            }
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> targets = new HashSet<string>(StringComparer.Ordinal);
            OfflineOpenSSHProfile exactMatch = null;
            // Every profile is validated, even after a match is found, so one bad entry anywhere
            // stops selection.
            foreach (OfflineOpenSSHProfile profile in profiles) {
                ValidateProfile(profile);
                if (!ids.Add(profile.Id)) throw InvalidCatalog("duplicate profile identifier.");
                foreach (int targetBuild in profile.Builds) {
                    // Keys carry the role. win11-26100 yields "client:26100" and "client:26200",
                    // while server-26100 yields "server:26100", so both profiles can list build
                    // 26100 without counting as overlap.
                    string target = (profile.IsServer ? "server:" : "client:") +
                        targetBuild.ToString(CultureInfo.InvariantCulture);
                    if (!targets.Add(target)) throw InvalidCatalog("overlapping profile targets.");
                    // Because targets are unique, at most one profile can set exactMatch. For
                    // example, client build 22631 selects win11-22621.
                    if (targetBuild == build && profile.IsServer == isServer) exactMatch = profile;
                }
            }
            if (exactMatch != null) return exactMatch;
            List<OfflineOpenSSHProfile> candidates = new List<OfflineOpenSSHProfile>();
            // Fallback, e.g. for client build 25000 with the shown catalog: candidates are tried
            // as 10.0.26100.1, then 10.0.22621.1, then 10.0.22000.1, and the first one the probe
            // accepts is returned.
            if (isApplicable != null) {
                foreach (OfflineOpenSSHProfile profile in profiles)
                    if (profile.IsServer == isServer) candidates.Add(profile);
                candidates.Sort((OfflineOpenSSHProfile left, OfflineOpenSSHProfile right) =>
                    new Version(right.PackageVersion).CompareTo(new Version(left.PackageVersion)));
                foreach (OfflineOpenSSHProfile candidate in candidates) {
                    if (isApplicable(candidate)) return candidate;
                }
            }
            // Reached when no build matched exactly and there was no probe, or when every probe
            // answered No.
            throw new IOException("Windows did not confirm a compatible bundled OpenSSH package for " +
                (isServer ? "Windows Server" : "Windows client") + " build " + build + ". See setup-prerequisites.log and openssh-applicability.log. No Windows Update download or package installation was attempted.");
        }

        /// <summary>
        /// Returns a freshly staged, re-hashed copy of the chosen profile's cabs. needServer only
        /// decides which cab DISM is asked about during probing.
        /// </summary>
        internal static PreparedSource PrepareSource(bool needServer,
            Action<string> report) {
            // RtlGetVersion reads Size to know the structure layout, so it must be set before the
            // call.
            VersionInformation version = new VersionInformation {
                Size = (uint)Marshal.SizeOf(typeof(VersionInformation)), ServicePack = ""
            };
            // The build is range-checked before the cast to int below. ProductType 3 is treated as
            // Windows Server and 1 as Windows client; any other value stops setup.
            if (RtlGetVersion(ref version) != 0 || version.Major != 10 ||
                version.Minor != 0 || version.Build > int.MaxValue ||
                (version.ProductType != 1 && version.ProductType != 3))
                throw new IOException("The Windows platform could not be matched to a supported offline OpenSSH source.");
            SystemInformation system;
            GetNativeSystemInfo(out system);
            // Payload folders are resolved under this folder as OfflineOpenSSH\<profile Id>.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            WindowsSupport.Say(report, "Checking bundled OpenSSH prerequisites for " + (version.ProductType == 3 ? "Windows Server" : "Windows client") + " build " + version.Build + ".");
            OfflineOpenSSHProfile selected = SelectProfile(OfflineOpenSSHCatalog.Profiles,
                (int)version.Build, version.ProductType == 3, system.Architecture,
                candidate => {
                    // Each probe hashes the bundled files, stages a private copy, and queries DISM
                    // against that copy. The using block deletes the copy again before the next
                    // candidate is tried.
                    string bundledDirectory = ValidatePayloadDirectory(candidate, assemblyDirectory);
                    using (PreparedSource probe = StagePayload(candidate, bundledDirectory)) {
                        WindowsSupport.Say(report, "Checking compatibility of bundled Microsoft OpenSSH (" + candidate.Id + "). No download is required.");
                        string package = Path.Combine(probe.SourceDirectory, needServer ? ServerCabName : ClientCabName);
                        string log = Path.Combine(WindowsSupport.DataDir, "openssh-applicability.log");
                        // If DISM returns a nonzero code or an unexpected reply,
                        // ReadApplicabilityResult throws. That exception ends selection instead of
                        // moving on to the next candidate.
                        ProcessResult result = WindowsSupport.Run(WindowsSupport.SystemFile("dism.exe"), BuildApplicabilityArguments(package, log), 0, report, "Checking bundled OpenSSH compatibility", false);
                        WindowsSupport.Say(report, "OpenSSH applicability query for " + candidate.Id + " returned " + result.Code + ":\r\n" + result.Output);
                        bool applicable = ReadApplicabilityResult(candidate, needServer, result);
                        WindowsSupport.Say(report, "Bundled source " + candidate.Id + (applicable ? " is compatible with this Windows installation." : " does not apply; checking the next bundled source."));
                        return applicable;
                    }
                });
            // The probe's staging is already gone, so the selected profile is validated and staged
            // again. Its hashes are rechecked on the new copy.
            string directory = ValidatePayloadDirectory(selected, assemblyDirectory);
            WindowsSupport.Say(report, "Using verified bundled OpenSSH source: " + selected.Id + ".");
            return StagePayload(selected, directory);
        }

        /// <summary>
        /// /English keeps the "Package Identity" and "Applicable" keys and the Yes/No values in a
        /// fixed language for ReadApplicabilityResult to parse.
        /// </summary>
        internal static string[] BuildApplicabilityArguments(string package, string log) {
            ValidateLocalDismPath(package);
            ValidateLocalDismPath(log);
            return new string[] {
                "/Online", "/Get-PackageInfo", "/PackagePath:" + package, "/English",
                "/LogPath:" + log
            };
        }

        /// <summary>
        /// Returns true for "Applicable : Yes" and false for "No". It throws on a DISM failure, on
        /// repeated keys, on a missing key, or on an identity that differs from the profile's.
        /// </summary>
        internal static bool ReadApplicabilityResult(OfflineOpenSSHProfile profile,
            bool serverPackage, ProcessResult result) {
            // Validated first, because PackageVersion is used below to build the expected
            // identity.
            ValidateProfile(profile);
            if (result == null || result.Code != 0)
                throw new IOException("Windows could not check the bundled OpenSSH package (DISM code " +
                    (result == null ? "unavailable" : result.Code.ToString(CultureInfo.InvariantCulture)) +
                    "). See setup-prerequisites.log and openssh-applicability.log. No package was installed.");
            string identity = null;
            string applicable = null;
            // Null output is read as empty, which leaves both values null and ends in the
            // unexpected-result exception.
            using (StringReader reader = new StringReader(result.Output ?? "")) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // Splits at the first colon only, so "Package Identity : a:b" gives key
                    // "Package Identity" and value "a:b". Lines without a colon are skipped.
                    int separator = line.IndexOf(':');
                    if (separator < 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    if (String.Equals(key, "Package Identity", StringComparison.OrdinalIgnoreCase)) {
                        if (identity != null) throw new IOException("Windows returned duplicate OpenSSH package identities.");
                        identity = value;
                    }
                    if (String.Equals(key, "Applicable", StringComparison.OrdinalIgnoreCase)) {
                        if (applicable != null) throw new IOException("Windows returned duplicate OpenSSH applicability results.");
                        applicable = value;
                    }
                }
            }
            // For the server package of profile version 10.0.22000.1, this gives
            // "OpenSSH-Server-Package~31bf3856ad364e35~amd64~~10.0.22000.1".
            string expectedIdentity = (serverPackage ? "OpenSSH-Server-Package" : "OpenSSH-Client-Package") +
                "~31bf3856ad364e35~amd64~~" + profile.PackageVersion;
            // Any applicability other than Yes or No, including a missing one, is treated as an
            // error rather than as not applicable.
            if (!String.Equals(identity, expectedIdentity, StringComparison.OrdinalIgnoreCase) ||
                (!String.Equals(applicable, "Yes", StringComparison.OrdinalIgnoreCase) &&
                 !String.Equals(applicable, "No", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Windows returned an incomplete or unexpected OpenSSH compatibility result. See setup-prerequisites.log and openssh-applicability.log. No package was installed.");
            return String.Equals(applicable, "Yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies both cabs into a new private staging folder and checks them against the profile
        /// digests. Ownership of the returned folder passes to the caller.
        /// </summary>
        private static PreparedSource StagePayload(OfflineOpenSSHProfile profile,
            string bundledSource) {
            // The constructor creates the staging folder. From here on, result owns it, and the
            // catch below deletes it on any failure.
            PreparedSource result = new PreparedSource();
            string staging = result.SourceDirectory;
            try {
                // The path chain and the folder's ACL are checked before anything is written into
                // it.
                RejectReparseChain(staging);
                ValidateStagingDirectorySecurity(Directory.GetAccessControl(staging,
                    AccessControlSections.Access | AccessControlSections.Owner));
                foreach (string name in new string[] { ServerCabName, ClientCabName }) {
                    string source = Path.Combine(bundledSource, name);
                    string destination = Path.Combine(staging, name);
                    RejectReparseChain(source);
                    RejectReparseChain(destination);
                    // CreateNew fails if a file already exists, so an existing file in staging is
                    // never overwritten or reused. FileShare.None blocks other writers during the
                    // copy.
                    using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        input.CopyTo(output);
                        // Flush(true) forces the copy to disk before it is reopened for hashing.
                        output.Flush(true);
                    }
                    WindowsSupport.ProtectFile(destination);
                }
                // The copies are hashed again, so the bytes DISM reads are the ones matching the
                // catalog, not only the bundled originals.
                ValidateCab(Path.Combine(staging, ServerCabName), profile.ServerCabSha256);
                ValidateCab(Path.Combine(staging, ClientCabName), profile.ClientCabSha256);
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a new, not yet existing folder under the data directory, named with 32 hex
        /// digits from a fresh GUID.
        /// </summary>
        private static string CreateStagingDirectory() {
            RejectReparseChain(WindowsSupport.DataDir);
            WindowsSupport.EnsureDataDir();
            string path = Path.Combine(WindowsSupport.DataDir,
                "openssh-prerequisites-" + Guid.NewGuid().ToString("N"));
            RejectReparseChain(path);
            // An existing file or folder at this path stops setup instead of being adopted.
            if (Directory.Exists(path) || File.Exists(path)) throw new IOException("The private OpenSSH staging location already exists. Setup stopped.");
            // Protection with no inherited rules leaves only the explicit entries for
            // Administrators and SYSTEM.
            Directory.CreateDirectory(path, WindowsSupport.PrivateSecurity(new DirectorySecurity(),
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit));
            return path;
        }

        /// <summary>
        /// Requires Administrators as owner, protected rules, and only explicit FullControl allow
        /// rules for Administrators or SYSTEM. Each rule must inherit to folders and files without
        /// propagation flags, and both principals must appear.
        /// </summary>
        internal static void ValidateStagingDirectorySecurity(DirectorySecurity security) {
            if (security == null || !security.AreAccessRulesProtected || !WindowsSupport.AdminSid.Equals(security.GetOwner(typeof(SecurityIdentifier)))) {
                throw new IOException("The private OpenSSH staging directory has an unexpected owner or inherited access.");
            }
            bool sawAdministrators = false;
            bool sawSystem = false;
            // Inherited rules are requested too, only so that any present causes a rejection.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow ||
                    rule.FileSystemRights != FileSystemRights.FullControl ||
                    rule.InheritanceFlags != (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) || rule.PropagationFlags != PropagationFlags.None ||
                    (!WindowsSupport.AdminSid.Equals(rule.IdentityReference) && !WindowsSupport.SystemSid.Equals(rule.IdentityReference))) {
                    throw new IOException("The private OpenSSH staging directory permits unexpected access.");
                }
                // Repeated rules for the same principal are accepted; only the presence of both
                // principals is required.
                sawAdministrators |= WindowsSupport.AdminSid.Equals(rule.IdentityReference);
                sawSystem |= WindowsSupport.SystemSid.Equals(rule.IdentityReference);
            }
            if (!sawAdministrators || !sawSystem)
                throw new IOException("The private OpenSSH staging directory is missing Administrators or SYSTEM access.");
        }

        /// <summary>
        /// Returns the full path of OfflineOpenSSH\&lt;Id&gt; beside the executable, after checking
        /// that the folder exists and both cabs match their digests.
        /// </summary>
        internal static string ValidatePayloadDirectory(OfflineOpenSSHProfile profile,
            string assemblyDirectory) {
            ValidateProfile(profile);
            if (String.IsNullOrWhiteSpace(assemblyDirectory) || !Path.IsPathRooted(assemblyDirectory))
                throw new IOException("The offline OpenSSH package location is invalid. Run the complete RiftConduit Setup again.");
            string root = Path.GetFullPath(Path.Combine(assemblyDirectory, "OfflineOpenSSH", profile.Id));
            RejectReparseChain(root);
            if (!Directory.Exists(root)) {
                throw new IOException("The offline OpenSSH package folder is missing for " + profile.Id + ". Run the complete RiftConduit Setup again.");
            }
            ValidateCab(Path.Combine(root, ServerCabName), profile.ServerCabSha256);
            ValidateCab(Path.Combine(root, ClientCabName), profile.ClientCabSha256);
            return root;
        }

        /// <summary>
        /// Passes the path and every ancestor to WindowsSupport.RejectReparse. For "C:\A\b.cab"
        /// that is "C:\A\b.cab", then "C:\A", then "C:\".
        /// </summary>
        private static void RejectReparseChain(string path) {
            string current = path;
            while (!String.IsNullOrEmpty(current)) {
                WindowsSupport.RejectReparse(current);
                string parent = Path.GetDirectoryName(current);
                // Path.GetDirectoryName of a root returns null, which the loop test catches. This
                // equality check stops the loop if a parent ever equals its child.
                if (String.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) return;
                current = parent;
            }
        }

        /// <summary>
        /// Throws if the file is missing, empty, or has a SHA-256 digest different from expected.
        /// </summary>
        private static void ValidateCab(string path, string expected) {
            RejectReparseChain(path);
            if (!File.Exists(path)) {
                throw new IOException("A required offline OpenSSH package is missing: " + Path.GetFileName(path) + ". Run the complete RiftConduit Setup again.");
            }
            string actual;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha256 = SHA256.Create()) {
                // An empty file is rejected before hashing, with its own message.
                if (input.Length == 0)
                    throw new IOException("An offline OpenSSH package is empty. Run the complete RiftConduit Setup again.");
                // BitConverter gives uppercase pairs joined by dashes, such as "AB-CD"; removing
                // the dashes gives "ABCD" for the case-insensitive compare.
                actual = BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "");
            }
            if (!String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("An offline OpenSSH package failed its SHA-256 integrity check: " + Path.GetFileName(path) + ". Run the complete RiftConduit Setup again.");
            }
        }

        /// <summary>
        /// Returns one DISM argument list per requested capability, client first and then server.
        /// When neither is requested it returns an empty array without checking the paths.
        /// </summary>
        internal static string[][] BuildDismArguments(string source, string log,
            bool installClient, bool installServer) {
            List<string[]> result = new List<string[]>();
            if (!installClient && !installServer) return result.ToArray();
            ValidateLocalDismPath(source);
            ValidateLocalDismPath(log);
            foreach (string capability in new string[] { ClientCapability, ServerCapability }) {
                if (capability == ClientCapability && !installClient) continue;
                if (capability == ServerCapability && !installServer) continue;
                // /LimitAccess keeps DISM from contacting Windows Update, so /Source is the only
                // package source. /NoRestart leaves any restart to the caller.
                result.Add(new string[] {
                    "/Online", "/Add-Capability", "/CapabilityName:" + capability,
                    "/Source:" + source, "/LimitAccess", "/NoRestart", "/English", "/LogPath:" + log
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Accepts only a drive-letter path such as "C:\Data\x.cab". UNC paths, relative paths,
        /// forward slashes and over-long paths fail.
        /// </summary>
        private static void ValidateLocalDismPath(string path) {
            if (String.IsNullOrWhiteSpace(path) || path.Length < 3 || path.Length > 32760 ||
                !((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) ||
                path[1] != ':' || path[2] != '\\')
                throw new IOException("Offline OpenSSH servicing requires an absolute local Windows path.");
            // The scan starts after the drive colon, so any later colon fails, along with control
            // characters, quotes and wildcard or redirection characters.
            for (int index = 2; index < path.Length; index++) {
                char c = path[index];
                if (c < ' ' || c == 0x7f || c == ':' || c == '"' || c == '/' || c == '*' || c == '?' || c == '<' || c == '>' || c == '|')
                    throw new IOException("The offline OpenSSH servicing path contains an unsafe character.");
            }
            // Components come after the "C:\" prefix. "C:\a\..\b", "C:\a\b." and "C:\a\b " all
            // fail.
            foreach (string component in path.Substring(3).Split('\\')) {
                if (component == "." || component == ".." || component.EndsWith(".", StringComparison.Ordinal) ||
                    component.EndsWith(" ", StringComparison.Ordinal))
                    throw new IOException("The offline OpenSSH servicing path contains an ambiguous component.");
            }
        }

        /// <summary>
        /// Checks only that sshd.exe and ssh-keygen.exe exist under the system OpenSSH folder.
        /// </summary>
        internal static void VerifyInstalled() {
            if (!File.Exists(WindowsSupport.SystemFile("OpenSSH\\sshd.exe")) ||
                !File.Exists(WindowsSupport.SystemFile("OpenSSH\\ssh-keygen.exe")))
                throw new IOException("Microsoft OpenSSH prerequisites are missing. Close RiftConduit and run the complete RiftConduit Setup again to install them before choosing Turn On.");
        }

        /// <summary>
        /// The field order and sizes must match the native SYSTEM_INFO; only Architecture is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemInformation {
            internal ushort Architecture; internal ushort Reserved; internal uint PageSize;
            internal IntPtr MinimumAddress; internal IntPtr MaximumAddress;
            internal UIntPtr ProcessorMask; internal uint ProcessorCount;
            internal uint ProcessorType; internal uint AllocationGranularity;
            internal ushort ProcessorLevel; internal ushort ProcessorRevision;
        }

        /// <summary>
        /// Must match the native RTL_OSVERSIONINFOEXW layout. Size, Major, Minor, Build and
        /// ProductType are the only fields read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct VersionInformation {
            internal uint Size; internal uint Major; internal uint Minor; internal uint Build;
            internal uint Platform;
            /// <summary>
            /// A fixed 128-character inline buffer, as in the native structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string ServicePack;
            internal ushort ServicePackMajor; internal ushort ServicePackMinor;
            internal ushort SuiteMask; internal byte ProductType; internal byte Reserved;
        }

        /// <summary>
        /// Owns one private staging folder from construction until Dispose.
        /// </summary>
        internal sealed class PreparedSource : IDisposable {
            internal readonly string SourceDirectory;
            private bool disposed;
            /// <summary>
            /// If creating the folder throws, no object exists, so there is nothing to dispose.
            /// </summary>
            internal PreparedSource() { SourceDirectory = OfflineOpenSSH.CreateStagingDirectory(); }
            /// <summary>
            /// Deletes only the two known cab names, then removes the folder non-recursively.
            /// Anything else left inside makes the delete fail, and the folder is kept. Dispose
            /// never throws.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                try {
                    RejectReparseChain(SourceDirectory);
                    if (Directory.Exists(SourceDirectory)) {
                        ValidateStagingDirectorySecurity(Directory.GetAccessControl(SourceDirectory, AccessControlSections.Access | AccessControlSections.Owner));
                        foreach (string name in new string[] { ServerCabName, ClientCabName }) {
                            string file = Path.Combine(SourceDirectory, name);
                            RejectReparseChain(file);
                            if (File.Exists(file)) File.Delete(file);
                        }
                        Directory.Delete(SourceDirectory, false);
                    }
                } catch (Exception ex) {
                    // A failure is written to the log and swallowed, and the staging folder is
                    // left in place. Even a logging failure is ignored.
                    try { WindowsSupport.Log("Private OpenSSH prerequisite staging retained at " + SourceDirectory + ": " + ex.Message); } catch { }
                }
                // Set even after a failure, so later Dispose calls do not retry.
                disposed = true;
            }
        }
    }

    internal static class OfflineOpenSSHCatalog
    {
        /// <summary>
        /// win11-26100 and server-26100 have identical digests and versions, so they use the same
        /// files. IsServer keeps their targets apart.
        /// </summary>
        internal static readonly OfflineOpenSSHProfile[] Profiles = new OfflineOpenSSHProfile[] {
            new OfflineOpenSSHProfile("win11-22000", new int[] { 22000 }, false,
                "51b2f0316c60b44b887685f0e3de1c51687d37134fdd5c87c11d16d0b8f2429c",
                "49643a9622df2d6ed0e65c3a85b4af18126003b90ee67de4284098a39f7245f3",
                "10.0.22000.1"),
            new OfflineOpenSSHProfile("win11-22621", new int[] { 22621, 22631 }, false,
                "fa6645d152be885a2027197b3295ad5c7b9244f3921a8d5d967fe5a2505dc28c",
                "3165c5bf8f40921b83d10ef2923d49e46ba4c7286dcfdb2a6abf22e85f498ffb",
                "10.0.22621.1"),
            new OfflineOpenSSHProfile("win11-26100", new int[] { 26100, 26200 }, false,
                "fc40c1573a6dacd58c57e2d85fb6fe9b75a7883b054cc541aa9929453cf7c5cc",
                "6d2259ebe546ff24c7a54fd40b8e14988b66dcc76968324c9839568d617e9256",
                "10.0.26100.1"),
            new OfflineOpenSSHProfile("server-20348", new int[] { 20348 }, true,
                "00db110df420dc4571954703ba8e5a9b00ff86e957026bd62c0a78ca901e769a",
                "c4dc3530ec501cbbb13e20af8c0bb31dc659091a21cb6246fd9d49d51138bf94",
                "10.0.20348.1"),
            new OfflineOpenSSHProfile("server-26100", new int[] { 26100 }, true,
                "fc40c1573a6dacd58c57e2d85fb6fe9b75a7883b054cc541aa9929453cf7c5cc",
                "6d2259ebe546ff24c7a54fd40b8e14988b66dcc76968324c9839568d617e9256",
                "10.0.26100.1")
        };
    }

    /// <summary>
    /// One bundled pair of OpenSSH packages and the Windows builds it was made for.
    /// </summary>
    internal sealed class OfflineOpenSSHProfile
    {
        internal readonly string Id;
        internal readonly int[] Builds;
        internal readonly bool IsServer;
        /// <summary>
        /// Hex SHA-256 of the cab, compared ignoring case with the hash of both the bundled file
        /// and the staged copy.
        /// </summary>
        internal readonly string ServerCabSha256;
        internal readonly string ClientCabSha256;
        /// <summary>
        /// Four-part version, used both to order fallback candidates and to build the DISM package
        /// identity.
        /// </summary>
        internal readonly string PackageVersion;

        internal OfflineOpenSSHProfile(string id, int[] builds, bool isServer, string serverCabSha256,
            string clientCabSha256, string packageVersion) {
            Id = id;
            Builds = builds;
            IsServer = isServer;
            ServerCabSha256 = serverCabSha256;
            ClientCabSha256 = clientCabSha256;
            PackageVersion = packageVersion;
        }
    }

    /// <summary>
    /// A restart marker that pairs the boot token at recording time with the install State that
    /// needs cleanup after Windows restarts.
    /// </summary>
    internal sealed class OpenSshRestart
    {
        /// <summary>
        /// 32 hex digits in GUID "N" form, taken from the volatile registry checkpoint.
        /// </summary>
        internal string BootToken;
        internal State Provenance;
        private static string MarkerPath {
            get { return Path.Combine(WindowsSupport.DataDir, "openssh-restart.bin"); }
        }

        /// <summary>
        /// Also acts as the validator: Decode and CompletePending call it to reject tokens that are
        /// not in GUID "N" form and any State other than phase 1, installing and not legacy.
        /// </summary>
        internal byte[] Encode() {
            Guid token;
            if (BootToken == null || BootToken.Length != 32 || !Guid.TryParseExact(BootToken, "N", out token) ||
                Provenance == null || Provenance.Phase != 1 || !Provenance.Installing || Provenance.Legacy)
                throw new IOException("Invalid OpenSSH restart recovery information.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII)) {
                // The layout is a 4-byte little-endian magic, then 32 ASCII token bytes, then the
                // State bytes up to the end.
                writer.Write(0x31524453u);
                writer.Write(Encoding.ASCII.GetBytes(BootToken));
                writer.Write(Provenance.Encode());
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The 36-byte minimum is the 4-byte magic plus the 32-byte token. The State part may use
        /// up to 4 MiB.
        /// </summary>
        internal static OpenSshRestart Decode(byte[] bytes) {
            if (bytes == null || bytes.Length < 36 || bytes.Length > 36 + 4 * 1024 * 1024)
                throw new IOException("Invalid OpenSSH restart record size.");
            using (MemoryStream input = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(input, Encoding.ASCII)) {
                if (reader.ReadUInt32() != 0x31524453u) throw new IOException("Unrecognized OpenSSH restart record.");
                OpenSshRestart result = new OpenSshRestart {
                    BootToken = Encoding.ASCII.GetString(reader.ReadBytes(32)),
                    Provenance = State.Decode(reader.ReadBytes(bytes.Length - 36))
                };
                // Called only to validate the decoded record; the bytes are discarded.
                result.Encode();
                return result;
            }
        }

        /// <summary>
        /// A volatile registry key does not survive a restart, so the token stays the same within
        /// one boot and changes after a reboot.
        /// </summary>
        private static string CurrentBootToken() {
            using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = view.CreateSubKey(Identity.BootRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile)) {
                if (key == null) throw new IOException("Could not open the OpenSSH restart checkpoint.");
                object existing = key.GetValue("Token");
                // The first call in a boot creates the token, and every later call in that boot
                // returns it.
                if (existing == null) {
                    string created = Guid.NewGuid().ToString("N");
                    key.SetValue("Token", created, RegistryValueKind.String);
                    key.Flush();
                    return created;
                }
                string token = existing as string;
                Guid parsed;
                if (token == null || token.Length != 32 || !Guid.TryParseExact(token, "N", out parsed))
                    throw new IOException("The OpenSSH restart checkpoint is invalid.");
                return token;
            }
        }

        /// <summary>
        /// Ties the State to the current boot by writing the marker with
        /// WindowsSupport.WriteAtomic.
        /// </summary>
        internal static void Record(State state) {
            OpenSshRestart record = new OpenSshRestart { BootToken = CurrentBootToken(), Provenance = state };
            WindowsSupport.WriteAtomic(MarkerPath, record.Encode());
        }

        /// <summary>
        /// Does nothing when no marker exists. Otherwise it throws RestartRequiredException until
        /// Windows has restarted, then runs cleanup and deletes the marker.
        /// </summary>
        internal static void FinishPending(Action<string> report) {
            WindowsSupport.RejectReparse(MarkerPath);
            if (!File.Exists(MarkerPath)) return;
            // The size is checked before the whole file is read into memory.
            if (new FileInfo(MarkerPath).Length > 36 + 4 * 1024 * 1024)
                throw new IOException("OpenSSH restart record is too large.");
            OpenSshRestart record = Decode(File.ReadAllBytes(MarkerPath));
            CompletePending(record, CurrentBootToken(), delegate(State state) {
                Installer.StopNewDefault(state);
                Firewall.RemoveInstallRules(state, message => WindowsSupport.Say(report, message));
            }, delegate {
                WindowsSupport.RejectReparse(MarkerPath);
                File.Delete(MarkerPath);
                WindowsSupport.Say(report, "Windows restart verified; OpenSSH installation defaults have been reconciled.");
            });
        }

        /// <summary>
        /// Cleanup runs before clear, so if cleanup throws, the marker stays and the next run tries
        /// again.
        /// </summary>
        internal static void CompletePending(OpenSshRestart record, string currentBootToken,
            Action<State> cleanup, Action clear)
        {
            record.Encode();
            Guid token;
            if (currentBootToken == null || currentBootToken.Length != 32 || !Guid.TryParseExact(currentBootToken, "N", out token))
                throw new IOException("Invalid current Windows boot checkpoint.");
            // A matching token means the boot is the same one in which the record was written, so
            // no restart has happened yet.
            if (String.Equals(record.BootToken, currentBootToken, StringComparison.OrdinalIgnoreCase))
                throw new RestartRequiredException("Windows still requires a restart to complete OpenSSH installation. Restart Windows, then press Turn On again.");
            cleanup(record.Provenance);
            clear();
        }
    }
}
