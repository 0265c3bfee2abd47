using System;
using RENBEVIA.Shared;
using Xunit;

namespace RENBEVIA.Tests
{
    public class RENBEVIAUtilsTests
    {
        [Fact]
        public void ParseSyncAppliesThePayload()
        {
            Settings settings = new Settings(SettingsTests.Text);
            bool switched;

            string result = RENBEVIAUtils.ParseSync("SettingsVersion=2\r\nServiceURL=c.example\r\nAuthKey=KEY1\r\nServiceMode=1", settings, out switched);

            Assert.False(switched);
            Assert.Equal("c.example", settings.ServiceURL);
            Assert.Equal(settings.GetSettingsString(), result);
            Assert.Contains("SettingsVersion=2\r\n", result);
        }

        [Fact]
        public void ParseSyncReportsAModeSwitch()
        {
            Settings settings = new Settings(SettingsTests.Text);
            bool switched;

            RENBEVIAUtils.ParseSync("SettingsVersion=2\r\nServiceMode=2", settings, out switched);

            Assert.True(switched);
            Assert.Equal(ServiceModeType.BYF, settings.ServiceMode);
        }

        [Fact]
        public void ParseSyncThrowsWhenCentralManagementIsOff()
        {
            Settings settings = new Settings(SettingsTests.Text);
            bool switched;

            Exception e = Assert.Throws<Exception>(() => RENBEVIAUtils.ParseSync("CentralManagement=0", settings, out switched));
            Assert.Equal("RENBEVIA Central Management is Disabled", e.Message);
            Assert.Equal("a.example", settings.ServiceURL);
        }
    }
}
