/*
 * Shows an administrator-only window for editing a local service's connection settings (auth key,
 * host, port and bypass list) and saving them through a service channel. On load it opens the
 * channel, reads and decrypts the settings, allows one instance per session and, where a token is
 * set, requires a password; LoadSettings then fills the controls and clears the dirty flag that
 * edits set. Saving validates the form and writes encrypted settings with the password. It then
 * hands the watchdog and interception-method choices from the Advanced dialog to a background
 * worker, whose completion reports the result and may finish a deferred close. A file watcher
 * reloads the form when the settings file changes elsewhere, coordinating with other processes
 * through a global named mutex.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using RENBEVIA.Shared;
using PCProxyLib;
using ZalbeVio;

namespace RENBEVIAConfiguration
{
    public class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// The channel to the local service; every read, write, token check, log entry and test
        /// goes through it, so Main_Load must set it up before GetSettings or any handler runs.
        /// </summary>
        private RENBEVIA.Shared.ServiceMethods serviceMethods;
        /// <summary>
        /// The settings shown on the form; each GetSettings call replaces the whole instance with
        /// one built from the service's decrypted text.
        /// </summary>
        private RENBEVIA.Shared.Settings settings;
        /// <summary>
        /// The password the user entered and the service accepted; empty until then, sent with
        /// every save and test, and cleared when a reload finds it no longer matches the token.
        /// </summary>
        private string userpw = string.Empty;
        private bool disableWatchdog;
        private bool isWatchdogInstalled;
        /// <summary>
        /// Set by every edit handler and by the Advanced and SSL VPN dialogs; cleared only by
        /// LoadSettings, a successful save and Sync. The save actions do nothing while it is false,
        /// and closing asks whether to save while it is true.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Holding this handle keeps the session-wide single-instance name alive while the form
        /// lives.
        /// </summary>
        private Mutex mutexSingInstApp;
        private Mutex mutexSettingsChange;
        /// <summary>
        /// Watches only .ini files directly in the settings folder; it raises nothing until
        /// Main_Load sets its filter and handler and enables raising.
        /// </summary>
        private FileSystemWatcher settingsWatcher = new FileSystemWatcher(RENBEVIAUtils.SettingsPath, "*.ini");
        TextBox textBoxHost;

        ZalbeVio.Language language;

        public Main()
        {
            InitializeComponent();
        }


        void buttonSave_Click(object sender, EventArgs e)
        {
            // Nothing is saved when no edit was made, so Save on an unchanged form is silent.
            if (dirty)
            {
                // A stored password that still passes skips the prompt; otherwise the entered one
                // must pass before it is kept and used. Cancelling the prompt leaves the edits
                // unsaved and the form dirty.
                if (!serviceMethods.IsTokenValid(userpw))
                {
                    Password passwordForm = new Password(language);
                    if (passwordForm.ShowDialog() == DialogResult.OK)
                    {
                        if (!serviceMethods.IsTokenValid(passwordForm.PasswordValue))
                        {
                            ShowMessage(language.GetString("ERROR_PASSWORD"), MessageBoxIcon.Exclamation);
                            return;
                        }
                        userpw = passwordForm.PasswordValue;
                        SaveSettings();
                    }
                }
                else
                {
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Encrypts the whole settings object and sends it to the service with the password. On
        /// failure it logs the reason and rethrows, so SaveSettings shows the error and the form
        /// stays dirty.
        /// </summary>
        public void SetSettings()
        {
            try
            {
                string settingsEncrypted = settings.Encrypt();
                serviceMethods.SetSettings(settingsEncrypted, userpw);
            }
            catch (Exception ex)
            {
                string message = string.Format("Settings not saved: {0}", ex.Message);
                serviceMethods.WriteToLog(message, string.Empty);
                throw ex;
            }
        }

        /// <summary>
        /// Returns false when validation fails or the service rejects the write, and
        /// Main_FormClosing uses that to keep the form open. The controls are copied into settings
        /// before the write, so after a failed write the object keeps them until a reload replaces
        /// it.
        /// </summary>
        bool SaveSettings()
        {
            if (!ValidateForm())
            {
                return false;
            }
            
            // The form is disabled so no further edits or clicks land while the write and the
            // 2-second pause run on the UI thread.
            this.Enabled = false;
            settings.AuthKey = textBoxAuthKey.Text;
            settings.Bypass = textBoxBypass.Text;
            // ValidateForm has already checked that the text is an integer from 1 to 65535, so
            // this conversion does not throw.
            settings.ServicePort = Convert.ToInt32(textBoxPort.Text);
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                settings.ServiceURL = textBoxHost.Text;
            }
            else
            {
                settings.ServiceURL = comboBoxHost.SelectedItem.ToString();
            }

            BackgroundArgs bgArgs;

            try
            {
                // The watcher is off while this form writes, so its own change does not come back
                // as a reload; it stays off through the 2000 ms pause, and both the success and
                // failure paths turn it back on.
                settingsWatcher.EnableRaisingEvents = false;
                SetSettings();

                Thread.Sleep(2000);
                settingsWatcher.EnableRaisingEvents = true;
                this.Enabled = true;
                this.dirty = false;
                ShowMessage(language.GetString("MESSAGE_SETTINGS_SAVED"), MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                settingsWatcher.EnableRaisingEvents = true;
                this.Enabled = true;
                ShowMessage(language.GetString("ERROR_SETTINGS_SAVED") + "\r\n" + ex.Message, MessageBoxIcon.Stop);
                return false;
            }

            // Result and the watchdog fields start cleared; the worker fills them in and returns
            // this same object.
            bgArgs = new BackgroundArgs();
            bgArgs.SwapLSPWFP = swapLSPWFP;
            bgArgs.IsWFPInstalled = isWFPInstalled;
            bgArgs.DisableWatchdog = disableWatchdog;
            bgArgs.Result = 0;
            bgArgs.IsWDInstalled = false;
            bgArgs.IsWDRunning = false;
            // A save made while the last one's watchdog work still runs leaves the watchdog to
            // that work. A queued swap is done once, so later saves do not repeat it.
            if (!bgdWorkerSaveSettings.IsBusy)
            {
                bgdWorkerSaveSettings.RunWorkerAsync(bgArgs);
                swapLSPWFP = false;
            }

            // Reloading shows what the service actually stored and clears dirty again after the
            // TextChanged events this fires.
            LoadSettings();
            textBoxAuthKey.Focus();
            return true;
        }
        /// <summary>
        /// swapLSPWFP, isWFPInstalled and disableWatchdog come from the Advanced dialog and are
        /// read only when a save starts the worker.
        /// </summary>
        bool swapLSPWFP;
        bool isWFPInstalled;
        /// <summary>
        /// Set when a close is deferred while the save worker runs; the completion handler then
        /// closes the form.
        /// </summary>
        bool closeWhenSaved;
        private IContainer components;
        private System.Windows.Forms.Label labelBypass;
        private System.Windows.Forms.Label lableServiceURL;
        private System.Windows.Forms.Label labelAuthkey;
        private System.Windows.Forms.TextBox textBoxAuthKey;
        private System.Windows.Forms.TextBox textBoxBypass;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.ToolStripMenuItem testConnectionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem syncSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem checkForUpdateToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.TextBox textBoxPort;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.Button buttonAdvanced;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.ToolStripMenuItem spywareRemovalSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sSLVPNSettingsToolStripMenuItem;
        private System.Windows.Forms.ComboBox comboBoxHost;
        private BackgroundWorker bgdWorkerSaveSettings;

        /// <summary>
        /// The order matters: the channel must exist before settings are read, and settings must be
        /// read before the language can be built, so the first error message is fixed English text.
        /// Each failure shows a message and closes, so later steps can assume the earlier ones
        /// passed.
        /// </summary>
        void Main_Load(object sender, EventArgs e)
        {
            try
            {
                serviceMethods = new RENBEVIA.Shared.ServiceMethods();
                serviceMethods.SetupChannel();
            }
            catch (Exception ex)
            {
                ShowMessage("Could not communicate with the local Fabrikam RENBEVIA Service.\r\n" + ex.Message, MessageBoxIcon.Stop);
                this.Close();
                return;
            }

            GetSettings();
            language = new ZalbeVio.Language(settings.Language);

            bool instanceCreated = false;
            // The name has the Local prefix, so the check applies per session: a second instance
            // in the same session gets instanceCreated false and exits.
            mutexSingInstApp = new Mutex(false, "Local\\wsaconfiguration", out instanceCreated);
            
            if (!instanceCreated)
            {
                ShowMessage(language.GetString("ERROR_INSTANCE_OPEN"), MessageBoxIcon.Exclamation);
                System.Windows.Forms.Application.Exit();
                return;
            }
            if (!RENBEVIAUtils.IsAdministrator())
            {
                ShowMessage(language.GetString("ERROR_ADMIN"), MessageBoxIcon.Exclamation);
                this.Close();
                return;
            }
            // Where the service holds a token, the form opens only after a matching password;
            // cancelling or a wrong password closes it.
            if (serviceMethods.HasToken())
            {
                Password passwordForm = new Password(language);
                if (passwordForm.ShowDialog() == DialogResult.OK)
                {
                    if (!serviceMethods.IsTokenValid(passwordForm.PasswordValue))
                    {
                        ShowMessage(language.GetString("ERROR_PASSWORD"), MessageBoxIcon.Exclamation);
                        this.Close();
                        return;
                    }
                    userpw = passwordForm.PasswordValue;
                }
                else
                {
                    this.Close();
                    return;
                }
            }

            // Only last-write changes are reported, and the handler is attached before raising is
            // turned on.
            settingsWatcher.NotifyFilter = NotifyFilters.LastWrite;
            settingsWatcher.Changed += new FileSystemEventHandler(OnSettingsChangedEvent);
            settingsWatcher.EnableRaisingEvents = true;

            // In mode 2 the host is typed freely. A text box is created in the combo's cell, and
            // its TextChanged is wired here because the designer does not know it. textBoxHost
            // exists only in this mode, so every use is guarded by ServiceMode == ServiceModeType.BYF.
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                textBoxHost = new TextBox();
                textBoxHost.Size = comboBoxHost.Size;
                if (tableLayoutPanel1.Contains(comboBoxHost))
                {
                    var position = tableLayoutPanel1.GetCellPosition(comboBoxHost);

                    tableLayoutPanel1.Controls.Remove(comboBoxHost);
                    comboBoxHost.Visible = false;
                    tableLayoutPanel1.Controls.Add(textBoxHost, position.Column, position.Row);
                    textBoxHost.Visible = true;
                }
                
                textBoxHost.TextChanged += new System.EventHandler(this.textBoxHost_TextChanged);
            }

            SetLanguage();
            // LoadSettings runs after the host text box exists, because in that mode it writes the
            // host into the box.
            LoadSettings();
        }

        /// <summary>
        /// Replaces the designer captions with localised strings looked up by key; the Spyware and
        /// SSL VPN items keep their designer text.
        /// </summary>
        private void SetLanguage()
        {
            labelAuthkey.Text = language.GetString("FORM_AUTHKEY");
            labelBypass.Text = language.GetString("FORM_BYPASS");
            labelPort.Text = language.GetString("FORM_PORT");
            lableServiceURL.Text = language.GetString("FORM_HOST");

            fileToolStripMenuItem.Text = language.GetString("MENU_FILE");
            saveToolStripMenuItem.Text = language.GetString("MENU_SAVE");
            closeToolStripMenuItem.Text = language.GetString("MENU_CLOSE");
            testConnectionToolStripMenuItem.Text = language.GetString("MENU_TEST");
            helpToolStripMenuItem.Text = language.GetString("MENU_HELP");
            aboutToolStripMenuItem.Text = language.GetString("MENU_ABOUT");

            syncSettingsToolStripMenuItem.Text = language.GetString("MENU_SYNC");
            checkForUpdateToolStripMenuItem.Text = language.GetString("MENU_CHECKUPDATES");
            toolsToolStripMenuItem.Text = language.GetString("MENU_TOOLS");
            buttonAdvanced.Text = language.GetString("MENU_ADVANCED");
            buttonClose.Text = language.GetString("MENU_CLOSE");
            buttonSave.Text = language.GetString("MENU_SAVE");

        }

        /// <summary>
        /// Creates an empty settings object first when there is none, because Decrypt is called on
        /// an instance. The reply is decrypted and parsed into a new instance; after Decrypt the
        /// variable holds plain text despite its name. An empty reply keeps the previous settings
        /// and is only logged.
        /// </summary>
        public void GetSettings()
        {
            if (settings == null)
            {
                settings = new RENBEVIA.Shared.Settings();
            }

            string settingsEncrypted;
            serviceMethods.GetSettings(out settingsEncrypted);
            if (settingsEncrypted != string.Empty)
            {
                settingsEncrypted = settings.Decrypt(settingsEncrypted);
                settings = new RENBEVIA.Shared.Settings(settingsEncrypted);
            }
            else
            {
                serviceMethods.WriteToLog("Could not get settings", string.Empty);
            }
        }

        private void LoadSettings()
        {
            GetSettings();

            try
            {
                // A list with no entries gets one entry, id 1, built from the current URL and
                // port, so the combo box always has the current host to select; a URL h with port
                // 443 gives a one-entry list holding h and 443.
                if (settings.ServiceURLs.GetCount() == 0)
                {
                    List<BNHost> hosts = new List<BNHost>();
                    hosts.Add(new BNHost(1, settings.ServiceURL, settings.ServicePort));
                    settings.ServiceURLs = new BNHosts(hosts.ToArray());
                }
                comboBoxHost.DataSource = settings.ServiceURLs.GetHostnames();
                comboBoxHost.SelectedItem = settings.ServiceURL;
                textBoxAuthKey.Text = settings.AuthKey;
                textBoxBypass.Text = settings.Bypass;
                textBoxPort.Text = settings.ServicePort.ToString();
                // In mode BYF the auth key and the connection test are switched off; otherwise the
                // port box is locked and follows the host chosen in the combo box.
                if (settings.ServiceMode == ServiceModeType.BYF)
                {
                    textBoxAuthKey.Enabled = false;
                    labelAuthkey.Enabled = false;
                    testConnectionToolStripMenuItem.Visible = false;
                    textBoxHost.Text = settings.ServiceURL;
                }
                else
                {
                    textBoxPort.Enabled = false;
                }
                if (!settings.AllowUpdate)
                {
                    checkForUpdateToolStripMenuItem.Visible = false;
                }
            }
            catch (Exception ex)
            {
                // A failure while filling the controls shows a message but still falls through to
                // clear dirty.
                ShowMessage(language.GetString("ERROR_SETTINGS_OPEN") + "\r\n" + ex.Message, MessageBoxIcon.Exclamation);
            }
            // The assignments above fire the TextChanged handlers, which set dirty; clearing it
            // last makes a fresh load count as unchanged.
            this.dirty = false;
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            ExitApp();
        }

        /// <summary>
        /// Application.Exit raises FormClosing, so the Close button and menu item still get the
        /// unsaved-changes prompt and the wait for a running save.
        /// </summary>
        private void ExitApp()
        {
            Application.Exit();
        }

        /// <summary>
        /// Tests with the port typed in the box, not the stored one, so unsaved edits can be tried.
        /// In BWFS mode a typed 8443 is tested as 8080; any other value is used as typed.
        /// </summary>
        private void TestConnection(string selectedHost)
        {
            string port = textBoxPort.Text;
            if (settings.ServiceMode == ServiceModeType.BWFS && port == "8443")
            {
                port = "8080";
            }

            try
            {
                // A non-numeric port throws here and lands in the catch, which logs host and port
                // and shows the generic error.
                int hostPort = int.Parse(port);
                

                // The current Windows user name, domain and confirmed password go with the test; a
                // false reply shows the same generic error as an exception.
                if (serviceMethods.TestConnection(selectedHost, hostPort, Environment.UserName, Environment.UserDomainName, userpw))
                {
                    ShowMessage(language.GetString("MESSAGE_TEST_PASSED"), MessageBoxIcon.Asterisk);
                }
                else
                {
                    ShowMessage(language.GetString("ERROR_UNEXPECTED_ERROR"), MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception ex)
            {
                serviceMethods.WriteToLog(string.Format("Failed testing connection to {0}:{1},{2}", selectedHost, port, ex.Message), string.Empty);
                ShowMessage(language.GetString("ERROR_UNEXPECTED_ERROR"), MessageBoxIcon.Exclamation);
            }
        }

        private void ShowMessage(string message, MessageBoxIcon icon)
        {
            // The save worker shows its messages through the UI thread, which owns the form.
            if (InvokeRequired)
            {
                Invoke(new Action<string, MessageBoxIcon>(ShowMessage), message, icon);
                return;
            }
            MessageBox.Show(this, message, "RENBEVIA Configuration", MessageBoxButtons.OK, icon);
        }

        void testConnectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string host = string.Empty;
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                host = textBoxHost.Text;
            }
            else
            {
                host = comboBoxHost.SelectedItem.ToString();
            }
            TestConnection(host);
        }
        
        void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RENBEVIA.Shared.About about = new RENBEVIA.Shared.About(settings);
            about.ShowDialog(this);
        }

        /// <summary>
        /// The dialog works on the shared settings object. Its flags are copied only when it
        /// reports a change, so closing it unchanged keeps the earlier flags.
        /// </summary>
        void buttonAdvanced_Click(object sender, EventArgs e)
        {
            Advanced advanced = new Advanced(settings, language);
            advanced.ShowDialog(this);
            if (advanced.IsDirty)
            {
                swapLSPWFP = advanced.SwapLSPWFP;
                isWFPInstalled = advanced.IsWFPInstalled;
                disableWatchdog = advanced.IsDisableWatchdog;
                this.dirty = advanced.IsDirty;
            }

            advanced.Dispose();
        }

        /// <summary>
        /// Removes every space, not only leading or trailing ones, and writes the result back into
        /// the controls, so "my host" becomes "myhost". The checks then run in order: auth key
        /// (BWFS mode only), host, port; the first failure shows its message and returns false.
        /// </summary>
        private bool ValidateForm()
        {
            string host = "";
            if (settings.ServiceMode == ServiceModeType.BYF)
            {
                textBoxHost.Text = textBoxHost.Text.Replace(" ", "");
                host = textBoxHost.Text;
            }
            else
            {
                host = comboBoxHost.SelectedItem.ToString();
                comboBoxHost.SelectedItem = host.Replace(" ", "");
            }
            textBoxAuthKey.Text = textBoxAuthKey.Text.Replace(" ", "");
            textBoxBypass.Text = textBoxBypass.Text.Replace(" ", "");
            textBoxPort.Text = textBoxPort.Text.Replace(" ", "");

            if (textBoxAuthKey.Text == string.Empty && settings.ServiceMode == ServiceModeType.BWFS)
            {
                ShowMessage(language.GetString("ERROR_BLANK_AUTH_KEY"), MessageBoxIcon.Exclamation);
                return false;
            }
            if (host == string.Empty)
            {
                ShowMessage(language.GetString("ERROR_BLANK_HOST"), MessageBoxIcon.Exclamation);
                return false;
            }
            if (!IsValidPort(textBoxPort.Text))
            {
                ShowMessage(language.GetString("ERROR_PORT_NUMBER"), MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts integers from 1 to 65535. "0" and "65536" fail the range test, and "" or "abc"
        /// make Convert.ToInt32 throw, which the catch turns into false.
        /// </summary>
        private bool IsValidPort(string port)
        {
            try
            {
                int iPort = Convert.ToInt32(port);
                if (iPort < 1 || iPort > 65535)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Saves with whatever password is already stored, without the prompt that buttonSave_Click
        /// may show.
        /// </summary>
        void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (dirty)
            {
                SaveSettings();
            }
        }

        void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExitApp();
        }

        void textBoxAuthKey_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }

        void textBoxHost_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }

        void textBoxPort_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }

        void textBoxBypass_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }

        /// <summary>
        /// With unsaved edits, Yes saves and keeps the form open if the save fails, No closes
        /// without saving, and Cancel keeps the form open.
        /// </summary>
        void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (dirty)
            {
                DialogResult saveSettingsResult = MessageBox.Show(this, language.GetString("MESSAGE_SAVE_SETTINGS"), "RENBEVIA Configuration", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (saveSettingsResult == DialogResult.Yes)
                {
                    if (!SaveSettings())
                    {
                        e.Cancel = true;
                    }
                }
                else if (saveSettingsResult == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }

            // The watchdog work of a save is not cut off: the form closes once it completes.
            if (!e.Cancel && bgdWorkerSaveSettings.IsBusy)
            {
                closeWhenSaved = true;
                e.Cancel = true;
            }

            try
            {
                // Removing through a new delegate works because delegates compare equal by target
                // and method. The form stays open when the close is cancelled, and keeps watching.
                if (!e.Cancel)
                    settingsWatcher.Changed -= new FileSystemEventHandler(OnSettingsChangedEvent);
            }
            catch
            {
            }
        }

        void syncSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Sync();
        }

        /// <summary>
        /// Creates a COM object from a fixed class id and asks it for the state; a result above 0
        /// counts as installed. Any failure shows its message and returns false.
        /// </summary>
        public bool IsWFPInstalled()
        {
            int wfpInstalled = 0;
            try
            {
                Type wfpControllerType = Type.GetTypeFromCLSID(new Guid("AE91F9CE-0900-4E2A-B673-F3F6E4FC54D9"));
                WFPController wfpController = (WFPController)Activator.CreateInstance(wfpControllerType);
                wfpInstalled = wfpController.IsWFPInstalled();
            }
            catch (Exception ex)
            {
                ShowMessage(string.Format("WFP Installed Error: {0}", ex.Message), MessageBoxIcon.Asterisk);
            }

            return wfpInstalled > 0;
        }

        /// <summary>
        /// Disables the form while the service checks connectivity for the current user and domain,
        /// and reloads settings whatever the status. Only the two listed policy results count as
        /// success. Any other status, and any exception, shows a mode-specific error and writes the
        /// current time to the signal file.
        /// </summary>
        private void Sync()
        {
            try
            {
                this.Enabled = false;
                int status = serviceMethods.CheckConnectivity(Environment.UserName, Environment.UserDomainName, true);
                LoadSettings();
                this.Enabled = true;
                dirty = false;
                if (status == (int)CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY || status == (int)CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND)
                {
                    ShowMessage(language.GetString("MESSAGE_SYNC"), MessageBoxIcon.Asterisk);
                }
                else
                {
                    if (settings.ServiceMode == ServiceModeType.BYF)
                    {
                        ShowMessage(language.GetString("ERROR_SYNC_BYF"), MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        ShowMessage(language.GetString("ERROR_SYNC_BWFS"), MessageBoxIcon.Exclamation);
                    }
                    DateTimeOffset now = DateTimeOffset.Now;
                    File.WriteAllText(RENBEVIAUtils.SignalOOBFileConfig, string.Format("{0}", now.ToString("M/d/yyyy h:mm:ss")));
                }
            }
            catch (Exception ex)
            {
                this.Enabled = true;
                // This one message text is matched exactly and shown as information rather than as
                // an error.
                if (ex.Message == "RENBEVIA Central Management is Disabled")
                {
                    ShowMessage(ex.Message, MessageBoxIcon.Asterisk);
                }
                else if (settings.ServiceMode == ServiceModeType.BYF)
                {
                    ShowMessage(language.GetString("ERROR_SYNC_BYF") + "\r\n" + ex.Message, MessageBoxIcon.Exclamation);
                }
                else
                {
                    ShowMessage(language.GetString("ERROR_SYNC_BWFS") + "\r\n" + ex.Message, MessageBoxIcon.Exclamation);
                }
                DateTimeOffset now = DateTimeOffset.Now;
                File.WriteAllText(RENBEVIAUtils.SignalOOBFileConfig, string.Format("{0}", now.ToString("M/d/yyyy h:mm:ss")));
            }
        }


        void checkForUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Errors from starting the updater are shown as they are, and the form stays open.
                RENBEVIAUtils.LaunchUpdater("MU");
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// The dialog's outcome is not read, so it never marks the form dirty.
        /// </summary>
        void spywareRemovalSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SpywareSettings spyware = new SpywareSettings(settings, language);
            spyware.ShowDialog(this);
        }

        private void sSLVPNSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SSLVPN sslvpn = new SSLVPN(settings, language);
            sslvpn.ShowDialog(this);
            if (sslvpn.IsDirty)
            {
                this.dirty = sslvpn.IsDirty;
            }

            sslvpn.Dispose();
        }

        /// <summary>
        /// Runs on the UI thread through OnSettingsChangedEvent. A global mutex that every user may
        /// open for modify and synchronize coordinates the reload with other processes. WaitOne
        /// gives up after 60000 ms, and then nothing is reloaded. After a reload, a password that
        /// no longer matches the token is dropped, so the next save asks for it again.
        /// </summary>
        private void OnSettingsChanged(object sender, FileSystemEventArgs e)
        {
            bool hasHandle = false;
            bool mutexWasCreated = false;
            try
            {
                
                MutexSecurity mutexSecurity = new MutexSecurity();
                MutexAccessRule controlAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                mutexSecurity.ResetAccessRule(controlAccessRule);
                // A new handle is opened for each event; mutexWasCreated only tells whether this
                // call created the name.
                mutexSettingsChange = new Mutex(false, "Global\\RENBEVIASettingsChange", out mutexWasCreated, mutexSecurity);
                
                hasHandle = mutexSettingsChange.WaitOne(60000);
                if (hasHandle)
                {
                    serviceMethods.WriteToLog("Settings change detected", string.Empty);
                    LoadSettings();
                    if (!serviceMethods.IsTokenValid(userpw))
                    {
                        userpw = string.Empty;
                    }
                    mutexSettingsChange.ReleaseMutex();   
                }
            }
            catch (Exception)
            {
                // The catch releases only when the wait succeeded, since ReleaseMutex on a mutex
                // this thread does not own throws.
                if (hasHandle)
                {
                    mutexSettingsChange.ReleaseMutex();
                }
            }
        }

        public delegate void OnSettingsChangedHandler(object sender, FileSystemEventArgs e);
        /// <summary>
        /// Called on a watcher thread, so the handler runs on the UI thread through Invoke. Invoke
        /// blocks until the handler returns, and raising stays off until then, so the several
        /// events one save can cause do not stack up reloads. Errors are only logged.
        /// </summary>
        private void OnSettingsChangedEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                settingsWatcher.EnableRaisingEvents = false;
                this.Invoke(new OnSettingsChangedHandler(OnSettingsChanged), new object[] { sender, e });
                settingsWatcher.EnableRaisingEvents = true;   
            }
            catch (Exception exp)
            {
                serviceMethods.WriteToLog("Error on settings change. " + exp.Message, string.Empty);
            }
        }

        /// <summary>
        /// Copies the chosen host's port from the list into the port box and marks the form dirty;
        /// choosing an entry stored with port 8080 puts "8080" in the box. The same one-entry
        /// fallback as in LoadSettings gives the lookup a list to search.
        /// </summary>
        void comboBoxHost_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (settings.ServiceURLs.GetCount() == 0)
            {
                List<BNHost> hosts = new List<BNHost>();
                hosts.Add(new BNHost(1, settings.ServiceURL, settings.ServicePort));
                settings.ServiceURLs = new BNHosts(hosts.ToArray());
            }

            BNHost bnHost = settings.ServiceURLs.GetHostInfo(comboBoxHost.SelectedItem.ToString());
            textBoxPort.Text = bnHost.port.ToString();
            dirty = true;
        }

        /// <summary>
        /// This runs on the worker thread after the settings are stored. Disabling tamper
        /// protection wins over a swap. A swap stops a running watchdog, changes the interception
        /// method and starts the watchdog unless disabling was chosen. A watchdog that is not
        /// running is started unless disabling was chosen.
        /// </summary>
        private void bgdWorkerSaveSettings_DoWork(object sender, DoWorkEventArgs e)
        {
            // These defaults are what the result reports when the watchdog is not installed or a
            // step throws: Result 0 and IsWFPInstalled false.
            int watchdogOpt = 0;
            bool isWDRunning = false;
            bool isWDInstalled = false;
            int wfpInstalled = 0;
            BackgroundArgs bgArgs = e.Argument as BackgroundArgs;
            try
            {
                // Also reports through isWDRunning whether the watchdog runs now; both values go
                // back in the result and decide the completion message.
                isWDInstalled = RENBEVIAUtils.IsWatchdogInstalled(out isWDRunning);
                if (isWDInstalled)
                {
                    PCProxyLib.WatchDog watchdog = PCProxy.GetWatchdog();
                    if (isWDRunning && bgArgs.DisableWatchdog)
                    {
                        ShowMessage(string.Format("Stopping Tamper Protection for you.{0}This can take a moment..", Environment.NewLine), MessageBoxIcon.Asterisk);
                        watchdogOpt = watchdog.Stop();
                    }
                    else if (bgArgs.SwapLSPWFP)
                    {
                        if (isWDRunning)
                        {
                            ShowMessage(string.Format("Stopping Tamper Protection for you.{0}This can take a moment..", Environment.NewLine), MessageBoxIcon.Asterisk);
                            watchdogOpt = watchdog.Stop();
                        }
                        if (bgArgs.SwapLSPWFP)
                        {
                            if (bgArgs.IsWFPInstalled)
                            {
                                RENBEVIAUtils.UninstallWFP();
                                RENBEVIAUtils.RegisterLSP();
                                if (Environment.Is64BitOperatingSystem)
                                {
                                    RENBEVIAUtils.RegisterLSP64();
                                }
                            }
                            else
                            {
                                RENBEVIAUtils.RemoveLSP();
                                if (Environment.Is64BitOperatingSystem)
                                {
                                    RENBEVIAUtils.RemoveLSP64();
                                }
                                RENBEVIAUtils.InstallWFP();
                            }

                            // wfpInstalled changes only here, so IsWFPInstalled in the result is
                            // true only after a swap that leaves WFP installed.
                            wfpInstalled = RENBEVIAUtils.GetWFPInstallationState();
                        }
                        // A running watchdog with disabling chosen was already handled by the
                        // first branch, so this amounts to starting unless disabling was chosen:
                        // stopped and not disabling starts it, while stopped and disabling leaves
                        // it stopped.
                        if (isWDRunning || !bgArgs.DisableWatchdog)
                        {
                            watchdogOpt = watchdog.Start();
                        }
                    }
                    else if (!isWDRunning && !bgArgs.DisableWatchdog)
                    {
                        watchdogOpt = watchdog.Start();
                    }
                }
            }
            catch (Exception exp)
            {
                ShowMessage(string.Format("Caught Exception: Tamper Protection / LSP Override toggle - {0}", exp.Message), MessageBoxIcon.Warning);
                watchdogOpt = 0;
            }
            // The object that came in goes back as e.Result, now holding the states seen before
            // any change and the return value of Start or Stop.
            bgArgs.IsWDInstalled = isWDInstalled;
            bgArgs.IsWDRunning = isWDRunning;
            bgArgs.Result = watchdogOpt;
            bgArgs.IsWFPInstalled = (wfpInstalled > 0);
            e.Result = bgArgs;
            
        }

        /// <summary>
        /// Carries the Advanced-dialog flags into the worker and the watchdog states and return
        /// code back out; SaveSettings makes a new instance for each run.
        /// </summary>
        private class BackgroundArgs
        {
            public bool IsWFPInstalled { get; set; }
            public bool SwapLSPWFP { get; set; }
            public bool IsWDInstalled { get; set; }
            public bool IsWDRunning { get; set; }
            public bool DisableWatchdog { get; set; }
            public int Result { get; set; }
        }

        /// <summary>
        /// Runs on the UI thread, and a return of 1 counts as success. A message appears only in
        /// the two cases that change the watchdog by themselves: running with disabling chosen
        /// (stop), or stopped without it (start). For example, installed, not running, not disabled
        /// and Start returning 1 gives "started successfully", while a swap with a running watchdog
        /// gives no message. The box closes after 3000 ms.
        /// </summary>
        private void bgdWorkerSaveSettings_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundArgs bgArgs = e.Result as BackgroundArgs;
            bool isWDInstalled = bgArgs.IsWDInstalled;
            bool isWDRunning = bgArgs.IsWDRunning;
            bool disableWatchdog = bgArgs.DisableWatchdog;
            int watchdogOpt = bgArgs.Result;
            string message = string.Empty;
            if (isWDInstalled)
            {
                if (watchdogOpt == 1)
                {
                    if (isWDRunning && disableWatchdog)
                    {
                        message = string.Format("Tamper Protection stopped successfully");
                    }
                    else if (!isWDRunning && !disableWatchdog)
                    {
                        message = string.Format("Tamper Protection started successfully");
                    }
                }
                else
                {
                    if (isWDRunning && disableWatchdog)
                    {
                        message = string.Format("Tamper Protection could not be stopped");
                    }
                    else if (!isWDRunning && !disableWatchdog)
                    {
                        message = string.Format("Tamper Protection could not be started");
                    }
                }
                if (!message.Equals(string.Empty))
                {
                    AutoClosingMessageBox.Show(message, "RENBEVIA Tamper Protection", MessageBoxIcon.Information, 3000);
                }
            }
            // Finishes a close deferred in Main_FormClosing; the worker is no longer busy by now,
            // so the second FormClosing lets the close through.
            if (closeWhenSaved)
            {
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a two-column, four-row table for auth key, host, port and bypass; the host
        /// combo accepts only listed items. Save is the Enter button and Close the Escape button,
        /// so those keys go through the same handlers as clicks.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.labelBypass = new System.Windows.Forms.Label();
            this.lableServiceURL = new System.Windows.Forms.Label();
            this.labelAuthkey = new System.Windows.Forms.Label();
            this.textBoxAuthKey = new System.Windows.Forms.TextBox();
            this.textBoxBypass = new System.Windows.Forms.TextBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.syncSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.spywareRemovalSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sSLVPNSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonSave = new System.Windows.Forms.Button();
            this.labelPort = new System.Windows.Forms.Label();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.buttonAdvanced = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.comboBoxHost = new System.Windows.Forms.ComboBox();
            this.bgdWorkerSaveSettings = new System.ComponentModel.BackgroundWorker();
            this.menuStrip1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelBypass
            // 
            this.labelBypass.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelBypass.AutoSize = true;
            this.labelBypass.Location = new System.Drawing.Point(3, 74);
            this.labelBypass.Name = "labelBypass";
            this.labelBypass.Size = new System.Drawing.Size(44, 13);
            this.labelBypass.TabIndex = 7;
            this.labelBypass.Text = "Bypass:";
            // 
            // lableServiceURL
            // 
            this.lableServiceURL.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lableServiceURL.AutoSize = true;
            this.lableServiceURL.Location = new System.Drawing.Point(3, 28);
            this.lableServiceURL.Name = "lableServiceURL";
            this.lableServiceURL.Size = new System.Drawing.Size(32, 13);
            this.lableServiceURL.TabIndex = 6;
            this.lableServiceURL.Text = "Host:";
            // 
            // labelAuthkey
            // 
            this.labelAuthkey.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelAuthkey.AutoSize = true;
            this.labelAuthkey.Location = new System.Drawing.Point(3, 5);
            this.labelAuthkey.Name = "labelAuthkey";
            this.labelAuthkey.Size = new System.Drawing.Size(53, 13);
            this.labelAuthkey.TabIndex = 5;
            this.labelAuthkey.Text = "Auth Key:";
            // 
            // textBoxAuthKey
            // 
            this.textBoxAuthKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxAuthKey.Location = new System.Drawing.Point(62, 3);
            this.textBoxAuthKey.MaxLength = 50;
            this.textBoxAuthKey.Name = "textBoxAuthKey";
            this.textBoxAuthKey.Size = new System.Drawing.Size(322, 20);
            this.textBoxAuthKey.TabIndex = 1;
            this.textBoxAuthKey.TextChanged += new System.EventHandler(this.textBoxAuthKey_TextChanged);
            // 
            // textBoxBypass
            // 
            this.textBoxBypass.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxBypass.Location = new System.Drawing.Point(62, 72);
            this.textBoxBypass.MaxLength = 0;
            this.textBoxBypass.Name = "textBoxBypass";
            this.textBoxBypass.Size = new System.Drawing.Size(322, 20);
            this.textBoxBypass.TabIndex = 3;
            this.textBoxBypass.TextChanged += new System.EventHandler(this.textBoxBypass_TextChanged);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(414, 24);
            this.menuStrip1.TabIndex = 11;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.saveToolStripMenuItem,
            this.closeToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.saveToolStripMenuItem.Tag = "save";
            this.saveToolStripMenuItem.Text = "&Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.closeToolStripMenuItem.Tag = "exit";
            this.closeToolStripMenuItem.Text = "&Close";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.testConnectionToolStripMenuItem,
            this.syncSettingsToolStripMenuItem,
            this.spywareRemovalSettingsToolStripMenuItem,
            this.sSLVPNSettingsToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(47, 20);
            this.toolsToolStripMenuItem.Text = "&Tools";
            // 
            // testConnectionToolStripMenuItem
            // 
            this.testConnectionToolStripMenuItem.Name = "testConnectionToolStripMenuItem";
            this.testConnectionToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.testConnectionToolStripMenuItem.Tag = "test";
            this.testConnectionToolStripMenuItem.Text = "&Test Connection";
            this.testConnectionToolStripMenuItem.Click += new System.EventHandler(this.testConnectionToolStripMenuItem_Click);
            // 
            // syncSettingsToolStripMenuItem
            // 
            this.syncSettingsToolStripMenuItem.Name = "syncSettingsToolStripMenuItem";
            this.syncSettingsToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.syncSettingsToolStripMenuItem.Text = "&Sync Settings";
            this.syncSettingsToolStripMenuItem.Click += new System.EventHandler(this.syncSettingsToolStripMenuItem_Click);
            // 
            // spywareRemovalSettingsToolStripMenuItem
            // 
            this.spywareRemovalSettingsToolStripMenuItem.Name = "spywareRemovalSettingsToolStripMenuItem";
            this.spywareRemovalSettingsToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.spywareRemovalSettingsToolStripMenuItem.Text = "Spyware Removal Settings";
            this.spywareRemovalSettingsToolStripMenuItem.Visible = false;
            this.spywareRemovalSettingsToolStripMenuItem.Click += new System.EventHandler(this.spywareRemovalSettingsToolStripMenuItem_Click);
            // 
            // sSLVPNSettingsToolStripMenuItem
            // 
            this.sSLVPNSettingsToolStripMenuItem.Name = "sSLVPNSettingsToolStripMenuItem";
            this.sSLVPNSettingsToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.sSLVPNSettingsToolStripMenuItem.Text = "SSL VPN Settings";
            this.sSLVPNSettingsToolStripMenuItem.Visible = false;
            this.sSLVPNSettingsToolStripMenuItem.Click += new System.EventHandler(this.sSLVPNSettingsToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.checkForUpdateToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // checkForUpdateToolStripMenuItem
            // 
            this.checkForUpdateToolStripMenuItem.Name = "checkForUpdateToolStripMenuItem";
            this.checkForUpdateToolStripMenuItem.Size = new System.Drawing.Size(166, 22);
            this.checkForUpdateToolStripMenuItem.Text = "&Check for Update";
            this.checkForUpdateToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdateToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(166, 22);
            this.aboutToolStripMenuItem.Text = "&About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Location = new System.Drawing.Point(327, 126);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 6;
            this.buttonClose.Text = "&Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(246, 126);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.TabIndex = 5;
            this.buttonSave.Text = "&Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // labelPort
            // 
            this.labelPort.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(3, 51);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(29, 13);
            this.labelPort.TabIndex = 16;
            this.labelPort.Text = "Port:";
            // 
            // textBoxPort
            // 
            this.textBoxPort.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxPort.Location = new System.Drawing.Point(62, 49);
            this.textBoxPort.MaxLength = 5;
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(322, 20);
            this.textBoxPort.TabIndex = 2;
            this.textBoxPort.TextChanged += new System.EventHandler(this.textBoxPort_TextChanged);
            // 
            // buttonAdvanced
            // 
            this.buttonAdvanced.Location = new System.Drawing.Point(15, 126);
            this.buttonAdvanced.Name = "buttonAdvanced";
            this.buttonAdvanced.Size = new System.Drawing.Size(77, 23);
            this.buttonAdvanced.TabIndex = 4;
            this.buttonAdvanced.Text = "&Advanced...";
            this.buttonAdvanced.UseVisualStyleBackColor = true;
            this.buttonAdvanced.Click += new System.EventHandler(this.buttonAdvanced_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.labelAuthkey, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBoxAuthKey, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.lableServiceURL, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.textBoxBypass, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.labelPort, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.labelBypass, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.textBoxPort, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.comboBoxHost, 1, 1);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(15, 27);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(387, 93);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // comboBoxHost
            // 
            this.comboBoxHost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxHost.FormattingEnabled = true;
            this.comboBoxHost.Location = new System.Drawing.Point(62, 26);
            this.comboBoxHost.Name = "comboBoxHost";
            this.comboBoxHost.Size = new System.Drawing.Size(322, 21);
            this.comboBoxHost.TabIndex = 17;
            this.comboBoxHost.Tag = "serviceHosts";
            this.comboBoxHost.SelectedIndexChanged += new System.EventHandler(this.comboBoxHost_SelectedIndexChanged);
            // 
            // bgdWorkerSaveSettings
            // 
            this.bgdWorkerSaveSettings.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgdWorkerSaveSettings_DoWork);
            this.bgdWorkerSaveSettings.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgdWorkerSaveSettings_RunWorkerCompleted);
            // 
            // Main
            // 
            this.AcceptButton = this.buttonSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(414, 155);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.buttonAdvanced);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RENBEVIA Configuration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
