/*
 * Runs a Windows service whose worker thread loads settings, starts a named-pipe WCF host and then
 * ends, leaving the host to serve client calls. OnStart launches ServiceWorkerMethod on a new
 * thread. That method picks a settings source in a fixed order: an existing settings file, then a
 * registry value via CheckMigrate, then a shipped setup.config. It applies a temporary AllowRemove
 * override, saves when needed, tidies Start Menu folders in silent mode and opens the host. The
 * static host is shared with OnStop, which closes it.
 */
using System;
using System.Net;

using System.IO;
using System.Net.Sockets;

using System.Threading;

using RENBEVIA.Shared;

using System.ServiceModel;

using System.ServiceModel.Description;

using System.ServiceProcess;

using System.ComponentModel;

using System.Linq;

using System.Management;

using System.Reflection;


using Security.WinTrust;

namespace RENBEVIAService
{
    public class Service : ServiceBase
    {
        /// <summary>
        /// Static so that OnStop, the worker's ThreadAbortException handler and a restarted worker
        /// all see the same host; it stays open after the worker thread returns.
        /// </summary>
        internal static ServiceHost host;
        /// <summary>
        /// Used here only as a local logger; the same Command type is also what the WCF host
        /// instantiates per call.
        /// </summary>
        Command command = new Command();
        /// <summary>
        /// Null until ServiceWorkerMethod assigns it, so log calls made from OnStart pass null as
        /// the module name.
        /// </summary>
        private string moduleName;
        private Thread workerThread;
        private IContainer components;

        public Service()
        {
        	InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                command.WriteToLog("Service starting", string.Empty);

                try
                {
                    RequestAdditionalTime(60000);
                }
                catch (NotImplementedException)
                {
                    // Mono's ServiceBase has no service control manager to ask.
                }

                // Starts a worker only when there is none, or when its state has the Unstarted or
                // Stopped flag. Running is the zero value of ThreadState, so a live worker gives 0
                // here and no second thread is started.
                if (workerThread == null || (workerThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0)
                {
                    command.WriteToLog("Starting service thread", string.Empty);
                    workerThread = new Thread(ServiceWorkerMethod);
                    workerThread.Start();
                }

            }
            catch (Exception ex)
            {
                command.WriteToLog("Error starting service: " + ex.Message, moduleName);
                Global.WriteEventLog(" - Error starting service. " + ex.Message);
            }
        }

        /// <summary>
        /// The host is closed only when a worker was started; clearing workerThread lets the next
        /// OnStart create a fresh one.
        /// </summary>
        protected override void OnStop()
        {
            if (workerThread != null)
            {
                command.WriteToLog("Shutting down RENBEVIA Service", moduleName);
                if (host != null)
                {
                    host.Close();
                    host = null;
                }
                workerThread = null;
            }
			this.ExitCode = 0;
        }


        /// <summary>
        /// Runs once per start and returns after opening the host. Settings steps log their
        /// failures and go on, but an unreadable setup.config is rethrown and ends in the outer
        /// catch, which stops the service.
        /// </summary>
        public void ServiceWorkerMethod()
        {
            try
            {
                string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                appDir = appDir.Replace(@"file:\", "").Replace(@"file:", "");

                string tempConfigFile = Path.Combine(appDir, "setup.config");
                moduleName = Assembly.GetExecutingAssembly().ManifestModule.Name;

                // A host left from an earlier run is closed before a new one is built and assigned
                // below.
                if (host != null)
                {
                    host.Close();
                }

                command.WriteToLog("RENBEVIA Service starting", moduleName);

                Settings set = new Settings();
                string migrateSettings = string.Empty;

                bool tempConfigFileExists = File.Exists(tempConfigFile);
                bool settingsExists = File.Exists(RENBEVIAUtils.SettingsFile);
                bool arpSettingsExists = File.Exists(System.IO.Path.GetTempPath() + "renbevia.tmp");

                // An existing settings file takes precedence, so the registry and setup.config are
                // consulted only on first run or after migration.
                if (settingsExists)
                {
                    try
                    {
                        command.WriteToLog("Open settings", moduleName);
                        set.Open(RENBEVIAUtils.SettingsFile, true);

                        CheckWatchdogUpdate(appDir);
                    }
                    catch (Exception ex)
                    {
                        command.WriteToLog(string.Format("Failed to load Settings {0}: {1}", RENBEVIAUtils.SettingsFile, ex.Message), moduleName);
                    }
                }
                else
                {
                    // CheckMigrate deletes the registry copy before returning it, so until Save
                    // succeeds below, the returned string is the only copy of those settings.
                    migrateSettings = CheckMigrate();

                    if (!migrateSettings.Equals(string.Empty))
                    {
                        command.WriteToLog(string.Format("Settings to migrate"), moduleName);
                        set = new Settings(migrateSettings);
                        // Marks the settings for writing to the settings file further down.
                        set.SaveFlag = true;

                        CheckWatchdogUpdate(appDir);
                    }
                    else if (tempConfigFileExists)
                    {
                        command.WriteToLog("Init settings", moduleName);

                        try
                        {
                            System.IO.Directory.CreateDirectory(RENBEVIAUtils.SettingsPath);
                        }
                        catch (Exception ex)
                        {
                            command.WriteToLog(String.Format("Cannot create {0}, details:{1}", RENBEVIAUtils.SettingsPath, ex.Message), moduleName);
                        }
                        try
                        {
                            set.Open(tempConfigFile, false);
                            command.WriteToLog("Settings loaded", moduleName);
                            set.SaveFlag = true;
                        }
                        catch (Exception ex)
                        {
                            command.WriteToLog(String.Format("Failed to load settings {0}, {1}, {2}", tempConfigFile, ex.Message, ex.StackTrace), moduleName);
                            // Rethrown so the outer catch logs, writes the event log and calls
                            // Stop; a first install without readable settings does not keep
                            // running.
                            throw ex;
                        }
                    }
                }


                // Applied after any source was loaded, so the temporary file's AllowRemove value
                // overrides the one just read.
                if (arpSettingsExists)
                {
                    command.WriteToLog("Migrate setting ARP", moduleName);
                    try
                    {
                        StreamReader sr = File.OpenText(System.IO.Path.GetTempPath() + "renbevia.tmp");


                        while (!sr.EndOfStream)
                        {
                            string pair = sr.ReadLine();
                            // Each line is "key=value". For "AllowRemove=1", Convert.ToInt16 gives
                            // 1 and ToBoolean gives true; "0" gives false. A non-numeric value
                            // throws, and the file is then left in place because the delete comes
                            // after the loop.
                            string[] keyValuePair = pair.Split("=".ToCharArray());
                            if (keyValuePair[0] == "AllowRemove")
                            {
                                set.AllowRemove = Convert.ToBoolean(Convert.ToInt16(keyValuePair[1]));
                            }
                        }
                        sr.Close();
                        File.Delete(System.IO.Path.GetTempPath() + "renbevia.tmp");
                    }
                    catch (Exception ex)
                    {
                        command.WriteToLog("Failed migrate ARP:" + ex.Message, moduleName);
                    }
                }


                // Covers both the migration and setup.config paths. After a successful save
                // setup.config is deleted, so the next start takes the settings-file branch.
                if (set.SaveFlag)
                {
                    try
                    {
                        set.SaveFlag = false;
                        command.WriteToLog("Save settings", moduleName);
                        set.Save(RENBEVIAUtils.SettingsFile);
                        File.Delete(tempConfigFile);
                    }
                    catch (Exception ex)
                    {
                        command.WriteToLog("Failed save settings. " + ex.Message, moduleName);
                    }

                }


                string comDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                comDataPath = comDataPath + @"\Microsoft\Windows\Start Menu\Programs\Barracuda\";

                String renbeviaProgramsFolder = comDataPath + @"Web Security Agent\";

                // In silent mode the Start Menu entries are removed; the parent folder goes too
                // once it has no subfolders left.
                if (set.UserMode == UserModeType.Silent)
                {
                    if (Directory.Exists(renbeviaProgramsFolder))
                    {
                        try
                        {
                            command.WriteToLog("Silent mode, deleting start program folder.  " + renbeviaProgramsFolder, moduleName);
                            Directory.Delete(renbeviaProgramsFolder, true);
                        }
                        catch (Exception ex)
                        {
                            command.WriteToLog("Silent mode, could not delete start program folder. " + renbeviaProgramsFolder + " " + ex.Message, moduleName);
                        }
                        DirectoryInfo folderInfo = new DirectoryInfo(comDataPath);
                        if (folderInfo.GetDirectories().Count() == 0)
                        {
                            // Outside any inner try, so a failure here reaches the outer catch and
                            // stops the service.
                            Directory.Delete(comDataPath, true);
                        }
                    }


                }

                // The service host allows our application that is running in user context 
                // to send Service Host commands, such as shut down the service. There 
                // is no custom code required for the service host, we just have to instantiate it.

                try
                {
                    // Transport security with EncryptAndSign encrypts and signs pipe traffic;
                    // access is further decided by Windows groups and the custom authorization
                    // manager set below.
                    NetNamedPipeBinding netPipeBindings = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                    netPipeBindings.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;

                    Uri uri = new Uri("net.pipe://127.0.0.1/SelraLio/");
                    host = new ServiceHost(typeof(Command), new Uri[] { uri });
                    host.Authorization.PrincipalPermissionMode = System.ServiceModel.Description.PrincipalPermissionMode.UseWindowsGroups;
                    host.Authorization.ServiceAuthorizationManager = new SvcAuthorizationMgr();
                    // All twenty endpoints expose the same ICommand contract, each under its own
                    // relative address appended to the pipe base URI.
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "WriteToLog");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "WriteToEventsLog");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "StartService");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "StopService");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "TempDisableService");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "IsDiagnosticInfoAvailable");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "MoveDiagnosticFiles");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "HasToken");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "IsTokenValid");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "CheckConnectivity");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "TestConnection");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "Sync");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "RankServiceHosts");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "SetHost");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "SetSettings");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "GetSettings");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "IsEnabled");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "IsUpdateAvailable");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "Update");
                    host.AddServiceEndpoint(typeof(ICommand), netPipeBindings, "IsUpdateInProgress");
                    // ServiceHost adds a ServiceDebugBehavior by default, so Find returns it; this
                    // sends server exception details to pipe clients inside faults.
                    host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;


                    command.WriteToLog("Open host", moduleName);
                    host.Open();
                }
                catch (Exception ex)
                {
                    // A host that fails to open is only logged; the service keeps running but
                    // clients cannot reach it.
                    command.WriteToLog("Error starting communication channel: " + ex.Message, moduleName);
                }


                command.WriteToLog("RENBEVIA Service started", moduleName);
            }
            catch (ThreadAbortException)
            {
                // Closes and clears the shared host when the worker is aborted mid-start.
                Command command = new Command();
                command.WriteToLog("Shutting down RENBEVIA Service", moduleName);
                if (host != null)
                {
                    host.Close();
                    host = null;
                }

            }
            catch (Exception ex)
            {
                command.WriteToLog("Error starting service: " + ex.Message, moduleName);
                Global.WriteEventLog(" - Error starting service. " + ex.Message);
                Stop();
            }

        }

        /// <summary>
        /// On 64-bit systems both wsawdReg.sys and wsawdFile.sys must be in the drivers folder; on
        /// 32-bit, wsawd.sys alone counts. The files argument is not read.
        /// </summary>
        private static bool IsWatchdogInstalled(string[] files, string tDir)
        {
            if (RENBEVIAUtils.Is64BitOperatingSystem())
            {
                return File.Exists(Path.Combine(tDir, "wsawdReg.sys")) && File.Exists(Path.Combine(tDir, "wsawdFile.sys"));
                    
            } else
            {
                return File.Exists(Path.Combine(tDir, "wsawd.sys"));
            }
        }

        /// <summary>
        /// Called only on the settings-file and migration paths. It moves driver files shipped in
        /// the application folder into System32\Drivers, or deletes them from the application
        /// folder when no watchdog is installed.
        /// </summary>
        private void CheckWatchdogUpdate(string appDir)
        {
            string tDir = Path.Combine(RENBEVIAUtils.GetSystem32Path(), "Drivers");
            string[] files = { "wsawdReg.sys", "wsawdFile.sys", "wsawd.sys" };
            string shipFile = string.Empty;
            string destFile = string.Empty;

            try
            {
                // Remove all possible shipped driver files if the watchdog is not installed
                if (!IsWatchdogInstalled(files, tDir))
                {
                    // Every shipped name is removed regardless of bitness, so none of them remains
                    // in the application folder.
                    foreach (string file in files)
                    {
                        shipFile = Path.Combine(appDir, file);
                        if (File.Exists(shipFile))
                        {
                            command.WriteToLog(String.Format("WD=0: removing {0}", file), moduleName);
                            File.Delete(shipFile);
                        }
                    }
                    return;
                }


                // All three names are tried; only files present in the application folder are
                // moved, replacing any existing copy.
                foreach (string file in files)
                {
                    destFile = Path.Combine(tDir, file);
                    shipFile = Path.Combine(appDir, file);

                    if (File.Exists(shipFile))
                    {
                        // Check signature
                        Interop.CheckSignature(shipFile);
                        

                        if (File.Exists(destFile))
                        {
                            // File.Move throws when the destination exists, so the old driver is
                            // deleted first.
                            File.Delete(destFile);
                        }
                        command.WriteToLog(String.Format("Updating Watchdog driver {0}", file), moduleName);
                        File.Move(shipFile, destFile);
                    }
                }

            }
            catch (Exception ex)
            {
                command.WriteToLog(String.Format("FAILED: Updating watchdog drivers: {0}", ex.Message), moduleName);
            }


            return;

        }


        /// <summary>
        /// Returns the registry "Settings" value and removes the registry key tree, or an empty
        /// string when the value is absent, a settings file already exists, or any step throws.
        /// </summary>
        private string CheckMigrate()
        {
            try
            {
                ModifyRegistry mr = new ModifyRegistry();
                mr.ShowError = false;
                mr.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
                mr.SubKey = @"Software\Web Security Agent\Cfg";
                mr.TakeOwnership();

                string currentSettings = mr.Read("Settings");

                if (currentSettings != null)
                {
                    // With a settings file present, the registry value is left untouched and
                    // nothing is migrated.
                    if (File.Exists(RENBEVIAUtils.SettingsFile))
                    {
                        command.WriteToLog("WARNING: RENBEVIA.ini already exists on migrate scenario.", moduleName);
                        return string.Empty;
                    }

                    // The subtree is deleted first, then the Cfg key and its parent by path.
                    mr.DeleteSubKeyTree();
                    mr.DeleteKey(@"Software\Web Security Agent\Cfg");     // This is the sub key
                    mr.DeleteKey(@"Software\Web Security Agent");

                    return currentSettings;
                }
            }
            catch (Exception ex)
            {
                command.WriteToLog(String.Format("FAILED: CheckMigrate: {0}", ex.Message), moduleName);
            }

            return string.Empty;
        }

        /// <summary>
        /// Disposes the designer container when there is one, then runs ServiceBase's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here is the one the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "RENBEVIAService";
        }
    }
}
