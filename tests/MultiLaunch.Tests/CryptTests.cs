/*
 * Checks Crypt without any network. A ciphertext must decrypt only with the right password, only
 * once per Crypt instance, and never after tampering. Each of these failures shows as an empty
 * string rather than an exception.
 */
using System;
using System.Linq;
using Xunit;

namespace MultiLaunch.Tests
{
    public class CryptTests
    {
        [Fact]
        public void DecryptGivesTextBackOnlyOnceAndOnlyUnaltered()
        {
            var cipherText = new Crypt().EncryptString("Programs", "password");

            var crypt = new Crypt();
            Assert.Equal("Programs", crypt.DecryptString(cipherText, "password"));
            // The same instance refuses a replay of the same ciphertext. The checks that follow
            // use fresh instances so that this rule cannot hide their own outcome.
            Assert.Equal(string.Empty, crypt.DecryptString(cipherText, "password"));

            Assert.Equal(string.Empty, new Crypt().DecryptString(cipherText, "other"));

            // one bit of the IV: without the HMAC check, the text would come back with one letter changed
            var bytes = Convert.FromBase64String(cipherText);
            bytes[16] ^= 1;
            Assert.Equal(string.Empty, new Crypt().DecryptString(Convert.ToBase64String(bytes), "password"));
        }

        [Fact]
        public void GeneratePasswordGivesDistinctShortPasswords()
        {
            var crypt = new Crypt();
            // Twenty passwords from one instance must all differ, each be 6 to 10 characters long,
            // and use only the characters listed below.
            var passwords = Enumerable.Range(0, 20).Select(i => crypt.GeneratePassword()).ToList();

            Assert.Equal(passwords.Count, passwords.Distinct().Count());
            Assert.All(passwords, password =>
            {
                Assert.InRange(password.Length, 6, 10);
                Assert.All(password, character => Assert.Contains(character, "0123456789abcdefgh+jk-mn=pqrstuvwxyz"));
            });
        }
    }
}
