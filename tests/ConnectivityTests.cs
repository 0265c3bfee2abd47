using System;
using System.IO;
using RENBEVIA.Shared;
using RENBEVIAService;
using Xunit;

namespace RENBEVIA.Tests
{
    /// <summary>
    /// Command's network jobs against the vendor servers' stand-in.
    /// </summary>
    public class ConnectivityTests
    {
        private readonly Command command = new Command();

        /// <summary>
        /// Cloud settings whose service hosts are hosts ("time,host:port|..."), the first being the
        /// current one, and whose sync goes to the stand-in on the proxy port.
        /// </summary>
        private static string Text(string hosts)
        {
            string first = hosts.Split('|')[0].Split(',')[1];
            return string.Format("SettingsVersion=1\r\nServiceMode=1\r\nServiceURL={0}\r\nServicePort={1}\r\nServiceURLs={2}\r\nAuthKey=KEY1\r\nSyncEndpoint=localhost:{3}\r\nAllowChangeHost=1\r\nAutoSelectHost=1",
                first.Split(':')[0], first.Split(':')[1], hosts, VendorServers.ProxyPort);
        }

        private static string DeadHosts()
        {
            return string.Format("0,127.0.0.2:{0}|0,127.0.0.3:{1}", VendorServers.FreePort(), VendorServers.FreePort());
        }

        [Fact]
        public void CheckConnectivityFiltersWhenTheTestPageAnswersAndSyncSucceeds()
        {
            string text = Text(DeadHosts());
            Settings settings = Agent.Use(text);
            using (VendorServers.AsProxy("--settings", VendorServers.SyncFile(text + "\r\nTestURL=synced.example")))
            {
                // The test expects 30 when the test page answers through the proxy and the sync
                // succeeds; the synced TestURL then shows in the same settings object.
                Assert.Equal(30, command.CheckConnectivity("tester", "testdomain", true));
            }

            Assert.Equal("synced.example", settings.TestURL);
            Assert.True(command.IsEnabled());
            // The proxy log shows the sync request with the auth key, user and domain headers.
            Assert.Contains("GET /api/renbevia.php?action=sync x-obsavio-wf-authkey=KEY1 x-obsavio-wf-user=tester x-obsavio-wf-domain=testdomain", File.ReadAllText(VendorServers.Log));
        }

        [Fact]
        public void CheckConnectivityReadsTheTestPage()
        {
            string text = Text(DeadHosts());
            Agent.Use(text);
            using (VendorServers.AsProxy("--no-flex"))
            {
                // With --no-flex the result is 21; with a Via header naming Flex and a sync file
                // it is 24, and the service ends disabled.
                Assert.Equal(21, command.CheckConnectivity("tester", "testdomain", true));
            }
            using (VendorServers.AsProxy("--via", "\"1.1 servicetest (Flex)\"", "--settings", VendorServers.SyncFile(text)))
            {
                Assert.Equal(24, command.CheckConnectivity("tester", "testdomain", true));
                Assert.False(command.IsEnabled());
            }
        }

        [Fact]
        public void CheckConnectivityFollowsTheSyncedSettings()
        {
            string text = Text(DeadHosts());
            Agent.Use(text);
            using (VendorServers.AsProxy("--settings", VendorServers.SyncFile(text + "\r\nEnabled=0")))
            {
                // Synced settings with Enabled=0 give 25 and disable the service;
                // --central-management-off gives 26.
                Assert.Equal(25, command.CheckConnectivity("tester", "testdomain", true));
                Assert.False(command.IsEnabled());
            }

            Agent.Use(text);
            using (VendorServers.AsProxy("--central-management-off"))
            {
                Assert.Equal(26, command.CheckConnectivity("tester", "testdomain", true));
            }
        }

        [Fact]
        public void CheckConnectivityFailsOpenOrClosedWhenNoHostAnswers()
        {
            // The test page answers the first request but is too slow for the second, through the service.
            Agent.Timeouts(5000, 1000);
            // The timeouts are stored in the registry, so finally resets them to the defaults for
            // the other tests.
            try
            {
                using (VendorServers.AsProxy("--delay", "1500"))
                {
                    Agent.Use(Text(DeadHosts()) + "\r\nFailOpen=1");
                    // With FailOpen=1 and no host answering in time the result is 22 and the
                    // service is disabled; FailOpen=0 gives 23 and keeps it enabled.
                    Assert.Equal(22, command.CheckConnectivity("tester", "testdomain", false));
                    Assert.False(command.IsEnabled());

                    Agent.Use(Text(DeadHosts()) + "\r\nFailOpen=0");
                    Assert.Equal(23, command.CheckConnectivity("tester", "testdomain", false));
                    Assert.True(command.IsEnabled());
                }
            }
            finally
            {
                Agent.Timeouts(0, 0);
            }
        }

        [Fact]
        public void CheckConnectivityFallsBackToTheNextHost()
        {
            Agent.Timeouts(5000, 1000);
            try
            {
                using (VendorServers.AsProxy("--delay", "1500"))
                using (VendorServers host = VendorServers.AsHost())
                {
                    // The first host does not answer and the second is a live VendorServers host,
                    // so the test expects 27 and a switch to 127.0.0.1.
                    Settings settings = Agent.Use(Text(string.Format("0,127.0.0.2:{0}|0,127.0.0.1:{1}", VendorServers.FreePort(), host.Port)));
                    Assert.Equal(27, command.CheckConnectivity("tester", "testdomain", false));
                    Assert.Equal("127.0.0.1", settings.ServiceURL);
                    Assert.Equal(8080, settings.ServicePort);
                }
            }
            finally
            {
                Agent.Timeouts(0, 0);
            }
        }

        [Fact]
        public void TestConnectionTellsWhetherTheHostAnswers()
        {
            Agent.Use(Text(DeadHosts()));
            using (VendorServers host = VendorServers.AsHost())
            {
                // TestConnection returns true for a listening host and false for a free port,
                // without throwing.
                Assert.True(command.TestConnection("127.0.0.1", host.Port, "tester", "testdomain", ""));
            }
            Assert.False(command.TestConnection("127.0.0.1", VendorServers.FreePort(), "tester", "testdomain", ""));
        }

        [Fact]
        public void RankServiceHostsOrdersByTimeAndSwitchesByTheRules()
        {
            using (VendorServers slow = VendorServers.AsHost("--delay", "400"))
            using (VendorServers fast = VendorServers.AsHost())
            {
                string hosts = string.Format("0,127.0.0.1:{0}|0,localhost:{1}", slow.Port, fast.Port);

                // With AutoSelectHost=0, ranking reorders ServiceURLs fastest first, putting the
                // undelayed localhost before the 400 ms host, but keeps the current host.
                Settings settings = Agent.Use(Text(hosts) + "\r\nAutoSelectHost=0");
                command.RankServiceHosts("KEY1", 1, "tester", "testdomain", "machine");
                Assert.Equal(new[] { "localhost", "127.0.0.1" }, settings.ServiceURLs.GetHostnames());
                Assert.Equal("127.0.0.1", settings.ServiceURL);

                // Text sets AutoSelectHost=1, so the current host moves to the fastest one, port
                // included.
                settings = Agent.Use(Text(hosts));
                command.RankServiceHosts("KEY1", 1, "tester", "testdomain", "machine");
                Assert.Equal("localhost", settings.ServiceURL);
                Assert.Equal(fast.Port, settings.ServicePort);
            }

            // From 600 ms on, the best host must be more than 200 ms faster.
            using (VendorServers slower = VendorServers.AsHost("--delay", "900"))
            using (VendorServers slow = VendorServers.AsHost("--delay", "800"))
            {
                // The current host takes 900 ms and localhost 800 ms, so localhost ranks first but
                // is only 100 ms faster, and the current host stays.
                Settings settings = Agent.Use(Text(string.Format("0,127.0.0.1:{0}|0,localhost:{1}", slower.Port, slow.Port)));
                command.RankServiceHosts("KEY1", 1, "tester", "testdomain", "machine");
                Assert.Equal(new[] { "localhost", "127.0.0.1" }, settings.ServiceURLs.GetHostnames());
                Assert.Equal("127.0.0.1", settings.ServiceURL);
            }

            // A host that answers "service unavailable" ranks last and is switched away from.
            using (VendorServers unavailable = VendorServers.AsHost("--status", "503"))
            using (VendorServers slow = VendorServers.AsHost("--delay", "400"))
            {
                // The 503 host ranks after the 400 ms host although it answers at once.
                Settings settings = Agent.Use(Text(string.Format("0,127.0.0.1:{0}|0,localhost:{1}", unavailable.Port, slow.Port)));
                command.RankServiceHosts("KEY1", 1, "tester", "testdomain", "machine");
                Assert.Equal(new[] { "localhost", "127.0.0.1" }, settings.ServiceURLs.GetHostnames());
                Assert.Equal("localhost", settings.ServiceURL);
            }
        }

        [Fact]
        public void SetHostChecksPolicyListAndHost()
        {
            using (VendorServers host = VendorServers.AsHost())
            {
                int deadPort = VendorServers.FreePort();
                string text = Text(string.Format("0,127.0.0.2:{0}|0,127.0.0.1:{1}", deadPort, host.Port));

                // The appended AllowChangeHost=0 makes SetHost refuse any host.
                Agent.Use(text + "\r\nAllowChangeHost=0");
                Assert.Throws<UnauthorizedAccessException>(() => command.SetHost("127.0.0.1", host.Port, "tester", "testdomain"));

                Settings settings = Agent.Use(text);
                // A host missing from ServiceURLs is refused; a listed host that does not answer
                // throws a plain Exception and leaves the current host unchanged.
                Assert.Throws<UnauthorizedAccessException>(() => command.SetHost("unknown.example", host.Port, "tester", "testdomain"));
                Assert.Contains("temporarily not available", Assert.Throws<Exception>(() => command.SetHost("127.0.0.2", deadPort, "tester", "testdomain")).Message);
                Assert.Equal("127.0.0.2", settings.ServiceURL);

                command.SetHost("127.0.0.1", host.Port, "tester", "testdomain");
                Assert.Equal("127.0.0.1", settings.ServiceURL);
                // The chosen host is written to the settings file with its port.
                Assert.Contains(string.Format("ServicePort={0}\r\n", host.Port), new Settings(File.ReadAllText(RENBEVIAUtils.SettingsFile)).GetSettingsString());
            }
        }

        [Fact]
        public void PolicySyncFetchesAppliesAndRemembersTheEndpoint()
        {
            string text = Text(DeadHosts());
            Settings settings = Agent.Use(text);
            bool switched;
            using (VendorServers servers = VendorServers.AsProxy("--settings", VendorServers.SyncFile(text + "\r\nTestURL=cloud.example")))
            {
                string cloud = "localhost:" + servers.Port;
                // A cloud-mode sync returns the synced settings text and stores the endpoint it
                // used as SyncEndpoint.
                string result = new PolicySync().Sync(cloud, "127.0.0.2", 1, "KEY1", 1, "tester", "testdomain", "machine", "agent", 1, out switched);
                Assert.Contains("TestURL=cloud.example\r\n", result);
                Assert.Equal(cloud, settings.SyncEndpoint);

                // Calling SyncFile again changes what the running server hands out, so the next
                // sync answers with on-site settings.
                VendorServers.SyncFile("SettingsVersion=1\r\nServiceMode=2\r\nTestURL=onsite.example");
                result = new PolicySync().Sync(cloud, "127.0.0.1", servers.Port, "KEY1", 2, "tester", "testdomain", "machine", "agent", 1, out switched);
                Assert.Contains("TestURL=onsite.example\r\n", result);
                // On-site settings set switched and change SyncEndpoint to renbevia.internal.
                Assert.True(switched);
                Assert.Equal("renbevia.internal", settings.SyncEndpoint);
            }
        }
    }
}
