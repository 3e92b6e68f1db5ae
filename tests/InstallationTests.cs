/*
 * Tests for installing and checking licence keys, plus DB initialisation from a card
 * configuration. Each test writes or validates a key through SecurityKey and checks that KeyCheck
 * reports a demo. xUnit calls Dispose after each test, which deletes pidsysadminfile.dat from the
 * system directory so the next test starts without a key file.
 */
using System;
using System.IO;
using quateNia.Database;
using quateNia.Key;
using SecurityKeyCheck;
using Xunit;

namespace BackEnd.Tests
{
    public class InstallationTests : IDisposable
    {
        readonly SecurityKey m_key = new SecurityKey();

        public void Dispose()
        {
            File.Delete(Environment.SystemDirectory + "\\pidsysadminfile.dat");
        }

        /// <summary>
        /// Writes the code, validates it back and expects the same code, demo true and the given
        /// key type.
        /// </summary>
        void AssertInstalled(string code, int expectedKeyType)
        {
            Assert.True(m_key.WriteInstallationKey(code));
            string codeBack = "";
            bool demo = false;
            int keyType = 0;
            Assert.True(m_key.ValidateInstallationKey(ref codeBack, ref demo, ref keyType));
            Assert.True(demo);
            Assert.Equal(expectedKeyType, keyType);
            Assert.Equal(code, codeBack);
            Assert.True(new KeyCheck().IsDemoKey());
        }

        [Fact]
        public void DemoKeyIsInstalledAndChecked()
        {
            // Key type 8 with no expiry set still installs as a demo.
            AssertInstalled(m_key.CreateKey(8, false, DateTime.Now), 8);
        }

        [Fact]
        public void ExpiredKeyIsInstalledAsDemo()
        {
            // A key that expired yesterday keeps key type 1 but is reported as a demo.
            AssertInstalled(m_key.CreateKey(1, true, DateTime.Today.AddDays(-1)), 1);
        }

        [Fact]
        public void NoKeyFileIsDemo()
        {
            // The code starts as "x" to show that validation overwrites it with "" when there is
            // no key file.
            string code = "x";
            bool demo = false;
            int keyType = 0;
            Assert.False(m_key.ValidateInstallationKey(ref code, ref demo, ref keyType));
            Assert.True(demo);
            Assert.Equal("", code);
            Assert.True(new KeyCheck().IsDemoKey());
        }
    }

    public class InitialiseTests
    {
        [Fact]
        public void InitialisesFromTheCardConfiguration()
        {
            string path = Fixtures.CardConfig(
                new[] { "SOURCEDBQ", Fixtures.Dsn, "KEYTABLENAME", "CARDS", "TABLEKEY", "ID" },
                new[] { "CARDS", "ID", "CARDS", "NAME" });
            Assert.True(new DB(path, false).Initialise("", "", 0));
            File.Delete(path);
        }

        [Fact]
        public void MissingCardConfigurationShowsAnErrorAndFails()
        {
            bool initialised = true;
            // A missing file shows one box captioned "Database error", which CloseBoxes closes,
            // and Initialise returns false.
            Assert.Equal(new[] { "Database error" }, Fixtures.CloseBoxes(() =>
                initialised = new DB(Path.Combine(Path.GetTempPath(), "missing.db"), false).Initialise("", "", 0)));
            Assert.False(initialised);
        }
    }
}
