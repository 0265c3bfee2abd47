/*
 * Creates the monitor's Main form, sets its private settings field and calls its private methods
 * by reflection, as the service's messages would. The tests then check the tray icon, the menu
 * items and the stats request logged by VendorServers. xUnit creates a new instance for each test,
 * and Dispose releases that test's form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RENBEVIA.Shared;
using Xunit;

namespace RENBEVIA.Tests
{
    /// <summary>
    /// The monitor's Main as Program creates it, with the settings the service would send set in.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        private readonly RENBEVIAMonitor.Main monitor = new RENBEVIAMonitor.Main();

        static MonitorTests()
        {
            // The installer makes the settings folder, which the monitor watches.
            Directory.CreateDirectory(RENBEVIAUtils.SettingsPath);
        }

        private object Field(string name)
        {
            // A wrong name makes GetField return null, so the call throws a NullReferenceException
            // instead of reading a value.
            return typeof(RENBEVIAMonitor.Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
        }

        private void Use(string settingsText)
        {
            typeof(RENBEVIAMonitor.Main).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(monitor, new Settings(settingsText));
        }

        private void Call(string method, params object[] arguments)
        {
            typeof(RENBEVIAMonitor.Main).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(monitor, arguments);
        }

        public void Dispose()
        {
            monitor.Dispose();
        }

        [Fact]
        public void EachStateGivesItsIconBalloonAndTooltip()
        {
            NotifyIcon icon = (NotifyIcon)Field("notifyIcon1");
            // The colour of the icon at pixel (8, 8) tells which of the three icons is shown:
            // green, grey or red.
            Color enabled = Color.FromArgb(0, 160, 0), disabled = Color.FromArgb(128, 128, 128), error = Color.FromArgb(208, 0, 0);
            foreach (string mode in new[] { "1", "2" })
            {
                Use("SettingsVersion=1\r\nServiceMode=" + mode);
                // The same status codes are checked in both service modes; each must set a
                // non-empty balloon text and a tooltip of 1 to 63 characters.
                foreach (var state in new[] { Tuple.Create(0, disabled), Tuple.Create(10, error), Tuple.Create(20, disabled), Tuple.Create(22, error), Tuple.Create(23, error),
                    Tuple.Create(24, disabled), Tuple.Create(25, disabled), Tuple.Create(26, enabled), Tuple.Create(30, enabled) })
                {
                    Call("SetStatus", state.Item1, string.Empty);
                    Assert.Equal(state.Item2.ToArgb(), icon.Icon.ToBitmap().GetPixel(8, 8).ToArgb());
                    Assert.NotEqual(string.Empty, icon.BalloonTipText);
                    Assert.InRange(icon.Text.Length, 1, 63);
                }
            }

            // Mode 2, set last in the loop, is still in effect; status 22 also gives the error
            // balloon icon.
            Call("SetStatus", 22, string.Empty);
            Assert.Equal("Unable to reach Fabrikam Web Security Gateway: Failing Open.", icon.Text);
            Assert.Equal(ToolTipIcon.Error, icon.BalloonTipIcon);
            // A non-empty message replaces the balloon text, while the tooltip keeps its own
            // wording.
            Call("SetStatus", 20, "You have temporarily disabled the Fabrikam Web Security Agent.");
            Assert.Equal("You have temporarily disabled the Fabrikam Web Security Agent.", icon.BalloonTipText);
            Assert.Equal("Your Web Security Agent is disabled.", icon.Text);
        }

        [Fact]
        public void SetPolicyHidesWhatACentrallyDisabledAgentMayNotDo()
        {
            string text = "SettingsVersion=1\r\nServiceMode=1\r\nAllowChangeHost=1\r\nAllowUpdate=1\r\nDisableUpdates=1\r\nDisableStats=1";
            string[] items = { "stopServiceToolStripMenuItem", "startToolStripMenuItem", "temporarilyDisableToolStripMenuItem", "changeServiceHostToolStripMenuItem" };

            Use(text);
            // With settings that allow them, all four service menu items are available.
            Call("SetPolicy");
            foreach (string item in items)
            {
                Assert.True(((ToolStripMenuItem)Field(item)).Available, item);
            }

            // Enabled=0 hides all four, while the update check stays available.
            Use(text + "\r\nEnabled=0");
            Call("SetPolicy");
            foreach (string item in items)
            {
                Assert.False(((ToolStripMenuItem)Field(item)).Available, item);
            }
            Assert.True(((ToolStripMenuItem)Field("checkForUpdateToolStripMenuItem")).Available);
        }

        [Fact]
        public void SendGoogleStatsPostsTheDailyEvent()
        {
            Use("SettingsVersion=1\r\nServiceMode=1\r\nWSAUID=agent-7");
            using (VendorServers.AsProxy())
            {
                // The request goes through VendorServers as proxy, whose log keeps the request
                // line and body.
                Call("SendGoogleStats");
            }

            string log = File.ReadAllText(VendorServers.Log);
            Assert.Contains("POST /collect", log);
            // The body carries the WSAUID as cid and the daily event.
            Assert.Contains("&cid=agent-7&aip=1&t=event&ec=daily&ea=RENBEVIA ", log);
        }
    }
}
