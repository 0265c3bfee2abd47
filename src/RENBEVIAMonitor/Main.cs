/*
 * Runs a hidden tray form that shows the local agent service's connectivity through a notify icon,
 * balloon tips and a context menu. On load it takes a session-local mutex so only one monitor runs
 * per session, then checks that the service is running, trying up to three times 5 s apart, before
 * init loads settings, applies policy to menu items and timers, subscribes to network, power,
 * session and file-watcher events and runs a first Reconfigure. Network changes, writes to the
 * watched settings files, the Sync and Start Service menu items and the retry timers all lead to
 * Reconfigure, which takes a machine-wide mutex, asks the service for its connectivity state and
 * maps that state to an icon and to menu enablement. Around each of these, the host-ranking timer
 * is stopped first and re-armed afterwards in BWFS mode when host selection or host change is
 * allowed. The handlers share the settings object, iconState, currentInterface and the
 * ShuttingDown flag.
 */
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Net;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using RENBEVIA.Shared;

namespace RENBEVIAMonitor
{
    /// <summary>
    /// Hidden form that hosts the tray icon and menu. Network, watcher and timer events arrive on
    /// other threads, and the watcher, address and availability handlers marshal onto this form's
    /// thread with Invoke.
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// Delegate types that let the watcher and network handlers below be handed to
        /// Control.Invoke together with an object[] of their arguments, so the same method bodies
        /// run on the form's thread.
        /// </summary>
        public delegate void OnSettingsChangedHandler(object sender, FileSystemEventArgs e);
        public delegate void OnOOBCheckSignaledHandler(object sender, FileSystemEventArgs e);
        public delegate void OnNetworkAddressChangedHandler(object sender, EventArgs e);
        public delegate void OnNetworkAvailabilityChangedHandler(object sender, NetworkAvailabilityEventArgs e);
        public delegate void OnTempDisabledExpiredHandler(object sender);

        private readonly object syncLock = new Object();
        /// <summary>
        /// When true, the next settings-file change event clears the flag and skips the reload for
        /// that one event instead of invoking OnSettingsChanged.
        /// </summary>
        private bool _savedMySettings;
        /// <summary>
        /// Channel to the local service; settings, connectivity checks, host ranking, stop and
        /// disable requests and every log line in this class go through it, and SetupChannel must
        /// run before init makes its calls.
        /// </summary>
        private ServiceMethods serviceMethods = new ServiceMethods();
        /// <summary>
        /// Kept in a field so the named mutex stays referenced for the life of the process; a
        /// second monitor in the same session then finds it already exists and exits.
        /// </summary>
        private System.Threading.Mutex mutexSingInstApp = null;

        // Windows App gets the resources through a .resx, but we dont have one here, so we'll embedd these into the binary
        private System.Resources.ResourceManager resourceManagerIcons = new System.Resources.ResourceManager("RENBEVIAMonitor.Icons", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Created in Main_Load from the default settings' Language before any settings are fetched
        /// from the service; init and the stop-service password dialog read strings from it, so it
        /// must exist before either runs.
        /// </summary>
        ZalbeVio.Language language = null;

        // file watchers for monitor settings file, this thing picks up any LastWrite event on the settings
        // file, this event is raised once, twice or even three times. Monitor only reacts on first event.
        // Copy of settings happens both ways as it is, monitor doesnt change anything on the settings.
        FileSystemWatcher settingsWatcher = new FileSystemWatcher(RENBEVIAUtils.SettingsPath, "*.ini");

        /// <summary>
        /// Watches *.sig files in the settings folder; a last-write on any of them asks for a
        /// connectivity check without reloading settings (see OnOOBCheckSignaled).
        /// </summary>
        FileSystemWatcher inbandHealthWatcher = new FileSystemWatcher(RENBEVIAUtils.SettingsPath, "*.sig");

        /// <summary>
        /// Timer callbacks run on thread-pool threads rather than on the form's thread.
        /// </summary>
        private static System.Threading.Timer retryConnectTimer;
        /// <summary>
        /// Created lazily by CheckRENBEVIAServiceRunning as a one-shot 5 s timer and re-armed with
        /// Change after each later failure.
        /// </summary>
        static System.Threading.Timer retryConnectToServiceTimer = null;
        /// <summary>
        /// Created disarmed in init; SetPolicy arms it (first run after 3 minutes, then every 24
        /// hours) or disarms it according to DisableUpdates.
        /// </summary>
        private static System.Threading.Timer checkForUpdatesTimer;
        /// <summary>
        /// Armed by SetSpyawareScanTimer for the time left until the next scheduled scan, without
        /// repeating.
        /// </summary>
        private static System.Threading.Timer spywareScannerTimer;
        /// <summary>
        /// Created by the Start Service menu item with a first tick after 10 ms and a 300000 ms (5
        /// minute) period; Reconfigure disposes it and sets it to null.
        /// </summary>
        private static System.Threading.Timer testPageTimer;
        /// <summary>
        /// Created, disarmed, in init only when ServiceMode is BWFS, and null otherwise. It is used
        /// as a one-shot: callers stop it before their work and re-arm it once with Change(dueTime,
        /// Infinite) afterwards, so ranking does not repeat unless something re-arms it.
        /// </summary>
        static System.Threading.Timer pingServiceHostsTimer;
        /// <summary>
        /// Created and disposed by SetPolicy according to DisableGoogleStats; null means stats
        /// sending is off.
        /// </summary>
        static System.Threading.Timer gStatsTimer;
        /// <summary>
        /// Delay in milliseconds before the next host ranking; 300000 is 5 minutes until SetPolicy
        /// replaces it with AutoSelectServiceHostTimeInterval.
        /// </summary>
        private int pingServiceHostsInterval = 300000;
        /// <summary>
        /// Set on session end or suspend and cleared on resume; while true, Reconfigure and the
        /// address-change handler return at once and a network-lost event leaves the icon alone.
        /// </summary>
        private bool ShuttingDown = false;

        /// <summary>
        /// Counts the first check too: with 3, the service check runs at load and is retried twice,
        /// 5 s apart, before the error box and exit.
        /// </summary>
        static int gMAX_ATTEMPTS = 3;

        #region Class variables
        /// <summary>
        /// Starts with default values, which Main_Load uses for Language; GetSettings replaces the
        /// whole object when the service returns non-empty settings text and keeps the current one
        /// otherwise.
        /// </summary>
        Settings settings = new Settings();

        #endregion

        /// <summary>
        /// Number of failed service checks so far, compared against gMAX_ATTEMPTS in
        /// CheckRENBEVIAServiceRunning.
        /// </summary>
        int initAttempt_Failed = 0;
        /// <summary>
        /// Last state and details given to SetStatus; Reconfigure copies it before switching to
        /// CONNECTING so it can put the previous icon back if the check throws.
        /// </summary>
        RENBEVIAIconState iconState = new RENBEVIAIconState();

        /// <summary>
        /// Temporary disables since the process started; the menu handler refuses once the count
        /// equals settings.TemporaryDisableCount, and its message tells the user a reboot resets
        /// it.
        /// </summary>
        int tempDisableCount = 0;
        /// <summary>
        /// Index of the best interface seen last, compared in OnNetworkAddressChanged. Reconfigure
        /// sets it back to 500 on failed authentication or missing service URLs, so the next
        /// address change reconfigures again unless GetBestInterface returns that same value.
        /// </summary>
        uint currentInterface = 500;

        /// <summary>
        /// Starts false, so address changes are ignored until an availability-up event sets it; a
        /// network-down event clears it again.
        /// </summary>
        bool bNetworkAvailableEvent;

        System.Threading.Mutex mutexSettingsChange;
        /// <summary>
        /// Assigned a fresh handle of the named global mutex on every Reconfigure(waitOne: true)
        /// call.
        /// </summary>
        System.Threading.Mutex mutexReconfigure;

        /// <summary>
        /// Records that SetPolicy already armed the update timer, so repeated SetPolicy calls do
        /// not restart its 3-minute first delay.
        /// </summary>
        bool bCheckForUpdatesTimerActive = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem temporarilyDisableToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopServiceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem checkForUpdateToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem aboutRENBEVIAToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem scanForSpywareToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator_CPU;
        private System.Windows.Forms.ToolStripMenuItem synchronizeSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem rankServiceHostsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem changeServiceHostToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;

        /// <summary>
        /// Builds the menu and tray icon, then hooks Opening so the host submenu is rebuilt each
        /// time the menu opens; settings are still the defaults at this point.
        /// </summary>
        public Main()
        {
            InitializeComponent();
            contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(cms_Opening);
        }

        /// <summary>
        /// Rebuilds the host submenu from settings.ServiceURLs every time the context menu opens.
        /// In BYF mode the host submenu is hidden and ranking disabled. Otherwise it finds the
        /// submenu by name, hides it when AllowChangeHost is 0, and lists each named host with its
        /// last response time; the host equal to ServiceURL is listed but disabled so it cannot be
        /// picked again.
        /// </summary>
        private void cms_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                changeServiceHostToolStripMenuItem.Visible = false;
                rankServiceHostsToolStripMenuItem.Enabled = false;
            }
            else
            {

                // The second argument makes Find search nested items too; when nothing is found
                // the fact is logged and the menu opens unchanged.
                ToolStripItem[] tsi = contextMenuStrip1.Items.Find("changeServiceHostToolStripMenuItem", true);
                if (tsi.Length == 0)
                {
                    serviceMethods.WriteToLog("No ChangeServiceHost Toolstrip", "");
                    return;
                }
                if (tsi[0].Tag.ToString() == "changehost")
                {
                    if (settings.AllowChangeHost == 0)
                    {
                        tsi[0].Visible = false;
                        return;
                    }
                    else
                    {
                        tsi[0].Visible = true;
                    }
                    ToolStripMenuItem hostMenu = (ToolStripMenuItem)tsi[0];
                    // Clear removes the designer's placeholder child and the entries built at the
                    // previous opening, so hosts are not listed twice.
                    hostMenu.DropDownItems.Clear();
                    foreach (BNHost host in settings.ServiceURLs)
                    {
                        // Hosts with an empty name are left out of the submenu.
                        if (host.hostName == string.Empty)
                            continue;

                        string itemTxt = string.Empty;

                        itemTxt += host.hostName;
                        // Example: host name "host1" with responseTime 42 gives the text "host1
                        // 42 ms", the name followed by ten spaces and the time.
                        itemTxt += string.Format("          {0} ms", host.responseTime);

                        hostMenu.DropDownItems.Add(itemTxt);
                        // The new item is the last one in the collection, so it is read back from
                        // the end to attach the host in its Tag and the click handler that reads
                        // it.
                        ToolStripItem item = hostMenu.DropDownItems[hostMenu.DropDownItems.Count - 1];
                        item.Tag = host;
                        item.Click += new EventHandler(hostMenuItem_Click);
                        // Equals is an ordinal, case-sensitive compare, so the current host is
                        // matched only when ServiceURL is spelled exactly like the host name.
                        if (host.hostName.Equals(settings.ServiceURL))
                        {
                            item.Enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the user's local temp log into the Windows temp folder under the installer log
        /// name, overwriting any earlier copy; a missing source is skipped and copy errors are only
        /// logged.
        /// </summary>
        private void CopyInstallLogForDiagnostics()
        {
            string strLocalLog = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\RENBEVIA.log");
            string strShareLog = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Temp\RENBEVIA_Installer.log");

            try
            {
                if (System.IO.File.Exists(strLocalLog))
                {
                    System.IO.File.Copy(strLocalLog, strShareLog, true);
                }
            }
            catch (Exception ex)
            {
                serviceMethods.WriteToLog(string.Format("RENBEVIADiagnostics: {0}", ex.Message),"");
            }
        }


        #region Initialize Methods

        /// <summary>
        /// Asks the service for the settings text, decrypts it with the current Settings object and
        /// builds a new Settings from the plain text. Empty text is logged and leaves the current
        /// settings in place; exceptions from the service call or decryption reach the caller, and
        /// init, AfterSettingsChangedInConnectivityCheck and OnSettingsChanged each catch them.
        /// </summary>
        public void GetSettings()
        {
            // Decrypt is an instance method, so an object has to exist before the returned text
            // can be decrypted.
            if (settings == null)
            {
                settings = new Settings();
            }
            string sOutSettings="";
            serviceMethods.GetSettings(out sOutSettings);

            if (sOutSettings != string.Empty)
            {
                sOutSettings = settings.Decrypt(sOutSettings);
                settings = new Settings(sOutSettings);
            }
            else
            {
                serviceMethods.WriteToLog("Could not get settings","");
            }
        }


        /// <summary>
        /// Runs once the service channel is up: loads settings (keeping the defaults on error),
        /// sets the icon, localizes menu text, creates the timers disarmed, applies policy,
        /// subscribes to system and file events and ends with a blocking Reconfigure. SetPolicy has
        /// to come after the timers are created because it arms checkForUpdatesTimer only when that
        /// field is non-null.
        /// </summary>
        private void init()
        {
            // handle any errors since we need to get that window close or users will complain :)
            try
            {
                GetSettings();
            }
            catch (Exception ex)
            {
                serviceMethods.WriteToLog("RENBEVIA Monitor init with settings : " + ex.Message,"");
            }

            // set the window icon (task bar)
            // set system tray icon and start the icon animation
            // start listening for request

            if (settings.UserMode == UserModeType.Silent)
            {
                // Silent mode hides the icon here; later SetIconStatus calls pass false for
                // visibility in silent mode, which leaves it hidden while still updating the
                // state.
                notifyIcon1.Visible = false;
            }
            else
            {
                // ENABLED is shown until the first connectivity check at the end of init replaces
                // it.
                SetIconStatus(ConnectivityState.ENABLED, true, false, string.Empty);
            }


            // language was created in Main_Load, which runs before init.
            temporarilyDisableToolStripMenuItem.Text = language.GetString("MENU_TEMPDISABLE");
            startToolStripMenuItem.Text = language.GetString("MENU_STARTSERVICE");
            stopServiceToolStripMenuItem.Text = language.GetString("MENU_STOPSERVICE");
            checkForUpdateToolStripMenuItem.Text = language.GetString("MENU_CHECKUPDATES");
            aboutRENBEVIAToolStripMenuItem.Text = language.GetString("MENU_ABOUT");

              

            if (settings.ServiceMode == ServiceModeType.BWFS)
            {
                // Created disarmed; ranking starts only when a later handler re-arms it, and in
                // other service modes the field stays null, which every use checks.
                pingServiceHostsTimer = new System.Threading.Timer(RankHosts, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }

            // Disarmed here; SetPolicy below decides whether to arm it.
            checkForUpdatesTimer = new System.Threading.Timer(CheckForUpdatesExpired, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            //	Setup Policy Context
            SetPolicy();

            // setup network address change event handler
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(OnNetworkAddressChangeEvent);

            // setup network availability change event handler
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            //setup power mode change event handler
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            //setup session ending event handler
            SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);

            //setup session switch event handler
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

            // With this filter only changes to the last-write time raise Changed; a single save
            // can still raise it more than once, which the handlers damp by pausing the watcher.
            settingsWatcher.NotifyFilter = NotifyFilters.LastWrite;
            settingsWatcher.Changed += new FileSystemEventHandler(OnSettingsChangedEvent);
            settingsWatcher.EnableRaisingEvents = true;

            inbandHealthWatcher.NotifyFilter = NotifyFilters.LastWrite;
            inbandHealthWatcher.Changed += new FileSystemEventHandler(OnOOBCheckSignaledEvent);
            inbandHealthWatcher.EnableRaisingEvents = true;


            serviceMethods.WriteToLog("RENBEVIA Monitor started. Version " + Assembly.GetExecutingAssembly().GetName().Version, "");

            // Call this here and it will block until completed
            // Signal the network availability handler to not handle any
            // event while we're configuring the service from here

            Reconfigure(true, true);
        }

        /// <summary>
        /// Hides the form, enforces one monitor per session through the Local\\ mutex, builds the
        /// language object from the default settings and runs the first service check
        /// synchronously; later attempts come from a timer.
        /// </summary>
        private void Main_Load(object sender, EventArgs e)
        {
            // we want to not display this form       
            Visible = false;
            
            bool bOnlyOneInstance;
            // Local\\ scopes the name to the current session, so monitors in other sessions are
            // not blocked; initiallyOwned is false and the out flag tells whether this call
            // created the mutex.
            mutexSingInstApp = new System.Threading.Mutex(false, "Local\\wsamonitor", out bOnlyOneInstance);
            if (!bOnlyOneInstance)
            {
                // RENBEVIAMonitor is already running
                Application.Exit();
                // Application.Exit only posts the shutdown, so the return keeps the rest of Load
                // from running in the meantime.
                return;
            }           
  
            // up to this point "settings" is keeping default value
            language = new ZalbeVio.Language(settings.Language);

            // go wait for the service to initialize, we have to wait asynchronously since this is a single-threaded process
            // and we need to let this window Load() to return, or we'll be holding everything up until the service is up
            // check if the service is running right now, this call could throw and we need to handle this exception
            // since this is an async call and it will not be caught, leaving an unhandled exception

            CheckRENBEVIAServiceRunning(null);
        }

        #region Event Handlers



        /// <summary>
        /// Stops the ping timer, asks the service to rank hosts when a network is up, then re-arms
        /// the timer once for pingServiceHostsInterval when auto-select or host change is allowed.
        /// Ranking failures are logged and do not stop the re-arm; with no network the ranking is
        /// skipped but the timer is still re-armed.
        /// </summary>
        public void RankServiceConnectionSpeeds(object obj)
        {
            if (pingServiceHostsTimer != null)
            {
                pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            serviceMethods.WriteToLog("-- Start Ranking Hosts --","");

            try
            {
                if (NetworkInterface.GetIsNetworkAvailable() == true)
                {
                    // The ranking itself happens in the service; the monitor only passes the auth
                    // key, service mode and the user, domain and machine names.
                    serviceMethods.RankServiceHosts(settings.AuthKey,settings.ServiceMode, Environment.UserName,System.Environment.UserDomainName,System.Environment.MachineName);
                }
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Failed to do the ranking, manual reconfigure: " + ex.Message,"");
            }
            serviceMethods.WriteToLog("-- Finished Ranking Host --", "");

            // do not ping the service hosts if settings are off
            if ((settings.AutoSelectHost != 0) || (settings.AllowChangeHost != 0))
            {
                if (pingServiceHostsTimer != null)
                {
                    pingServiceHostsTimer.Change(pingServiceHostsInterval, Timeout.Infinite);
                }

            }
        }

        /// <summary>
        /// Stops the ping timer, runs a blocking reconfigure under the global mutex, then in BWFS
        /// mode re-arms ranking when host selection or change is allowed; settings themselves are
        /// not refetched here.
        /// </summary>
        private void SyncSettings()
        {
            if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
            {
                pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            serviceMethods.WriteToLog("Sync settings (incl. checking Connection Health)", "");

            Reconfigure(true, true);
            // do not ping the service hosts if settings are off

            if (settings.ServiceMode == ServiceModeType.BWFS)
            {
                if ((settings.AutoSelectHost != 0) || (settings.AllowChangeHost != 0))
                {
                    if (pingServiceHostsTimer != null)
                    {
                        // 30000 ms is 30 s, shorter than the usual pingServiceHostsInterval, so a
                        // ranking follows soon after a manual sync.
                        pingServiceHostsTimer.Change(30000, Timeout.Infinite);
                    }
                }
                else
                {
                    serviceMethods.WriteToLog("Auto Select Host=false, Allow Change Host=false","");
                }
            }
        }

        /// <summary>
        /// On network up, waits until a DNS address can be read, reconfigures and enables Sync. On
        /// network down, clears the availability flag, disables Sync and shows NO_NETWORK, unless a
        /// logoff or suspend is under way.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // The event comes on a system thread; the menu and the tray icon are changed on the UI
            // thread.
            if (InvokeRequired)
            {
                try
                {
                    // Invoke is synchronous, so the system thread waits until the whole handler,
                    // DNS wait and Reconfigure included, has finished on the form's thread;
                    // failures to marshal are logged and the event is dropped.
                    this.Invoke(new OnNetworkAvailabilityChangedHandler(NetworkChange_NetworkAvailabilityChanged), new object[2] { sender, e });
                }
                catch (System.Exception ex)
                {
                    serviceMethods.WriteToLog("Error in NetworkChange_NetworkAvailabilityChanged. " + ex.Message,"");
                }
                return;
            }

            serviceMethods.WriteToLog("Network availability changed to " + e.IsAvailable.ToString(), "");
            System.Console.WriteLine("Network Available: " + e.IsAvailable.ToString());
            // A network-down during logoff or suspend is expected, so the icon and menu are left
            // as they are.
            if ((e.IsAvailable == false) && (ShuttingDown))
            {
                return;
            }

            if (e.IsAvailable)
            {
                // Setting the flag lets OnNetworkAddressChanged act on later address changes.
                bNetworkAvailableEvent = true;

                System.Net.IPAddress address = null;

                // Reconfigure is reached only once RENBEVIAUtils.GetDnsAdress returns an address.
                // Exceptions count as no address and the call is simply repeated.
                do
                {
                    System.Console.WriteLine("wait");
                    try
                    {
                        address = RENBEVIAUtils.GetDnsAdress();
                    }
                    catch
                    {
                    }

                } while (address == null);

                // Blocks until the global reconfigure mutex is free or 60 s have passed.
                Reconfigure(true, true);

                // set sync menu
                synchronizeSettingsToolStripMenuItem.Enabled = true;
            }
            else
            {
                bNetworkAvailableEvent = false;

                // Disabling Sync also makes RankHosts return at once while the network is down,
                // since it uses that item as its busy marker.
                synchronizeSettingsToolStripMenuItem.Enabled = false;

                SetIconStatus(ConnectivityState.NO_NETWORK, (settings.UserMode != UserModeType.Silent), false, string.Empty);
            }
        }
        /// <summary>
        /// Marks shutdown so network-loss and address-change events raised while the session ends
        /// neither reconfigure nor change the icon.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            serviceMethods.WriteToLog("User logging off","");
            ShuttingDown = true;
        }

        /// <summary>
        /// A session switch is only logged; it does not change ShuttingDown.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            serviceMethods.WriteToLog("User switch","");
        }

        /// <summary>
        /// Suspend sets ShuttingDown and Resume clears it; a power status change leaves the flag as
        /// it is.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                ShuttingDown = true;
                serviceMethods.WriteToLog("PC shutting down.","");
            }
            else if (e.Mode == PowerModes.Resume)
            {
                ShuttingDown = false;
                serviceMethods.WriteToLog("PC resume.", "");
            }
        }

        #region SETTINGS ENFORCES
        /// <summary>
        /// Applies settings to menu visibility and to the update and stats timers, and can be
        /// called repeatedly: the update timer is armed once while updates stay enabled and the
        /// stats timer is created only when absent. A disabled product first turns off temporary
        /// disable, disable and host change in the in-memory settings, so the menu rules below and
        /// cms_Opening see those values.
        /// </summary>
        private void SetPolicy()
        {
            serviceMethods.WriteToLog("Set policy","");
            // Copied here so later re-arms of the ping timer use the interval from the current
            // settings.
            pingServiceHostsInterval = settings.AutoSelectServiceHostTimeInterval;

            if (settings.Enabled == false)
            {
                serviceMethods.WriteToLog("RENBEVIA disabled via Central Management","RENBEVIAMonitor.exe");

                settings.AllowTemporaryDisable = false;
                settings.AllowDisable = false;
                settings.AllowChangeHost = (int)RENBEVIASettings.ServiceHostDefSource.None;
            }

            // Start and Stop are shown or hidden together, both driven by AllowDisable.
            if (settings.AllowDisable != false)
            {
                stopServiceToolStripMenuItem.Visible = true;
                startToolStripMenuItem.Visible = true;
            }
            else
            {
                stopServiceToolStripMenuItem.Visible = false;
                startToolStripMenuItem.Visible = false;
            }

            // The two branches that follow both show the host submenu; cms_Opening still hides it
            // when the menu opens if AllowChangeHost is 0.
            if (settings.ServiceMode == ServiceModeType.BYF || settings.Enabled == false)
            {
                changeServiceHostToolStripMenuItem.Visible = false;
                rankServiceHostsToolStripMenuItem.Visible = false;
            }
            else if (settings.AllowChangeHost == (int)RENBEVIASettings.ServiceHostDefSource.AutoNearest)
            {
                changeServiceHostToolStripMenuItem.Visible = true;
            }
            else
            {
                changeServiceHostToolStripMenuItem.Visible = true;
            }

            if (settings.AllowTemporaryDisable != false)
            {
                temporarilyDisableToolStripMenuItem.Visible = true;
            }
            else
            {
                temporarilyDisableToolStripMenuItem.Visible = false;
            }

            if (settings.AllowUpdate != false)
            {
                checkForUpdateToolStripMenuItem.Visible = true;
            }
            else
            {
                checkForUpdateToolStripMenuItem.Visible = false;
            }

            synchronizeSettingsToolStripMenuItem.Visible = true;

            // Disabling also clears the active flag, so a later SetPolicy with updates enabled
            // arms the timer again with a fresh 3-minute delay.
            if (settings.DisableUpdates != false)
            {
                if (checkForUpdatesTimer != null)
                {
                    checkForUpdatesTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    bCheckForUpdatesTimerActive = false;
                }
                serviceMethods.WriteToLog("Disable auto updates","");
            }
            else
            {
                if (checkForUpdatesTimer != null)
                {
                    if (bCheckForUpdatesTimerActive == false)
                    {
                        serviceMethods.WriteToLog("Enable auto updates","");
                        // First check 3 minutes after arming, then every 24 hours.
                        checkForUpdatesTimer.Change(new TimeSpan(0, 3, 0), new TimeSpan(24, 0, 0));
                        bCheckForUpdatesTimerActive = true;
                    }
                    else
                    {
                        serviceMethods.WriteToLog("Auto updates enabled.","");
                    }
                }
            }

            if (settings.DisableGoogleStats != false)
            {
                if (gStatsTimer != null)
                {
                    // Disposing and nulling the field lets a later SetPolicy with stats enabled
                    // create a new timer.
                    gStatsTimer.Dispose();
                    gStatsTimer = null;
                }
                serviceMethods.WriteToLog("Disable Google Stats","");
            }
            else
            {
                if (gStatsTimer == null)
                {
                    serviceMethods.WriteToLog("Enable Google Stats","");
                    // First send 3 minutes later, then every 24 hours.
                    gStatsTimer = new System.Threading.Timer(OnGStatsTimerExpired, null, new TimeSpan(0, 3, 0), new TimeSpan(24, 0, 0));
                }
            }
        }

        /// <summary>
        /// Runs on the timer thread; ShowMessage switches to the form's thread before showing the
        /// box.
        /// </summary>
        void SpywareScannerTimerExpired(object obj)
        {
            ShowMessage("scan now", MessageBoxIcon.Information);
        }
        /// <summary>
        /// Reloads settings after the service reports that they changed during a connectivity
        /// check; errors are logged so Reconfigure can go on to set the icon.
        /// </summary>
        void AfterSettingsChangedInConnectivityCheck()
        {
            try
            {
                serviceMethods.WriteToLog("Settings changed(Connectivity)", "");
                GetSettings();
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog(String.Format("Settings changed(Connectivity).Exception:{0}", ex.Message),"");
            }

        }

        /// <summary>
        /// Runs on the form's thread for a *.sig write: stops ranking, reconfigures under the
        /// global mutex, reapplies policy and re-arms ranking in BWFS mode when allowed. Unlike
        /// OnSettingsChanged it does not fetch settings first; any exception ends the sequence and
        /// is logged.
        /// </summary>
        private void OnOOBCheckSignaled(object sender, FileSystemEventArgs e)
        {
            try
            {
                if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
                {
                    pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                serviceMethods.WriteToLog("Connectivity Check requested.","");
                // The second argument reaches CheckConnectivity as bExecuteSync; the watcher paths
                // pass false, the network, menu and timer paths pass true.
                Reconfigure(true, false);
                SetPolicy();

                // do not ping the service hosts if settings are off
                if (settings.ServiceMode == ServiceModeType.BWFS)
                {
                    if ((settings.AutoSelectHost != 0) || (settings.AllowChangeHost != 0))
                    {
                        if (pingServiceHostsTimer != null)
                        {
                            pingServiceHostsTimer.Change(pingServiceHostsInterval, Timeout.Infinite);
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog(String.Format("Connectivity Check Requested. Exception:{0}", ex.Message),"");
            }
        }

        /// <summary>
        /// Stops ranking, then reloads settings, reconfigures and reapplies policy in that order,
        /// so the policy and ranking decisions below use the new settings. An exception anywhere
        /// stops the sequence, is logged, and leaves the ping timer stopped.
        /// </summary>
        private void OnSettingsChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
                {
                    pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                serviceMethods.WriteToLog("Settings change detected.","");
                GetSettings();
                Reconfigure(true, false);
                SetPolicy();

                // do not ping the service hosts if settings are off
                if (settings.ServiceMode == ServiceModeType.BWFS)
                {
                    if ((settings.AutoSelectHost != 0) || (settings.AllowChangeHost != 0))
                    {

                        if (pingServiceHostsTimer != null)
                        {
                            pingServiceHostsTimer.Change(pingServiceHostsInterval, Timeout.Infinite);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog(String.Format("Settings change detected.Exception:{0}", ex.Message),"");
            }
        }

        /// <summary>
        /// Runs on a watcher thread. Raising is switched off while the synchronous Invoke performs
        /// the check, so further Changed events from the same write are not raised during it, then
        /// switched back on.
        /// </summary>
        void OnOOBCheckSignaledEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                inbandHealthWatcher.EnableRaisingEvents = false;

                // the user has 3 options to disacard or apply changes AND force close the monitor UI
                // we have to perform/discard changes before we allow monitor to exit
                this.Invoke(new OnOOBCheckSignaledHandler(OnOOBCheckSignaled), new object[2] { sender, e });

                inbandHealthWatcher.EnableRaisingEvents = true;
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Error on OOB check signaled. " + ex.Message,"");
            }

        }


        /// <summary>
        /// Runs on a watcher thread. Raising is switched off while the reload runs through a
        /// synchronous Invoke so the extra Changed events one save produces are not raised
        /// meanwhile; when _savedMySettings is set, this one event only clears the flag.
        /// </summary>
        private void OnSettingsChangedEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                settingsWatcher.EnableRaisingEvents = false;
                if (_savedMySettings)
                {
                    _savedMySettings = false;
                }
                else
                {
                    // the user has 3 options to disacard or apply changes AND force close the monitor UI
                    // we have to perform/discard changes before we allow monitor to exit
                    this.Invoke(new OnSettingsChangedHandler(OnSettingsChanged), new object[2] { sender, e });
                }
                settingsWatcher.EnableRaisingEvents = true;

            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Error on settings change. " + ex.Message,"");
            }
        }
        #endregion

        /// <summary>
        /// Drops events during shutdown; otherwise runs OnNetworkAddressChanged on the form's
        /// thread and waits for it, logging marshalling errors.
        /// </summary>
        private void OnNetworkAddressChangeEvent(object sender, EventArgs e)
        {
            if (ShuttingDown)
            {
                return;
            }

            try
            {
                this.Invoke(new OnNetworkAddressChangedHandler(OnNetworkAddressChanged), new object[2] { sender, e });
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Error in OnNetworkAddressChangeEvent. " + ex.Message,"");
            }

        }

        /// <summary>
        /// Reconfigures only when availability has been reported and the best interface index
        /// differs from the last one seen, so address churn on the same interface is ignored.
        /// Example: currentInterface is 500 and GetBestInterface returns 12, so it logs, stores 12
        /// and reconfigures; a later event that again returns 12 does nothing.
        /// </summary>
        public void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (bNetworkAvailableEvent == false)
            {
                return;
            }

            if (NetworkInterface.GetIsNetworkAvailable() == true)
            {
                uint newInterface = RENBEVIAUtils.GetBestInterface();

                if (newInterface != currentInterface)
                {
                    serviceMethods.WriteToLog("Network address change detected.","");
                    currentInterface = newInterface;

                    Reconfigure(true, true);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the check under the machine-wide "Global\\RENBEVIAReconfigure" mutex so that monitors in
        /// other sessions do not reconfigure at the same time. Returns -1 when the mutex is not
        /// obtained within 60 s or when creating or waiting on it throws.
        /// </summary>
        private int Reconfigure(bool waitOne, bool bExecuteSync)
        {
            int retvalue = -1;

            if (waitOne)
            {
                try
                {
                    // The rule lets Everyone wait on and release the mutex, so monitors running as
                    // different users in other sessions can share it; a mutex's security applies
                    // only when this call is the one that creates it.
                    MutexSecurity mSecurity = new MutexSecurity();
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    MutexAccessRule rule = new MutexAccessRule(everyone, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                    mSecurity.ResetAccessRule(rule);

                    bool bCreated; 
                    // Global\\ puts the name in the machine-wide namespace shared by all sessions.
                    mutexReconfigure = new System.Threading.Mutex(false, "Global\\RENBEVIAReconfigure", out bCreated, mSecurity);

                    // if the mutex is still locked after a minute we just return
                    if (mutexReconfigure.WaitOne(60 * 1000))
                    {
                        try
                        {
                            // ReleaseMutex in finally frees the lock even when the check throws;
                            // an abandoned mutex makes WaitOne throw, which the outer catch logs,
                            // returning -1.
                            retvalue = Reconfigure(bExecuteSync);
                        }
                        finally
                        {
                            mutexReconfigure.ReleaseMutex();
                        }
                    }
                }
                catch (Exception ex)
                {
                    serviceMethods.WriteToLog("Reconfigure waitone: " + ex.Message,"");
                }
            }
            else
            {
                // Every call in this class passes true, so this direct path is not taken from
                // here.
                retvalue = Reconfigure(bExecuteSync);
            }

            return retvalue;
        }

        // This will take care of reconnecting to the midstream server on network address changes
        // and on changes to settings that affect the enabled state of the product.
        private int Reconfigure(bool bExecuteSync)
        {
            // -1 is returned when shutting down or when the service call throws, otherwise the
            // service's state value; the callers in this class do not use it.
            int state = -1;

            if (ShuttingDown)
            {
                return state;
            }

            // A copy rather than the same object, because the CONNECTING call below overwrites
            // iconState.
            RENBEVIAIconState oldState = new RENBEVIAIconState(iconState);
            serviceMethods.WriteToLog("Reconfiguring RENBEVIA","");

            SetIconStatus(ConnectivityState.CONNECTING, (settings.UserMode != UserModeType.Silent), false, string.Empty);
            // The menu stays disabled while the check runs so no menu action starts in the middle
            // of it.
            contextMenuStrip1.Enabled = false;

            // Any pending retry is cancelled; the branches below create a new one when the state
            // calls for it.
            if (retryConnectTimer != null)
            {
                retryConnectTimer.Dispose();
            }

            // Clearing the Start Service timer here also stops it repeating, since
            // StartServiceTestPage calls Reconfigure on its first tick.
            if (testPageTimer != null)
            {
                testPageTimer.Dispose();
                testPageTimer = null;
            }

            try
            {
                state = serviceMethods.CheckConnectivity(System.Environment.UserName, System.Environment.UserDomainName, bExecuteSync);
                // Maps the service's state to an icon state. Failed authentication, missing
                // service URLs and the two OOB fail states also start a retry timer at
                // ConnectionRetryInterval; the three connected states enable Stop and Temporarily
                // Disable and disable Start.
                switch (state)
                {
                    case (int)RENBEVIAServiceState.FailedNetworkAvailability:
                        SetIconStatus(ConnectivityState.NO_NETWORK, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        break;
                    case (int)RENBEVIAServiceState.ConnectorAllowAllByCM:
                        SetIconStatus(ConnectivityState.ENABLED_DISABLED_CM, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        break;
                    case (int)RENBEVIAServiceState.ConnectorDisabledByCM:
                        SetIconStatus(ConnectivityState.DISABLED_CM, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        break;
                    case (int)RENBEVIAServiceState.FailedAutenthication:
                        SetIconStatus(ConnectivityState.NO_NETWORK, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        currentInterface = 500;
                        retryConnectTimer = new System.Threading.Timer(RetryConnectExpired, null, settings.ConnectionRetryInterval, settings.ConnectionRetryInterval);
                        break;
                    case (int)RENBEVIAServiceState.NoServiceURLs:
                        SetIconStatus(ConnectivityState.NO_NETWORK, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        currentInterface = 500;
                        retryConnectTimer = new System.Threading.Timer(RetryConnectExpired, null, settings.ConnectionRetryInterval, settings.ConnectionRetryInterval);
                        break;
                    case (int)RENBEVIAServiceState.InlineProxyOpen:
                        SetIconStatus(ConnectivityState.DISABLED_INLINE, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        break;
                    case (int)RENBEVIAServiceState.ConnectorFailOpen:
                        SetIconStatus(ConnectivityState.DISABLED_INLINE, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        break;
                    case (int)RENBEVIAServiceState.ConnectorFailOpenOOB:
                        SetIconStatus(ConnectivityState.FAILING_OPEN, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        retryConnectTimer = new System.Threading.Timer(RetryConnectExpired, null, settings.ConnectionRetryInterval, settings.ConnectionRetryInterval);
                        break;
                    case (int)RENBEVIAServiceState.ConnectorFailCloseOOB:
                        SetIconStatus(ConnectivityState.FAILING_CLOSED, (settings.UserMode != UserModeType.Silent), false, string.Empty);
                        retryConnectTimer = new System.Threading.Timer(RetryConnectExpired, null, settings.ConnectionRetryInterval, settings.ConnectionRetryInterval);
                        break;        
                    case (int)RENBEVIAServiceState.InlineChangesInSettings:
                        // Settings changed through check connectivity, reload it again to get new values
                        AfterSettingsChangedInConnectivityCheck();
                        SetIconStatus(ConnectivityState.ENABLED, (settings.UserMode != UserModeType.Silent), false, string.Empty);

                        startToolStripMenuItem.Enabled = false;
                        stopServiceToolStripMenuItem.Enabled = true;
                        temporarilyDisableToolStripMenuItem.Enabled = true;

                        break;
                    case (int)RENBEVIAServiceState.InlineProxyConnected:
                        SetIconStatus(ConnectivityState.ENABLED, (settings.UserMode != UserModeType.Silent), false, string.Empty);

                        startToolStripMenuItem.Enabled = false;
                        stopServiceToolStripMenuItem.Enabled = true;
                        temporarilyDisableToolStripMenuItem.Enabled = true;
                        break;
                    case (int)RENBEVIAServiceState.ConnectorConnected:
                        SetIconStatus(ConnectivityState.ENABLED, (settings.UserMode != UserModeType.Silent), false, string.Empty);

                        startToolStripMenuItem.Enabled = false;
                        stopServiceToolStripMenuItem.Enabled = true;
                        temporarilyDisableToolStripMenuItem.Enabled = true;
                        break;
                    default:
                        serviceMethods.WriteToLog(String.Format("Connectivity check: something went wrong (state={0})", state),"");
                        // this should not happen, but if it does we need to verify that every reason for a RENBEVIAServiceState does something about it
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // The previous icon state is put back and a retry timer started, so a passing
                // channel error leaves the icon as it was before CONNECTING.
                serviceMethods.WriteToLog(String.Format("Cannot check Connectivity right now, but will retry in a bit: {0}", ex.Message),"");
                SetIconStatus(oldState.State, (settings.UserMode != UserModeType.Silent), false, string.Empty);

                retryConnectTimer = new System.Threading.Timer(RetryConnectExpired, null, settings.ConnectionRetryInterval, settings.ConnectionRetryInterval);
            }

            // Reached after both the switch and the catch, so the menu is enabled again whenever
            // the shutdown check was passed.
            contextMenuStrip1.Enabled = true;
            return state;
        }

        /// <summary>
        /// Dispatches on the clicked item's Tag string and ignores items without a Tag. The
        /// "update" tag is not matched here; that item has its own Click handler.
        /// </summary>
        private void contextMenuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // we dont have a tag set to this object, ignore
            if (e.ClickedItem.Tag == null)
            {
                return;
            }

            // user user selected about, show the about UI
            if (e.ClickedItem.Tag.ToString() == "about")
            {
                RENBEVIA.Shared.About about = new RENBEVIA.Shared.About(settings);
                // ShowDialog blocks the menu handler until the About window closes.
                about.ShowDialog();
            }
            else if (e.ClickedItem.Tag.ToString() == "startservice")
            {
                // Starts the reconfigure on a thread-pool thread 10 ms later instead of blocking
                // the menu handler; Reconfigure disposes this timer on its first run.
                testPageTimer = new System.Threading.Timer(StartServiceTestPage, null, 10, 300000);
            }
            else if (e.ClickedItem.Tag.ToString() == "scan")
            {
                StartScan();
            }
            else if (e.ClickedItem.Tag.ToString() == "stopservice")
            {
                string token = string.Empty;

                // When the service holds a token, the user must enter a password the service
                // accepts; cancelling or a wrong password ends here without stopping anything.
                // Without a token an empty string is passed on.
                if (serviceMethods.HasToken() == true)
                {
                    RENBEVIAConfiguration.Password pwd = new RENBEVIAConfiguration.Password(language);
                    if (pwd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (serviceMethods.IsTokenValid(pwd.PasswordValue) == false)
                        {
                            ShowMessage(language.GetString("ERROR_PASSWORD"), MessageBoxIcon.Exclamation);
                            return;
                        }
                        else
                        {
                            token = pwd.PasswordValue;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Ranking is stopped and not restarted here; the Start Service path re-arms it
                // through StartServiceTestPage.
                if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
                {
                    pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                StopService(token);
                // StopService already set DISABLED without a balloon; this call sets DISABLED
                // again with the balloon and the given text as its body.
                SetIconStatus(ConnectivityState.DISABLED, (settings.UserMode != UserModeType.Silent), true, "You have manually disabled the Fabrikam Web Security Agent.");
            }
            else if (e.ClickedItem.Tag.ToString() == "tempdisable")
            {
                // An equality check: with TemporaryDisableCount 3, the fourth attempt is refused,
                // and the message shows the count, which equals the limit at this point.
                if (tempDisableCount == settings.TemporaryDisableCount)
                {
                    ShowMessage(string.Format("The RENBEVIA service cannot be stopped more than {0} times.  You must reboot to reset the counter.", tempDisableCount), MessageBoxIcon.Exclamation);
                    return;
                }

                if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
                {
                    pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                try
                {
                    serviceMethods.TempDisableService();
                    // Counted only after the service call succeeds, so a failed attempt does not
                    // use up one of the allowed disables.
                    tempDisableCount++;
                    temporarilyDisableToolStripMenuItem.Enabled = false;
                    startToolStripMenuItem.Enabled = true;
                    stopServiceToolStripMenuItem.Enabled = false;
                    SetIconStatus(ConnectivityState.DISABLED, (settings.UserMode != UserModeType.Silent), true, "You have temporarily disabled the Fabrikam Web Security Agent.");
                }
                catch (Exception ex)
                {
                    ShowMessage(string.Format("The RENBEVIA service cannot be disabled, Error: {0}", ex.Message), MessageBoxIcon.Exclamation);
                }
            }
            else if (e.ClickedItem.Tag.ToString() == "syncsettings")
            {
                // Sync is disabled while it runs; RankHosts treats a disabled Sync item as busy
                // and returns.
                synchronizeSettingsToolStripMenuItem.Enabled = false;
                SyncSettings();
                synchronizeSettingsToolStripMenuItem.Enabled = true;
            }
            else if (e.ClickedItem.Tag.ToString() == "rankhosts")
            {
                RankHosts(null);
            }
        }

        /// <summary>
        /// Serves both as the ping timer callback and the menu action. The Sync item's Enabled flag
        /// works as a busy marker: it returns at once while Sync is disabled, during a sync or
        /// while the network is down, and disables Sync for the duration of the ranking.
        /// </summary>
        public void RankHosts(object obj)
        {
            if (synchronizeSettingsToolStripMenuItem.Enabled == false)
            {
                return;
            }

            synchronizeSettingsToolStripMenuItem.Enabled = false;
            RankServiceConnectionSpeeds(null);
            synchronizeSettingsToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// Reads the BNHost that cms_Opening stored in the item's Tag and asks the service to
        /// switch to it, passing host name, port, user and domain; errors are shown and logged.
        /// </summary>
        private void hostMenuItem_Click(object sender, EventArgs e)
        {
            BNHost host = (BNHost)((ToolStripItem)sender).Tag;

            try
            {
                serviceMethods.SetHost(host.hostName, host.port, System.Environment.UserName, System.Environment.UserDomainName);
                serviceMethods.WriteToLog("User changed Service Host. New Host: " + host.hostName, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name);
            }
            catch (Exception ex)
            {
                ShowMessage("Cannot change host\r\n" + ex.Message, MessageBoxIcon.Error);
                serviceMethods.WriteToLog("Error changing host: " + ex.Message, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name);
            }
        }

        /// <summary>
        /// Timer callback for Start Service: stops ranking, runs a blocking reconfigure, then in
        /// BWFS mode re-arms ranking when host selection or change is allowed.
        /// </summary>
        private void StartServiceTestPage(object obj)
        {
            // stop connector
            if ((pingServiceHostsTimer != null) && (settings.ServiceMode == ServiceModeType.BWFS))
            {
                pingServiceHostsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            Reconfigure(true, true);

            // can the user change hosts, if so enable the service host timer
            if (settings.ServiceMode == ServiceModeType.BWFS)
            {
                if ((settings.AutoSelectHost != 0) || (settings.AllowChangeHost != 0))
                {
                    if (pingServiceHostsTimer != null)
                    {
                        pingServiceHostsTimer.Change(pingServiceHostsInterval, Timeout.Infinite);
                    }
                }
            }
        }
        #endregion

        #region Timer Methods

        /// <summary>
        /// The timer disposes itself before reconfiguring; Reconfigure creates a new one when the
        /// state still calls for a retry, so each failure schedules the next attempt afresh.
        /// </summary>
        private void RetryConnectExpired(object obj)
        {
            retryConnectTimer.Dispose();
            serviceMethods.WriteToLog("Retrying connect again...","");

            Reconfigure(true, true);
        }

        /// <summary>
        /// Errors, including the non-403 protocol errors that SendGoogleStats rethrows, are logged,
        /// and the daily timer keeps running.
        /// </summary>
        void OnGStatsTimerExpired(object obj)
        {
            try
            {
                serviceMethods.WriteToLog("Sending stats","");
                SendGoogleStats();
            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Error sending stats: " + ex.Message,"");
            }
        }
        /// <summary>
        /// Skips the updater when the service reports it is not enabled; otherwise launches it with
        /// "AU", while the menu item launches it with "MU".
        /// </summary>
        private void CheckForUpdatesExpired(object obj)
        {
            try
            {
                if (false == serviceMethods.IsEnabled())
                {
                    return;
                }
                serviceMethods.WriteToLog("Check for updates, Launching Updater","");
                RENBEVIAUtils.LaunchUpdater("AU");

            }
            catch (System.Exception ex)
            {
                serviceMethods.WriteToLog("Error checking for updates: " + ex.Message,"");
            }
        }
        #endregion

        /// <summary>
        /// Called from Main_Load and then from retryConnectToServiceTimer. When the service runs,
        /// it sets up the channel, exits if the process runs as SYSTEM, and calls init. Any
        /// failure, including a service that is not running or an exception from init, counts as
        /// one failed attempt.
        /// </summary>
        private void CheckRENBEVIAServiceRunning(object obj)
        {
            // there are two things we need to check, whether the service is running and for our service channel to be available

            try
            {
                if (RENBEVIAUtils.IsRENBEVIAServiceRunning())
                {
                    //	Setup service channel
                    serviceMethods.SetupChannel();

                    serviceMethods.WriteToLog(String.Format("RENBEVIA Monitor is running as {0}", Environment.UserName), "");

                    // Don't run as SYSTEM, whose name comes with its authority, as NT AUTHORITY\SYSTEM
                    if (System.Security.Principal.WindowsIdentity.GetCurrent().Name.EndsWith(@"\SYSTEM"))
                    {
                        serviceMethods.WriteToLog("RENBEVIA Monitor is running as SYSTEM, Exit","");
                        // Close raises FormClosing, which disposes the timers and unhooks the
                        // address-change and watcher handlers.
                        Close();
                        return;
                    }
                    init();
                }
                else
                {
                    // A service that is not running yet is retried like one that cannot be reached.
                    throw new Exception("RENBEVIA Service is not running");
                }
            }
            catch (System.Exception)
            {
                // Example: a service that becomes reachable 7 s after load fails the checks at
                // about 0 s and 5 s and is found at about 10 s, the third and last attempt.
                initAttempt_Failed++;
                if (initAttempt_Failed < gMAX_ATTEMPTS)
                {
                    // Retry.
                    if (retryConnectToServiceTimer == null)
                        retryConnectToServiceTimer = new System.Threading.Timer(CheckRENBEVIAServiceRunning, null, 5000, System.Threading.Timeout.Infinite);
                    else
                        retryConnectToServiceTimer.Change(5000, System.Threading.Timeout.Infinite);
                }
                else
                {
                    // The box is modal, so the exit happens after the user dismisses it.
                    ShowMessage(@"Unable to open communication channel to the local RENBEVIA Service.  Make sure the service is running.", MessageBoxIcon.Error);
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Asks the service to stop with the token, empty when none is required, switches the menu
        /// so only Start is enabled, cancels a pending retry and shows DISABLED. Failures are
        /// logged and shown, and leave the menu as it was.
        /// </summary>
        private void StopService(string token)
        {
            try
            {
                serviceMethods.StopService(token);
                startToolStripMenuItem.Enabled = true;
                temporarilyDisableToolStripMenuItem.Enabled = false;
                stopServiceToolStripMenuItem.Enabled = false;

                if (retryConnectTimer != null)
                {
                    retryConnectTimer.Dispose();
                }

                SetIconStatus(ConnectivityState.DISABLED, (settings.UserMode != UserModeType.Silent), false, string.Empty);
            }
            catch (Exception ex)
            {
                serviceMethods.WriteToLog("Service cannot be stopped: " + ex.Message,"");
                ShowMessage("Service cannot be stopped\r\n" + ex.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes all seven timers and unhooks the address-change and watcher handlers while the
        /// form closes.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (gStatsTimer != null)
            {
                gStatsTimer.Dispose();
            }

            if (checkForUpdatesTimer != null)
            {
                checkForUpdatesTimer.Dispose();
                checkForUpdatesTimer = null;
            }

            if (retryConnectToServiceTimer != null)
            {
                retryConnectToServiceTimer.Dispose();
            }

            if (retryConnectTimer != null)
            {
                retryConnectTimer.Dispose();
            }

            if (testPageTimer != null)
            {
                testPageTimer.Dispose();
            }

            if (spywareScannerTimer != null)
            {
                spywareScannerTimer.Dispose();
            }

            if (pingServiceHostsTimer != null)
            {
                pingServiceHostsTimer.Dispose();
            }

            try
            {
                // Removing with a new delegate works because delegates for the same method and
                // target compare equal; failures here are swallowed so closing goes on.
                NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(OnNetworkAddressChangeEvent);
                settingsWatcher.Changed -= new FileSystemEventHandler(OnSettingsChangedEvent);

                inbandHealthWatcher.Changed -= new FileSystemEventHandler(OnOOBCheckSignaledEvent);
            }
            catch
            {
            }

        }
        #endregion

        #region Support Methods
        /// <summary>
        /// Shows a modal OK box over a new top-most owner form so it appears in front even though
        /// the main form is hidden. Calls from other threads switch to the form's thread with
        /// Invoke. Any error is swallowed and OK returned, so callers cannot tell whether the box
        /// appeared.
        /// </summary>
        private DialogResult ShowMessage(string message, MessageBoxIcon icon)
        {
            try
            {
                if (InvokeRequired)
                {                  
                    // The Func cast gives Invoke a delegate type whose return value, the
                    // DialogResult, comes back to this thread.
                    return (DialogResult)Invoke((Func<System.Windows.Forms.DialogResult>)(() => 
                    {                        
                        return MessageBox.Show(new Form { TopMost = true }, message, @"RENBEVIA Monitor", MessageBoxButtons.OK, icon);
                    }));
                }                
                    return MessageBox.Show(new Form { TopMost = true }, message, @"RENBEVIA Monitor", MessageBoxButtons.OK, icon);            
            }
            catch (Exception)
            {
            }

            return DialogResult.OK;
        }

        /// <summary>
        /// Launches the updater in "MU" mode for a manual check; a launch failure is shown to the
        /// user instead of logged.
        /// </summary>
        private void checkForUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                RENBEVIA.Shared.RENBEVIAUtils.LaunchUpdater("MU");
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.Message, MessageBoxIcon.Exclamation);
            }
        }
        #endregion

        #region Background Threads
        /// <summary>
        /// Left click opens the same context menu as right click by calling NotifyIcon's non-public
        /// ShowContextMenu through reflection; if that call fails, the exception is swallowed and
        /// nothing opens.
        /// </summary>
        void notifyIcon1_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Left)
                {
                    // ShowContextMenu is private, but lets use reflection to access it
                    typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(notifyIcon1, null);
                }
            }
            catch (System.Exception)
            {
            }
        }
        #endregion
        #region Google Analytics
        /// <summary>
        /// Posts one analytics event to the public collect endpoint with the client ID from
        /// settings, IP anonymization on, the agent version as the action and the OS as the label.
        /// A 403 is logged as the daily quota being reached; other HTTP protocol errors are
        /// rethrown with status code and description; WebExceptions of any other status end here
        /// without a log line.
        /// </summary>
        private void SendGoogleStats()
        {
            string GoogleTID = "";


            GoogleTID = "<GOOGLE_ANALYTICS_TID>";
            string gUrl = "https://www.google-analytics.com/collect";
            // Example body: "v=1&tid=...&cid=<WSAUID>&aip=1&t=event&ec=daily&ea=RENBEVIA
            // <version>&el=<OSVersion>, x64".
            string gString = String.Format("v={0}&tid={1}&cid={2}&aip={3}&t={4}&ec={5}&ea={6}&el={7}",
                "1",								//	required version
                GoogleTID,							//	required tracking ID
                settings.WSAUID,					//	required Client ID
                "1",								//	anonymize IP		
                "event",							//	required type is "event"
                "daily",							//	required event parameter
                "RENBEVIA " + Assembly.GetExecutingAssembly().GetName().Version,		// required action param 
                string.Format("{0}, {1}", settings.OSVersion, RENBEVIAUtils.Is64BitOperatingSystem() ? "x64" : "x86")	// event label	
                );
            WebHeaderCollection headers=null;
            WebProxy proxy = null;

            try
            {
                string response;
                long responseTime;
                // The response text and time are received but not used; only an exception from the
                // request changes what happens next.
                RENBEVIAUtils.SendRequest(gUrl, gString, settings.ConnectionTimeOut, headers, proxy, out response, out responseTime);
            }
            catch (WebException WebEx)
            {
                if (WebEx.Status == WebExceptionStatus.ProtocolError)
                {
                    if (((HttpWebResponse)(WebEx.Response)).StatusCode == HttpStatusCode.Forbidden)
                        serviceMethods.WriteToLog(String.Format("Failed sending stats: Daily Quota Reached"),"");
                    else
                        throw new Exception(String.Format("{0}, {1}", ((HttpWebResponse)(WebEx.Response)).StatusCode, ((HttpWebResponse)(WebEx.Response)).StatusDescription));
                }
            }
        }
        #endregion


        private void StartScan()
        {
        }

        /// <summary>
        /// Reads the scan schedule. When NextScan has already passed the difference is negative
        /// and, in Normal user mode, a balloon asks the user to scan; otherwise a timer fires once
        /// at NextScan. Example: NextScan two hours ahead gives a due time of two hours, and the
        /// negative period keeps the timer from repeating.
        /// </summary>
        private void SetSpyawareScanTimer()
        {
            Spyware spy = new Spyware();
            spy.Open();

            if (spy.Enabled)
            {
                TimeSpan tmp = spy.NextScan - DateTime.Now;

                if (tmp < (new TimeSpan(0, 0, 0)))
                {
                    if (settings.UserMode == UserModeType.Normal)
                    {
                        notifyIcon1.ShowBalloonTip(10, "Web Security Agent", "A spyware scan is over due, scan now?", ToolTipIcon.Info);
                    }
                }
                else
                {
                    spywareScannerTimer = new System.Threading.Timer(SpywareScannerTimerExpired, null, tmp, new TimeSpan(-1));
                }
            }
        }

        #region Icon Functions

        /// <summary>
        /// Can make the icon visible but not hide it: false leaves visibility as it is. The balloon
        /// appears only when requested and the icon is visible, so in silent mode, where init hid
        /// the icon, none shows.
        /// </summary>
        private void SetIconStatus(int state, bool bSetIconVisible, bool bShowBallonTip, string sDetails)
        {
            if (bSetIconVisible)
            {
                notifyIcon1.Visible = bSetIconVisible;
            }

            SetStatus(state, sDetails);

            if (bShowBallonTip && notifyIcon1.Visible)
            {
                // The argument is the balloon timeout in milliseconds, 5 s here.
                notifyIcon1.ShowBalloonTip(5000);
            }
        }
        /// <summary>
        /// Stores state and details in iconState, then picks the icon, balloon and tooltip text by
        /// state, naming the gateway or the service by ServiceMode. For a state with no case the
        /// icon is kept, while the title, tooltip and, without details, the balloon text become
        /// empty strings.
        /// </summary>
        private void SetStatus(int state, string sDetails)
        {
            iconState.Details = sDetails;
            iconState.State = state;

            string sServiceType="";
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                sServiceType = "Fabrikam Web Security Gateway";
            }
            else
            {
                sServiceType = "Fabrikam Web Security Service";
            }

            string sBalloonTitle=string.Empty;
            string sBalloonText=string.Empty;
            string sTooltipText=string.Empty;

            switch (state)
            {
                case (int)RENBEVIAStates.Idle:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Disabled");
                    sBalloonTitle = String.Format("Connecting to {0}...", sServiceType);
                    sBalloonText = String.Format("Connecting to {0}...", sServiceType);
                    sTooltipText = String.Format("Connecting to {0}...", sServiceType);
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.Connected:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Enabled");
                    sBalloonTitle = String.Format("Connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is active.";
                    sTooltipText = "Your Web Security Agent is active.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.ConnectedConnector:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Enabled");
                    sBalloonTitle = String.Format("Connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is active.";
                    sTooltipText = "Your Web Security Agent is active.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.CM_DisabledConnector:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Disabled");
                    sBalloonTitle = String.Format("Not connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is disabled by Central Management.";
                    sTooltipText = "Your Web Security Agent is disabled by Central Management.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.CM_AllowAllConnector:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Enabled");
                    sBalloonTitle = String.Format("Connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is active. Central Management Disabled.";
                    sTooltipText = "Your Web Security Agent is active. Central Management Disabled.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.DisabledConnector:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Disabled");
                    sBalloonTitle = String.Format("Not connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is disabled.";
                    sTooltipText = "Your Web Security Agent is disabled.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.DisabledInline:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Disabled");
                    sBalloonTitle = String.Format("Not connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is disabled. Inline mode";
                    sTooltipText = "Your Web Security Agent is disabled. Inline mode.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.CM_DisabledInline:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Disabled");
                    sBalloonTitle = String.Format("Not connected to {0}.", sServiceType);
                    sBalloonText = "Your Web Security Agent is disabled. Inline mode";
                    sTooltipText = "Your Web Security Agent is disabled. Inline mode.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    break;
                case (int)RENBEVIAStates.NoNetworkAvailable:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Error");
                    sBalloonTitle = "No Internet Connection available";
                    sBalloonText = "You are currently not connected to network.";
                    sTooltipText = "No Internet Connection available.";
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                    break;
                case (int)RENBEVIAStates.OutOfBand_FailOpen:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Error");
                    sBalloonTitle = String.Format("Unable to reach {0}.", sServiceType);
                    sBalloonText = "Browsing will be allowed but you will not be protected.";
                    sTooltipText = String.Format("Unable to reach {0}: Failing Open.", sServiceType);
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                    break;
                case (int)RENBEVIAStates.OutOfBand_FailClose:
                    notifyIcon1.Icon = (System.Drawing.Icon)resourceManagerIcons.GetObject("Error");
                    sBalloonTitle = String.Format("Unable to reach {0}.", sServiceType);
                    sBalloonText = "Browsing will not be possible until connection is restored.";
                    sTooltipText = String.Format("Unable to reach {0}: Failing Closed.", sServiceType);
                    notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                    break;
            }
            // Non-empty details replace the state's default balloon text, as the stop and
            // temporary-disable messages do.
            if (sDetails.Equals(string.Empty))
            {
                notifyIcon1.BalloonTipText = sBalloonText;
            }
            else
            {
                notifyIcon1.BalloonTipText = sDetails;
            }
            notifyIcon1.BalloonTipTitle = sBalloonTitle;
            notifyIcon1.Text = sTooltipText;
        }

        /// <summary>
        /// Holds the state and details last shown; the copy constructor lets Reconfigure snapshot
        /// the values before changing them. A new instance starts as Connected with empty details.
        /// </summary>
        private class RENBEVIAIconState
        {
            public RENBEVIAIconState()
            {
                Details = string.Empty;
                State = (int)RENBEVIAStates.Connected;
            }
            public RENBEVIAIconState(RENBEVIAIconState other)
            {
                Details = other.Details;
                State = other.State;
            }

            public string Details { get; set; }
            public int State { get; set; }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: menu items carry the Tag strings that contextMenuStrip1_ItemClicked
        /// dispatches on, the host submenu starts hidden with one placeholder child that
        /// cms_Opening clears, the Scan item starts hidden, and the form starts minimized and out
        /// of the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip();
            this.temporarilyDisableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopServiceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.scanForSpywareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.synchronizeSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutRENBEVIAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rankServiceHostsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changeServiceHostToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator_CPU = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "Web Security Agent";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseUp);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.temporarilyDisableToolStripMenuItem,
            this.startToolStripMenuItem,
            this.stopServiceToolStripMenuItem,
            this.scanForSpywareToolStripMenuItem,
            this.checkForUpdateToolStripMenuItem,
            this.toolStripSeparator1,
            this.synchronizeSettingsToolStripMenuItem,
            this.toolStripMenuItem1,
            this.aboutRENBEVIAToolStripMenuItem,
            this.rankServiceHostsToolStripMenuItem,
            this.changeServiceHostToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(184, 214);
            this.contextMenuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.contextMenuStrip1_ItemClicked);
            // 
            // temporarilyDisableToolStripMenuItem
            // 
            this.temporarilyDisableToolStripMenuItem.Name = "temporarilyDisableToolStripMenuItem";
            this.temporarilyDisableToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.temporarilyDisableToolStripMenuItem.Tag = "tempdisable";
            this.temporarilyDisableToolStripMenuItem.Text = "Temporarily Disable";
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.startToolStripMenuItem.Tag = "startservice";
            this.startToolStripMenuItem.Text = "Start Service";
            // 
            // stopServiceToolStripMenuItem
            // 
            this.stopServiceToolStripMenuItem.Name = "stopServiceToolStripMenuItem";
            this.stopServiceToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.stopServiceToolStripMenuItem.Tag = "stopservice";
            this.stopServiceToolStripMenuItem.Text = "Stop Service";
            // 
            // scanForSpywareToolStripMenuItem
            // 
            this.scanForSpywareToolStripMenuItem.Name = "scanForSpywareToolStripMenuItem";
            this.scanForSpywareToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.scanForSpywareToolStripMenuItem.Tag = "scan";
            this.scanForSpywareToolStripMenuItem.Text = "Scan For Spyware";
            this.scanForSpywareToolStripMenuItem.Visible = false;
            // 
            // checkForUpdateToolStripMenuItem
            // 
            this.checkForUpdateToolStripMenuItem.Name = "checkForUpdateToolStripMenuItem";
            this.checkForUpdateToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.checkForUpdateToolStripMenuItem.Tag = "update";
            this.checkForUpdateToolStripMenuItem.Text = "Check For Update";
            this.checkForUpdateToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdateToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(180, 6);
            // 
            // synchronizeSettingsToolStripMenuItem
            // 
            this.synchronizeSettingsToolStripMenuItem.Name = "synchronizeSettingsToolStripMenuItem";
            this.synchronizeSettingsToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.synchronizeSettingsToolStripMenuItem.Tag = "syncsettings";
            this.synchronizeSettingsToolStripMenuItem.Text = "Sync";
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(180, 6);
            // 
            // aboutRENBEVIAToolStripMenuItem
            // 
            this.aboutRENBEVIAToolStripMenuItem.Name = "aboutRENBEVIAToolStripMenuItem";
            this.aboutRENBEVIAToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.aboutRENBEVIAToolStripMenuItem.Tag = "about";
            this.aboutRENBEVIAToolStripMenuItem.Text = "About RENBEVIA";
            // 
            // rankServiceHostsToolStripMenuItem
            // 
            this.rankServiceHostsToolStripMenuItem.Name = "rankServiceHostsToolStripMenuItem";
            this.rankServiceHostsToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.rankServiceHostsToolStripMenuItem.Tag = "rankhosts";
            this.rankServiceHostsToolStripMenuItem.Text = "Ping Service Hosts";
            // 
            // changeServiceHostToolStripMenuItem
            // 
            this.changeServiceHostToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem2});
            this.changeServiceHostToolStripMenuItem.Name = "changeServiceHostToolStripMenuItem";
            this.changeServiceHostToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.changeServiceHostToolStripMenuItem.Tag = "changehost";
            this.changeServiceHostToolStripMenuItem.Text = "Change Service Host";
            this.changeServiceHostToolStripMenuItem.Visible = false;
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(67, 22);
            // 
            // toolStripSeparator_CPU
            // 
            this.toolStripSeparator_CPU.Name = "toolStripSeparator_CPU";
            this.toolStripSeparator_CPU.Size = new System.Drawing.Size(185, 6);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(383, 93);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

    }
}
