/*
 * Opens the settings tool's form through ConfigurationTool and calls its private validation and
 * save methods. MessageBoxes closes each message box shown and records its text. Cloud holds two
 * service hosts and an auth key; replacing its ServiceMode=1 with ServiceMode=2 gives on-site
 * settings.
 */
using System.IO;
using RENBEVIA.Shared;
using Xunit;

namespace RENBEVIA.Tests
{
    public class ConfigurationTests
    {
        private const string Cloud = "SettingsVersion=1\r\nServiceMode=1\r\nServiceURL=a.example\r\nServicePort=8080\r\nServiceURLs=0,a.example:8080|0,b.example:3128\r\nAuthKey=KEY1";
        private readonly ZalbeVio.Language language = new ZalbeVio.Language(Settings.DEFAULT_LANGUAGE);

        [Fact]
        public void IsValidPortTakesNumbersFrom1To65535()
        {
            using (ConfigurationTool tool = new ConfigurationTool(Cloud))
            {
                foreach (string port in new[] { "1", "8080", "65535" })
                {
                    Assert.True((bool)tool.Call("IsValidPort", port));
                }
                // Zero, values over 65535, non-digits, the empty string and null are all rejected.
                foreach (string port in new[] { "0", "70000", "80a", "", null })
                {
                    Assert.False((bool)tool.Call("IsValidPort", port));
                }
            }
        }

        [Fact]
        public void ValidateFormStripsSpacesThenChecksAuthKeyHostAndPort()
        {
            using (ConfigurationTool tool = new ConfigurationTool(Cloud))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                // Both fields are wrong, yet this call reports only the blank auth key, and the
                // next call reports the port, so one failed call shows one message.
                tool.TextBox("textBoxAuthKey").Text = " ";
                tool.TextBox("textBoxPort").Text = "70000";
                Assert.False((bool)tool.Call("ValidateForm"));
                tool.TextBox("textBoxAuthKey").Text = "KEY 2";
                Assert.False((bool)tool.Call("ValidateForm"));
                // Spaces are removed inside values too: " 31 28" becomes 3128 and "KEY 2" becomes
                // KEY2.
                tool.TextBox("textBoxPort").Text = " 31 28";
                Assert.True((bool)tool.Call("ValidateForm"));

                Assert.Equal(new[] { language.GetString("ERROR_BLANK_AUTH_KEY"), language.GetString("ERROR_PORT_NUMBER") }, boxes.Texts);
                Assert.Equal("KEY2", tool.TextBox("textBoxAuthKey").Text);
                Assert.Equal("3128", tool.TextBox("textBoxPort").Text);
            }

            // On site there is no auth key, and the host is typed.
            using (ConfigurationTool tool = new ConfigurationTool(Cloud.Replace("ServiceMode=1", "ServiceMode=2")))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                // In on-site mode an empty auth key is no error, and the blank host is the only
                // message, although port 0 is also invalid.
                tool.TextBox("textBoxAuthKey").Text = "";
                tool.TextBox("textBoxHost").Text = " ";
                tool.TextBox("textBoxPort").Text = "0";
                Assert.False((bool)tool.Call("ValidateForm"));

                Assert.Equal(new[] { language.GetString("ERROR_BLANK_HOST") }, boxes.Texts);
            }
        }

        [Fact]
        public void AFailedSaveKeepsWatchingTheSettings()
        {
            using (ConfigurationTool tool = new ConfigurationTool(Cloud))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                // The save fails with an error message box, and the watcher on the settings folder
                // must still be raising events afterwards.
                Assert.False((bool)tool.Call("SaveSettings"));

                Assert.StartsWith(language.GetString("ERROR_SETTINGS_SAVED"), Assert.Single(boxes.Texts));
                Assert.True(((FileSystemWatcher)ConfigurationTool.Field("settingsWatcher").GetValue(tool.Form)).EnableRaisingEvents);
            }
        }
    }
}
