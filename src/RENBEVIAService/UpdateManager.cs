/*
 * Checks a remote XML manifest for a newer installer, downloads it, checks its signature and
 * launches it with installer arguments. CheckUpdate must run first, because FetchInfo fills in the
 * version, download location, file name and major-upgrade flag that InstallUpdate later reads.
 * InstallUpdate then runs DownloadFile and InitInstaller in that order. The two steps share a
 * state field that drives IsUpdateInProgress, DidUpdateSucceed and CancelDownload. Failures at
 * each step are logged and rethrown as plain Exceptions whose messages nest the inner message, and
 * InstallUpdate also records the message for GetLastError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Security.WinTrust;
using RENBEVIA.Shared;

namespace RENBEVIAService
{
    /// <summary>
    /// Single shared instance holding the result of the last update check and the state of the
    /// current install, reached through Instance.
    /// </summary>
    public sealed class UpdateManager
    {
        /// <summary>
        /// Created lazily on first read of Instance and reused for the life of the process.
        /// </summary>
        private static UpdateManager instance;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostThreadMessage(int idThread, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 message number posted to each thread of a process by ShutDownProcesses to ask it
        /// to leave its message loop.
        /// </summary>
        private const UInt32 WM_QUIT = 0x12;
        /// <summary>
        /// Set by FetchInfo. It is true only when the manifest version is newer than this assembly,
        /// or when a major-upgrade candidate matches.
        /// </summary>
        private bool bUpdateAvailable;
        /// <summary>
        /// True when the new version has a higher Major than the installed one; InitInstaller uses
        /// it to pick the major-upgrade argument string.
        /// </summary>
        private bool bIsMajorUpgrade;
        private string sNewVersion;
        /// <summary>
        /// Full installer URL built by FetchInfo and read by DownloadFile; it stays null until a
        /// check has succeeded.
        /// </summary>
        private string sDownloadLocation;
        /// <summary>
        /// Installer file name taken from the manifest; it is checked against invalid file-name
        /// characters before it is joined to the local folder path.
        /// </summary>
        private string sFileName;
        /// <summary>
        /// Starts as IDLE, its default value, and is moved on by FetchInfo, DownloadFile,
        /// InitInstaller and InstallUpdate.
        /// </summary>
        private UpdateState currentState;
        private Settings mySettings;
        private string sInstallerLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\temp\";
        private const string sQuote = "\"";
        private string sLastError;
        private DateTime tLastChecked;
        /// <summary>
        /// Kept as a field so CancelDownload can reach the client that DownloadFile is using.
        /// </summary>
        private WebClient wc;
 
        /// <summary>
        /// States of the update cycle: FETCH_INFO while reading the manifest, DOWNLOAD_IN_PROGRESS
        /// and INSTALLING during InstallUpdate, FAILED after an aborted install, and IDLE once the
        /// installer has started.
        /// </summary>
        enum UpdateState
        {
            IDLE,
            FETCH_INFO,
            DOWNLOAD_IN_PROGRESS,
            INSTALLING,
            FAILED
        }

        private UpdateManager()
        {
        }

        public static UpdateManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpdateManager();
                }
                return instance;
            }
        }

        public string Version { get { return sNewVersion;}}

        public bool IsUpdateAvailable { get { return bUpdateAvailable; } }

        /// <summary>
        /// Returns true only when the state is DOWNLOAD_IN_PROGRESS and a client exists, after
        /// asking that client to cancel; in any other state it does nothing and returns false.
        /// </summary>
        public bool CancelDownload()
        {
            bool cancelled = false;

            if(currentState == UpdateState.DOWNLOAD_IN_PROGRESS && wc != null)
            {
                wc.CancelAsync();
                cancelled = true;
            }

            return cancelled;
        }

        public bool IsUpdateInProgress { get { return (currentState == UpdateState.DOWNLOAD_IN_PROGRESS || currentState == UpdateState.INSTALLING); } }

        /// <summary>
        /// Returns the process id of the started installer, which keeps running after this returns.
        /// On any failure it sets FAILED and stores the message for GetLastError, then throws with
        /// an "Update aborted:" prefix.
        /// </summary>
        public int InstallUpdate()
        {
            int id = -1;

            try
            {
                Log("InstallUpdate START");
                DownloadFile();
                id = InitInstaller();
                // IDLE here means the installer process was launched, not that it has finished
                // installing.
                currentState = UpdateState.IDLE;
                Log("InstallUpdate END");
            }
            catch (Exception ex)
            {
                sLastError = string.Format("Update aborted: {0}", ex.Message);
                currentState = UpdateState.FAILED;
                Log(string.Format("InstallUpdate {0}", sLastError));
                throw new Exception(sLastError);
            }

            return id;
        }

        /// <summary>
        /// True in every state except FAILED, including before any install has been tried.
        /// </summary>
        public bool DidUpdateSucceed { get { return currentState != UpdateState.FAILED; } }

        public string GetLastError { get { return sLastError; } }

        /// <summary>
        /// Downloads the installer to the user's local app data folder under sFileName. It needs
        /// sDownloadLocation and mySettings from an earlier CheckUpdate, since the Uri constructor
        /// and the ServiceMode check fail on null.
        /// </summary>
        private void DownloadFile()
        {
            Log("DownloadFile START");
            string sLocalFile;
            currentState = UpdateState.DOWNLOAD_IN_PROGRESS;
            
            Uri uri = new Uri(sDownloadLocation);            

            wc = new WebClient();
            // A null proxy is assigned to the client, so the request does not go through a proxy.
            WebProxy proxy = null;

            // Construct Header for BWFS
            WebHeaderCollection wHeaders = new WebHeaderCollection();
            if (mySettings.ServiceMode == ServiceModeType.BWFS)
            {
                // The auth key header is sent only in BWFS mode, matching the manifest request in
                // FetchInfo.
                wHeaders.Add("x-obsavio-wf-authkey", mySettings.AuthKey);
            }
            // The runtime version parts are joined in the order Major, Minor, Revision, Build. For
            // example, runtime 4.0.30319.42000 gives "Remote_4.0.42000.30319".
            string sVer = System.Environment.Version.Major + "." + System.Environment.Version.Minor + "." + System.Environment.Version.Revision + "." + System.Environment.Version.Build;

            string sAgent = "Remote_" + sVer;
            // These headers describe the account, machine and address of the current process,
            // unlike FetchInfo, which takes them from its caller.
            wHeaders.Add("x-obsavio-wf-user", System.Environment.UserName);
            wHeaders.Add("x-obsavio-wf-domain", System.Environment.UserDomainName);
            wHeaders.Add("x-obsavio-wf-machine", System.Environment.MachineName);
            wHeaders.Add("x-obsavio-wf-agent", sAgent);
            wHeaders.Add("x-forwarded-for", RENBEVIAUtils.GetIPAddress());

            wc.Proxy = proxy;
            wc.Headers = wHeaders;

            // The callback is added to the process-wide ServicePointManager, so it applies to
            // every HTTPS connection the process makes, not only this client.
            ServicePointManager.ServerCertificateValidationCallback += customCertificateValidation;

            sLocalFile = Common.UserLocalAppDataFolder + sFileName;

            Log(string.Format("DownloadFile {0}", sLocalFile));

            string errorLog = string.Empty;

            try
            {
                wc.DownloadFile(uri, sLocalFile);
            }
            catch(WebException exc)
            {
                // With a response, the message carries the HTTP status code; without one, for
                // example on a DNS or connection failure, only the WebException status is
                // reported.
                if (exc.Response != null)
                {
                    errorLog = string.Format("Download Error: Status={2}, Response Status={0}, {1}", ((HttpWebResponse)exc.Response).StatusCode, exc.Message, exc.Status);
                    Log(string.Format("DownloadFile {0}", errorLog));

                    // An exception thrown inside this catch block is not caught by the general
                    // catch below, so the WebException message is not wrapped a second time.
                    throw new Exception(errorLog);
                }
                else
                {
                    errorLog = string.Format("Download Error: Status={0}, {1}", exc.Status, exc.Message);
                    Log(string.Format("DownloadFile {0}", errorLog));

                    throw new Exception(errorLog);
                }
            }
            catch (Exception excep)
            {
                errorLog = string.Format("Download Error: {0}", excep.Message);
                Log(string.Format("DownloadFile {0}", errorLog));

                throw new Exception(errorLog);
            }
            finally
            {
                // Logged whether the download succeeded or threw.
                Log("DownloadFile END");
            }
        }

        private static List<string> Parse(string data, string delimiter)
        {
            if (data == null)
            {
                return null;
            }

            if (!delimiter.EndsWith("="))
            {
                delimiter += "=";
            }

            if (!data.Contains(delimiter))
            {
                return null;
            }

            List<string> results = new List<string>();
            int pos = data.IndexOf(delimiter) + 3;
            int len = (data.IndexOf(',', pos) - pos);
            if (len == 0)
            {
                return null;
            }
            else if (len > 0)
            {
                results.Add(data.Substring(pos, len));

                List<string> additionalResults = Parse(data.Substring(pos + len), delimiter);
                if (additionalResults != null)
                {
                    results.AddRange(additionalResults);
                }
            }
            else
                results.Add(data.Substring(pos));
            return results;
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no SSL policy errors; any
        /// name mismatch or chain error rejects it.
        /// </summary>
        private static bool customCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            if (error == SslPolicyErrors.None)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the downloaded file may be run, based only on the result of
        /// Interop.CheckSignature.
        /// </summary>
        private bool IsValidInstaller(string file)
        {
            return Interop.CheckSignature(file);
        }

        /// <summary>
        /// Posts WM_QUIT to every thread of every running process with each given name, without
        /// waiting for the processes to exit. Any failure is logged and rethrown as a plain
        /// Exception.
        /// </summary>
        private void ShutDownProcesses(string[] processNames)
        {
            try
            {
                Log("ShutDownProcesses");
                Process[] processCollection = null;
                foreach (string processName in processNames)
                {                    
                    Log(string.Format("ShutDownProcesses {0}", processName));
                    processCollection = Process.GetProcessesByName(processName);                  
                    if (processCollection != null)
                    {
                        foreach (Process p in processCollection)
                        {
                            foreach (ProcessThread t in p.Threads)
                            {
                                PostThreadMessage(t.Id, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log(string.Format("Failed shutting down processes {0}:{1}", processNames, ex.Message));
                throw new Exception(string.Format("Failed shutting down processes {0}:{1}", processNames, ex.Message));
            }
        }

        /// <summary>
        /// Builds the installer arguments, checks the downloaded file, asks named processes to quit
        /// and then starts the installer through the shell. It returns the new process id.
        /// </summary>
        private int InitInstaller()
        {
            Log("Install START");
            string sParams = "";

            if (bIsMajorUpgrade)
            {
                sParams = CurrentParametersForMajorUpgrade();
            }
            else
            {
                // Fixed arguments for a non-major update: a silent reinstall of all features with
                // reboot suppressed and a verbose log written to the root of drive C.
                sParams = "/s /v\"/qb!- /lvmo c:\\setup.log AU=1 REINSTALLMODE=vomus REINSTALL=ALL REBOOT=REALLYSUPPRESS\"";
            }

            string[] processNames = new string[] { "wsaconfiguration" };

            int id = -1;
            // The state becomes INSTALLING before the signature check, so a rejected file leaves
            // it there until InstallUpdate catches the exception and sets FAILED.
            currentState = UpdateState.INSTALLING;
            if (!IsValidInstaller(Common.UserLocalAppDataFolder + sFileName))
            {
                Log(string.Format("Install {0}", "installer invalid"));
                throw new Exception("Installer invalid");
            }

            try
            {
                // A failure to stop processes does not stop the install; only its message is kept
                // in sLastError.
                ShutDownProcesses(processNames);
            }
            catch (Exception ex)
            {
                sLastError = ex.Message;
            }

            Process p;
            try
            {
                p = new Process();
                p.StartInfo.FileName = Common.UserLocalAppDataFolder + sFileName;
                p.StartInfo.Arguments = sParams;
                // Shell execute is used and no wait follows, so the method returns as soon as the
                // process has started.
                p.StartInfo.UseShellExecute = true;

                Log(string.Format("Install starting process={0}, params={1}", p.StartInfo.FileName, p.StartInfo.Arguments));
                p.Start();
                id = p.Id;
            }
            catch (Exception ex)
            {
                Log(string.Format("Installation failed, error {0}", ex.Message));
                throw new Exception(string.Format("Installation failed, error {0}", ex.Message));
            }
      
            Log("Install END");
            return id;
        }

        /// <summary>
        /// Builds the major-upgrade arguments from the current settings, loading them first if no
        /// check has run. The two sQuote arguments, placeholders {0} and {12}, wrap everything
        /// after /v into a single quoted argument.
        /// </summary>
        private string CurrentParametersForMajorUpgrade()
        {
            if(mySettings == null)
            {
                mySettings = SettingsManager.GetInstance().GetSettings();
            }

            bool exists;
            RENBEVIAUtils.IsWatchdogInstalled(out exists);

            return string.Format("/s /v{0}/qb!- /lvmo {13} AU=1 SERVICE_URL={1} SERVICE_PORT={2} SERVICE_MODE={3}{4}{5}{6}{7}{8}{9}{10}{11}{12}",
                                                                                                                               sQuote,
                                                                                                                               mySettings.ServiceURL,
                                                                                                                               mySettings.ServicePort,
                                                                                                                               (mySettings.ServiceMode == ServiceModeType.BYF) ? "1" : "0",
                                                                                                                               (mySettings.ServiceMode == ServiceModeType.BWFS) ? " AUTH_KEY=" + mySettings.AuthKey : string.Empty,
                                                                                                                               (mySettings.DebugMode == (int)DebugModeType.On) ? " DEBUG=1" : string.Empty,
                                                                                                                               (mySettings.AllowRemove) ? " ALLOW_REMOVE=1" : "",
                                                                                                                               (mySettings.PLO) ? " PLO=1" : "",
                                                                                                                               (mySettings.FailOpen) ? " FAIL_OPEN=1" : "",
                                                                                                                               (mySettings.UserMode == UserModeType.Silent) ? " USER_MODE=1" : string.Empty,
                                                                                                                               (mySettings.DisableGoogleStats) ? " COLLECTSTATS=0" : string.Empty,
                                                                                                                               " REBOOT=REALLYSUPPRESS",
                                                                                                                               sQuote,
                                                                                                                               System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"logs", @"upgrade.log"));

        }

        /// <summary>
        /// Reloads settings on every call so that endpoint or mode changes take effect, then
        /// fetches the manifest. Any error comes back with an "Update Check failed:" prefix.
        /// </summary>
        public void CheckUpdate(string userName, string userDomainName, string machineName)
        {
            try
            {
                mySettings = SettingsManager.GetInstance().GetSettings();                
                FetchInfo(userName, userDomainName, machineName);
            }
            catch(Exception ex)
            {
                throw new Exception(string.Format("Update Check failed:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Changes only when FetchInfo reaches its end without error; until then it is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastChecked { get { return tLastChecked; } }

        /// <summary>
        /// True only when more than 24 hours have passed since the last successful check. With a
        /// check at 10:00 UTC, it stays false through 10:00 the next day because the comparison
        /// returns 0, and turns true just after. Before any successful check it is true, because
        /// tLastChecked is still DateTime.MinValue.
        /// </summary>
        public bool ShouldCheckUpdate
        {
            get
            {
                DateTime now = DateTime.UtcNow;

                TimeSpan timeSpan = now.Subtract(tLastChecked);

                if ((new TimeSpan(24, 0, 0)).CompareTo(timeSpan) >= 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the inner text of a matching node
        /// </summary>
        /// <param name="doc">Document to search</param>
        /// <param name="xmlPath">Path of the node to match</param>
        /// <returns>Inner text of the node, or empty string</returns>
        private string GetInnerTextForNode(ref XmlDocument doc, string xmlPath)
        {
            string result = string.Empty;
            // A missing node gives an empty string here. The direct SelectSingleNode calls in
            // FetchInfo instead throw a NullReferenceException when their node is absent.
            XmlNode node = doc.SelectSingleNode(xmlPath);

            if(node != null)
            {
                result = node.InnerText;
            }
            return result;
        }

        /// <summary>
        /// Fetches the update manifest and fills the version, upgrade flags, download URL and file
        /// name in turn. A failure partway leaves the fields set before it changed and the rest as
        /// they were.
        /// </summary>
        private void FetchInfo(string user, string domain, string machine)
        {
            try
            {
                string info = string.Empty;

                if (mySettings == null)
                {
                    mySettings = SettingsManager.GetInstance().GetSettings();
                }

                currentState = UpdateState.FETCH_INFO;

                string url = string.Empty;
                long lResponseTime;
                XmlDocument doc = new XmlDocument();
                WebProxy proxy = null;

                // Construct Header for BWFS
                WebHeaderCollection wHeaders = new WebHeaderCollection();

                url = "https://" + mySettings.UpdateEndpoint;
                if (!string.IsNullOrEmpty(mySettings.UpdateEndpointOverride)
                    && mySettings.ServiceMode == ServiceModeType.BYF)
                {
                    Uri uriResult;
                    if (Uri.TryCreate("https://" + mySettings.UpdateEndpointOverride, UriKind.Absolute, out uriResult)
                        || Uri.TryCreate(mySettings.UpdateEndpointOverride, UriKind.Absolute, out uriResult))
                    {
                        // Only use this if it parses as a URI or a URI with https:// prefix
                        url = uriResult.AbsoluteUri;
                    }
                }

                if (mySettings.ServiceMode == ServiceModeType.BWFS)
                {
                    // A URL that already names an .xml file is used as is; otherwise a manifest
                    // name that depends on the mode is appended.
                    if (!url.EndsWith(".xml"))
                    {
                        url += @"/update_bwfs.xml";
                    }
                    wHeaders.Add("x-obsavio-wf-authkey", mySettings.AuthKey);
                }
                else
                {
                    if (!url.EndsWith(".xml"))
                    {
                        url += @"/update_wsg.xml";
                    }
                }

                Log(string.Format("FetchInfo: {0}", url));

                wHeaders.Add("x-obsavio-wf-user", user);
                wHeaders.Add("x-obsavio-wf-domain", domain);
                wHeaders.Add("x-obsavio-wf-machine", machine);
                wHeaders.Add("x-forwarded-for", RENBEVIAUtils.GetIPAddress());

                info = string.Empty;
                
                // The manifest request uses a 10000 timeout value and no proxy; the measured
                // response time is not used.
                RENBEVIAUtils.SendRequest(url, 10000, wHeaders, proxy, out info, out lResponseTime);

                doc.LoadXml(info);
                string sActualVersion;
                // The version element is required: LoadXml throws on a bad body, this line throws
                // if the node is missing, and the Version constructor throws on text it cannot
                // parse.
                sActualVersion = doc.SelectSingleNode("/updateinfo/general/version").InnerText;

                System.Version version = new System.Version(sActualVersion);
                System.Version installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
                bIsMajorUpgrade = false;
                switch (version.CompareTo(installedVersion))
                {
                    case 0:
                         Log(string.Format("{0} same as {1}", sActualVersion, installedVersion.ToString()));
                         bUpdateAvailable = false;
                        break;
                    case 1:
                        Log(string.Format("{0} newer than {1}", sActualVersion, installedVersion.ToString()));
                        bUpdateAvailable = true;
                        if (version.Major > installedVersion.Major)
                        {
                            bIsMajorUpgrade = true;
                        }
                        break;
                    case -1:
                        Log(string.Format("{0} older than {1}", sActualVersion, installedVersion.ToString()));
                        bUpdateAvailable = false;
                        break;
                }


                sNewVersion = doc.SelectSingleNode("/updateinfo/general/version").InnerText;

                // Always check for Major Upgrade.
                bool majorUpgrade = false;
                if (!bIsMajorUpgrade)
                {
                    string latestVersion = GetInnerTextForNode(ref doc, "/updateinfo/general/majorupgradeversion");

                    if (!string.IsNullOrEmpty(latestVersion))
                    {
                        System.Version majorVersion = new System.Version(latestVersion);

                        string sCandidate = GetInnerTextForNode(ref doc, "/updateinfo/general/majorupgradecandidate");
                        if ((majorVersion.Major > installedVersion.Major) && (!string.IsNullOrEmpty(sCandidate)))
                        {
                            System.Version candidateVersion = new System.Version(sCandidate);
                            majorUpgrade = (candidateVersion.CompareTo(installedVersion) <= 0);
                        }

                        if (majorUpgrade)
                        {
                            sNewVersion = latestVersion;
                            bUpdateAvailable = true;
                            bIsMajorUpgrade = true;
                        }
                    }
                }

                // The path picks the x64 or x86 element for the OS. The "locationmu" element is
                // used only when the second route above chose the upgrade; a major upgrade found
                // by the first comparison reads "location".
                string sDL = "/updateinfo/files/file/action/";

                if (RENBEVIAUtils.Is64BitOperatingSystem())
                {
                    sDL += "x64/";
                }
                else
                {
                    sDL += "x86/";
                }

                if (majorUpgrade)
                {
                    sDL += "locationmu";
                }
                else
                {
                    sDL += "location";
                }

                sDownloadLocation = GetInnerTextForNode(ref doc, sDL);

                // Falls back to the element without an architecture when the specific one is
                // missing or empty.
                if (string.IsNullOrEmpty(sDownloadLocation))
                {
                    sDownloadLocation = GetInnerTextForNode(ref doc, "/updateinfo/files/file/action/location");
                }

                // The name attribute of the first file element is required; a missing element or
                // attribute throws here.
                sFileName = doc.SelectSingleNode("/updateinfo/files/file").Attributes.GetNamedItem("name").InnerText;

                // Rejecting invalid file-name characters, which include path separators, and the
                // names "." and ".." keeps the later joins to the local folder from leaving that
                // folder.
                if (sFileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0
                    || sFileName == "." || sFileName == "..")
                {
                    throw new Exception(string.Format("Invalid installer file name: {0}", sFileName));
                }

                // A location that does not end in .exe is treated as a folder. For example,
                // location ".../dl" with name "setup.exe" becomes ".../dl/setup.exe".
                if (!sDownloadLocation.EndsWith(".exe"))
                {
                    sDownloadLocation = string.Format("{0}/{1}", sDownloadLocation, sFileName);
                }

                // Stamped only after every step above succeeded, so a failed check leaves
                // ShouldCheckUpdate true.
                tLastChecked = DateTime.UtcNow;

                Log(string.Format("ver={0}, uri={1}, file={2}", sNewVersion, sDownloadLocation, sFileName));
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged before the exception is passed on to
                // CheckUpdate, which wraps it.
                Log(string.Format("Exception {0}, {1}", ex.Message, ex.StackTrace));
                throw ex;
            }
        }

        private void Log(string msg)
        {
        }
    }
}
