/*
 * Tests for Cryptography on strings, Encryption on byte buffers, and SecurityKey codes, types and
 * registry storage. The assembly attribute runs every test class in this assembly one at a time.
 * The classes share the CARDS table, the key file and the registry value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using quateNia.Key;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    public class CryptographyTests
    {
        /// <summary>
        /// A 32-character key. The tests show that a key as short as "short" is rejected.
        /// </summary>
        const string OtherKey = "0123456789abcdef0123456789ABCDEF";

        [Fact]
        public void TokenRoundTripsWithDefaultAndGivenKey()
        {
            // Without a key argument the default key is used, and encrypting with OtherKey gives a
            // different token. Non-ASCII text round-trips unchanged.
            Assert.Equal("card 42", Cryptography.Decrypt(Cryptography.Encrypt("card 42")));
            string encrypted = Cryptography.Encrypt("card 42", OtherKey);
            Assert.NotEqual(Cryptography.Encrypt("card 42"), encrypted);
            Assert.Equal("card 42", Cryptography.Decrypt(encrypted, OtherKey));
            Assert.Equal("Zoë Müller", Cryptography.Decrypt(Cryptography.Encrypt("Zoë Müller")));
        }

        [Fact]
        public void TokenErrors()
        {
            // Empty input and a short key throw ArgumentException, even before "abcd" is
            // decrypted. Bad Base64 or the wrong key throws CryptographicException.
            Assert.Throws<ArgumentException>(() => Cryptography.Encrypt(""));
            Assert.Throws<ArgumentException>(() => Cryptography.Decrypt(""));
            Assert.Throws<ArgumentException>(() => Cryptography.Encrypt("card 42", "short"));
            Assert.Throws<ArgumentException>(() => Cryptography.Decrypt("abcd", "short"));
            Assert.Throws<CryptographicException>(() => Cryptography.Decrypt("not base64!"));
            Assert.Throws<CryptographicException>(() => Cryptography.Decrypt(Cryptography.Encrypt("card 42"), OtherKey));
        }

        [Fact]
        public void BufferRoundTripsWithDefaultAndGivenKey()
        {
            byte[] buffer = Encoding.ASCII.GetBytes("photo bytes");
            Assert.Equal(buffer, Encryption.Decrypt(Encryption.Encrypt(buffer)));
            Assert.Equal(buffer, Encryption.Decrypt(Encryption.Encrypt(buffer, OtherKey), OtherKey));
            Assert.Throws<CryptographicException>(() => Encryption.Decrypt(Encryption.Encrypt(buffer), OtherKey));
        }
    }

    public class SecurityKeyTests
    {
        readonly SecurityKey m_key = new SecurityKey();

        [Fact]
        public void CreatedKeyValidatesWithItsOptions()
        {
            string code = m_key.CreateKey(8, false, DateTime.Now);
            // The code is four groups of eight upper-case hex digits joined by hyphens, 35
            // characters in all.
            Assert.Matches(new Regex("^[0-9A-F]{8}(-[0-9A-F]{8}){3}$"), code);
            uint options = 0;
            bool expirySet = true;
            DateTime expiry = DateTime.MinValue;
            // The lower-case form validates too. It gives back options 8 and no expiry, and
            // ValidateInstallKey returns 0.
            Assert.True(m_key.ValidateKey(code.ToLower(), ref options, ref expirySet, ref expiry));
            Assert.Equal(8u, options);
            Assert.False(expirySet);
            Assert.Equal(0, m_key.ValidateInstallKey(code, ref options));
        }

        [Fact]
        public void ExpiredKeyGivesItsDateAndTwo()
        {
            string code = m_key.CreateKey(1, true, new DateTime(2021, 11, 30));
            uint options = 0;
            bool expirySet = false;
            DateTime expiry = DateTime.MinValue;
            Assert.True(m_key.ValidateKey(code, ref options, ref expirySet, ref expiry));
            Assert.True(expirySet);
            Assert.Equal(new DateTime(2021, 11, 30), expiry);
            // The expired key returns 2 from ValidateInstallKey and still sets options to 1.
            Assert.Equal(2, m_key.ValidateInstallKey(code, ref options));
            Assert.Equal(1u, options);
        }

        [Fact]
        public void InvalidKeysGiveOne()
        {
            string code = m_key.CreateKey(8, false, DateTime.Now);
            uint options = 0;
            // Dropping the last character (35 to 34) or changing the first digit both return 1.
            Assert.Equal(1, m_key.ValidateInstallKey(code.Substring(0, 34), ref options));
            string tampered = (code[0] == '0' ? "1" : "0") + code.Substring(1);
            Assert.Equal(1, m_key.ValidateInstallKey(tampered, ref options));
        }

        [Fact]
        public void KeyTypesAreNamedAndDecoded()
        {
            // The names expected for values 9, 1, 6 and 4, with "(unknown)" for 16.
            Assert.Equal("Demo", m_key.KeyType(9));
            Assert.Equal("Pro", m_key.KeyType(1));
            Assert.Equal("Workstation", m_key.KeyType(6));
            Assert.Equal("Lite", m_key.KeyType(4));
            Assert.Equal("(unknown)", m_key.KeyType(16));
            int keyType = 0;
            bool demo = false;
            // GetKeyType maps 9 to type 8 with demo set, 3 to 1 with demo clear, 6 to 2 and 4 to
            // 4.
            m_key.GetKeyType(9, ref keyType, ref demo);
            Assert.Equal(8, keyType);
            Assert.True(demo);
            m_key.GetKeyType(3, ref keyType, ref demo);
            Assert.Equal(1, keyType);
            Assert.False(demo);
            m_key.GetKeyType(6, ref keyType, ref demo);
            Assert.Equal(2, keyType);
            m_key.GetKeyType(4, ref keyType, ref demo);
            Assert.Equal(4, keyType);
        }

        [Fact]
        public void CheckedKeyIsRecordedInTheRegistry()
        {
            const string registryKey = "SOFTWARE\\BackEndTests";
            string code = m_key.CreateKey(8, false, DateTime.Now);
            // A valid code is stored under "Installation Key" in this HKLM subkey, and an invalid
            // one resets the value to "".
            Assert.True(m_key.ValidateKey(code, registryKey));
            Assert.Equal(code, Registry.LocalMachine.OpenSubKey(registryKey).GetValue("Installation Key"));
            Assert.False(m_key.ValidateKey("0000-1111", registryKey));
            Assert.Equal("", Registry.LocalMachine.OpenSubKey(registryKey).GetValue("Installation Key"));
        }
    }
}
