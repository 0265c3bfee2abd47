/*
 * Checks BNHosts: GetNextHost returns the host after a given name and wraps from the last to the
 * first, and addToServicehosts keeps only the first entry for each host name.
 */
using System.Collections.Generic;
using RENBEVIA.Shared;
using Xunit;

namespace RENBEVIA.Tests
{
    public class BNHostsTests
    {
        [Fact]
        public void NextHostWrapsToTheFirst()
        {
            BNHosts hosts = new BNHosts(new[] { new BNHost("a"), new BNHost("b"), new BNHost("c") });

            Assert.Equal("c", hosts.GetNextHost("b").hostName);
            Assert.Equal("a", hosts.GetNextHost("c").hostName);
            // An unknown name gives null rather than the first host.
            Assert.Null(hosts.GetNextHost("x"));
        }

        [Fact]
        public void RepeatedNameIsNotAdded()
        {
            List<BNHost> hosts = new List<BNHost>();
            BNHosts.addToServicehosts(ref hosts, 10, "a", 8080);
            BNHosts.addToServicehosts(ref hosts, 5, "a", 3128);

            BNHost host = Assert.Single(hosts);
            Assert.Equal(8080, host.port);
            Assert.Equal(10, host.responseTime);
        }
    }
}
