/*
 * Probes service hosts by sending HTTP requests through each host as a web proxy, then ranks or
 * picks hosts from the outcome and writes the choice into a Settings passed by reference.
 * RankHosts requests a page through every host in ServiceURLs, or through ServiceURL alone when
 * the list is empty. It scores each host by response time and stores the list sorted fastest
 * first. When AutoSelectHost is 1, it moves ServiceURL and ServicePort to the best host if
 * ShouldSwitchHost agrees. Fallback walks ServiceURLs from the current host, trying each one with
 * TestHost until one answers, and reports the result through an out parameter. A static isRanking
 * flag, shared by every instance, makes Fallback and a second RankHosts throw while a ranking
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace RENBEVIA.Shared
{
    internal class ServiceHostTest
    {
        /// <summary>
        /// When true, RankHosts writes the sorted host list to the test log after ranking.
        /// </summary>
        private static Boolean DEBUG = false;
        /// <summary>
        /// Static, so the guard spans all instances: RankHosts sets it on entry and clears it in
        /// its finally block.
        /// </summary>
        private static Boolean isRanking;
        /// <summary>
        /// RankHosts copies this from settings just before calling ShouldSwitchHost, which compares
        /// against it to spot a host scored as failed.
        /// </summary>
        private static int nConnectionTimeOut;
        private StringBuilder sb = new StringBuilder();
        private const String testPageUrl = "http://servicetest.vendor.example/";
        private const String rankingPageUrl = "http://servicetext.vendor.example/";

        /// <summary>
        /// Fetches the test page with the given timeout and no extra headers or proxy. The only
        /// failure it checks is a null return from SendRequest, which it turns into an exception.
        /// </summary>
        public void SendTestPage( BNHost host, int nConnectionTimeOut )
        {
            WriteToTestLog( String.Format( "Requesting test page" ), false );
            String responseBody = String.Empty;
            long responseTime;
            if ( RENBEVIAUtils.SendRequest( testPageUrl, nConnectionTimeOut, null, null, out responseBody, out responseTime ) == null )
                throw new Exception( "Could not get response from test request" );
        }

        /// <summary>
        /// Checks one host by requesting the test page through it as a proxy, sending headers that
        /// identify the user, domain, machine, agent, OS, local IP and device. The auth key header
        /// is added only in BWFS mode. A null return throws, and exceptions from SendRequest pass
        /// through; Fallback relies on either to move on to the next host.
        /// </summary>
        public void TestHost( BNHost host, String user, String domain, String machine, String agent, ref Settings settings )
        {
            int nPort;
            String testHost = String.Empty;
            String response = String.Empty;
            WebProxy proxy = null;
            System.Net.WebHeaderCollection headerCollection = new System.Net.WebHeaderCollection();
            if ( settings.ServiceMode == ServiceModeType.BWFS )
                headerCollection.Add( "x-barracuda-wf-authkey", settings.AuthKey );
            headerCollection.Add( "x-barracuda-wf-user", user );
            headerCollection.Add( "x-barracuda-wf-domain", domain );
            headerCollection.Add( "x-barracuda-wf-machine", machine );
            headerCollection.Add( "x-barracuda-wf-agent", agent );
            headerCollection.Add( "x-barracuda-wf-os", settings.OSVersion );
            headerCollection.Add( "x-forwarded-for", RENBEVIAUtils.GetIPAddress() );
            headerCollection.Add( "x-barracuda-wf-device", "PC/Laptop" );
            headerCollection.Add( "x-barracuda-wf-deviceid", Environment.MachineName );

            nPort = host.port;
            testHost = host.hostName;
            WriteToTestLog( String.Format( @"{0}:{1}", testHost, nPort ), false );
            proxy = new WebProxy( testHost, nPort );
            long responseTime = 0;
            WriteToTestLog( String.Format( "  SendRequest {0}, {1}", testPageUrl, proxy.Address ), false );
            if ( RENBEVIAUtils.SendRequest( testPageUrl, settings.ConnectionTimeOut, headerCollection, proxy, out response, out responseTime ) == null )
                throw new Exception( "Could not get response from test request" );
        }

        /// <summary>
        /// Looks for a working host, starting from settings.ServiceURL and asking ServiceURLs for
        /// the host after the last one tried. currentHost receives the first host that passes
        /// TestHost, or keeps ServiceURL if none does. settings itself is not assigned here.
        /// </summary>
        public void Fallback
        (
            String user
            , String userDomain
            , ref Settings settings
            , out String currentHost
         )
        {
            currentHost = settings.ServiceURL;
            // Built from the runtime version in Major.Minor.Revision.Build order, so runtime
            // 4.0.30319.42000 gives Remote_4.0.42000.30319.
            String agent = String.Format( "Remote_{0}.{1}.{2}.{3}"
                                                        , Environment.Version.Major
                                                        , Environment.Version.Minor
                                                        , Environment.Version.Revision
                                                        , Environment.Version.Build );
            // Refuses to probe while RankHosts is replacing ServiceURLs; the exception message
            // marks this as not an error.
            if ( isRanking )
            {
                WriteToTestLog( String.Format( "Ranking in progress ( Not an error )" ), false );
                throw new Exception( "Ranking in progress ( Not an error )" );
            }
            String currentHostString = currentHost;
            String failedHost = String.Empty;
            // failedHost starts empty, so the first pass seeds it with the starting host. Each
            // failure moves failedHost to the host just tried, and the loop ends when a failed
            // host's name equals the starting host. For example, starting at A, if GetNextHost
            // yields B, C and then A and all three fail, failedHost ends as A and the loop exits.
            while ( !currentHostString.Equals( failedHost ) )
            {
                if ( String.IsNullOrEmpty( failedHost ) )
                    failedHost = currentHostString;
                BNHost host = settings.ServiceURLs.GetNextHost( failedHost );
                try
                {
                    TestHost( host, user, userDomain, Environment.MachineName, agent, ref settings );
                    currentHost = host.hostName;
                    WriteToTestLog( String.Format( "Fallback: {0}", currentHost ), true );
                    return;
                }
                catch ( Exception e )
                {
                    failedHost = host.hostName;
                    WriteToTestLog( String.Format( "Unable to send direct request to {0}:{1}. {2}", host.hostName, host.port, e.Message ), false );
                    continue;
                }
            }
            // Reached only when the walk returned to the starting host without a success, so
            // currentHost still holds settings.ServiceURL.
            WriteToTestLog( String.Format( "No Fallback found; keeping same serviceHost: {0}", currentHost ), true );
        }

        /// <summary>
        /// switched becomes true only when ServiceURL and ServicePort are changed. A failure inside
        /// the probe loop, including a WebException that is not mapped to a score, aborts ranking
        /// before settings is modified, and the error is rethrown wrapped.
        /// </summary>
        public void RankHosts
        (
            String authKey
            , int serviceMode
            , String user
            , String domain
            , String machine
            , String agent
            , ref Settings settings
            , out Boolean switched
        )
        {
            switched = false;
            // This check sits before the try so that a rejected call never reaches the finally
            // block and clears the flag owned by the ranking already running.
            if ( isRanking )
            {
                WriteToTestLog( String.Format( "Ranking in progress ( Not an error )" ), false );
                throw new Exception( "Ranking in progress ( Not an error )" );
            }
            isRanking = true;
            try
            {
                List<BNHost> servicehosts = new List<BNHost>();

                BNHosts hostsToTest = settings.ServiceURLs;
                // Holds a host name only; below, a host counts as current by name match, whatever
                // its port.
                var currentHost = settings.ServiceURL;
                long responseTimeSelectedHost = 0;
                int nPort;
                String testHost = String.Empty;
                String response = String.Empty;
                WebProxy proxy = null;
                System.Net.WebHeaderCollection headerCollection = new System.Net.WebHeaderCollection();
                // The mode and the key come from the parameters, not from settings.
                if ( serviceMode == ServiceModeType.BWFS )
                    headerCollection.Add( "x-barracuda-wf-authkey", authKey );
                headerCollection.Add( "x-barracuda-wf-user", user );
                headerCollection.Add( "x-barracuda-wf-domain", domain );
                headerCollection.Add( "x-barracuda-wf-machine", machine );
                headerCollection.Add( "x-barracuda-wf-agent", agent );
                headerCollection.Add( "x-barracuda-wf-os", settings.OSVersion );
                headerCollection.Add( "x-forwarded-for", RENBEVIAUtils.GetIPAddress() );
                headerCollection.Add( "x-barracuda-wf-device", "PC/Laptop" );
                headerCollection.Add( "x-barracuda-wf-deviceid", Environment.MachineName );

                // With no listed hosts, the else branch probes ServiceURL alone.
                if ( hostsToTest.GetCount() > 0 )
                {
                    WriteToTestLog( String.Format( "ServiceHosts count={0}", hostsToTest.GetCount() ), false );
                    foreach ( BNHost host in hostsToTest )
                    {
                        nPort = host.port;
                        testHost = host.hostName;
                        WriteToTestLog( String.Format( @"{0}:{1}", testHost, nPort ), false );
                        proxy = new WebProxy( testHost, nPort );
                        long responseTime = 0;
                        try
                        {
                            WriteToTestLog( String.Format( "  SendRequest {0}, {1}", rankingPageUrl, proxy.Address ), false );
                            RENBEVIAUtils.SendRequest( rankingPageUrl, settings.ConnectionTimeOut, headerCollection, proxy, out response, out responseTime );
                        }
                        catch ( System.Net.WebException we )
                        {
                            var status = we.Status;
                            // A timeout, service unavailable or forbidden is scored as the full
                            // ConnectionTimeOut. ShouldSwitchHost treats that exact value as a
                            // failed host.
                            if ( status.Equals( WebExceptionStatus.Timeout ) )
                            {
                                responseTime = settings.ConnectionTimeOut;
                                WriteToTestLog( String.Format( "{0} : timeout", testHost ), false );
                            }
                            else if ( we.Response is System.Net.HttpWebResponse && ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode.Equals( System.Net.HttpStatusCode.ServiceUnavailable ) )
                            {
                                responseTime = settings.ConnectionTimeOut;
                                WriteToTestLog( String.Format( "  Status={0},statusCode={1}", we.Status, ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode ), false );
                            }
                            else if ( we.Response is System.Net.HttpWebResponse && ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode.Equals( System.Net.HttpStatusCode.Forbidden ) )
                            {
                                responseTime = settings.ConnectionTimeOut;
                                WriteToTestLog( String.Format( "  Status={0},statusCode={1}", we.Status, ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode ), false );
                            }
                            else
                            {
                                WriteToTestLog( String.Format( "  Other error: {0}", we.Message ), false );
                                // Any other WebException aborts the whole ranking through the
                                // outer catch instead of scoring this host.
                                throw;
                            }
                        }
                        // Records the score of the host that is active now; it stays 0 if no
                        // listed host name matches ServiceURL.
                        if ( testHost == currentHost )
                        {
                            responseTimeSelectedHost = responseTime;
                            WriteToTestLog( String.Format( "{0}==serviceURL -> new responseTime={1}", testHost, responseTimeSelectedHost ), false );
                        }
                        BNHosts.addToServicehosts( ref servicehosts, responseTime, testHost, nPort );
                    }
                    // OrderBy is a stable ascending sort, so hosts with equal times keep their
                    // listed order.
                    List<BNHost> sortedServicehosts = servicehosts.OrderBy( o => o.responseTime ).ToList();
                    // sortedServicehosts is sorted in ascending order so the zero(0) index will be the best
                    var bestHost = sortedServicehosts.ElementAt( 0 );
                    // Must be set before ShouldSwitchHost runs, because that method reads this
                    // static to recognise a failed current host.
                    nConnectionTimeOut = settings.ConnectionTimeOut;
                    // A switch needs both AutoSelectHost equal to 1 and ShouldSwitchHost agreeing;
                    // otherwise settings keeps its host even when a faster one exists.
                    if ( settings.AutoSelectHost == 1 && ShouldSwitchHost( responseTimeSelectedHost, bestHost.responseTime ) )
                    {
                        WriteToTestLog( String.Format( "ASH=1 SW=1" ), false );
                        testHost = bestHost.hostName;
                        settings.ServicePort = bestHost.port;
                        settings.ServiceURL = testHost;
                        switched = true;
                        WriteToTestLog( String.Format( "Switched To: {0}:{1}", settings.ServiceURL, settings.ServicePort ), false );
                    }
                    BNHosts serviceURLs = new BNHosts( sortedServicehosts.ToArray() );
                    if ( DEBUG )
                    {
                        foreach ( BNHost se in serviceURLs )
                        {
                            WriteToTestLog( String.Format( @"{0} - {1}:{2}", se.responseTime, se.hostName, se.port ), false );
                        }
                    }
                    // The sorted list replaces ServiceURLs whether or not the host switched.
                    settings.ServiceURLs = serviceURLs;
                }
                else // Testing the single host Service URL
                {
                    WriteToTestLog( String.Format( "Only one ServiceHost; ServiceHosts count={0}", hostsToTest.GetCount() ), false );
                    proxy = new WebProxy( settings.ServiceURL, settings.ServicePort );
                    WriteToTestLog( String.Format( @"test {0}:{1}", settings.ServiceURL, settings.ServicePort ), false );
                    long responseTime = 0;
                    try
                    {
                        RENBEVIAUtils.SendRequest( rankingPageUrl, settings.ConnectionTimeOut, headerCollection, proxy, out response, out responseTime );
                    }
                    catch ( System.Net.WebException we )
                    {
                        var status = we.Status;
                        if ( status.Equals( WebExceptionStatus.Timeout ) )
                        {
                            responseTime = settings.ConnectionTimeOut;
                            WriteToTestLog( String.Format( "{0} : timeout", settings.ServiceURL ), false );
                        }
                        else if ( we.Response is System.Net.HttpWebResponse && ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode.Equals( System.Net.HttpStatusCode.ServiceUnavailable ) )
                        {
                            responseTime = settings.ConnectionTimeOut;
                            WriteToTestLog( String.Format( "  Status={0},statusCode={1}", we.Status, ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode ), false );
                        }
                        else if ( we.Response is System.Net.HttpWebResponse && ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode.Equals( System.Net.HttpStatusCode.Forbidden ) )
                        {
                            responseTime = settings.ConnectionTimeOut;
                            WriteToTestLog( String.Format( "  Status={0},statusCode={1}", we.Status, ( ( System.Net.HttpWebResponse ) we.Response ).StatusCode ), false );
                        }
                        else
                        {
                            WriteToTestLog( String.Format( "  Other error: {0}", we.Message ), false );
                            throw;
                        }
                    }
                    // The single probed host is stored as a one-entry ServiceURLs; switched stays
                    // false on this path.
                    servicehosts.Add( new BNHost( responseTime, settings.ServiceURL, settings.ServicePort ) );
                    settings.ServiceURLs = new BNHosts( servicehosts.ToArray() );
                    WriteToTestLog( String.Format( "ServiceHosts count={0}", settings.ServiceURLs.GetCount() ), false );
                }
            }
            catch ( Exception e )
            {
                // Wraps every failure, including a rethrown WebException, and keeps the original
                // as InnerException.
                throw new Exception( String.Format( "RankHosts Exception: {0}, {1}", e.Message, e.StackTrace ), e );
            }
            finally
            {
                // Runs on success and failure alike, so one failed ranking does not block Fallback
                // or later rankings.
                isRanking = false;
                WriteToTestLog( "isRanking = false", true );
            }
        }

        /// <summary>
        /// Decides whether to leave the current host for the fastest one. A negative time, or one
        /// equal to the connection timeout, means the current host failed, and the method returns
        /// true. Otherwise the margin needed grows with slowness: at 600 or more the best must be
        /// over 200 faster, and below 600 over 100. For example, current 700 and best 450 differ by
        /// 250, so it switches; current 300 and best 250 differ by 50, so it stays.
        /// </summary>
        private Boolean ShouldSwitchHost( long curValue, long bestValue )
        {
            if ( curValue < 0 || curValue == nConnectionTimeOut )
            {
                WriteToTestLog( String.Format( "Current host failed, use the next best host" ), false );
                return true;
            }

            if ( curValue >= 600 )
            {
                WriteToTestLog( String.Format( "Current host is *very* slow, use the best value (if better)" ), false );
                return (curValue - bestValue) > 200;
            }
            else
            {
                WriteToTestLog( String.Format( "Current host is decent, but maybe our best value is much better?" ), false );
                return (curValue - bestValue) > 100;
            }

        }
        private void WriteToTestLog( string text, Boolean writeout )
        {
        }
    }
}
