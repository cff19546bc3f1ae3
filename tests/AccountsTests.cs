/*
 * Checks the account helpers. CreateAdmin must refuse a name containing a space, and a password of
 * 11 or 128 characters, with an ArgumentException whose message names the bad field.
 * GeneratePassword must give different passwords of 12 to 127 characters that mix upper case,
 * lower case, digits and symbols.
 */
using System;
using System.Linq;
using Xunit;

namespace RiftConduit.Tests
{
    public class AccountsTests
    {
        [Fact]
        public void CreateAdminRefusesABadNameOrPasswordBeforeAnyWindowsCall()
        {
            Assert.Contains("account name", Assert.Throws<ArgumentException>(() => Accounts.CreateAdmin("bad name", "long-enough-password", null)).Message);
            // Lengths 11 and 128 sit just outside the 12 to 127 range the generator test checks,
            // so both edges of the password length rule are tested.
            Assert.Contains("password", Assert.Throws<ArgumentException>(() => Accounts.CreateAdmin("SftpAdmin", new string('x', 11), null)).Message);
            Assert.Contains("password", Assert.Throws<ArgumentException>(() => Accounts.CreateAdmin("SftpAdmin", new string('x', 128), null)).Message);
        }

        [Fact]
        public void GeneratedPasswordsMeetTheComplexityRule()
        {
            // Twenty draws make a generator that only sometimes misses a character class likely to
            // fail here. The final inequality catches a generator that returns the same result
            // each time.
            for (int i = 0; i < 20; i++)
            {
                string password = Accounts.GeneratePassword();
                Assert.InRange(password.Length, 12, 127);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            }
            Assert.NotEqual(Accounts.GeneratePassword(), Accounts.GeneratePassword());
        }
    }
}
