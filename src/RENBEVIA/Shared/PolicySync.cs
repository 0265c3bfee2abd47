/*
 * Fetches a configuration payload from a sync service and hands it to RENBEVIAUtils.ParseSync
 * together with the shared settings. Sync picks either a cloud HTTPS URL or an on-premise URL
 * reached through a proxy at the given address and port, then sends one request. On certain
 * failures in compatibility mode it retries once at a fixed address with no proxy. The endpoint
 * finally used is stored in the settings before parsing. ReadFromConfig separately reads a text
 * file from the common application data folder and logs its content or the error.
 */
using System;
using System.Net;

namespace RENBEVIA.Shared
{
    internal class PolicySync
    {

        /// <summary>
        /// Timeout passed unchanged to both SendRequest calls; its unit and the meaning of 0 are
        /// decided there.
        /// </summary>
        public int nSyncConnectionTimeOut = 0;
        #region Private Methods

        /// <summary>
        /// Returns the whole file text, or an empty string when the file cannot be opened or read.
        /// </summary>
        private static string ReadFromConfig()
        {
            string s = "";
            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Obsavio\\RENBEVIA" + @"\Config.txt";
                using (System.IO.StreamReader sr = new System.IO.StreamReader(path))
                {
                    s = sr.ReadToEnd();
                    RENBEVIAUtils.WriteToTestLog(string.Format("Config Value:{0}", s), true);
                }
            }
            catch (Exception e)
            {
                // Let the user know what went wrong.
                RENBEVIAUtils.WriteToTestLog(string.Format("The file could not be read:{0}", e.Message), true);
            }
            return s;
        }
    
        #endregion

        #region Public Methods
        /// <summary>
        /// switchedService is set only by ParseSync; if a request throws, the method leaves by
        /// exception before reaching it. serviceIP and port matter only in on-premise mode.
        /// </summary>
        public string Sync(string syncEndpoint, string serviceIP, int port, string authKey, int serviceMode, string user, string domain, string machine, string agent, int allowCompatMode, out bool switchedService)
        {
            WebProxy mywebproxy = null;

            WebHeaderCollection headerCollection = null;
            string output = string.Empty;
            string url = string.Empty;
            long responseTime = 0;
            string proto = "https";

            headerCollection = RENBEVIAUtils.CreateHeaders(authKey, serviceMode, user, domain, machine, agent);
            // Cloud mode uses the caller's endpoint, or a default host when the endpoint is
            // exactly empty; a null endpoint is not replaced.
            if (serviceMode == ServiceModeType.BWFS) // cloud
            {
                if (syncEndpoint == "")
                {
                    syncEndpoint = "webfiltering.obsavionetworks.example";
                }
                url = string.Format("https://{0}/api/renbevia.php?action=sync", syncEndpoint);
            }
            else // On premise
            {
                // Any endpoint passed in is overwritten here, and this name is what the fallback
                // checks below compare against.
                syncEndpoint = "renbevia.internal"; // force the default name now
                // Requests go through serviceIP:port as an HTTP proxy.
                mywebproxy = new WebProxy(serviceIP, port);
                url = string.Format("{0}://{1}/wsaconfigsync", proto, syncEndpoint);
            }
            
            RENBEVIAUtils.WriteToTestLog(string.Format("SYNC URI={0}, SyncTO={1}, AllowCompatMode={2}", url, nSyncConnectionTimeOut, allowCompatMode), true);

            try
            {
                // Only WebException is caught; other exceptions from SendRequest go straight to
                // the caller.
                RENBEVIAUtils.SendRequest(url, nSyncConnectionTimeOut, headerCollection, mywebproxy, out output, out responseTime);
            }
            catch (WebException wex)
            {
                RENBEVIAUtils.WriteToTestLog(string.Format("Exception on ConfigSync: {0}, endpoint={1}, allowCompat={2}", wex, syncEndpoint, allowCompatMode), true);
                // No HTTP response at all, together with the on-premise name and compatibility
                // mode 1, switches to the fixed address. Any other combination falls into the
                // branches below.
                if (wex.Response == null && syncEndpoint == "renbevia.internal" && allowCompatMode == 1) {
                    RENBEVIAUtils.WriteToTestLog(string.Format("{0} - falling back", wex.Message), true);
                    // fallback to the fixed address
                    syncEndpoint = "203.0.113.1";
                    url = string.Format("{0}://{1}/wsaconfigsync", proto, syncEndpoint);
                    mywebproxy = null;  // no need for a proxy where we are using a fixed IP
                    RENBEVIAUtils.WriteToTestLog(string.Format("NEW SYNC URI={0}", url), true);
                }
                else if ((wex.Response != null)  && (allowCompatMode == 1)) {
                    // fall back if we get a "Not Found"
                    if ((((HttpWebResponse)wex.Response).StatusCode.Equals(HttpStatusCode.NotFound)) && (syncEndpoint == "renbevia.internal")) {
                        RENBEVIAUtils.WriteToTestLog(string.Format("HTTP 404 - falling back"), true);
                        // fallback to the fixed address
                        syncEndpoint = "203.0.113.1";
                        url = string.Format("{0}://{1}/wsaconfigsync", proto, syncEndpoint);
                        mywebproxy = null;  // no need for a proxy where we are using a fixed IP
                        RENBEVIAUtils.WriteToTestLog(string.Format("NEW SYNC URI={0}", url), true);
                    }
                    // fall back if we get a "Forbidden"
                    else if ((((HttpWebResponse)wex.Response).StatusCode.Equals(HttpStatusCode.Forbidden)) && (syncEndpoint == "renbevia.internal") && (allowCompatMode == 1)) {
                        RENBEVIAUtils.WriteToTestLog(string.Format("HTTP 403 - falling back"), true);
                        // fallback to the fixed address
                        syncEndpoint = "203.0.113.1";
                        url = string.Format("{0}://{1}/wsaconfigsync", proto, syncEndpoint);
                        mywebproxy = null;  // no need for a proxy where we are using a fixed IP
                        RENBEVIAUtils.WriteToTestLog(string.Format("NEW SYNC URI={0}", url), true);
                    } else {
                        RENBEVIAUtils.WriteToTestLog(string.Format("SyncError:{0}, Msg:{1}", ((HttpWebResponse)wex.Response).StatusCode, wex.Message), true);
                        // Rethrown as a plain Exception carrying only the message; the status code
                        // and the original exception are not passed on.
                        throw new Exception(wex.Message);
                    }
                } else {
                    throw new Exception(wex.Message);
                }
                // Single retry at the fallback address; a failure here is not retried and reaches
                // the caller as a plain Exception with only the message.
                try {
                    RENBEVIAUtils.SendRequest(url, nSyncConnectionTimeOut, headerCollection, mywebproxy, out output, out responseTime);
                } catch (Exception exc) {
                    throw new Exception(exc.Message);
                }
            }

            // Remember our Sync Endpoint for future use
            Settings settings = SettingsManager.GetInstance().GetSettings();
            // After a fallback this stores the fixed address rather than the on-premise name, so
            // the settings hold the endpoint that answered.
            settings.SyncEndpoint = syncEndpoint;

            RENBEVIAUtils.WriteToTestLog("Sync payload=" + output, true);

            // output holds whatever the successful request returned, from either the first attempt
            // or the retry.
            return RENBEVIAUtils.ParseSync(output, settings, out switchedService);
        }
        #endregion
    }
}
