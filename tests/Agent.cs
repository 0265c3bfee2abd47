using System;
using System.IO;
using RENBEVIA.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENBEVIA.Tests
{
    /// <summary>
    /// The service's settings as the tests set them, and what the redirector stand-in wrote.
    /// </summary>
    internal static class Agent
    {
        public static readonly string RedirectorFile = Path.Combine(Path.GetTempPath(), "RENBEVIA_Tests_redirector.txt");

        static Agent()
        {
            Environment.SetEnvironmentVariable("RENBEVIA_REDIRECTOR_FILE", RedirectorFile);
        }

        /// <summary>
        /// Saves text, completed with every key a new Settings writes, as the service's settings,
        /// the way SetSettings does, and returns the service's settings object.
        /// </summary>
        public static Settings Use(string text, string password = "")
        {
            string full = new Settings(text).GetSettingsString() + "\r\nPassword=" + password;
            Directory.CreateDirectory(RENBEVIAUtils.SettingsPath);
            if (!File.Exists(RENBEVIAUtils.SettingsFile))
            {
                File.WriteAllText(RENBEVIAUtils.SettingsFile, full);
            }
            SettingsManager.GetInstance().SetSettings(full, false);
            return SettingsManager.GetInstance().GetSettings();
        }

        /// <summary>
        /// Sets the timeouts of the test page requests, which the settings read from the registry;
        /// 0 gives back the defaults.
        /// </summary>
        public static void Timeouts(int testPage1, int testPage2)
        {
            ModifyRegistry registry = new ModifyRegistry();
            registry.Write("TP1_Connection_TimeOut", testPage1.ToString());
            registry.Write("Connection_TimeOut", testPage2.ToString());
        }

        public static string Redirector()
        {
            return File.ReadAllText(RedirectorFile).Replace("\r", "");
        }
    }
}
