using System;
using System.Text;
using System.ServiceModel;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.IO;
using RENBEVIA.Shared;
using System.Net.NetworkInformation;
using System.Reflection;

namespace RENBEVIAService
{
    [SvcMessageInspectorBehavior]
    public class Command : ICommand
    {
        /// <summary>
        /// Shared by all instances; non-null means StartDiagnostics has scheduled
        /// StartRunDiagnostics retries. It is cleared once a CPU monitor starts or StopDiagnostics
        /// runs.
        /// </summary>
        static System.Threading.Timer startRunDiagnosticsTimer = null;
        /// <summary>
        /// Per-instance timer armed by TempDisableService; StartService and disablePCProxy dispose
        /// it so a pending temporary disable stops firing. Because it is not static, another
        /// Command instance does not see it.
        /// </summary>
        System.Threading.Timer tempDisableTimer = null;
        /// <summary>
        /// Reset to the fail-closed code at the start of each CheckConnectivity call, raised within
        /// the call only to UPSTREAM_NEXTHOP_FOUND, and returned when the method ends without an
        /// earlier return.
        /// </summary>
        private static int ConnectionStatus = (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY;
        /// <summary>
        /// Substituted for an empty token in IsTokenValid, so an empty entry is compared as this
        /// fixed value (hashed if the stored password is a hash).
        /// </summary>
        const string BLANK_PASSWORD = "nop@ssw0rd";
        /// <summary>
        /// Upper bound given to CheckStringMaximumLength, with Encoding.Default, in IsTokenValid.
        /// </summary>
        const int MAX_PASSWORD_LENGTH = 1024;
        // Static variable to track if it's first time saving settings. first save will force config sync to properly enable Disable Proxy.
        static bool bIsFirstSave = true;
        /// <summary>
        /// Handle to the global settings mutex; each SaveSettings call assigns a fresh one.
        /// </summary>
        Mutex mutexSaveSettings = null;
        /// <summary>
        /// Handle to the global sync mutex; each ProtectedSync call assigns a fresh one.
        /// </summary>
        Mutex mutexSync = null;
        /// <summary>
        /// Set by Update to the UpdateManager singleton so its Version and last error can be logged
        /// when installation throws.
        /// </summary>
        static UpdateManager mgr = null;
        /// <summary>
        /// Thread body started by StartFPMan: creates a HeatMap, publishes it in
        /// Global.HeatMapWorker and starts it. A failure is only logged, so the thread ends
        /// quietly.
        /// </summary>
        void HeatMapWorkerMethod()
        {
            try
            {
                Global.HeatMapWorker = new HeatMap();
                Global.HeatMapWorker.Start();
            }
            catch (Exception e)
            {
                WriteToLog(string.Format("Error starting fpman thread. {0}", e.Message), "");
            }
        }

        /// <summary>
        /// Opens a log in the temp folder for appending, rotating it first when it exceeds its cap:
        /// the main log allows 1.5 MiB (1,572,864 bytes) and the stats log 0.5 MiB (524,288 bytes),
        /// and each is moved to its single _1 backup, replacing any older backup. Example: a
        /// 1,600,000-byte main log is moved to RENBEVIA_1.log and a new empty RENBEVIA.log is
        /// opened.
        /// </summary>
        private FileStream GetLogFile(string logFileName)
        {
            double MAX_LOG_FILE_SIZE = 1048576.0;
            string backupLogFileName = string.Empty;

            if (logFileName.Equals("RENBEVIA.log"))
            {
                MAX_LOG_FILE_SIZE = MAX_LOG_FILE_SIZE * 1.5;
                backupLogFileName = "RENBEVIA_1.log";
            }
            else if (logFileName.Equals("RENBEVIA_Stats.log"))
            {
                MAX_LOG_FILE_SIZE = MAX_LOG_FILE_SIZE * 0.5;
                backupLogFileName = "RENBEVIA_Stats_1.log";
            }

            logFileName = Path.GetTempPath() + logFileName;
            backupLogFileName = Path.GetTempPath() + backupLogFileName;
            // A missing file needs no size check; FileMode.Append creates it.
            if (!File.Exists(logFileName))
                return (new FileStream(logFileName, FileMode.Append));

            System.IO.FileInfo fi = new System.IO.FileInfo(logFileName);
            // Size is checked only when opening, so a file can pass the cap by the entry about to
            // be written.
            if (fi.Length > (MAX_LOG_FILE_SIZE))
            {
                if (File.Exists(backupLogFileName))
                    File.Delete(backupLogFileName);

                // If the move throws, the exception reaches the calling log method, whose catch
                // drops that entry.
                File.Move(logFileName, backupLogFileName);
            }

            return (new FileStream(logFileName, FileMode.Append));
        }

        /// <summary>
        /// Writes to the Windows Application event log under a fixed source, prefixing the module
        /// name; if writing fails for any reason the text goes to the file log instead.
        /// </summary>
        public void WriteToEventsLog(string text, string module)
        {
            try
            {
                EventLog eventLog = new EventLog();
                eventLog.Source = "Web Security Agent";
                eventLog.WriteEntry(String.Format("{0}: {1}", module, text));
            }
            catch (Exception)
            {
                WriteToLog(string.Format("Can not write to events log: {0}", text), module);
            }
        }

        /// <summary>
        /// Appends one tab-separated line to the main log. The lock on the instance serialises
        /// writers among this instance's threads only; any failure is swallowed so logging never
        /// breaks the caller, and the stream is closed on both paths.
        /// </summary>
        public void WriteToLog(string text, string module)
        {
            lock (this)
            {
                FileStream fs = null;
                try
                {
                    fs = GetLogFile("RENBEVIA.log");
                    // Each entry is local time, tab, module, tab, text, CRLF.
                    string logFormat = string.Format("{0}\t{1}\t{2}\r\n", System.DateTime.Now, module, text);
                    AddText(fs, logFormat);
                    fs.Close();
                }
                catch (Exception)
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }

        /// <summary>
        /// Same as WriteToLog but to the stats log with its smaller cap; RankServiceHosts uses it
        /// for host timings in debug mode.
        /// </summary>
        public void WriteToStatsLog(string text, string module)
        {
            lock (this)
            {
                FileStream fs = null;
                try
                {
                    fs = GetLogFile("RENBEVIA_Stats.log");
                    string logFormat = string.Format("{0}\t{1}\t{2}\r\n", System.DateTime.Now, module, text);
                    AddText(fs, logFormat);
                    fs.Close();
                }
                catch (Exception)
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }

        /// <summary>
        /// Pulls policy for the user through PolicySync with the stored endpoint, host, port and
        /// timeout, and saves the returned settings string when it differs from the current one,
        /// when the password differs, or on the first save of the process. If the server reports a
        /// restart is needed and the requested mode differs from inst.ServiceMode, it calls itself
        /// with that mode. Any failure is logged and rethrown with a Config Sync prefix, which
        /// CheckConnectivity looks for in the message.
        /// </summary>
        void Sync(string authKey, int serviceMode, string user, string domain, string machine)
        {
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;
            WriteToLog("Perform sync for user " + user, module);

            try
            { //517  sometimes the folder is locked so we remove it ones this way the we get a new one!
                SettingsManager settingManager = SettingsManager.GetInstance();
                Settings inst = settingManager.GetSettings();
                try
                {
                    // Removes the all-users data folder before syncing; the throw and the empty
                    // catch mean a folder that cannot be removed is ignored and the sync goes on.
                    if (!Common.RemoveAllUsersDataFolderAndContents())
                    {
                        throw new System.Exception("Folder still exists");
                    }
                }
                catch (System.Exception)
                {
                }


                // Copies taken before PolicySync runs, so the comparison below sees the values as
                // they were before the sync.
                string oldSettingsString = string.Copy(inst.GetSettingsString());
                string oldPassword = string.Copy(inst.Password);
                PolicySync pol = new PolicySync();
                pol.nSyncConnectionTimeOut = inst.Sync_ConnectionTimeOut;
                string buildNumber = inst.CurrentVersion;
                bool restartRequired = false;
                // restartRequired is filled by PolicySync; the version sent is the stored
                // CurrentVersion with a Remote_ prefix.
                string settings = pol.Sync(inst.SyncEndpoint, inst.ServiceURL, inst.ServicePort, authKey, serviceMode, user, domain, machine, "Remote_" + buildNumber, inst.AllowCompatMode, out restartRequired);

                // Always save settings = sync change auth key.
                if ((oldSettingsString != settings) || (inst.Password != oldPassword) || (bIsFirstSave == true))
                {
                    // Saved unencrypted; after this bIsFirstSave stays false for the rest of the
                    // process lifetime.
                    SaveSettings(settings, false);
                    bIsFirstSave = false;
                }

                if (restartRequired && (serviceMode != inst.ServiceMode))
                {
                    RENBEVIAUtils.WriteToTestLog(String.Format("Re-Sync due to ServiceMode switch: {0} vs {1}", serviceMode, inst.ServiceMode), true);
                    Sync(authKey, inst.ServiceMode, user, domain, machine);
                }

                WriteToLog("Sync successful", module);
            }catch (Exception exp)
            {
                WriteToLog(exp.Message, module);
                // The prefix matters: CheckConnectivity's catch branches on a message containing
                // Config Sync.
                throw new Exception(string.Format("Config Sync: {0}", exp.Message));
            }
        }

        /// <summary>
        /// Checks the token, then asks ServiceHostTest to reach the given host and port on behalf
        /// of the user; returns false and logs when TestHost throws, true otherwise. An invalid
        /// token throws UnauthorizedAccessException rather than returning false.
        /// </summary>
        public bool TestConnection(string host, int port, string user, string userDomain, string token)
        {
            if (!IsTokenValid(token))
               throw new UnauthorizedAccessException("Invalid Password");

            bool ret = true;
            ServiceHostTest hostTest = new ServiceHostTest();
            // Get current settings to access connection timeout.
            Settings settings = SettingsManager.GetInstance().GetSettings();
            // Environment.Version is the runtime's version, and this format puts Revision before
            // Build: a runtime 4.0.30319.42000 gives 4.0.42000.30319.
            string buildnumber = string.Format("{0}.{1}.{2}.{3}", Environment.Version.Major, Environment.Version.Minor, Environment.Version.Revision, Environment.Version.Build);

            try
            {
                hostTest.TestHost(new BNHost(0, host, port), user, userDomain, Environment.MachineName, "Remote_" + buildnumber, ref settings);
            }
            catch (System.Exception e)
            {
                WriteToLog(String.Format("Unable to send direct request to {0}:{1}. {2}", host, port, e.Message), "RENBEVIAService.exe");
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Lets ServiceHostTest pick another host from the current settings; newHost is its choice,
        /// which the ref overload compares with the previous host.
        /// </summary>
        void Fallback(string user, string domain, out string newHost)
        {
            // Get current settings to access connection timeout.
            Settings settings = SettingsManager.GetInstance().GetSettings();
            ServiceHostTest hostTest = new ServiceHostTest();
            hostTest.Fallback(user, domain, ref settings, out newHost);
        }

        /// <summary>
        /// Has ServiceHostTest rank the configured hosts into settings, logs each host's response
        /// time and host:port to the stats log when debug mode is on, then saves the whole settings
        /// string and logs the resulting ServiceURL.
        /// </summary>
        public void RankServiceHosts(string authKey, int serviceMode, string user, string domain, string machine)
        {
            try
            {
                // Get current settings to access connection timeout.
                Settings settings = SettingsManager.GetInstance().GetSettings();
                string originalHostList = settings.ServiceURLsAsFlattenedList;
                string debuglog = string.Empty;

                ServiceHostTest hostTest = new ServiceHostTest();
                string version = string.Format("{0}.{1}.{2}.{3}", Environment.Version.Major, Environment.Version.Minor, Environment.Version.Revision, Environment.Version.Build);

                bool restartRequired = false;
                hostTest.RankHosts(authKey, serviceMode, user, domain, machine, "Remote_" + version, ref settings, out restartRequired);

                debuglog = "{ ";
                foreach (BNHost host in settings.ServiceURLs)
                {
                    debuglog += host.responseTime;
                    debuglog += "|";
                    // string.Join over the name and port gives host:port, so a debug line looks
                    // like { 120|hostA:8080 250|hostB:8080 }.
                    debuglog += string.Join(":", host.hostName, host.port);
                    debuglog += " ";
                }
                debuglog += "}";
                if (settings.DebugMode == (int)DebugModeType.On)
                    WriteToStatsLog(debuglog, Assembly.GetExecutingAssembly().ManifestModule.Name);

                SaveSettings(settings.GetSettingsString(), false);
                WriteToLog("Service Host: " + settings.ServiceURL, Assembly.GetExecutingAssembly().ManifestModule.Name);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the available version string, or empty when no update is found or the check
        /// throws; failures are logged, not raised.
        /// </summary>
        public string IsUpdateAvailable(String user, String userDomainName, String machineName)
        {
            string version = string.Empty;

            WriteToLog("IsUpdateAvailable", Assembly.GetExecutingAssembly().ManifestModule.Name);

            try
            {
                UpdateManager manager = UpdateManager.Instance;

                manager.CheckUpdate(user, userDomainName, machineName);

                if (manager.IsUpdateAvailable)
                {
                    version = manager.Version;
                }
            }
            catch (Exception ex)
            {
                WriteToLog(String.Format("UpdateCheck failed: {0}", ex.Message), Assembly.GetExecutingAssembly().ManifestModule.Name);
            }

            return version;
        }

        /// <summary>
        /// Returns InstallUpdate's result, or -1 when it throws; a failure is recorded in the event
        /// log and in the file log together with the manager's last error.
        /// </summary>
        public int Update()
        {
            int result = -1;
            mgr = UpdateManager.Instance;
            try
            {
                result = mgr.InstallUpdate();
            }
            catch (Exception ex)
            {
                string eventMsg = string.Format("Update to version {0} failed: {1}", mgr.Version, ex.Message);
                WriteToEventsLog(eventMsg, "Update");
                WriteToLog(string.Format("Failed upgrading to version {0}: {1}", mgr.Version, mgr.GetLastError), string.Empty);
            }

            return result;
        }

        public bool IsUpdateInProgress()
        {
            return UpdateManager.Instance.IsUpdateInProgress;
        }

        /// <summary>
        /// Returns false when no update is running, otherwise whatever CancelDownload reports.
        /// </summary>
        bool TryCancelUpdate()
        {
            bool updateInProgress = UpdateManager.Instance.IsUpdateInProgress;

            if (updateInProgress)
                return UpdateManager.Instance.CancelDownload();

            return updateInProgress;
        }

        /// <summary>
        /// Returns the settings string with true passed to GetSettingsAsString; unlike SetSettings,
        /// no token is required.
        /// </summary>
        public void GetSettings(out string cryptSettings)
        {
            cryptSettings = SettingsManager.GetInstance().GetSettingsAsString(true);
        }

        /// <summary>
        /// Token-gated; the string is saved with the encrypted flag set.
        /// </summary>
        public void SetSettings(string newSettings, string token)
        {
            if (!IsTokenValid(token))
               throw new UnauthorizedAccessException("Invalid Password");

            SaveSettings(newSettings, true);
        }

        /// <summary>
        /// Writes a settings string through SettingsManager while holding a machine-wide Global
        /// mutex, so processes opening the same name take turns. The access rule grants everyone
        /// Modify and Synchronize so processes under other accounts can wait on it. If the mutex is
        /// not acquired within 20 seconds the save fails with Settings are locked by another
        /// process. Errors are logged and rethrown; the mutex is released only if it was acquired.
        /// </summary>
        void SaveSettings(string newSettingsString, bool encrypted)
        {
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;

            WriteToLog("Saving settings", module);
            bool hasMutex = false;
            bool mutexCreated = false;
            try
            {
                SettingsManager settingManager = SettingsManager.GetInstance();
                MutexSecurity mtxSecurity = new MutexSecurity();
                MutexAccessRule mtxRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                mtxSecurity.ResetAccessRule(mtxRule);
                // Initial ownership is false: the lock is taken only by WaitOne below.
                mutexSaveSettings = new Mutex(false, @"Global\RENBEVIASettingsChange", out mutexCreated, mtxSecurity);
                // Waits up to 20 seconds; an AbandonedMutexException from a holder that exited
                // without releasing is thrown here and lands in the catch with hasMutex still
                // false.
                hasMutex = mutexSaveSettings.WaitOne(20000);
                if (hasMutex)
                {
                    settingManager.SetSettings(newSettingsString, encrypted);
                    mutexSaveSettings.ReleaseMutex();
                }
                else
                {
                    throw new Exception("Settings are locked by another process");
                }
            }
            catch (Exception exp)
            {
                if (hasMutex == true)
                {
                    mutexSaveSettings.ReleaseMutex();
                }

                WriteToLog("Error in save settings. " + exp.Message, module);
                throw exp;
            }
        }

        /// <summary>
        /// Runs Sync under a second global mutex so only one sync runs at a time across processes.
        /// If the mutex is not taken within 20 seconds the sync is skipped without error; an
        /// exception from Sync releases the mutex and propagates to CheckConnectivity.
        /// </summary>
        void ProtectedSync(string authKey, int serviceMode, string user, string domain, string machine)
        {
            bool hasMutex = false;
            bool mutexCreated = false;
            try
            {
                MutexSecurity mtxSecurity = new MutexSecurity();
                MutexAccessRule mtxRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                mtxSecurity.ResetAccessRule(mtxRule);

                mutexSync = new Mutex(false, @"Global\RENBEVIASync", out mutexCreated, mtxSecurity);
                hasMutex = mutexSync.WaitOne(20000);

                RENBEVIAUtils.WriteToTestLog(String.Format("ProtectedSync-User{0},Domain={1}", user, domain), true);
                if (hasMutex)
                {
                    Sync(authKey, serviceMode, user, domain, machine);
                    mutexSync.ReleaseMutex();
                }
            }
            catch (Exception)
            {
                if (hasMutex == true)
                {
                    mutexSync.ReleaseMutex();
                }

                throw;
            }
        }

        /// <summary>
        /// Turns the local proxy on: cancels any pending temporary-disable timer, enables the
        /// PCProxy data controller and saves only if it then reports enabled. Every failure is
        /// rethrown with a StartService prefix, which CheckConnectivity's catch uses to tell it
        /// apart from a sync failure.
        /// </summary>
        public void StartService()
        {
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;
            WriteToLog("Forward to service", module);
            try
            {
                // Disposing the timer keeps a pending TempDisabledExpired from firing after the
                // proxy is enabled again.
                if (tempDisableTimer != null)
                    tempDisableTimer.Dispose();

                PCProxyLib.DataController controller = RENBEVIA.Shared.PCProxy.GetDataController();
                if (controller != null)
                {
                    controller.SetEnable(1);
                    // IsEnabled returns 1 when enabled; any other value means SetEnable did not
                    // take effect.
                    if (controller.IsEnabled() == 1)
                        controller.Save();
                    else
                        throw new System.Exception("Failed to enable Proxy");
                }
                else
                {
                    throw new System.Exception("Failed to get Proxy controller");
                }
            }
            catch (System.Exception e)
            {
                WriteToLog(String.Format("StartService: {0}", e.Message), module);
                throw new System.Exception(String.Format("StartService: {0}", e.Message), e);
            }

        }

        /// <summary>
        /// Starts the heat map: reuses an existing Global.HeatMapWorker, otherwise runs
        /// HeatMapWorkerMethod on a new thread unless a previous one is still alive. Errors are
        /// only logged.
        /// </summary>
        public void StartFPMan()
        {
            // Create FPMAN singleton
            try
            {
                WriteToLog(String.Format("Create FPMan thread"), "RENBEVIAService.exe");
                
                if (Global.HeatMapWorker != null)
                {
                    Global.HeatMapWorker.Start();
                }
                else
                {
                    // Only create a new HeatMap thread if either doesn't exist or not running.
                    if ((Global.HeatMapThread == null) || ((Global.HeatMapThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0))
                    {
                        // The ThreadState test treats Unstarted or Stopped as not running; any
                        // other state, such as Running or WaitSleepJoin, leaves the existing
                        // thread alone.
                        Global.HeatMapThread = new System.Threading.Thread(new System.Threading.ThreadStart(HeatMapWorkerMethod));
                        Global.HeatMapThread.Start();
                    }
                }
            }
            catch (Exception e)
            {
                WriteToLog("Error creating heat map thread. " + e.Message, "RENBEVIAService.exe");
            }
        }

        /// <summary>
        /// Does nothing while a retry timer exists. Otherwise it restarts an existing CPU monitor,
        /// or schedules StartRunDiagnostics.
        /// </summary>
        public void StartDiagnostics()
        {
            if (startRunDiagnosticsTimer == null)
            {
                if (Global.CpuMonitor_sInstance != null)
                {
                    // If an existing CPU monitor exist, signal it to start.
                    WriteToLog("Start CPU Monitor", "RENBEVIAService.exe");
                    Global.CpuMonitor_sInstance.Start();
                }
                else
                {
                    // If no CPU monitor thread exist, create a timer to start it.
                    WriteToLog("Start CPU Monitor Timer", "RENBEVIAService.exe");
                    // First attempt after 3 seconds, then every 3 minutes until a monitor starts;
                    // StartRunDiagnostics disposes the timer on success.
                    startRunDiagnosticsTimer = new System.Threading.Timer(new TimerCallback(StartRunDiagnostics), null, new System.TimeSpan(0, 0, 3), new System.TimeSpan(0, 3, 0));
                }
            }
            return;
        }


        /// <summary>
        /// Cancels the retry timer and stops and clears the CPU monitor; calling it when neither
        /// exists does nothing.
        /// </summary>
        public void StopDiagnostics()
        {
            if (startRunDiagnosticsTimer != null)
            {
                // The Dispose overload taking a WaitHandle returns without blocking instead of
                // waiting for a callback that is already running.
                startRunDiagnosticsTimer.Dispose(InvalidWaitHandle.Instance);
                startRunDiagnosticsTimer = null;
            }

            if (Global.CpuMonitor_sInstance != null)
            {
                WriteToLog("Stop Diagnostics", Assembly.GetExecutingAssembly().ManifestModule.Name);
                Global.CpuMonitor_sInstance.Stop();
                Global.CpuMonitor_sInstance = null;
            }
        }

        /// <summary>
        /// Converts the controller's integer state to bool, so any non-zero value is true;
        /// exceptions, including one from a null controller, reach the caller.
        /// </summary>
        public bool IsEnabled()
        {
            try
            {
                PCProxyLib.DataController controller = RENBEVIA.Shared.PCProxy.GetDataController();
                return Convert.ToBoolean(controller.IsEnabled());
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /**
         * Returns the connectivity policy result.
         **/
        public int CheckConnectivity(string user, string domain, bool bExecuteSync)
        {
            // Each call starts from the fail-closed code, so only this call's upstream detection
            // can change what the final return reports.
            ConnectionStatus = (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY;
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;
            bool testHostRequired = true;
            bool fallbackUsed = false;
            WriteToLog("Check Connectivity", module);
            try
            {
                // With no network interface up, the method returns before touching the proxy.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    WriteToLog("Not connected to network", module);
                    return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_NETWORK_NOT_DETECTED;
                }

                // The proxy is bypassed before probing, so the first test request shows what the
                // network itself returns.
                disablePCProxy();

                Settings settings = SettingsManager.GetInstance().GetSettings();
                // With the service disabled in settings and no sync requested, the stored Enabled
                // flag is final; when a sync is requested, the flag is checked again after the
                // sync.
                if (!settings.Enabled && !bExecuteSync)
                {
                    WriteToLog("RENBEVIA has been disabled via Centralized Management setting.", module);
                    return (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_RENBEVIA_DISABLED;
                }

                WriteToLog("Requesting test page", module);

                // Send the request with the more aggressive timeout
                string strResponse = string.Empty;
                HttpWebResponse response = null;
                long responseTime = 0;

                // Send request and determine upstream presence.
                try
                {
                    // Uses the shorter TP1 timeout; an exception or a null response returns
                    // CAPTIVE_PORTAL_NOT_DETECTED.
                    response = RENBEVIAUtils.SendRequest("http://servicetest.flex.obsavio.com/", settings.TP1_ConnectionTimeOut, null, null, out strResponse, out responseTime);
                    if (response == null)
                        throw new Exception("Could not get response from test request");
                }
                catch (Exception e)
                {
                    WriteToLog("Unable to send direct request. " + e.Message, module);
                    return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_CAPTIVE_PORTAL_NOT_DETECTED;
                }

                // If the page lacks the expected marker but the server answered 200 or 302,
                // something in the path replaced it. Example: a hotel login page served with 200
                // returns LOGIN_REQUIRED, while a 404 without the marker is logged and the check
                // continues.
                if (!strResponse.Contains("<i>Flex</i>"))
                {
                    if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Found))
                    {
                        WriteToLog("Captive portal detected, disabling service", module);
                        return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_LOGIN_REQUIRED;
                    }
                    else
                    {
                        WriteToLog("Could not determine captive portal status, enabling service", module);
                    }
                }


                // The Via header shows proxies between here and the test server. A match records
                // UPSTREAM_NEXTHOP_FOUND, but the method does not return yet: it still enables the
                // proxy and may sync, then disables the proxy and returns that code.
                string via = response.Headers.Get("VIA");

                if (via != null)
                {
                    if (via.Contains("Flex") || via.Contains("proxy (squid"))
                    {
                        WriteToLog("Found upstream BWFS, RENBEVIA service will be disabled", module);
                        ConnectionStatus = (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND;
                    }
                    else if (via.Contains("http_scan"))
                    {
                        WriteToLog("Found upstream Gateway Device, RENBEVIA service will be disabled", module);
                        ConnectionStatus = (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND;
                    }
                }
                else
                {
                    WriteToLog("No upstream adapter found, enabling service", module);
                }

                try
                {
                    // See if we can start the service
                    StartService();

                    try
                    {
                        // Determine if service is reachable
                        strResponse = string.Empty;
						
                        // Second probe with the regular ConnectionTimeOut, sent after
                        // StartService; the service's error text in the body counts as a failure,
                        // like a missing response.
                        response = RENBEVIAUtils.SendRequest("http://servicetest.flex.obsavio.com/", settings.ConnectionTimeOut, null, null, out strResponse, out responseTime);

                        if (response == null)
                            throw new Exception("Could not get response from test request");

                        if (strResponse.Contains("Obsavio RENBEVIA Error"))
                            throw new Exception();

                        // Clearing testHostRequired marks the service as reachable, which later
                        // decides how a sync failure is reported.
                        testHostRequired = false;
                        WriteToLog("Service is reachable (" + responseTime + "ms)", module);
                    }
                    catch (Exception)
                    {
                        // Only BWFS mode tries another host; a successful fallback returns
                        // SUCCESS_FALLBACK_USED unless an upstream proxy or a disabled setting
                        // takes priority.
                        if (settings.ServiceMode == ServiceModeType.BWFS)
                        {
                            WriteToLog(String.Format("Tried reaching service: {0}:{1}", settings.ServiceURL, settings.ServicePort), module);
                            if (Fallback(ref settings, user, domain))
                            {
                                fallbackUsed = true;
                                testHostRequired = false;
                            }
                        }
                    }

                    // Note, do not do compatibility fallback here. Same logic found in PolicySync. 
                    if ((testHostRequired) && (settings.ServiceMode == ServiceModeType.BYF) && (ConnectionStatus != (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND))
                        throw new Exception("2TestPage WSG");

                    // Execute config sync first if asked to do so. This would set user and domain.
                    if (bExecuteSync)
                    {
                        // Sync errors arrive here with the Config Sync prefix and are sorted out
                        // in the catch below.
                        ProtectedSync(settings.AuthKey, settings.ServiceMode, user, domain, Environment.MachineName);
                    }

                    // Order matters: upstream proxy first, then the Enabled flag, then fallback,
                    // then an unreachable service.
                    if (ConnectionStatus == (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND)
                    {
                        disablePCProxy();
                        return ConnectionStatus;
                    }

                    if (!settings.Enabled)
                    {
                        disablePCProxy();
                        return (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_RENBEVIA_DISABLED;
                    }

                    if (fallbackUsed)
                    {
                        return (int)CONNECTIVITY_POLICY_RESULTS.SUCCESS_FALLBACK_USED;
                    }

                    // testHostRequired still true here (a failed BWFS fallback or a mode other
                    // than BWFS or BYF) is turned into an exception so the catch applies the
                    // fail-open or fail-closed policy.
                    if (testHostRequired)
                        throw new Exception("2TestPage WSS");
                }
                catch (Exception e)
                {
                    // Only sync failures (Config Sync in the message, StartService absent) get
                    // special handling, in this order: central management disabled, then upstream
                    // proxy, then a reachable service. Any other failure falls through to the
                    // fail-open or fail-closed policy.
                    if (!e.Message.Contains("StartService") && e.Message.Contains("Config Sync"))
                    {
                        // Override setting from WSGSettings.
                        if (e.Message.ToLower().Contains("central management is disabled"))
                        {
                            if (!settings.Enabled)
                            {
                                disablePCProxy();
                                return (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_RENBEVIA_DISABLED;
                            }
                            else
                            {
                                return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_RENBEVIA_NOT_ACTIVATED;
                            }
                        }
                        else if (ConnectionStatus == (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND)
                        {
                            disablePCProxy();
                            return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_SYNC_FAILED;
                        }
                        // Variation of non-person LAN behind Gateway Appliance.
                        else if (!testHostRequired)
                        {
                            // The service answered but the sync failed, so this is reported as a
                            // fail-closed sync failure.
                            WriteToLog(String.Format("Sync failed: {0}", e.Message), module);
                            return (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_SYNC_FAILURE;
                        }
                    }

                    WriteToLog(string.Format("Unable to send proxy request.{0}.", (bExecuteSync == true ? "No Config Sync possible" : "")), module);

                    // FailOpen chooses between bypassing the proxy (temporary disable) and leaving
                    // the proxy state untouched (fail closed).
                    if (settings.FailOpen)
                    {
                        disablePCProxy();
                        WriteToLog("Failing open", module);
                        return (int)CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_SYNC_FAILURE;
                    }
                    else
                    {
                        WriteToLog("Failing closed", module);
                        return (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_SYNC_ONLY;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Unexpected errors, such as a failed settings read, end here and the method
                // returns ConnectionStatus.
                WriteToLog(String.Format("Connectivity Check failed: {0}", e.Message), module);
            }

            // A reachable service with nothing else to report also ends here, returning the value
            // set at the start of the call.
            return ConnectionStatus;
        }

        // Set host to use
        public void SetHost(string hostname, int port, string user, string domain)
        {
            // Accepts only a host already in ServiceURLs and only when AllowChangeHost is
            // non-zero; both refusals throw UnauthorizedAccessException. The host is tested first
            // and a failure is rethrown as a not-available message, so settings change only for a
            // host that passed the test.
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;

            // Get current settings.
            Settings settings = SettingsManager.GetInstance().GetSettings();

            if (settings.AllowChangeHost == 0)
            {
                throw new UnauthorizedAccessException("Illegal call to RENBEVIA SetHost (not allowed)");
            }


            // Make sure the host exist in the URL list - for supportability
            bool hostFound = false;
            BNHost selectedHost = null;
            foreach (BNHost host in settings.ServiceURLs)
            {
                // The match is by host name alone; TestHost uses the listed host's port, but the
                // port argument is what gets saved.
                if (host.hostName.Equals(hostname))
                {
                    hostFound = true;
                    selectedHost = host;
                    break;
                }
            }

            if (!hostFound)
            {
                throw new UnauthorizedAccessException("Illegal call to RENBEVIA SetHost (unknown host)");
            }
            else // Test for the host availability
            {
                string buildnumber = string.Format("{0}.{1}.{2}.{3}", Environment.Version.Major, Environment.Version.Minor, Environment.Version.Revision, Environment.Version.Build);
                ServiceHostTest hostTest = new ServiceHostTest();

                try
                {
                    hostTest.TestHost(selectedHost, user, domain, Environment.MachineName, "Remote_" + buildnumber, ref settings);
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("{0} temporarily not available. Details:{1}", hostname, e.Message));
                }

            }


            // Set and save the setting.
            settings.ServiceURL = hostname;
            settings.ServicePort = port;
            SaveSettings(settings.GetSettingsString(), false);

            return;
        }

        /// <summary>
        /// Applies the host chosen by the two-argument Fallback. If it differs from the current
        /// ServiceURL, the settings get the new host with port 8080 and are saved, and true is
        /// returned even if that save fails (the error is only logged). The same host means no
        /// alternative and returns false, as does any exception.
        /// </summary>
        bool Fallback(ref Settings settings, string user, string domain)
        {
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;
            string newHost = string.Empty;
            try
            {
                string priorHost = string.Copy(settings.ServiceURL);
                Fallback(user, domain, out newHost);
                if (!priorHost.Equals(newHost))
                {
                    settings.ServiceURL = newHost;
                    settings.ServicePort = 8080;
                    WriteToLog(String.Format("Fallback {0}->{1}:{2}", priorHost, newHost, settings.ServicePort), module);
                    try
                    {
                        SaveSettings(settings.GetSettingsString(), false);
                    }
                    catch (Exception e)
                    {
                        WriteToLog(String.Format("Error Fallback: {0}", e.Message), module);
                    }
                }
                else
                {
                    WriteToLog("Error Fallback - no fallback found. ", module);
                    return false;
                }
            }
            catch (Exception e)
            {
                WriteToLog(String.Format("Error Fallback: {0}", e.Message), module);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether a password is configured, without checking one.
        /// </summary>
        public bool HasToken()
        {
            Settings settings = SettingsManager.GetInstance().GetSettings();
            return settings.HasPassword;
        }

        // Client validation.
        public bool IsTokenValid(string token)
        {
            // Switch from disabled password to blank password.
            if (token.Equals(string.Empty))
            {
                // An empty token is checked as BLANK_PASSWORD, hashed below like any other token
                // when the stored password is a hash.
                token = BLANK_PASSWORD;
            }

            Settings settings = SettingsManager.GetInstance().GetSettings();
            // Tokens over MAX_PASSWORD_LENGTH, as measured by CheckStringMaximumLength, are
            // rejected before hashing.
            if (!RENBEVIAUtils.CheckStringMaximumLength(MAX_PASSWORD_LENGTH, token, Encoding.Default))
            {
                WriteToLog("Error token exceeded length", Assembly.GetExecutingAssembly().ManifestModule.Name);
                return false;
            }
            // When the stored password is a hash, the token is hashed with GetPasswordHash before
            // the ordinal, case-sensitive comparison; otherwise plain text is compared.
            string tokenToCompare = settings.HasPasswordHash ? RENBEVIAUtils.GetPasswordHash(token) : token;
            
            return (tokenToCompare.Equals(settings.Password));
        }

        /// <summary>
        /// Turns the local proxy off by setting the controller to 0, cancelling any
        /// temporary-disable timer first. Failures, including a null controller, are only logged
        /// and never thrown to the caller.
        /// </summary>
        void disablePCProxy()
        {
            string module = Assembly.GetExecutingAssembly().ManifestModule.Name;
            WriteToLog("Bypass service", module);

            try
            {
                if (tempDisableTimer != null)
                    tempDisableTimer.Dispose();
                RENBEVIA.Shared.PCProxy.GetDataController().SetEnable(0);

            }
            catch (System.Exception e)
            {
                WriteToLog(String.Format("Cannot bypass service: {0}", e.Message), module);
            }
        }
        // Locally disable connection to the service.
        public void TempDisableService()
        {
            // Get current settings to access connection timeout.
            Settings settings = SettingsManager.GetInstance().GetSettings();

            // Refused unless AllowTemporaryDisable is set. After bypassing the proxy it arms a
            // timer that uses TemporaryDisabledTimeout as both due time and period; the callback
            // disposes it on its first run, so it fires once.
            if (!settings.AllowTemporaryDisable)
            {
                throw new UnauthorizedAccessException("Illegal call to RENBEVIA TempDisable (policy)");
            }

            WriteToLog("Temporarily Disable Service", Assembly.GetExecutingAssembly().ManifestModule.Name);
            try
            {
                disablePCProxy();
            }
            catch (System.Exception e)
            {
                throw (e);
            }


            // Start timer for Temporary Disable service
            TimerCallback tempDisabledCB = TempDisabledExpired;
            // The new timer replaces the field; disablePCProxy above has already disposed any
            // earlier one.
            tempDisableTimer = new System.Threading.Timer(tempDisabledCB, null, settings.TemporaryDisabledTimeout, settings.TemporaryDisabledTimeout);
        }

        /// <summary>
        /// Ends a temporary disable: disposes the timer and saves the current settings unchanged.
        /// It does not re-enable the proxy itself.
        /// </summary>
        void TempDisabledExpired(object state)
        {
            tempDisableTimer.Dispose();
            WriteToLog("Temporary Disabled Time is up, ready to restart service", Assembly.GetExecutingAssembly().ManifestModule.Name);

            // This will force check connectivity by main application.
            Settings settings = SettingsManager.GetInstance().GetSettings();
            SaveSettings(settings.GetSettingsString(), false);
        }

        /// <summary>
        /// Requires a valid token and AllowDisable; both refusals throw UnauthorizedAccessException
        /// before the proxy is touched.
        /// </summary>
        public void StopService(string token)
        {
            Settings settings = SettingsManager.GetInstance().GetSettings();

            if (!IsTokenValid(token))
               throw new UnauthorizedAccessException("Invalid Password");

            if (!settings.AllowDisable)
               throw new UnauthorizedAccessException("Policy");

            try
            {
                disablePCProxy();
            }
            catch (System.Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// Restarts the proxy's Windows service. If it is running, asks the data controller to stop
        /// its process and waits up to 30 seconds for Stopped; if it is then stopped, starts it and
        /// waits up to 30 seconds for Running. Errors in either phase are only logged, so the
        /// method returns normally even if the service did not come back.
        /// </summary>
        public void RestartService()
        {
            try
            {
                WriteToLog("Restarting RENBEVIA Service", Assembly.GetExecutingAssembly().ManifestModule.Name);

                // 30 second timeout
                TimeSpan timeout = TimeSpan.FromMilliseconds(30000);

                // Get Service Controller for Obsavio RENBEVIA Service
                ServiceController sc = new ServiceController("ObsavioRENBEVIA");

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    WriteToLog("ObsavioRENBEVIA service is running, stop it", Assembly.GetExecutingAssembly().ManifestModule.Name);
                    try
                    {
                        RENBEVIA.Shared.PCProxy.GetDataController().StopProcess();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        WriteToLog("Service stopped", Assembly.GetExecutingAssembly().ManifestModule.Name);
                    }
                    catch (System.Exception e)
                    {
                        WriteToLog("Error stopping ObsavioRENBEVIA service: " + e.Message, Assembly.GetExecutingAssembly().ManifestModule.Name);
                    }
                }

                // A service that is not stopped at this point, for example one still stopping
                // after the wait, is only logged and not started.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    WriteToLog("Starting ObsavioRENBEVIA service", Assembly.GetExecutingAssembly().ManifestModule.Name);
                    try
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        // You don't need to set the password. restart of the service preserves it.
                        RENBEVIA.Shared.PCProxy.GetDataController();
                    }
                    catch (System.Exception e)
                    {
                        WriteToLog("Unable to start ObsavioRENBEVIA service: " + e.Message, Assembly.GetExecutingAssembly().ManifestModule.Name);
                    }
                }
                else
                {
                    WriteToLog("Service is not stopped so unable to start: Service status is "+ sc.Status.ToString(), Assembly.GetExecutingAssembly().ManifestModule.Name);
                }

                WriteToLog("Restart RENBEVIA Service Complete", Assembly.GetExecutingAssembly().ManifestModule.Name);
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The UTF-8 encoder's flag allows a byte-order mark, but GetBytes never emits one, so only
        /// the text bytes are written.
        /// </summary>
        static void AddText(FileStream fs, string value)
        {
            byte[] info = new UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length); 
        }

        /// <summary>
        /// Timer callback from StartDiagnostics: builds a CPU monitor from settings, publishes it
        /// in Global, and disposes the retry timer when Start succeeds. If Start returns false, the
        /// monitor is stopped and cleared so the next tick tries again. If Start throws, the error
        /// is logged, the monitor stays in Global and the timer keeps running, so the next tick
        /// replaces it.
        /// </summary>
        void StartRunDiagnostics(object obj)
        {
            Settings settings = SettingsManager.GetInstance().GetSettings();
            Global.CpuMonitor_sInstance = new CpuMonitor();

            // Set parameters for CPU monitor from settings.
            Global.CpuMonitor_sInstance.time_above_threshold = settings.CpuTimeAboveThreshold * 1000;
            Global.CpuMonitor_sInstance.cpu_threshold_restart = settings.CpuLoadPercentRestart;
            Global.CpuMonitor_sInstance.timer_getUsage_interval = 2000;
            Global.CpuMonitor_sInstance.sampling_time = 420000;
            Global.CpuMonitor_sInstance.detailedUpdate = false;
            Global.CpuMonitor_sInstance.trackOnlyObsavioRENBEVIA = true;

            // The interval and sampling time are logged as 2000/1000 = 2s and 420000/60000 = 7m.
            WriteToLog("Start Diagnostics: " + settings.CpuTimeAboveThreshold + "s, " + settings.CpuLoadPercentRestart + "%r, " + Global.CpuMonitor_sInstance.timer_getUsage_interval / 1000 + "s, " + Global.CpuMonitor_sInstance.sampling_time / 60000 + "m, " + Global.CpuMonitor_sInstance.detailedUpdate, Assembly.GetExecutingAssembly().ManifestModule.Name);

            try
            {
                if (Global.CpuMonitor_sInstance.Start())
                {
                    if (startRunDiagnosticsTimer != null)
                    {
                        startRunDiagnosticsTimer.Dispose();
                        startRunDiagnosticsTimer = null;
                    }
                }
                else
                {
                    Global.CpuMonitor_sInstance.Stop();
                    Global.CpuMonitor_sInstance = null;
                    WriteToLog("Failed Start CPU Monitor, retry..", "RENBEVIAService.exe");
                }
            }
            catch (Exception e)
            {
                WriteToLog("Error Start CPU Monitor - " + e.Message, "RENBEVIAService.exe");
            }
        }
    }
}
