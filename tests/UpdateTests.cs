/*
 * Tests the agent's update path against a local vendor server. Each test loads the shared settings
 * text through Agent.Use, and Feed starts a server on the proxy port that offers an update version
 * and serves a chosen installer file. The update tests then call Command.IsUpdateAvailable and
 * Command.Update inside the same using block, so the server is still running while Update fetches
 * the installer. The Update helper tells whether and how the installer was launched by clearing
 * and then polling the argument record the installer writes. Other tests cover installer name
 * checks in CheckUpdate, watchdog driver placement and setup.config handling at service start, and
 * how the updater process is launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RENBEVIA.Shared;
using RENBEVIAService;
using Xunit;

namespace RENBEVIA.Tests
{
    /// <summary>
    /// The update jobs and the signature checks they rest on; the service is version 1.0.0.0.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// The installer writes the arguments it ran with to this file.
        /// </summary>
        private static readonly string Record = Path.Combine(Path.GetTempPath(), "RENBEVIA_Installer.log");
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with a fresh
        /// Command that all of its calls share.
        /// </summary>
        private readonly Command command = new Command();

        private static string Installer(string name)
        {
            // Installer files sit in the lib folder next to the server script.
            return Path.Combine(VendorServers.Stubs, "lib", name);
        }

        private static VendorServers Feed(string version, string installer, params string[] options)
        {
            string[] all = new string[options.Length + 4];
            new[] { "--update-version", version, "--installer", Installer(installer) }.CopyTo(all, 0);
            options.CopyTo(all, 4);
            return VendorServers.AsProxy(all);
        }

        /// <summary>
        /// Update's result, and the installer stand-in's record of the arguments it ran with, or
        /// null when it did not run.
        /// </summary>
        private string Update(out int result)
        {
            // A record left by an earlier run would otherwise pass for a new launch.
            File.Delete(Record);
            result = command.Update();
            // Waits at most 100 rounds of 100 ms, about ten seconds, and only while the result is
            // positive, so a result of zero or below returns without waiting.
            for (int i = 0; i < 100 && result > 0 && !File.Exists(Record); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(Record) ? File.ReadAllText(Record) : null;
        }

        [Fact]
        public void IsUpdateAvailableGivesOnlyANewerVersion()
        {
            Agent.Use(SettingsTests.Text);
            using (Feed("1.0.0.1", "installer-signed.exe"))
            {
                Assert.Equal("1.0.0.1", command.IsUpdateAvailable("tester", "testdomain", "machine"));
            }
            using (Feed("1.0.0.0", "installer-signed.exe"))
            {
                Assert.Equal(string.Empty, command.IsUpdateAvailable("tester", "testdomain", "machine"));
            }
            using (Feed("0.9.0.0", "installer-signed.exe"))
            {
                Assert.Equal(string.Empty, command.IsUpdateAvailable("tester", "testdomain", "machine"));
            }
            using (Feed("1.0.0.0", "installer-signed.exe", "--major-upgrade-version", "2.0.0.0", "--major-upgrade-candidate", "1.5.0.0"))
            {
                Assert.Equal(string.Empty, command.IsUpdateAvailable("tester", "testdomain", "machine"));
            }
        }

        [Fact]
        public void UpdateStartsTheSignedInstaller()
        {
            Agent.Use(SettingsTests.Text);
            int result;
            using (Feed("1.0.0.1", "installer-signed.exe"))
            {
                command.IsUpdateAvailable("tester", "testdomain", "machine");
                // The ordinary update passes the full reinstall argument string to the installer.
                Assert.Contains("/s /v/qb!- /lvmo c:\\setup.log AU=1 REINSTALLMODE=vomus REINSTALL=ALL REBOOT=REALLYSUPPRESS", Update(out result));
                Assert.True(result > 0);
                // By the time Update returns a positive result, the in-progress flag is already
                // clear.
                Assert.False(command.IsUpdateInProgress());
            }

            // A major upgrade the installed version is a candidate for comes from locationmu.
            using (Feed("1.0.0.0", "installer-signed.exe", "--major-upgrade-version", "2.0.0.0", "--major-upgrade-candidate", "1.0.0.0"))
            {
                Assert.Equal("2.0.0.0", command.IsUpdateAvailable("tester", "testdomain", "machine"));
                // Major upgrade arguments carry the service address, port, mode and key taken from
                // the loaded settings text.
                Assert.Contains("AU=1 SERVICE_URL=a.example SERVICE_PORT=8080 SERVICE_MODE=0 AUTH_KEY=KEY1", Update(out result));
                // The server log shows that the installer was requested under the mu path.
                Assert.Contains("GET /files/mu/installer-signed.exe", File.ReadAllText(VendorServers.Log));
            }

            // An ordinary update after a major upgrade was offered gets the ordinary parameters.
            using (Feed("1.0.0.1", "installer-signed.exe"))
            {
                // Once the offer goes back to an ordinary version, the ordinary reinstall
                // parameters are used again.
                Assert.Equal("1.0.0.1", command.IsUpdateAvailable("tester", "testdomain", "machine"));
                Assert.Contains("REINSTALLMODE=vomus", Update(out result));
            }
        }

        [Fact]
        public void UpdateRefusesAnInstallerNotSignedByThePublisher()
        {
            Agent.Use(SettingsTests.Text);
            int result;
            // Both installers fail the publisher signature check.
            foreach (string installer in new[] { "installer.exe", "installer-other.exe" })
            {
                using (Feed("1.0.0.1", installer))
                {
                    command.IsUpdateAvailable("tester", "testdomain", "machine");
                    // No record means the installer never ran, and Update reports this with -1.
                    Assert.Null(Update(out result));
                    Assert.Equal(-1, result);
                    Assert.False(command.IsUpdateInProgress());
                }
            }
        }

        [Fact]
        public void CheckUpdateRefusesAFileNameThatIsNotAPlainName()
        {
            Agent.Use(SettingsTests.Text);
            // A name with a directory part, the current directory and the parent directory must
            // each be rejected.
            foreach (string name in new[] { "../installer.exe", ".", ".." })
            {
                using (Feed("1.0.0.1", "installer-signed.exe", "--installer-name", name))
                {
                    // Calls CheckUpdate directly so the plain Exception it throws reaches the test
                    // and is not turned into a result code.
                    Exception e = Assert.Throws<Exception>(() => UpdateManager.Instance.CheckUpdate("tester", "testdomain", "machine"));
                    Assert.Contains("Invalid installer file name", e.Message);
                }
            }
        }

        [Fact]
        public void ServiceStartUpdatesTheWatchdogDriverOnlyWhenTheWatchdogIsInstalled()
        {
            Agent.Use(SettingsTests.Text);
            // wsawd.sys next to the service assembly is the driver file that service start
            // handles.
            string shipped = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Service).Assembly.CodeBase).LocalPath), "wsawd.sys");
            string current = Environment.CurrentDirectory;
            // Under Mono the System32 folder is empty, so the drivers folder is relative.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RENBEVIA_Tests_System32")).FullName;
            string drivers = Directory.CreateDirectory(Path.Combine(RENBEVIAUtils.GetSystem32Path(), "Drivers")).FullName;
            try
            {
                // Both marker files mean the watchdog is installed.
                File.WriteAllText(Path.Combine(drivers, "wsawdReg.sys"), "");
                File.WriteAllText(Path.Combine(drivers, "wsawdFile.sys"), "");
                File.Copy(Installer("installer-signed.exe"), shipped, true);
                new Service().ServiceWorkerMethod();
                Assert.False(File.Exists(shipped));
                // The shipped file is moved into the drivers folder unchanged; installer bytes
                // serve as its content.
                Assert.Equal(File.ReadAllBytes(Installer("installer-signed.exe")), File.ReadAllBytes(Path.Combine(drivers, "wsawd.sys")));

                // Without wsawdReg.sys the watchdog counts as not installed, so the shipped file
                // is deleted and not placed.
                File.Delete(Path.Combine(drivers, "wsawdReg.sys"));
                File.Delete(Path.Combine(drivers, "wsawd.sys"));
                File.Copy(Installer("installer-signed.exe"), shipped, true);
                new Service().ServiceWorkerMethod();
                Assert.False(File.Exists(shipped));
                Assert.False(File.Exists(Path.Combine(drivers, "wsawd.sys")));
            }
            finally
            {
                // Restores the working directory, which the process shares with later tests.
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void ServiceStartKeepsASetupConfigItCannotLoad()
        {
            Agent.Use(SettingsTests.Text);
            string setup = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Service).Assembly.CodeBase).LocalPath), "setup.config");
            // setup.config is written next to the service assembly, and the settings file is moved
            // out of the way.
            File.WriteAllText(setup, "SettingsVersion=1\r\nFailOpen=true");
            File.Move(RENBEVIAUtils.SettingsFile, RENBEVIAUtils.SettingsFile + ".moved");
            try
            {
                // Service start must not throw, and it must leave the setup.config it could not
                // load in place.
                Assert.Null(Xunit.Record.Exception(() => new Service().ServiceWorkerMethod()));
                Assert.True(File.Exists(setup));
            }
            finally
            {
                File.Delete(setup);
                // Puts the settings file back so later tests find it.
                File.Move(RENBEVIAUtils.SettingsFile + ".moved", RENBEVIAUtils.SettingsFile);
            }
        }

        [Fact]
        public void LaunchUpdaterStartsTheUpdaterWithTheMode()
        {
            RENBEVIAUtils.LaunchUpdater("AU");

            // The updater, waiting on its message box that the pipe failed, is found by its command line.
            string[] command = null;
            for (int i = 0; i < 100 && command == null; i++)
            {
                Thread.Sleep(100);
                foreach (Process process in Process.GetProcesses())
                {
                    string[] line;
                    try
                    {
                        // /proc cmdline separates arguments with NUL characters. A process that
                        // ends between listing and reading raises an IOException and is skipped.
                        line = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0');
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    if (line.Any(part => part.EndsWith("updater.exe")))
                    {
                        command = line;
                        // Ends the updater so it does not outlive the test.
                        process.Kill();
                    }
                }
            }
            Assert.NotNull(command);
            // The argument right after the updater path is the mode.
            Assert.Equal("AU", command[Array.FindIndex(command, part => part.EndsWith("updater.exe")) + 1]);
        }
    }
}
