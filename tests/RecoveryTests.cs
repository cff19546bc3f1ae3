/*
 * Checks the install journal and the pending OpenSSH restart record. State must round-trip its
 * phase, flags, address and firewall names through Encode and Decode, decode an older header as
 * legacy, and reject corrupt bytes with IOException. OpenSshRestart must round-trip a boot token
 * and its provenance state, and finish a pending restart only once the boot token has changed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RiftConduit.Tests
{
    public class RecoveryTests
    {
        private static State Installing()
        {
            // Phase 1 with Installing set is a state the restart record accepts; the accented name
            // checks that non-ASCII text survives encoding.
            return new State { Phase = 1, Installing = true, HadDefaultService = true, Tailscale = false, Primary = "203.0.113.25", FirewallNames = { "OpenSSH SSH Server (sshd)", "Règle" } };
        }

        [Fact]
        public void TheJournalRoundTripsAndTheOlderHeaderDecodesAsLegacy()
        {
            byte[] bytes = Installing().Encode();
            State decoded = State.Decode(bytes);
            Assert.Equal(1u, decoded.Phase);
            Assert.True(decoded.Installing && decoded.HadDefaultService && !decoded.Tailscale && !decoded.Legacy);
            Assert.Equal("203.0.113.25", decoded.Primary);
            Assert.Equal(new[] { "OpenSSH SSH Server (sshd)", "Règle" }, decoded.FirewallNames);

            // Overwriting the first four bytes with the older header still decodes, with Legacy
            // set.
            bytes[0] = 0x41; bytes[1] = 0x43; bytes[2] = 0x4E; bytes[3] = 0x31;
            Assert.True(State.Decode(bytes).Legacy);
        }

        [Fact]
        public void ACorruptJournalIsRefused()
        {
            byte[] good = Installing().Encode();
            Func<int, byte, byte[]> with = (index, value) => { byte[] copy = (byte[])good.Clone(); copy[index] = value; return copy; };
            Assert.Throws<IOException>(() => State.Decode(with(4, 4)));      // phase above 3
            Assert.Throws<IOException>(() => State.Decode(with(8, 2)));      // flag above 1
            // One extra trailing byte is refused, so the data must end exactly after the last
            // field.
            Assert.Throws<IOException>(() => State.Decode(good.Concat(new byte[] { 0 }).ToArray()));
            Assert.Throws<IOException>(() => State.Decode(with(20, 200)));   // string longer than the data
            // Zeroing the first header byte makes the header unrecognised.
            Assert.Throws<IOException>(() => State.Decode(with(0, 0)));
        }

        private static OpenSshRestart Record(string token)
        {
            return new OpenSshRestart { BootToken = token, Provenance = Installing() };
        }

        [Fact]
        public void TheRestartRecordRoundTripsAndRefusesAnInvalidToken()
        {
            string token = Guid.NewGuid().ToString("N");
            OpenSshRestart decoded = OpenSshRestart.Decode(Record(token).Encode());
            Assert.Equal(token, decoded.BootToken);
            Assert.Equal("203.0.113.25", decoded.Provenance.Primary);
            // A boot token in the dashed D format fails at Encode, while the 32-digit N format
            // passes; a provenance with phase 0 also fails at Encode.
            Assert.Throws<IOException>(() => Record(Guid.NewGuid().ToString("D")).Encode());
            OpenSshRestart finished = Record(token);
            finished.Provenance.Phase = 0;
            Assert.Throws<IOException>(() => finished.Encode());
        }

        [Fact]
        public void PendingRestartIsReconciledOnlyAfterAnotherBoot()
        {
            string boot = Guid.NewGuid().ToString("N");
            OpenSshRestart record = Record(boot);
            int cleaned = 0, cleared = 0;
            // The same boot token, even in upper case, throws RestartRequiredException and calls
            // neither callback.
            Assert.Throws<RestartRequiredException>(() => OpenSshRestart.CompletePending(record, boot.ToUpperInvariant(), state => cleaned++, () => cleared++));
            Assert.Equal(0, cleaned + cleared);

            State seen = null;
            // A different token runs cleanup with the recorded provenance first and only then
            // clears the record, as the check inside the cleanup callback confirms.
            OpenSshRestart.CompletePending(record, Guid.NewGuid().ToString("N"), state => { seen = state; Assert.Equal(0, cleared); }, () => cleared++);
            Assert.Same(record.Provenance, seen);
            Assert.Equal(1, cleared);
        }
    }
}
