/*
 * Drives the service's Command against settings saved with Agent.Use, which every test but the
 * last calls first to replace what an earlier test left in the shared settings file and manager.
 * The tests check the enabled state, the redirector file, the password token checks and where
 * saved settings end up.
 */
using System;
using System.IO;
using System.Threading;
using RENBEVIA.Shared;
using RENBEVIAService;
using Xunit;

namespace RENBEVIA.Tests
{
    public class CommandTests
    {
        private readonly Command command = new Command();

        [Fact]
        public void StartServiceEnables()
        {
            Agent.Use(SettingsTests.Text);
            // Stopping first with the empty password these settings hold makes sure the start
            // below is what enables the service.
            command.StopService("");

            command.StartService();

            Assert.True(command.IsEnabled());
            // The redirector file begins with the enabled flag on its own line.
            Assert.StartsWith("enabled=1\n", Agent.Redirector());
        }

        [Fact]
        public void StopServiceChecksTokenAndPolicy()
        {
            Agent.Use(SettingsTests.Text, "secret");
            command.StartService();

            Assert.Throws<UnauthorizedAccessException>(() => command.StopService("wrong"));
            Assert.True(command.IsEnabled());

            // ADS=0 makes even the correct password fail with the message Policy, and the service
            // stays enabled.
            Agent.Use(SettingsTests.Text + "\r\nADS=0", "secret");
            Assert.Equal("Policy", Assert.Throws<UnauthorizedAccessException>(() => command.StopService("secret")).Message);
            Assert.True(command.IsEnabled());

            Agent.Use(SettingsTests.Text, "secret");
            command.StopService("secret");
            Assert.False(command.IsEnabled());
        }

        [Fact]
        public void TempDisableServiceDisablesUntilItsTimerSavesAgain()
        {
            Agent.Use(SettingsTests.Text + "\r\nATDS=0");
            command.StartService();
            Assert.Throws<UnauthorizedAccessException>(() => command.TempDisableService());
            Assert.True(command.IsEnabled());

            Agent.Use(SettingsTests.Text + "\r\nTDSTimeout=300");
            command.TempDisableService();
            Assert.False(command.IsEnabled());
            // The file is deleted so that its reappearance within the 1.5 s sleep shows the
            // temp-disable timer saved the settings again.
            File.Delete(RENBEVIAUtils.SettingsFile);

            Thread.Sleep(1500);
            Assert.True(File.Exists(RENBEVIAUtils.SettingsFile));
        }

        [Fact]
        public void SetSettingsChecksTokenAndSaves()
        {
            Agent.Use(SettingsTests.Text, "secret");
            // SetSettings takes the new settings encrypted; they carry another host, another
            // bypass address and a new password.
            string changed = Crypt.EncryptValue(SettingsTests.Text.Replace("a.example", "c.example").Replace("192.168.5.7", "192.168.5.8") + "\r\nPassword=other");

            Assert.Throws<UnauthorizedAccessException>(() => command.SetSettings(changed, "wrong"));
            // A wrong token leaves the current settings untouched.
            Assert.Equal("a.example", SettingsManager.GetInstance().GetSettings().ServiceURL);

            command.SetSettings(changed, "secret");

            Assert.Contains("ServiceURL=c.example\r\n", new Settings(File.ReadAllText(RENBEVIAUtils.SettingsFile)).GetSettingsString());
            ModifyRegistry registry = new ModifyRegistry();
            // The change reaches the settings file, the registry's cfg_auth value, the
            // redirector's bypass list and the token check.
            Assert.Equal("other", registry.Read("cfg_auth"));
            Assert.Contains("\n192.168.5.8\n", Agent.Redirector());
            Assert.True(command.IsTokenValid("other"));
        }

        [Fact]
        public void GetSettingsReturnsTheEncryptedSettings()
        {
            Agent.Use(SettingsTests.Text);
            string settings;

            command.GetSettings(out settings);

            // The returned text is encrypted, so no key name shows until Crypt.DecryptValue.
            Assert.DoesNotContain("SettingsVersion", settings);
            Assert.Contains("ServiceURL=a.example\r\n", Crypt.DecryptValue(settings));

            // A settings file that cannot be read at first use is read again on the next call.
            SettingsManager manager = new SettingsManager();
            File.Move(RENBEVIAUtils.SettingsFile, RENBEVIAUtils.SettingsFile + ".moved");
            try
            {
                // With the file moved away, the fresh manager's first read throws; finally puts
                // the file back even if this assertion fails.
                Assert.ThrowsAny<Exception>(() => manager.GetSettingsAsString(true));
            }
            finally
            {
                File.Move(RENBEVIAUtils.SettingsFile + ".moved", RENBEVIAUtils.SettingsFile);
            }
            Assert.Contains("ServiceURL=a.example\r\n", Crypt.DecryptValue(manager.GetSettingsAsString(true)));
        }

        [Fact]
        public void TokenRules()
        {
            Agent.Use(SettingsTests.Text);
            Assert.False(command.HasToken());
            Assert.True(command.IsTokenValid(""));
            Assert.False(command.IsTokenValid("secret"));

            // With HasPasswordHash=1 the stored password is a hash: the plain password passes and
            // the hash itself does not.
            Agent.Use(SettingsTests.Text + "\r\nHasPasswordHash=1", RENBEVIAUtils.GetPasswordHash("secret"));
            Assert.True(command.HasToken());
            Assert.True(command.IsTokenValid("secret"));
            Assert.False(command.IsTokenValid(RENBEVIAUtils.GetPasswordHash("secret")));

            // A 1025-character token is rejected even though it equals the stored password.
            string longToken = new string('x', 1025);
            Agent.Use(SettingsTests.Text, longToken);
            Assert.False(command.IsTokenValid(longToken));
        }

        [Fact]
        public void SaveProxyConfigFillsTheTables()
        {
            Settings settings = new Settings(SettingsTests.Text + "\r\nApplications=app1.exe\r\nExceptions=ex1|ex2\r\nOtherAppBehavior=1\r\nBypass=10.1.*;abc.example,192.168.5.7");

            settings.Save(Path.Combine(Path.GetTempPath(), "RENBEVIA_CommandTests.ini"));

            string tables = Agent.Redirector();
            // Exceptions split on | fill the application table; the hard-exclude table adds each
            // application with a leading ^, then a ^DNF^ line.
            Assert.Contains("[dtApplicationInv]\nex1\nex2\n[", tables);
            Assert.Contains("[dtHardExclude]\nex1\nex2\n^app1.exe\n^DNF^\n[", tables);
            Assert.Contains("[dtIPInv]\n10.1.0.0/16\n192.168.5.7\n10.0.0.0/8\n", tables);
            Assert.DoesNotContain("abc", tables);
        }
    }
}
