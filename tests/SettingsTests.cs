/*
 * Checks that Settings parses its key=value text, gives the same text after a write and a
 * re-parse, stores it encrypted and reads it back, stops at a malformed line, and reads flags as
 * integers. Text is the shared sample that CommandTests also saves through Agent.Use.
 */
using System;
using System.IO;
using RENBEVIA.Shared;
using Xunit;

namespace RENBEVIA.Tests
{
    public class SettingsTests
    {
        internal const string Text = "SettingsVersion=1\r\nServiceURL=a.example\r\nServicePort=8080\r\n" +
            "ServiceURLs=120,a.example:8080|30,b.example:3128\r\nAuthKey=KEY1\r\nServiceMode=1\r\n" +
            "Bypass=10.1.*;192.168.5.7\r\nExceptions=intranet.example\r\nFailOpen=0\r\nAllowChangeHost=1";

        [Fact]
        public void SettingsTextRoundTrips()
        {
            Settings settings = new Settings(Text);
            string written = settings.GetSettingsString();

            Assert.Contains("ServiceURLs=120,a.example:8080|30,b.example:3128\r\n", written);
            Assert.Contains("FailOpen=0\r\n", written);
            // Writing, parsing and writing again gives the same text, so GetSettingsString is
            // stable after the first pass.
            Assert.Equal(written, new Settings(written).GetSettingsString());
        }

        [Fact]
        public void SaveEncryptsAndOpenReadsBack()
        {
            string path = Path.Combine(Path.GetTempPath(), "RENBEVIA_SettingsTests.ini");
            Settings settings = new Settings(Text);
            settings.Save(path);

            string stored = File.ReadAllText(path);
            Assert.DoesNotContain("SettingsVersion", stored);
            Assert.DoesNotContain("a.example", stored);

            Settings opened = new Settings();
            // Open keeps the file contents as EncryptedSettings and fills the properties from the
            // decrypted text.
            opened.Open(path, true);
            Assert.Equal(stored, opened.EncryptedSettings);
            Assert.Equal("a.example", opened.ServiceURL);
            Assert.Equal(8080, opened.ServicePort);
            Assert.Equal(new[] { "a.example:8080", "b.example:3128" }, opened.ServiceURLs.GetHostsWithPort());
            Assert.Equal("10.1.*;192.168.5.7", opened.Bypass);
            Assert.False(opened.FailOpen);

            // A plain-text file keeps the blank password the registry holds.
            string blank = Agent.Use(Text).Password;
            File.WriteAllText(path, Text);
            opened = new Settings();
            opened.Open(path, true);
            Assert.Equal(blank, opened.Password);
        }

        [Fact]
        public void LineWithoutEqualsSignEndsParsing()
        {
            // Parsing stops at the line without =, so ServicePort=81 is read, the later ServiceURL
            // is not, and ServiceURL stays empty.
            Settings settings = new Settings("SettingsVersion=1\r\nServicePort=81\r\nnot a setting\r\nServiceURL=late.example");

            Assert.Equal(81, settings.ServicePort);
            Assert.Equal(string.Empty, settings.ServiceURL);
        }

        [Fact]
        public void EmptyServiceURLsIsEmptyForTheCurrentParserAndServiceURLForTheOlder()
        {
            string text = "SettingsVersion=1\r\nServiceURL=only.example\r\nServiceURLs=";

            // The constructor gives no hosts for an empty ServiceURLs, while Reload falls back to
            // ServiceURL with port 8080.
            Assert.Equal(0, new Settings(text).ServiceURLs.GetCount());

            Settings reloaded = new Settings();
            reloaded.Reload(text);
            Assert.Equal(new[] { "only.example:8080" }, reloaded.ServiceURLs.GetHostsWithPort());
        }

        [Fact]
        public void FlagsAreIntegers()
        {
            Assert.False(new Settings("SettingsVersion=1\r\nFailOpen=0").FailOpen);
            // Any non-zero integer, 2 here, counts as true.
            Assert.True(new Settings("SettingsVersion=1\r\nFailOpen=2").FailOpen);

            // A non-integer value throws, naming the parameter and its value in the message.
            Exception e = Assert.ThrowsAny<Exception>(() => new Settings("SettingsVersion=1\r\nFailOpen=true"));
            Assert.Contains("Parameter=FailOpen value=true", e.Message);
        }
    }
}
