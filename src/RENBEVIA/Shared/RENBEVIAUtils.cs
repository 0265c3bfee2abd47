using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace RENBEVIA.Shared
{
    /// <summary>
    /// Helpers shared by the service, the settings tool and the monitor: paths, the test log, HTTP
    /// requests to the service hosts and the sync server, and the system checks.
    /// </summary>
    internal static class RENBEVIAUtils
    {
        /// <summary>
        /// A sync payload holding this line means the server has central management switched off.
        /// </summary>
        private const string CENTRAL_MANAGEMENT_OFF = "CentralManagement=0";

        private static Logger testLog = new Logger("RENBEVIA_Test.log", Path.GetFileName(AppDomain.CurrentDomain.FriendlyName));

        /// <summary>
        /// The folder of RENBEVIA.ini, the .sig files and PolicySync's Config.txt.
        /// </summary>
        public static string SettingsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obsavio", "RENBEVIA"); }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(SettingsPath, "RENBEVIA.ini"); }
        }

        /// <summary>
        /// Written by the settings tool when a sync failed; the monitor watches the .sig files here.
        /// </summary>
        public static string SignalOOBFileConfig
        {
            get { return Path.Combine(SettingsPath, "OOBConfig.sig"); }
        }

        /// <summary>
        /// With flush off the line stays buffered until a later call flushes.
        /// </summary>
        public static void WriteToTestLog(string text, bool flush)
        {
            lock (testLog)
            {
                testLog.FlushToDiskNow = flush;
                testLog.Write(text);
            }
        }

        /// <summary>
        /// The headers the sync server reads; the auth key is sent in cloud mode only.
        /// </summary>
        public static WebHeaderCollection CreateHeaders(string authKey, int serviceMode, string user, string domain, string machine, string agent)
        {
            WebHeaderCollection headers = new WebHeaderCollection();
            if (serviceMode == ServiceModeType.BWFS)
                headers.Add("x-obsavio-wf-authkey", authKey);
            headers.Add("x-obsavio-wf-user", user);
            headers.Add("x-obsavio-wf-domain", domain);
            headers.Add("x-obsavio-wf-machine", machine);
            headers.Add("x-obsavio-wf-agent", agent);
            headers.Add("x-obsavio-wf-os", GetOSVersionAsString());
            headers.Add("x-forwarded-for", GetIPAddress());
            return headers;
        }

        /// <summary>
        /// Sends a GET and reads the whole body. Redirects are not followed, so a captive portal's
        /// 302 reaches the caller. A null proxy keeps the default one; a timeout of 0 keeps the
        /// default timeout. Error statuses throw WebException with the response attached.
        /// </summary>
        public static HttpWebResponse SendRequest(string url, int timeout, WebHeaderCollection headers, WebProxy proxy, out string response, out long responseTime)
        {
            return SendRequest(url, null, timeout, headers, proxy, out response, out responseTime);
        }

        /// <summary>
        /// As the GET above, but posts body as a form when it is not null.
        /// </summary>
        public static HttpWebResponse SendRequest(string url, string body, int timeout, WebHeaderCollection headers, WebProxy proxy, out string response, out long responseTime)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = (body == null) ? "GET" : "POST";
            request.AllowAutoRedirect = false;
            if (timeout > 0)
            {
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
            }
            if (headers != null)
                request.Headers = headers;
            if (proxy != null)
                request.Proxy = proxy;

            Stopwatch watch = Stopwatch.StartNew();
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
            responseTime = watch.ElapsedMilliseconds;
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                response = reader.ReadToEnd();
            }
            webResponse.Close();
            return webResponse;
        }

        /// <summary>
        /// Applies a sync payload (settings text, plain or encrypted) to settings and returns the
        /// resulting settings text. switchedService tells whether the payload changed ServiceMode.
        /// </summary>
        public static string ParseSync(string payload, Settings settings, out bool switchedService)
        {
            if (payload.Contains(CENTRAL_MANAGEMENT_OFF))
                throw new Exception("RENBEVIA Central Management is Disabled");

            int serviceMode = settings.ServiceMode;
            settings.Reload(payload);
            switchedService = (settings.ServiceMode != serviceMode);
            return settings.GetSettingsString();
        }

        public static string GetOSVersionAsString()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// The first IPv4 address of a working network interface other than loopback, or an empty
        /// string.
        /// </summary>
        public static string GetIPAddress()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            return address.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToTestLog(string.Format("GetIPAddress: {0}", ex.Message), true);
            }
            return string.Empty;
        }

        public static int CountStringOccurrences(string text, string pattern)
        {
            int count = 0;
            int i = 0;
            while ((i = text.IndexOf(pattern, i)) != -1)
            {
                i += pattern.Length;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Records in the agent's registry key whether the user may remove the agent.
        /// </summary>
        public static void SetAllowRemove(bool allowRemove)
        {
            ModifyRegistry myKey = new ModifyRegistry();
            myKey.ShowError = false;
            myKey.BaseRegistryKey = Registry.LocalMachine;
            myKey.SubKey = "SOFTWARE\\Obsavio\\Web Security Agent";
            myKey.Write("AllowRemove", allowRemove ? "1" : "0");
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The real System32 folder, also from a 32-bit process on a 64-bit system.
        /// </summary>
        public static string GetSystem32Path()
        {
            if (Is64BitOperatingSystem() && !Environment.Is64BitProcess)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative");
            return Environment.GetFolderPath(Environment.SpecialFolder.System);
        }

        /// <summary>
        /// Installed means the watchdog's driver files are in System32\Drivers; running means its
        /// driver service runs.
        /// </summary>
        public static bool IsWatchdogInstalled(out bool running)
        {
            running = false;
            string drivers = Path.Combine(GetSystem32Path(), "Drivers");
            bool installed = Is64BitOperatingSystem()
                ? File.Exists(Path.Combine(drivers, "wsawdReg.sys")) && File.Exists(Path.Combine(drivers, "wsawdFile.sys"))
                : File.Exists(Path.Combine(drivers, "wsawd.sys"));
            if (installed)
            {
                try
                {
                    foreach (ServiceController driver in ServiceController.GetDevices())
                    {
                        if (driver.ServiceName.StartsWith("wsawd", StringComparison.OrdinalIgnoreCase) && driver.Status == ServiceControllerStatus.Running)
                            running = true;
                    }
                }
                catch (Exception ex)
                {
                    WriteToTestLog(string.Format("IsWatchdogInstalled: {0}", ex.Message), true);
                }
            }
            return installed;
        }

        public static bool CheckStringMaximumLength(int maximumLength, string value, Encoding encoding)
        {
            return encoding.GetByteCount(value) <= maximumLength;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as lower-case hex, the form a hashed password is stored in.
        /// </summary>
        public static string GetPasswordHash(string password)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(password)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Starts the updater beside the running program; mode is "MU" when the user asked for the
        /// check, "AU" for the automatic one.
        /// </summary>
        public static void LaunchUpdater(string mode)
        {
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe"), mode);
        }

        private static PCProxyLib.WFPController GetWFPController()
        {
            return (PCProxyLib.WFPController)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("AE91F9CE-0900-4E2A-B673-F3F6E4FC54D9")));
        }

        public static void InstallWFP()
        {
            GetWFPController().InstallWFP();
        }

        public static void UninstallWFP()
        {
            GetWFPController().UninstallWFP();
        }

        public static void RegisterLSP()
        {
            GetWFPController().RegisterLSP(0);
        }

        public static void RegisterLSP64()
        {
            GetWFPController().RegisterLSP(1);
        }

        public static void RemoveLSP()
        {
            GetWFPController().RemoveLSP(0);
        }

        public static void RemoveLSP64()
        {
            GetWFPController().RemoveLSP(1);
        }

        /// <summary>
        /// Above 0 when the WFP driver is installed.
        /// </summary>
        public static int GetWFPInstallationState()
        {
            return GetWFPController().IsWFPInstalled();
        }

        /// <summary>
        /// The first IPv4 DNS server of a working network interface, or null while there is none.
        /// </summary>
        public static IPAddress GetDnsAdress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (IPAddress address in nic.GetIPProperties().DnsAddresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        return address;
                }
            }
            return null;
        }

        /// <summary>
        /// The IPv4 index of the interface that carries the default route: the first working one
        /// with a gateway, or 0 when there is none.
        /// </summary>
        public static uint GetBestInterface()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = nic.GetIPProperties();
                if (nic.OperationalStatus == OperationalStatus.Up && properties.GatewayAddresses.Count > 0)
                    return (uint)properties.GetIPv4Properties().Index;
            }
            return 0;
        }

        /// <summary>
        /// Asks the service control manager for the RENBEVIAService service.
        /// </summary>
        public static bool IsRENBEVIAServiceRunning()
        {
            using (ServiceController service = new ServiceController("RENBEVIAService"))
            {
                return service.Status == ServiceControllerStatus.Running;
            }
        }
    }
}
