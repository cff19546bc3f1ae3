/*
 * Creates and inspects local Windows groups and accounts for SFTP access through netapi32 calls.
 * EnsureGroup makes the SFTP group and accepts one that already exists. CreateAdmin validates the
 * name and password, checks that the name is free, ensures the group and creates the user. It then
 * adds the user to the localized Administrators group and the SFTP group, and writes the
 * credentials and login instructions to the Desktop. ExistingAdministrators compares the SIDs of
 * both groups' local members from LocalUsers. GeneratePassword draws characters with RandomIndex,
 * which gives unbiased indexes from a cryptographic generator. Nonzero netapi32 results other than
 * the accepted codes become exceptions from Native.Failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace RiftConduit
{
    /// <summary>
    /// The local SFTP group that sshd's AllowGroups admits, and the administrative account that
    /// the windows create, through netapi32.
    /// </summary>
    internal static class Accounts
    {
        /// <summary>
        /// These are the netapi32 result codes handled specially here. The two "exists" codes let
        /// EnsureGroup succeed, the two "no such group" codes make LocalUsers return null, and
        /// UserNotFound tells CreateAdmin that the name is free.
        /// </summary>
        private const int ErrorAliasExists = 1379, ErrorNoSuchAlias = 1376, GroupExists = 2223, GroupNotFound = 2220, UserNotFound = 2221;
        /// <summary>
        /// GeneratePassword draws from these four sets. Each must stay non-empty, because
        /// RandomIndex uses a set's length as its divisor.
        /// </summary>
        private const string Uppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ", Lowercase = "abcdefghijkmnopqrstuvwxyz", Digits = "23456789", Symbols = "!#$%*+-=?@_";

        /// <summary>
        /// Level 1 local group record passed to NetLocalGroupAdd. The field order must match the
        /// native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LocalGroupInfo1 { internal string Name; internal string Comment; }

        /// <summary>
        /// Level 1 user record passed to NetUserAdd. The native call reads the fields in this
        /// order, so none may be moved.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo1
        {
            internal string Name; internal string Password; internal uint PasswordAge; internal uint Privilege;
            internal string HomeDirectory; internal string Comment; internal uint Flags; internal string ScriptPath;
        }

        /// <summary>
        /// Level 2 member record returned by NetLocalGroupGetMembers. The SID pointer points into
        /// the native buffer, so LocalUsers copies it into a SecurityIdentifier before the buffer
        /// is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MemberInfo2 { internal IntPtr Sid; internal int SidUsage; internal string DomainAndName; }

        /// <summary>
        /// Level 3 member record, which names the member as DOMAIN\name; AddMember builds that from
        /// the machine name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MemberInfo3 { internal string DomainAndName; }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAdd(string server, int level, ref LocalGroupInfo1 info, out int errorField);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserAdd(string server, int level, ref UserInfo1 info, out int errorField);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetInfo(string server, string name, int level, out IntPtr buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAddMembers(string server, string group, int level, ref MemberInfo3 member, int count);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(string server, string group, int level, out IntPtr buffer, int maximumLength, out int read, out int total, IntPtr resume);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The localized name of BUILTIN\Administrators, found by its SID.
        /// </summary>
        private static string AdministratorsGroup()
        {
            // Translating the well-known SID gives the group's name in the system's language, so
            // this works where the group is not called Administrators.
            string account = ((NTAccount)WindowsSupport.AdminSid.Translate(typeof(NTAccount))).Value;
            // Strips the BUILTIN\ part. With no backslash, IndexOf gives -1, the start becomes 0
            // and the whole name is kept.
            return account.Substring(account.IndexOf('\\') + 1);
        }

        internal static void EnsureGroup()
        {
            LocalGroupInfo1 group = new LocalGroupInfo1 { Name = Identity.GroupName, Comment = Core.GroupComment };
            int field, error = NetLocalGroupAdd(null, 1, ref group, out field);
            // An existing group counts as success, so CreateAdmin can call this before every
            // account it creates.
            if (error != 0 && error != ErrorAliasExists && error != GroupExists)
                throw Native.Failure(error, "Create the local group " + Identity.GroupName);
        }

        /// <summary>
        /// The local user accounts in the group, by SID; null when the group does not exist.
        /// </summary>
        private static Dictionary<SecurityIdentifier, string> LocalUsers(string group)
        {
            IntPtr buffer;
            int read, total;
            // A maximum length of -1 lets the call allocate one buffer holding every member. The
            // caller frees that buffer with NetApiBufferFree.
            int error = NetLocalGroupGetMembers(null, group, 2, out buffer, -1, out read, out total, IntPtr.Zero);
            // A missing group is not an error here; callers tell it apart from an empty group by
            // the null.
            if (error == ErrorNoSuchAlias || error == GroupNotFound) return null;
            try
            {
                // The error check sits inside try, so a buffer handed back together with an error
                // is still freed.
                if (error != 0) throw Native.Failure(error, "Read the members of " + group);
                // Keyed by SID, so membership in two groups is compared by identity rather than by
                // name text.
                var users = new Dictionary<SecurityIdentifier, string>();
                // Local members are listed as MACHINE\name. The prefix both filters out other
                // domains and is cut off the stored name.
                string prefix = Environment.MachineName + "\\";
                for (int i = 0; i < read; i++)
                {
                    // Entries sit at a fixed stride in the native array, so the index times the
                    // struct size gives each one's address.
                    MemberInfo2 member = (MemberInfo2)Marshal.PtrToStructure(buffer + i * Marshal.SizeOf(typeof(MemberInfo2)), typeof(MemberInfo2));
                    // SidTypeUser is 1; domain accounts and nested groups are not local accounts.
                    if (member.SidUsage == 1 && member.DomainAndName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        users[new SecurityIdentifier(member.Sid)] = member.DomainAndName.Substring(prefix.Length);
                }
                return users;
            }
            finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
        }

        /// <summary>
        /// Local accounts that are members of both the SFTP group and Administrators.
        /// </summary>
        internal static List<string> ExistingAdministrators()
        {
            // With no SFTP group there can be no such accounts, so Administrators is not read at
            // all.
            Dictionary<SecurityIdentifier, string> sftp = LocalUsers(Identity.GroupName);
            if (sftp == null) return new List<string>();
            // A missing Administrators group reads as empty, which gives an empty result rather
            // than an exception.
            Dictionary<SecurityIdentifier, string> administrators = LocalUsers(AdministratorsGroup()) ?? new Dictionary<SecurityIdentifier, string>();
            // Names are sorted case-insensitively; for example, "Zed" and "admin1" come out as
            // "admin1", "Zed".
            return sftp.Where(user => administrators.ContainsKey(user.Key)).Select(user => user.Value).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns an index from 0 to count-1; count must be positive.
        /// </summary>
        private static int RandomIndex(RandomNumberGenerator random, int count)
        {
            // Values from the incomplete last block are drawn again, so every index is equally
            // likely.
            byte[] bytes = new byte[4];
            // Example for count 10: uint.MaxValue % 10 is 5, so limit is 4294967290. Only the 6
            // values from 4294967290 to 4294967295 are redrawn, and the 4294967290 accepted values
            // divide evenly by 10.
            uint limit = uint.MaxValue - uint.MaxValue % (uint)count, value;
            do { random.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= limit);
            return (int)(value % (uint)count);
        }

        /// <summary>
        /// 20 characters with at least one upper case letter, lower case letter, digit and symbol,
        /// so Windows' complexity rule accepts it. Look-alike characters are left out.
        /// </summary>
        internal static string GeneratePassword()
        {
            string all = Uppercase + Lowercase + Digits + Symbols;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // One character is taken from each set first, which guarantees all four classes;
                // the other 16 come from the combined set.
                List<char> characters = new[] { Uppercase, Lowercase, Digits, Symbols }.Select(set => set[RandomIndex(random, set.Length)]).ToList();
                while (characters.Count < 20) characters.Add(all[RandomIndex(random, all.Length)]);
                // A Fisher-Yates shuffle with unbiased indexes, so the four guaranteed characters
                // do not sit at fixed positions.
                for (int i = characters.Count - 1; i > 0; i--)
                {
                    int j = RandomIndex(random, i + 1);
                    char swap = characters[i]; characters[i] = characters[j]; characters[j] = swap;
                }
                return new string(characters.ToArray());
            }
        }

        internal static string InstructionsPath(string detailsPath)
        {
            // For Desktop\RiftConduit SFTP connection - admin1.txt, this gives Desktop\RiftConduit
            // SFTP connection - admin1 - login instructions.txt in the same folder.
            return Path.Combine(Path.GetDirectoryName(detailsPath), Path.GetFileNameWithoutExtension(detailsPath) + " - login instructions.txt");
        }

        private static void AddMember(string group, string name)
        {
            // Level 3 takes a qualified name, so the machine-name prefix selects the local account
            // rather than a domain account with the same name.
            MemberInfo3 member = new MemberInfo3 { DomainAndName = Environment.MachineName + "\\" + name };
            int error = NetLocalGroupAddMembers(null, group, 3, ref member, 1);
            if (error != 0) throw Native.Failure(error, "Add " + name + " to " + group);
        }

        /// <summary>
        /// Creates the local administrator in the SFTP group and writes the connection details and
        /// login instructions to the Desktop. Returns the details file's path.
        /// </summary>
        internal static string CreateAdmin(string name, string password, Action<string> report)
        {
            if (!Core.ValidUsername(name))
                throw new ArgumentException("Use an account name of 1 to 20 letters, digits, underscores or hyphens.");
            // Null and lengths outside 12 to 127 are refused before anything on the system is
            // changed.
            if (password == null || password.Length < 12 || password.Length > 127)
                throw new ArgumentException("Use a password of 12 to 127 characters, or press Generate password.");
            IntPtr existing;
            // Level 0 is used only to ask whether the name exists. Any buffer is freed before the
            // result is examined, whether or not the call succeeded.
            int error = NetUserGetInfo(null, name, 0, out existing);
            if (existing != IntPtr.Zero) NetApiBufferFree(existing);
            // Success means the name is taken. Only UserNotFound lets creation go on; any other
            // code is raised.
            if (error == 0) throw new InvalidOperationException("An account named " + name + " already exists. Choose another name.");
            if (error != UserNotFound) throw Native.Failure(error, "Check the account name " + name);
            // The group is ensured before the account is made, so the later AddMember call has a
            // group to join.
            EnsureGroup();
            WindowsSupport.Say(report, "Creating the local account " + name + "...");
            // UF_SCRIPT | UF_NORMAL_ACCOUNT | UF_DONT_EXPIRE_PASSWD; USER_PRIV_USER is 1.
            UserInfo1 user = new UserInfo1 { Name = name, Password = password, Privilege = 1, Comment = "SFTP administrator created by CynoVan RiftConduit", Flags = 0x0001 | 0x0200 | 0x10000 };
            int field;
            error = NetUserAdd(null, 1, ref user, out field);
            if (error != 0) throw Native.Failure(error, "Create the account " + name);
            // Administrators is joined before the SFTP group. Each call throws on failure, so a
            // returned path means both memberships were added.
            AddMember(AdministratorsGroup(), name);
            WindowsSupport.Say(report, "Added " + name + " to Administrators.");
            AddMember(Identity.GroupName, name);
            WindowsSupport.Say(report, "Added " + name + " to the SFTP group " + Identity.GroupName + ".");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The account name is part of the file name, so details for different administrators
            // do not overwrite each other.
            string details = Path.Combine(desktop, "RiftConduit SFTP connection - " + name + ".txt");
            // The Desktop's own permissions are kept, so the user can open the files without
            // elevation.
            WindowsSupport.RejectReparse(details);
            // The password is written in plain text next to the computer name, the fixed port and
            // the account name, in UTF-8.
            File.WriteAllText(details, "CynoVan RiftConduit 2.1.0 - SFTP connection details\r\n\r\nComputer: " + Environment.MachineName +
                "\r\nPort: 22\r\nProtocol: SFTP\r\nAccount: " + name + "\r\nPassword: " + password + "\r\n\r\nKeep this file private; it contains the password in plain text.\r\n", Encoding.UTF8);
            WindowsSupport.RejectReparse(InstructionsPath(details));
            // The instructions path is derived from the details path, so both files sit side by
            // side. Each path goes through RejectReparse just before it is written.
            File.WriteAllText(InstructionsPath(details), ConnectionHelp.PlainText() + "\r\n", Encoding.UTF8);
            WindowsSupport.Say(report, "Connection details saved to " + details);
            return details;
        }
    }
}
