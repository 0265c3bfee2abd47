/*
 * Holds the agent's configuration in memory and moves it between several stores: a key=value text
 * file that may be encrypted, a settings string passed in, a registry key, and the proxy library's
 * filter tables. The settings string and the file are read the same way: plain text is recognised
 * by the presence of SettingsVersion, anything else is decrypted whole, and the lines are parsed
 * into fields. Open then replaces the user info with what the registry holds. Save works in the
 * other direction: it parses the given text into this object, writes the password and token to the
 * registry, reads registry values back, writes the encrypted text to disk and rebuilds the proxy
 * tables. GetSettingsString produces the text that both parsers read back.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;
using System.Net;
using System.Reflection;
using System.Linq;

namespace RENBEVIA.Shared
{
    /// <summary>
    /// Loading merges into the existing object. The parsers assign only the keys that appear in the
    /// text, so any key the text lacks keeps its current or default value. Loading over a used
    /// instance therefore keeps earlier values for absent keys.
    /// </summary>
    class Settings
    {
        // add new settings here
        private int servicePort = 0;
        /// <summary>
        /// Stays null until a ServiceURLs line is parsed or the property is set.
        /// ServiceURLsAsFlattenedMap checks for null, but ServiceURL_Fallback and
        /// ServiceURLsAsFlattenedList dereference this field directly.
        /// </summary>
        private BNHosts serviceURLs = null;
        private int debugMode = 0;
        private int allowChangeHost = 0;
        private int autoselectHost = 0;
        private int diagnosticMode = 0;
        private bool disableUpdates = false;
        private bool disableGoogleStats = false;
        private bool allowDisable = true;
        private bool allowRemove = false;
        private bool allowUpdate = false;
        private bool switchToWSG = false;
        private bool safesearchEnabled = false;
        private bool youtubeEnabled = false;
        private UserModeType userMode = UserModeType.Normal;
        private int serviceMode = 0;
        private OtherAppBehaviorType otherAppBehavior = OtherAppBehaviorType.AskUser;
        private int settingsVersion = 0;
        /// <summary>
        /// Written out as 0/1 and read back like any other setting. Open sets it to true after
        /// every successful load.
        /// </summary>
        private bool saveFlag = false;
        private bool plo = false;
        private int retryInterval = 0;
        private string osVersion = null;
        private string authKey = string.Empty;
        private string serviceURL = string.Empty;
        
        /// <summary>
        /// Stands in memory for "no password". An empty Password value from the text, the registry
        /// or the setter becomes this marker, and SaveInfoToRegistry writes it back as an empty
        /// string.
        /// </summary>
        private const string BLANK_PASSWORD = "nop@ssw0rd";
        public const string DEFAULT_LANGUAGE = "DEFAULT";

        private string currentVersion = string.Empty;
        
        /// <summary>
        /// Used until an AutoSelectServiceHostTimeInterval line is parsed. It is written out
        /// unchanged, with no range check.
        /// </summary>
        private int autoSelectServiceHostTimeInterval = 300000;

        private bool testautoupdate = false;


        /// <summary>
        /// Entries in this list are separated by ';' or ','. The list goes through
        /// sanitizeBypassString before it reaches the proxy's IP table, and the Bypass setter
        /// strips spaces from it.
        /// </summary>
        private string bypass = string.Empty;
        /// <summary>
        /// The application, exception and block lists are '|'-separated when SaveProxyConfig splits
        /// them. In the old plain file format each list was stored encrypted.
        /// </summary>
        public string applications = string.Empty; 
        private string exceptions = string.Empty; 
        private string proxyExceptions = string.Empty; 
        private string applicationBlocks = string.Empty;
        /// <summary>
        /// An empty value means the default rules. The SafeSearchRules getter fills this field from
        /// createSafeSearchRules on first read.
        /// </summary>
        private string safesearchrules = string.Empty;
        private bool allowTemporaryDisable = true;
        /// <summary>
        /// The registry value TempDisabledTimeout overrides this whenever RetrieveInfoFromRegistry
        /// runs, and so does TempDisableCount for the count below.
        /// </summary>
        private int temporaryDisabledTimeout = 300000; //Five Minutes
        private int temporaryDisableCount = 3;
        private bool enabled = true;
        private string renbeviaUID = string.Empty;
        private string testURL = string.Empty;

        /// <summary>
        /// Default used when no RedirectAddress line is parsed. The value is written back by
        /// GetSettingsString.
        /// </summary>
        private string redirectAddress = "172.27.72.27";
        private bool failOpen = true;
        private string language = DEFAULT_LANGUAGE;



        /// <summary>
        /// The latest encrypted form of the settings. Open (only when keepEncryptedString is set),
        /// the string constructor, Reload and Save assign it, and Save writes it to disk.
        /// </summary>
        private String encryptedSettings = null;
        /// <summary>
        /// Only one of three inputs to HasPasswordHash; that property also needs a real, non-empty
        /// password.
        /// </summary>
        private bool isPasswordHashed = false;
        /// <summary>
        /// Parsed values that are blank after trimming are ignored, so this stays empty or keeps
        /// its earlier value.
        /// </summary>
        private string syncEndpoint = "";
        private string updateEndpoint = "d.obsavio.com/renbevia";
        // user information instance
        private UserInfo userInfo = new UserInfo();

        /// <summary>
        /// These four are filled from the text by both parsers, but GetSettingsString does not
        /// write them.
        /// </summary>
        public string SSLVPNAddress = string.Empty;
        public string SSLVPNUser = string.Empty;
        public string SSLVPNPassword = string.Empty;
        public string SSLVPNHosts = string.Empty;


        /// <summary>
        /// The defaults apply until the CpuAutomaticControl and CPU threshold lines are parsed; the
        /// properties accept any value without checking its range.
        /// </summary>
        private bool cpuMonitorAutomaticControl = true;
        private int cpuTimeAboveThreshold = 30;
        private int cpuLoadInPercentRestart = 90;

        private string downloadLoc = string.Empty;
        private string installerLoc = string.Empty;
        private string updateUrl = string.Empty;

        /// <summary>
        /// Zero means unset. The ConnectionRetryInterval getter turns 0 into 30000 and stores it.
        /// The registry and the Unicode parser can set the field, and so can the setter.
        /// </summary>
        private long lConnectionRetryInterval = 0; //30 secs
        private int nTP2ConnectionTimeOut = 0;
        private int nSyncConnectionTimeOut = 0;
        private int nTP1ConnectionTimeOut = 0;
        /// <summary>
        /// Unlike the connection fields, 0 here has no special meaning: AllowCompatMode returns the
        /// stored value as it is.
        /// </summary>
        private int nAllowCompatMode = 1;

        /// <summary>
        /// Tries up to 1000 times to open the file, with no delay between attempts, and returns the
        /// first non-null reader. OpenFile reports failure as null rather than an exception, so the
        /// result is null if every attempt fails; callers must check it.
        /// </summary>
        public StreamReader OpenUnicode(string path)
        {
            StreamReader sr = null;

            for (int i = 0; i < 1000; i++)
            {
                sr = OpenFile(path);
                if (sr != null)
                {
                    break;
                }
                try
                {
                    sr = OpenFile(path);
                }
                catch (System.Exception ex)
                {
                    // The new message carries the original message and stack text, but the
                    // exception passed on is ex's inner exception, not ex itself.
                    throw new Exception("Unable to open settings file " + path + "\r\n" + ex.Message + ex.StackTrace, ex.InnerException);
                }
                if (sr != null)
                {
                    break;
                }
            }
            return sr;
        }

        /// <summary>
        /// Reads the settings file into this object and returns true, or throws.
        /// keepEncryptedString keeps the raw file text in EncryptedSettings, but only for an
        /// encrypted file; for a plain file that field keeps its earlier value.
        /// </summary>
        public bool Open(string path, bool keepEncryptedString)
        {
            StreamReader sr = null;
            try
            {
                //path contains setup.config indicating newly installed and to read setup.config unencrypted
                if (path.Contains("setup.config"))
                {
                    // The setup file is parsed as plain text, with no decryption and no registry
                    // read. The early return skips the format check and the old-format decryption
                    // below.
                    sr = OpenFile(path);
                    if (sr != null)
                    {
                        StringBuilder strSetupSettings = new StringBuilder();
                        strSetupSettings.Append(sr.ReadToEnd());
                        sr.Close();
                        LoadSettingsIntoPropertiesUnicode(strSetupSettings.ToString());
                        saveFlag = true;
                        return true;
                    }
                }
                else
                {
                    // This is the same retry loop as OpenUnicode. If the file never opens, sr
                    // stays null and the ReadToEnd call below throws, and the catch at the end
                    // rethrows that exception.
                    for (int i = 0; i < 1000; i++)
                    {
                        sr = OpenFile(path);
                        if (sr != null)
                        {
                            break;
                        }
                        try
                        {
                            sr = OpenFile(path);
                        }
                        catch (System.Exception ex)
                        {
                            throw new Exception("Unable to open settings file " + path + "\r\n" + ex.Message + ex.StackTrace, ex.InnerException);
                        }
                        if (sr != null)
                        {
                            break;
                        }
                    }
                }

                bool oldRENBEVIAFormat = false;
                string strSettingsDecrypted = string.Empty;
                // The capacity is only a starting size. Insert with a count of 1 copies the whole
                // file text once.
                StringBuilder strSettings = new StringBuilder(11001);
                strSettings.Insert(0, sr.ReadToEnd(), 1);
                sr.Close();
                // The format is chosen by content. The old plain format carries the
                // SettingsVersion key in clear; any other text is taken as ciphertext and
                // decrypted in one piece before parsing.
                if (strSettings.ToString().Contains("SettingsVersion"))
                {
                    oldRENBEVIAFormat = true;
                    strSettingsDecrypted = strSettings.ToString();
                }
                else
                {
                    if (keepEncryptedString)
                    {
                        // The undecrypted text is stored so that callers can read the file's exact
                        // ciphertext through EncryptedSettings.
                        this.encryptedSettings = strSettings.ToString();
                    }
                    strSettingsDecrypted = Crypt.DecryptValue(strSettings.ToString());
                }
                // Parsing runs before the registry read. The UserInfo returned from the registry
                // then replaces the one that parsing filled, so a Password or YoutubeToken taken
                // from the file does not survive Open. The registry read also sets the timeouts,
                // the temporary-disable values and the update URL on this object, overriding
                // TDSTimeout and TDSCount from the file whenever the registry holds them.
                LoadSettingsIntoPropertiesUnicode(strSettingsDecrypted);
                userInfo = RetrieveInfoFromRegistry();
                SaveFlag = true;

                // In the old plain-text format each list field and the password were encrypted one
                // by one, so they are decrypted here after loading. The password decrypted is the
                // one just read from the registry; the blank placeholder was never encrypted.
                if (oldRENBEVIAFormat)
                {
                    this.applications = Crypt.DecryptValue(this.applications);
                    this.applicationBlocks = Crypt.DecryptValue(this.applicationBlocks);
                    this.exceptions = Crypt.DecryptValue(this.exceptions);
                    this.bypass = Crypt.DecryptValue(this.bypass);
                    if (!this.userInfo.Password.Equals(BLANK_PASSWORD))
                        this.userInfo.Password = Crypt.DecryptValue(this.userInfo.Password);
                    this.proxyExceptions = Crypt.DecryptValue(this.proxyExceptions);
                    saveFlag = true;
                }
                return true;
            }
            catch (System.Exception)
            {
                // The reader may already be closed; closing a StreamReader again raises nothing.
                // The bare throw rethrows the original exception with its stack.
                if (sr != null)
                {
                    sr.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// The file is opened with FileShare.Read, so other readers may hold it at the same time.
        /// StreamReader detects UTF-8 or UTF-16 from a byte-order mark and reads UTF-8 when there
        /// is none. Any exception, such as a missing or locked file, becomes a null return.
        /// </summary>
        private StreamReader OpenFileUnicode(string path)
        {
            try
            {
                FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader streamReader = new StreamReader(fileStream, true);
                return streamReader;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every file read in this class goes through this method, so a change to the sharing mode
        /// or encoding only needs to be made in OpenFileUnicode.
        /// </summary>
        private StreamReader OpenFile(string path)
        {
            return OpenFileUnicode(path);
        }

        /// <summary>
        /// Builds the default rule list used when no SafeSearchRules value is set. Each rule is a
        /// regular expression anchored at the start of the URL, followed by two more fields, each
        /// introduced by '&gt;'. The rules are joined with ';', so no rule may contain ';' itself.
        /// </summary>
        private string createSafeSearchRules()
        {
            List<string> rules = new List<string>();

            rules.Add(@"^(https?:\/\/(?:www\.|\w{2,3}\.)?ask\.com/)>adt>0");
            rules.Add(@"^(https?:\/\/(?:www|api)\.bing(?:\.co)?(?:m)?\.\w{2,3}\/)>adlt>strict");
            rules.Add(@"^(https?:\/\/(?:\w?\.)?bing\.net/)>adlt>strict");
            rules.Add("www.dogpile(?:\\.co)?\\.\\w{2,3}/" + @"\w{2,4}.dogpl/search/(?:images|multimedia|web|video)>" + "adultfilter>heavy");
            // Each path letter, and the closing '?', is matched either plainly or as its
            // percent-encoded escape, so an encoded request path matches the same rule as a plain
            // one. For '?' both upper- and lower-case hex are accepted.
            rules.Add(@"^(https?:\/\/(www|images)\.google(?:\.co)?(?:m)?\.\w{2,3}\/(i|%69)(m|%6d)(a|%61)(g|%67)(e|%65)(s|%73)(\?|%3f|%3F))>safe>active");
            rules.Add(@"^(https?:\/\/video\.google(?:\.co)?(?:m)?\.\w{2,3}\/(v|%76)(i|%69)(d|%64)(e|%65)(o|%6f)(s|%73)(e|%65)(a|%61)(r|%72)(c|%63)(h|%68)(\?|%3f|%3F))>safe>active");
            rules.Add(@"^(https?:\/\/(www|video|images)\.google(?:\.co)?(?:m)?\.\w{2,3}\/(s|%73)(e|%65)(a|%61)(r|%72)(c|%63)(h|%68)(\?|%3f|%3F))>safe>active");
            rules.Add(@"^(https?:\/\/(?:[^?./]+\.)*search\.yahoo(?:\.co)?\.\w{2,3}\/)>vm>r");
            rules.Add(@"^(https?:\/\/(?:[^?./]+\.)*yahoo(?:\.co)?\.\w{2,3}\/(s|%73)(e|%65)(a|%61)(r|%72)(c|%63)(h|%68))>vm>r");
            // Two rules cover the same site: the first allows country domains and a '.co' part,
            // the second matches only the plain .com host.
            rules.Add(@"^(https?:\/\/(?:www)\.youtube(?:\.co)?(?:m)?\.\w{2,3}\/)>edufilter>YOUTUBE_EDUFILTER_ID");
            rules.Add(@"^(https?:\/\/(?:www)\.youtube\.com/)>edufilter>YOUTUBE_EDUFILTER_ID");

            return string.Join(@";", rules);
        }

        /// <summary>
        /// This older parser is used by Reload and by Save(path, settings, bEncrypted). It differs
        /// from LoadSettingsIntoPropertiesUnicode in several ways. An empty ServiceURLs value
        /// becomes one host built from ServiceURL, and entries with an empty host part are skipped.
        /// An empty UserMode throws instead of meaning Normal. CollectStats, SwitchToWSG, the
        /// connection timeout keys, AllowCompatMode and OSVersion are not recognised, so those
        /// fields keep their current values.
        /// </summary>
        private void LoadSettingsIntoProperties(string settings)
        {
            char[] delimiters = { '\r', '\n' };
            // Lines are split on both CR and LF with empty entries removed, so CRLF endings, LF
            // endings and blank lines all give one entry per setting.
            String[] slines = settings.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            foreach (string nvp in slines)
            {
                string tagName = string.Empty;
                string tagValue = string.Empty;

                try
                { // BUG 11904
                    // The split stops at the first '=', so a value may itself contain '='. For
                    // example, "AuthKey=ab==" gives the name AuthKey and the value "ab==".
                    string[] reg = nvp.Split("=".ToCharArray(), 2);
                    tagName = reg[0];

                    //Check if there is no = sign
                    if (reg.Length < 2)
                    {
                        // A line without '=' ends the whole loop, not just that line: every
                        // setting after it is ignored, while the settings before it stay applied.
                        break;
                    }
                    tagValue = reg[1];

                    // Names are matched case-sensitively. An unknown name falls through the switch
                    // without any effect.
                    switch (tagName)
                    {
                        case "AuthKey": this.authKey = tagValue; break;
                        case "SettingsVersion": this.settingsVersion = Convert.ToInt32(tagValue); break;
                        case "ServicePort": this.servicePort = Convert.ToInt32(tagValue); break;
                        case "Applications": this.applications = tagValue; break;
                        case "ApplicationBlocks": this.applicationBlocks = tagValue; break;
                        // Flags are stored as integers. Convert.ToInt16 followed by ToBoolean maps
                        // 0 to false and any other number to true, so "1" and "2" both give true.
                        // The text "true", or an empty value, throws a FormatException, which the
                        // catch reports.
                        case "SafeSearchEnabled": this.safesearchEnabled = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "SafeSearchRules": this.safesearchrules = tagValue; break;
                        case "Exceptions": this.exceptions = tagValue; break;
                        case "ProxyExceptions": this.proxyExceptions = tagValue; break;
                        case "ADS": this.allowDisable = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "ATDS": this.allowTemporaryDisable = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "TDSTimeout": this.temporaryDisabledTimeout = Convert.ToInt32(tagValue); break;
                        case "TDSCount": this.temporaryDisableCount = Convert.ToInt32(tagValue); break;
                        case "HasPasswordHash": this.isPasswordHashed = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        // An empty password is held as BLANK_PASSWORD, the same marker that the
                        // registry code maps to and from an empty value.
                        case "Password":
                            if (tagValue == string.Empty)
                            {
                                userInfo.Password = Settings.BLANK_PASSWORD;
                            }
                            else
                            {
                                userInfo.Password = tagValue;
                            }
                            break;
                        case "UserMode": this.userMode = (UserModeType)Convert.ToInt32(tagValue); break;
                        case "ServiceURL": this.serviceURL = tagValue; break;
                        // Entries are '|'-separated, and each has the form "number,host:port". For
                        // example, "120,hostA:8080|0,hostB:443" gives BNHost(120, "hostA", 8080)
                        // and BNHost(0, "hostB", 443). An entry without ',' or ':' throws on the
                        // missing index, and the catch reports it.
                        case "ServiceURLs":
                            {
                                List<BNHost> tags = new List<BNHost>();
                                if (tagValue == string.Empty)
                                {
                                    // This uses ServiceURL as parsed so far, so that line must
                                    // come earlier in the text. GetSettingsString writes
                                    // ServiceURL before ServiceURLs.
                                    tags.Add(new BNHost(this.serviceURL));
                                }
                                else
                                {
                                    string[] tmpAry = tagValue.Split("|".ToCharArray());

                                    for (int i = 0; i < tmpAry.Length; i++)
                                    {
                                        if (tmpAry[i] != String.Empty)
                                        {
                                            string[] switchtmpAry = tmpAry[i].Split(",".ToCharArray());
                                            // An entry such as "50," with an empty host part is
                                            // skipped rather than failing.
                                            if (switchtmpAry[1] != string.Empty)
                                            {
                                                string[] hostInf = switchtmpAry[1].Split(":".ToCharArray());
                                                tags.Add(new BNHost(Convert.ToInt64(switchtmpAry[0]), hostInf[0], Convert.ToInt32(hostInf[1])));
                                            }
                                        }
                                    }
                                }
                                this.serviceURLs = new BNHosts(tags.ToArray());
                            } break;
                        case "Bypass": this.bypass = tagValue; break;
                        case "DebugMode": this.debugMode = Convert.ToInt16(tagValue); break;
                        case "AllowChangeHost": this.allowChangeHost = Convert.ToInt16(tagValue); break;
                        case "AutoSelectHost": this.autoselectHost = Convert.ToInt16(tagValue); break;
                        case "AutoSelectServiceHostTimeInterval": this.autoSelectServiceHostTimeInterval = Convert.ToInt32(tagValue); break;
                        case "Enabled": this.enabled = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "DisableStats": this.disableGoogleStats = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "DisableUpdates": this.disableUpdates = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "YoutubeEnabled": this.youtubeEnabled = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "YoutubeToken": this.userInfo.YoutubeToken = tagValue; break;
                        case "ServiceMode": this.serviceMode = Convert.ToInt32(tagValue); break;
                        case "OtherAppBehavior": this.otherAppBehavior = (RENBEVIA.Shared.OtherAppBehaviorType)Convert.ToInt32(tagValue); break;
                        case "SaveFlag": this.saveFlag = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "WSAUID": this.renbeviaUID = tagValue; break;
                        case "TestURL": this.testURL = tagValue; break;
                        case "Lang": this.language = tagValue; break;
                        case "RetryInterval": this.retryInterval = Convert.ToInt32(tagValue); break;
                        case "RedirectAddress": this.redirectAddress = tagValue; break;
                        case "PLO": this.plo = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "FailOpen": this.failOpen = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "SSLVPNAddress": SSLVPNAddress = tagValue; break;
                        case "SSLVPNUser": SSLVPNUser = tagValue; break;
                        case "SSLVPNPassword": SSLVPNPassword = tagValue; break;
                        case "SSLVPNHosts": SSLVPNHosts = tagValue; break;
                        case "AllowRemove": this.allowRemove = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "AllowUpdate": this.allowUpdate = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "SyncEndpoint": if (tagValue.Trim() != string.Empty) { this.syncEndpoint = tagValue; } break;
                        // A non-empty value is parsed as 0/1. An empty value sets the flag from a
                        // comparison with serviceMode, so the ServiceMode line has to come earlier
                        // in the text; GetSettingsString writes it first.
                        case "CpuAutomaticControl":
                            {
                                if (!tagValue.Trim().Equals(string.Empty))
                                {
                                    CpuAutomaticControl = Convert.ToBoolean(Convert.ToInt16(tagValue));
                                }
                                else
                                {
                                    if (serviceMode.Equals(ServiceModeType.BYF))
                                    {
                                        CpuAutomaticControl = false;
                                    }
                                    else
                                    {
                                        CpuAutomaticControl = true;
                                    }
                                }
                            }
                            break;
                        // These values go through the CPU properties, which do no range checking,
                        // so for example 150 percent is accepted.
                        case "CpuLoadThresholdRestartInPercent": CpuLoadPercentRestart = Convert.ToInt32(tagValue); break;
                        case "CpuLoadTimeAboveThreshold": CpuTimeAboveThreshold = Convert.ToInt32(tagValue); break;
                    }
                }
                catch (Exception ex)
                {
                    // Any conversion failure is rethrown with the setting's name and raw value,
                    // for example "Parameter=TDSCount value=abc". The lines before it stay
                    // applied, so a failed load can leave this object partly updated.
                    throw new Exception(string.Format("{0}\r\nParameter={1} value={2}", ex.Message, tagName, tagValue), ex.InnerException);
                }
            }
        }

        static private string sanitizeIp(string txtIp, out string netmask)
        {
            netmask = null;

            string ip = txtIp;
            // The returned text is trimmed of spaces, but the '*' and '/' tests use the untrimmed
            // input. So "10.* " with a trailing space is not treated as a wildcard; it gets the
            // single-host mask and keeps its '*'.
            ip = ip.Trim(' ');
            if (txtIp.EndsWith("*"))
            {
                // Dots are counted in the original text. For example, "10.*" has one dot, becomes
                // "10.0" and gets 255.0.0.0.
                switch (RENBEVIAUtils.CountStringOccurrences(txtIp, "."))
                {
                    case 0:
                        netmask = "255.0.0.0";
                        ip = ip.Replace("*", ".0");
                        break;
                    case 1:
                        netmask = "255.0.0.0";
                        ip = ip.Replace("*", "0");
                        break;
                    case 2:
                        netmask = "255.255.0.0";
                        ip = ip.Replace("*", "0");
                        break;
                    case 3:
                        netmask = "255.255.255.0";
                        ip = ip.Replace("*", "0");
                        break;
                    // With four or more dots the '*' stays in the text, so the caller's parsing
                    // fails and the plain-address fallback fails too.
                    default:
                        netmask = "255.255.255.255";   //malformed entry
                        break;
                }
            }
            else if (!txtIp.Contains("/"))
            {
                netmask = "255.255.255.255";
            }

            return ip;
        }
        static private string sanitizeBypassString(string bypassValues)
        {
            char[] delimiters = { ';', ',' };
            string result = string.Empty;
            string netmask = null;
            string cidr = null;
            string token = string.Empty;
            System.Net.IPNetwork _net = null;

            foreach (string s in bypassValues.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!s.Any(x => Char.IsLetter(x)))  //#BUG #14019
                {
                    cidr = sanitizeIp(s, out netmask);
                    try
                    {
                        // A null mask means the entry carried its own "/prefix", so it is parsed
                        // by the single-argument overload.
                        if (netmask != null)
                        {
                            _net = System.Net.IPNetwork.Parse(cidr, netmask);
                        }
                        else
                        {
                            _net = System.Net.IPNetwork.Parse(cidr);
                        }
                        // A /32 network is written as its single address, because its broadcast
                        // address is that address. Single hosts therefore stay plain addresses
                        // instead of appearing in network notation.
                        if (_net.Cidr.Equals(Convert.ToByte(32)))
                        {
                            token = _net.Broadcast.ToString();
                        }
                        else
                        {
                            token = _net.ToString();
                        }
                    }
                    catch (Exception)
                    {
                        // When network parsing throws, the text is tried as a plain address. Text
                        // that is not an address is dropped, and the loop moves on without adding
                        // a token.
                        IPAddress _res;
                        if (!(IPAddress.TryParse(cidr, out _res)))
                        {
                            continue; //skip non IP garbage 
                        }
                        else
                        {
                            token = _res.ToString();
                        }
                    }
                    // Each kept token is followed by ','. The final comma is removed before
                    // returning.
                    result = result + token + ",";
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                return null;
            }
            return result.Remove(result.Length - 1);
        }
        /// <summary>
        /// This main parser is used by Open and by the string constructor. It follows the same
        /// line, '=' and error rules as LoadSettingsIntoProperties, and adds several things. An
        /// empty UserMode means Normal. An empty ServiceURLs value gives an empty host list.
        /// CollectStats is read as the inverse of DisableStats. The connection timeout,
        /// AllowCompatMode and OSVersion keys are also read.
        /// </summary>
        private void LoadSettingsIntoPropertiesUnicode(string settings)
        {
            char[] delimiters = { '\r', '\n' };
            String[] slines = settings.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            foreach (string nvp in slines)
            {
                string tagName = string.Empty;
                string tagValue = string.Empty;

                try
                { // BUG 11904
                    string[] reg = nvp.Split("=".ToCharArray(), 2);
                    tagName = reg[0];

                    //Check if there is no = sign
                    if (reg.Length < 2)
                    {
                        // As in the older parser, a line without '=' stops parsing, and every
                        // later line is ignored.
                        break;
                    }
                    tagValue = reg[1];

                    switch (tagName)
                    {
                        case "AuthKey": this.authKey = tagValue; break;
                        case "SettingsVersion": this.settingsVersion = Convert.ToInt32(tagValue); break;
                        case "ServicePort": this.servicePort = Convert.ToInt32(tagValue); break;
                        case "Applications": this.applications = tagValue; break;
                        case "ApplicationBlocks": this.applicationBlocks = tagValue; break;
                        case "SafeSearchEnabled": this.safesearchEnabled = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "SafeSearchRules": this.safesearchrules = tagValue; break;
                        case "Exceptions": this.exceptions = tagValue; break;
                        case "ProxyExceptions": this.proxyExceptions = tagValue; break;
                        case "ADS": this.allowDisable = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "ATDS": this.allowTemporaryDisable = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "TDSTimeout": this.temporaryDisabledTimeout = Convert.ToInt32(tagValue); break;
                        case "TDSCount": this.temporaryDisableCount = Convert.ToInt32(tagValue); break;
                        case "HasPasswordHash": this.isPasswordHashed = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "Password":
                            if (tagValue == string.Empty)
                            {
                                userInfo.Password = Settings.BLANK_PASSWORD;
                            }
                            else
                            {
                                userInfo.Password = tagValue;
                            }
                            break;
                        case "UserMode":
                            {
                                if (tagValue == string.Empty)
                                {
                                    this.userMode = UserModeType.Normal;
                                }
                                else
                                {
                                    this.userMode = (UserModeType)Convert.ToInt32(tagValue);
                                }
                            }
                            break;
                        case "ServiceURL": this.serviceURL = tagValue; break;
                        case "ServiceURLs":
                            {
                                // Unlike the older parser, an empty value gives an empty host
                                // list, and an entry with an empty host part, such as "50,",
                                // throws on hostInf[1] instead of being skipped. For example,
                                // "300,hostA:8080" gives BNHost(300, "hostA", 8080).
                                var tmpAry = tagValue.Split("|".ToCharArray());
                                List<BNHost> tags = new List<BNHost>();
                                for (int i = 0; i < tmpAry.Length; i++)
                                {
                                    if (tmpAry[i] != String.Empty)
                                    {
                                        string[] switchtmpAry = tmpAry[i].Split(",".ToCharArray());
                                        string[] hostInf = switchtmpAry[1].Split(":".ToCharArray());
                                        tags.Add(new BNHost(Convert.ToInt64(switchtmpAry[0]), hostInf[0], Convert.ToInt32(hostInf[1])));
                                    }
                                }
                                this.serviceURLs = new BNHosts(tags.ToArray());
                            } break;
                        case "Bypass": this.bypass = tagValue; break;
                        case "DebugMode": this.debugMode = Convert.ToInt16(tagValue); break;
                        case "AllowChangeHost": this.allowChangeHost = Convert.ToInt16(tagValue); break;
                        case "AutoSelectHost": this.autoselectHost = Convert.ToInt16(tagValue); break;
                        case "AutoSelectServiceHostTimeInterval": this.autoSelectServiceHostTimeInterval = Convert.ToInt32(tagValue); break;
                        case "Enabled": this.enabled = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        // CollectStats and DisableStats write the same field with opposite
                        // meanings, so whichever comes later in the text wins. GetSettingsString
                        // writes only DisableStats.
                        case "CollectStats": this.disableGoogleStats = !Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "DisableStats": this.disableGoogleStats = Convert.ToBoolean(Convert.ToInt16(tagValue)); break;
                        case "DisableUpdates": this.disableUpdates = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "YoutubeEnabled": this.youtubeEnabled = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "YoutubeToken": this.userInfo.YoutubeToken = tagValue; break;
                        case "ServiceMode": this.serviceMode = Convert.ToInt32(tagValue); break;
                        case "OtherAppBehavior": this.otherAppBehavior = (RENBEVIA.Shared.OtherAppBehaviorType)Convert.ToInt32(tagValue); break;
                        case "SaveFlag": this.saveFlag = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "WSAUID": this.renbeviaUID = tagValue; break;
                        case "TestURL": this.testURL = tagValue; break;
                        case "Lang": this.language = tagValue; break;
                        case "RetryInterval": this.retryInterval = Convert.ToInt32(tagValue); break;
                        case "RedirectAddress": this.redirectAddress = tagValue; break;
                        case "PLO": this.plo = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "FailOpen": this.failOpen = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "SSLVPNAddress": SSLVPNAddress = tagValue; break;
                        case "SSLVPNUser": SSLVPNUser = tagValue; break;
                        case "SSLVPNPassword": SSLVPNPassword = tagValue; break;
                        case "SSLVPNHosts": SSLVPNHosts = tagValue; break;
                        case "AllowRemove": this.allowRemove = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "AllowUpdate": this.allowUpdate = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "SwitchToWSG": this.switchToWSG = Convert.ToBoolean(Convert.ToInt32(tagValue)); break;
                        case "SyncEndpoint": if (tagValue.Trim() != string.Empty) { this.syncEndpoint = tagValue; } break;
                        case "CpuAutomaticControl":
                            {
                                if (!tagValue.Trim().Equals(string.Empty))
                                {
                                    CpuAutomaticControl = Convert.ToBoolean(Convert.ToInt16(tagValue));
                                }
                                else
                                {
                                    if (serviceMode.Equals(ServiceModeType.BYF))
                                    {
                                        CpuAutomaticControl = false;
                                    }
                                    else
                                    {
                                        CpuAutomaticControl = true;
                                    }
                                }
                            }
                            break;
                        case "CpuLoadThresholdRestartInPercent": CpuLoadPercentRestart = Convert.ToInt32(tagValue); break;
                        case "CpuLoadTimeAboveThreshold": CpuTimeAboveThreshold = Convert.ToInt32(tagValue); break;
                        // These values go through the properties, so a stored 0 counts as unset,
                        // and the getters later return 30000, 5000, 5000 or 2000 in its place.
                        case "ConnectionRetryInterval": ConnectionRetryInterval = Convert.ToInt64(tagValue); break;
                        case "ConnectionTimeOut": ConnectionTimeOut = Convert.ToInt32(tagValue); break;
                        case "Sync_ConnectionTimeOut": Sync_ConnectionTimeOut = Convert.ToInt32(tagValue); break;
                        case "TP1_ConnectionTimeOut": TP1_ConnectionTimeOut = Convert.ToInt32(tagValue); break;
                        case "AllowCompatMode": AllowCompatMode = Convert.ToInt32(tagValue); break;
                        // A blank OSVersion keeps the current value. This matters because
                        // GetSettingsString writes "OSVersion=" when the field is null.
                        case "OSVersion": { if (tagValue.Trim() != string.Empty) { this.OSVersion = tagValue; } } break;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("{0}\r\nParameter={1} value={2}", ex.Message, tagName, tagValue), ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Empty Constructor
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Create and load the Settings object from a string
        /// </summary>
        /// <param name="newSettingsStr"></param>
        public Settings(string newSettingsStr)
        {
            // A null string leaves every default in place. Plain text is recognised by
            // SettingsVersion; any other text is kept as EncryptedSettings and decrypted. Unlike
            // Open, this reads nothing from the registry, so the password and token come only from
            // the text.
            if (newSettingsStr != null)
            {
                var settingStr = new StringBuilder(newSettingsStr);
                if (settingStr.ToString().Contains("SettingsVersion"))
                {
                    newSettingsStr = settingStr.ToString();
                }
                else
                {
                    this.encryptedSettings = newSettingsStr;
                    newSettingsStr = Crypt.DecryptValue(settingStr.ToString());
                }
                LoadSettingsIntoPropertiesUnicode(newSettingsStr);
            }
        }

        /// <summary>
        /// Parses new settings over this object; keys missing from the text keep their values.
        /// EncryptedSettings is kept in step: plain text is encrypted to fill it, and encrypted
        /// text is stored as given and then decrypted. It uses the older parser, so keys that only
        /// the Unicode parser knows are ignored. A null argument changes nothing.
        /// </summary>
        public void Reload(string newSettings)
        {
            if (newSettings != null)
            {
                var settingStr = new StringBuilder(newSettings);
                if (settingStr.ToString().Contains("SettingsVersion"))
                {
                    newSettings = settingStr.ToString();
                    this.encryptedSettings = Crypt.EncryptValue(settingStr.ToString());
                }
                else
                {
                    this.encryptedSettings = newSettings;
                    newSettings = Crypt.DecryptValue(settingStr.ToString());
                }
                LoadSettingsIntoProperties(newSettings);
            }
        }

        /// <summary>
        /// Saves the settings to a file on disk, takes a string path parameter
        /// </summary>
        public void Save(string path)
        {
            // The current state is serialised, and Save then parses that same text back into this
            // object before writing the registry, the file and the proxy tables.
            Save(path, GetSettingsString(), false);
        }

        public string Encrypt()
        {
            // Returns the encrypted current state. Unlike Reload and Save, it leaves
            // EncryptedSettings unchanged.
            return Crypt.EncryptValue(GetSettingsString());
        }

        public string Decrypt(string encryptedSettings)
        {
            // Only decrypts the given text; nothing on this object changes.
            return Crypt.DecryptValue(encryptedSettings);
        }

        /// <summary>
        /// Saves the Password The Registry
        /// </summary>
        public void SaveInfoToRegistry(UserInfo nfo)
        {
            // Writes the password, the YouTube token and the update-URL override to the registry
            // key that RetrieveInfoFromRegistry reads. The log line masks both secrets.
            RENBEVIAUtils.WriteToTestLog(string.Format("SaveInfoToRegistry: password={0}; youtubeToken={1}", "***", "***"), true);

            try
            {
                //get Registry to Read the Data From
                ModifyRegistry myKey = new ModifyRegistry();
                myKey.ShowError = false;
                // This must name the same key as RetrieveInfoFromRegistry, or the written values
                // will not be read back.
                myKey.BaseRegistryKey = Registry.LocalMachine;
                myKey.SubKey = "SOFTWARE\\Obsavio\\Web Security Agent";
                myKey.UpdateACL_RegKey();

                //Add Password To Registry
                if (nfo.Password.Equals(BLANK_PASSWORD))
                {
                    // The in-memory marker is stored as an empty string, which
                    // RetrieveInfoFromRegistry turns back into BLANK_PASSWORD, so the marker text
                    // itself never reaches the registry.
                    myKey.Write("cfg_auth", string.Empty);
                }
                else
                {
                    myKey.Write("cfg_auth", nfo.Password);
                }

                string strYoutubeToken = nfo.YoutubeToken;

                //Save it to registry if available
                if (!strYoutubeToken.Equals(""))
                {
                    // An empty token writes nothing, so a token stored earlier stays in the
                    // registry.
                    myKey.Write("cfg_youtubeToken", strYoutubeToken);
                }

                string Endpoint_Override = this.UpdateEndpointOverride;
                if (!String.IsNullOrEmpty(Endpoint_Override))
                {
                    // This is the value RetrieveInfoFromRegistry loads back into
                    // UpdateEndpointOverride. An empty override leaves any stored value in place.
                    myKey.Write("update_url", Endpoint_Override);
                }

            }
            catch (Exception ex)
            {
                // The exception is rethrown with only the message text; the original exception is
                // not attached as the inner exception.
                throw new Exception(String.Format("Failed Save Password to Registry:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Retrieve from Registry
        /// </summary>
        /// <returns></returns>
        public UserInfo RetrieveInfoFromRegistry()
        {
            // Returns a new UserInfo that holds only the password and the token. It also writes
            // the connection, compat-mode, temporary-disable and update-URL values straight into
            // this object's fields. A value that reads as null leaves its target unchanged.
            UserInfo utempInfo = new UserInfo();
            try
            {
                //get Registry to Read the Data From
                ModifyRegistry myKey = new ModifyRegistry();
                myKey.ShowError = false;
                myKey.BaseRegistryKey = Registry.LocalMachine;
                myKey.SubKey = "SOFTWARE\\Obsavio\\Web Security Agent";



                //Password From the Registry
                string RegValue = myKey.Read("cfg_auth");

                if (RegValue != null)
                {
                    // An empty stored password means no password and becomes the marker. If the
                    // value is missing entirely, the new UserInfo keeps whatever it was created
                    // with.
                    if (RegValue.Equals(string.Empty))
                    {
                        utempInfo.Password = Settings.BLANK_PASSWORD;
                    }
                    else
                    {
                        utempInfo.Password = RegValue;
                    }

                }

                //Now retrive Other non-Static Data
                RegValue = myKey.Read("cfg_youtubeToken");
                if (RegValue != null)
                    utempInfo.YoutubeToken = RegValue;

                //Read connection retry info
                RegValue = myKey.Read("Connection_RetryInterval");
                if (RegValue != null)
                {
                    // TryParse writes 0 when the text does not parse. So "abc" under
                    // Connection_TimeOut resets that field to 0, and the ConnectionTimeOut getter
                    // then returns 5000. A bad TempDisabledTimeout or TempDisableCount stays 0,
                    // because those fields have no default substitution.
                    Int64.TryParse(RegValue, out lConnectionRetryInterval);
                }

                RegValue = myKey.Read("Connection_TimeOut");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out nTP2ConnectionTimeOut);
                }

                RegValue = myKey.Read("Sync_Connection_TimeOut");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out nSyncConnectionTimeOut);
                }

                RegValue = myKey.Read("TP1_Connection_TimeOut");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out nTP1ConnectionTimeOut);
                }

                RegValue = myKey.Read("AllowCompatMode");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out nAllowCompatMode);
                }


                //Read Temporary disable timeout and count
                RegValue = myKey.Read("TempDisabledTimeout");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out temporaryDisabledTimeout);
                }

                RegValue = myKey.Read("TempDisableCount");
                if (RegValue != null)
                {
                    Int32.TryParse(RegValue, out temporaryDisableCount);
                }

                //Read Custom updater url
                RegValue = myKey.Read("update_url");
                if (RegValue != null)
                {
                    // This fills UpdateEndpointOverride, not UpdateEndpoint.
                    this.updateUrl = RegValue;
                }


            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Failed Retrieve Info from Registry:{0}", ex.Message));
            }

            return utempInfo;
        }

        /// <summary>
        /// Saves the settings to a file on disk, takes a string path parameter
        /// </summary>
        public void Save(string path, string settings, bool bEncrypted)
        {
            // The order of steps matters. EncryptedSettings is set first so that the file write
            // uses it. The text is then parsed into this object, and the password and token go to
            // the registry. The registry is read back for the fields it sets here; its returned
            // UserInfo is not kept. The allow-remove flag is passed on, the encrypted text
            // overwrites the file, and the proxy tables are rebuilt last, so a proxy failure
            // surfaces after the registry and file are already written.
            try
            {
                if (!bEncrypted)
                {
                    this.encryptedSettings = Crypt.EncryptValue(settings);
                }
                else
                {
                    this.encryptedSettings = settings;
                    // With bEncrypted, the given ciphertext is stored unchanged and decrypted only
                    // so that it can be parsed.
                    settings = Decrypt(settings);
                }


                //Load the Properties into the Settings object
                LoadSettingsIntoProperties(settings);

                //Save the info to the registry
                SaveInfoToRegistry(userInfo);
                //Retrieve Info From Registry
                RetrieveInfoFromRegistry();

                //Set the Remove Password on RENBEVIAUser Application
                //to be able to be used by wsauser App
                RENBEVIAUtils.SetAllowRemove(allowRemove);

                //Now save the encrypted copy to file
                System.IO.StreamWriter sw = new StreamWriter(path);
                // The file receives EncryptedSettings whichever branch ran above, and StreamWriter
                // replaces any existing file content.
                sw.Write(EncryptedSettings);
                sw.Close();

                //Update the proxy configuration
                try
                {
                    SaveProxyConfig();
                }
                catch (Exception ex)
                {
                    // The "proxy:" prefix tells proxy-table failures apart from file or registry
                    // ones.
                    throw new Exception(string.Format("proxy:{0}", ex.Message));
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Convert the settings format
        /// </summary>
        /// <returns></returns>
        public string GetSettingsString()
        {
            // Serialises the fields as Name=Value lines that both parsers read: booleans as 0/1,
            // enums as integers, and ServiceURLs through ServiceURLsAsFlattenedMap. Password,
            // YoutubeToken and the SSLVPN fields are not written. ServiceURL comes before
            // ServiceURLs, and ServiceMode before CpuAutomaticControl, which is the order the
            // parsers need when those later values are empty.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}={1}\r\n", "SettingsVersion", this.settingsVersion);
            sb.AppendFormat("{0}={1}\r\n", "ServiceURL", this.serviceURL);
            sb.AppendFormat("{0}={1}\r\n", "ServicePort", this.servicePort);
            // A null host list and an empty one both give an empty value here. Only the Unicode
            // parser reads an empty value back as an empty list.
            sb.AppendFormat("{0}={1}\r\n", "ServiceURLs", this.ServiceURLsAsFlattenedMap);

            sb.AppendFormat("{0}={1}\r\n", "AuthKey", this.authKey);

            sb.AppendFormat("{0}={1}\r\n", "DebugMode", Convert.ToInt16(this.debugMode));
            sb.AppendFormat("{0}={1}\r\n", "AllowChangeHost", Convert.ToInt16(this.allowChangeHost));
            sb.AppendFormat("{0}={1}\r\n", "AutoSelectHost", Convert.ToInt16(this.autoselectHost));
            sb.AppendFormat("{0}={1}\r\n", "AutoSelectServiceHostTimeInterval", this.autoSelectServiceHostTimeInterval);
            sb.AppendFormat("{0}={1}\r\n", "DisableStats", Convert.ToInt16(this.disableGoogleStats));
            sb.AppendFormat("{0}={1}\r\n", "DisableUpdates", Convert.ToInt16(this.disableUpdates));

            sb.AppendFormat("{0}={1}\r\n", "Bypass", this.bypass);
            sb.AppendFormat("{0}={1}\r\n", "Applications", this.applications);
            sb.AppendFormat("{0}={1}\r\n", "Exceptions", this.exceptions);
            sb.AppendFormat("{0}={1}\r\n", "ADS", Convert.ToInt16(this.allowDisable));
            sb.AppendFormat("{0}={1}\r\n", "HasPasswordHash", Convert.ToInt16(this.isPasswordHashed));
            sb.AppendFormat("{0}={1}\r\n", "UserMode", Convert.ToInt32(this.userMode));
            sb.AppendFormat("{0}={1}\r\n", "ServiceMode", Convert.ToInt32(this.serviceMode));
            sb.AppendFormat("{0}={1}\r\n", "ProxyExceptions", this.proxyExceptions);
            sb.AppendFormat("{0}={1}\r\n", "OtherAppBehavior", Convert.ToInt32(this.otherAppBehavior));
            sb.AppendFormat("{0}={1}\r\n", "ApplicationBlocks", this.applicationBlocks);
            sb.AppendFormat("{0}={1}\r\n", "ATDS", Convert.ToInt16(this.allowTemporaryDisable));
            sb.AppendFormat("{0}={1}\r\n", "TDSTimeout", this.temporaryDisabledTimeout);
            sb.AppendFormat("{0}={1}\r\n", "TDSCount", this.temporaryDisableCount);
            sb.AppendFormat("{0}={1}\r\n", "Enabled", Convert.ToInt16(this.enabled));
            sb.AppendFormat("{0}={1}\r\n", "SaveFlag", Convert.ToInt16(this.saveFlag));
            sb.AppendFormat("{0}={1}\r\n", "WSAUID", this.renbeviaUID);
            sb.AppendFormat("{0}={1}\r\n", "TestURL", this.testURL);
            sb.AppendFormat("{0}={1}\r\n", "Lang", this.language);
            sb.AppendFormat("{0}={1}\r\n", "PLO", Convert.ToInt16(this.plo));
            sb.AppendFormat("{0}={1}\r\n", "RedirectAddress", this.redirectAddress);
            sb.AppendFormat("{0}={1}\r\n", "RetryInterval", this.retryInterval);
            sb.AppendFormat("{0}={1}\r\n", "FailOpen", Convert.ToInt16(this.failOpen));
            sb.AppendFormat("{0}={1}\r\n", "AllowUpdate", Convert.ToInt16(this.allowUpdate));
            sb.AppendFormat("{0}={1}\r\n", "SwitchToWSG", Convert.ToInt16(this.switchToWSG));
            sb.AppendFormat("{0}={1}\r\n", "YoutubeEnabled", Convert.ToInt16(this.youtubeEnabled));
            sb.AppendFormat("{0}={1}\r\n", "SyncEndpoint", this.syncEndpoint);
            // This goes through the property, so an empty rule set is replaced by the default
            // list, which is both stored on this object and written out.
            sb.AppendFormat("{0}={1}\r\n", "SafeSearchRules", SafeSearchRules);
            sb.AppendFormat("{0}={1}\r\n", "SafeSearchEnabled", Convert.ToInt16(this.safesearchEnabled));
            sb.AppendFormat("{0}={1}\r\n", "CpuAutomaticControl", Convert.ToInt16(this.cpuMonitorAutomaticControl));
            sb.AppendFormat("{0}={1}\r\n", "CpuLoadThresholdRestartInPercent", this.cpuLoadInPercentRestart);
            sb.AppendFormat("{0}={1}\r\n", "CpuLoadTimeAboveThreshold", this.cpuTimeAboveThreshold);
            sb.AppendFormat("{0}={1}\r\n", "AllowRemove", Convert.ToInt16(this.allowRemove));
            // The properties turn 0 into their defaults, so an unset retry interval is written as
            // 30000 and read back as that number.
            sb.AppendFormat("{0}={1}\r\n", "ConnectionRetryInterval", ConnectionRetryInterval);
            sb.AppendFormat("{0}={1}\r\n", "ConnectionTimeOut", ConnectionTimeOut);
            sb.AppendFormat("{0}={1}\r\n", "Sync_ConnectionTimeOut", Sync_ConnectionTimeOut);
            sb.AppendFormat("{0}={1}\r\n", "TP1_ConnectionTimeOut", TP1_ConnectionTimeOut);
            sb.AppendFormat("{0}={1}\r\n", "AllowCompatMode", AllowCompatMode);
            // There is no trailing line break. A key appended after this one needs a line break
            // added here first, or its text would join the OSVersion value.
            sb.AppendFormat("{0}={1}", "OSVersion", this.osVersion);   // we dont need "\r\n" at the end

            return sb.ToString();
        }

        /// <summary>
        /// Writes the exception, bypass and inclusion tables to the proxy configuration
        /// </summary>
        private void SaveProxyConfig()
        {
            // Rebuilds the proxy's filter tables from the current fields and saves them. The
            // exception, application-inventory and IP tables are cleared first, so they end up
            // holding only what this call adds. The include, flags and port tables are added to
            // without being cleared. Changes persist through each table's Commit and the
            // controller's Save at the end.
            PCProxyLib.DataController cont = PCProxy.GetDataController();
            PCProxyLib.DataTable exceptionsTable = cont.GetTable(PCProxyLib._Tables.dtHardExclude);

            PCProxyLib.DataTable appInvTable = cont.GetTable(PCProxyLib._Tables.dtApplicationInv);
            PCProxyLib.DataTable ipEx = cont.GetTable(PCProxyLib._Tables.dtIPInv);
            PCProxyLib.DataTable ipIn = cont.GetTable(PCProxyLib._Tables.dtHardInclude);
            PCProxyLib.DataTable portInv = cont.GetTable(PCProxyLib._Tables.dtPortInv);
            exceptionsTable.Clear();
            appInvTable.Clear();

            // Each exception goes into both the exception table and the application-inventory
            // table. Empty entries are not filtered out here.
            foreach (string str in this.exceptions.Split("|".ToCharArray()))
            {
                exceptionsTable.AddString(str);
                appInvTable.AddString(str);
            }
            // Applications and blocked applications are added to the exception table with a
            // leading '^'. Only the block loop skips empty entries.
            foreach (string str in this.applications.Split("|".ToCharArray()))
            {
                exceptionsTable.AddString("^" + str);
            }
            foreach (string str in this.applicationBlocks.Split("|".ToCharArray()))
            {
                if (!str.Equals(string.Empty))
                    exceptionsTable.AddString("^" + str);
            }
            // DoNotFilter adds the marker entry "^DNF^"; any other behaviour adds nothing here.
            if (otherAppBehavior == OtherAppBehaviorType.DoNotFilter)
            {
                exceptionsTable.AddString("^DNF^");
            }

            if (ipIn != null)
            {
                // Four executable names are added in one comma-separated call, and only when the
                // include table exists.
                ipIn.BulkAdd("wsamonitor.exe,wsaservice.exe,wsaconfiguration.exe,updater.exe");
                ipIn.Commit();
            }
            PCProxyLib.DataTable flags = cont.GetTable(PCProxyLib._Tables.dtFlags);
            // These four flags are set to "1" on every save, whatever the settings hold.
            flags.AddStringIdx("appinv", "1");
            flags.AddStringIdx("ipinv", "1");
            flags.AddStringIdx("portinv", "1");
            flags.AddStringIdx("admincontrol", "1");
            ipEx.Clear();
            // The normalised bypass entries go in first. A null result, meaning nothing usable,
            // adds nothing.
            string bypassString = sanitizeBypassString(this.bypass);
            if (bypassString != null)
            {
                ipEx.BulkAdd(bypassString);
            }
            //Add the Service URLS
            ipEx.AddString("10.0.0.0/8");
            // Fixed networks are added on every call after the bypass entries, so they are present
            // even when Bypass is empty.
            ipEx.AddString("192.168.0.0/16");
            ipEx.AddString("172.16.0.0/16");
            ipEx.AddString("172.24.0.0/16");
            ipEx.AddString("203.0.113.0/24");
            // Two fixed ports are added on every call. The port table is not cleared in this
            // method.
            portInv.AddString("1723");
            portInv.AddString("5721");
            // Each table is committed before the controller-wide Save.
            ipEx.Commit();
            portInv.Commit();
            flags.Commit();
            appInvTable.Commit();
            exceptionsTable.Commit();
            cont.Save();
        }

        /// <summary>
        /// UserMode
        /// </summary>
        public UserModeType UserMode
        {
            get { return this.userMode; }
            set { this.userMode = value; }
        }

        /// <summary>
        /// AuthKey
        /// </summary>
        public string AuthKey
        {
            get { return this.authKey; }
            set { this.authKey = value; }
        }

        /// <summary>
        /// Bypass
        /// </summary>
        public string Bypass
        {
            get { return this.bypass; }
            set { this.bypass = value.Replace(" ", ""); }
        }

        /// <summary>
        /// Exceptions
        /// </summary>
        public string Exceptions
        {
            get { return this.exceptions; }
            set { this.exceptions = value; }
        }

        /// <summary>
        /// Applications
        /// </summary>
        public string Applications
        {
            get { return this.applications; }
            set { this.applications = value; }
        }

        /// <summary>
        /// Application Blocks
        /// </summary>
        public string ApplicationBlocks
        {
            get { return this.applicationBlocks; }
            set { this.applicationBlocks = value; }
        }

        /// <summary>
        /// Safe search rules
        /// </summary>
        public string SafeSearchRules
        {
            get
            {
                // The getter fills the field on first read, so after any read the default rules
                // are stored and are serialised by GetSettingsString.
                if (this.safesearchrules.Equals(string.Empty))
                {
                    this.safesearchrules = createSafeSearchRules();
                }
                return this.safesearchrules;
            }
            set { this.safesearchrules = value; }
        }


        /// <summary>
        /// WSAUID
        /// </summary>
        public string WSAUID
        {
            get { return this.renbeviaUID; }
            set { this.renbeviaUID = value; }
        }

        /// <summary>
        /// TEST URL
        /// </summary>
        public string TestURL
        {
            get { return this.testURL; }
            set { this.testURL = value; }
        }

        /// <summary>
        /// Proxy Exceptions
        /// </summary>
        public string ProxyExceptions
        {
            get { return this.proxyExceptions; }
            set { this.proxyExceptions = value; }
        }

        /// <summary>
        /// Sync Endpoint
        /// </summary>
        public string SyncEndpoint
        {
            get { return this.syncEndpoint; }
            set { this.syncEndpoint = value; }
        }
        /// <summary>
        /// Update Endpoint
        /// </summary>
        public string UpdateEndpoint
        {
            // Only its initial value and this setter change the field; neither the parsers nor the
            // registry code touch it.
            get { return this.updateEndpoint; }
            set { this.updateEndpoint = value; }
        }

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get { return this.userInfo.Password; }
            set
            {
                // An empty value is stored as BLANK_PASSWORD, keeping one representation of "no
                // password" across the file, the registry and memory.
                if (value.Equals(string.Empty))
                {
                    userInfo.Password = Settings.BLANK_PASSWORD;
                }
                else
                {
                    userInfo.Password = value;
                }
            }
        }

        /// <summary>
        /// Language
        /// </summary>
        public string Language
        {
            get { return this.language; }
            set
            {
                // An empty string becomes DEFAULT_LANGUAGE. The check uses ==, so a null value is
                // stored as null.
                if (value == string.Empty)
                {
                    this.language = DEFAULT_LANGUAGE;
                }
                else
                {
                    this.language = value;
                }
            }
        }

        /// <summary>
        /// ServiceURL
        /// </summary>
        public string ServiceURL
        {
            get { return this.serviceURL; }
            set { this.serviceURL = value; }
        }
        public BNHost ServiceURL_Fallback
        {
            // This delegates to the host list with the current ServiceURL. It needs ServiceURLs to
            // be set, because there is no null check here.
            get { return this.serviceURLs.GetNextHost(this.serviceURL); }
        }

        /// <summary>
        /// Service Hosts
        /// </summary>
        public BNHosts ServiceURLs
        {
            get { return this.serviceURLs; }
            set { this.serviceURLs = value; }
        }

        /// <summary>
        /// Service hosts with their ports, separated by "|"
        /// </summary>
        public string ServiceURLsAsFlattenedList
        {
            get
            {
                // This yields hosts with their ports only, without the leading number that
                // ServiceURLsAsFlattenedMap writes.
                List<string> list = new List<string>();
                list.AddRange(this.serviceURLs.GetHostsWithPort());
                return String.Join("|", list);
            }
        }
        public string ServiceURLsAsFlattenedMap
        {
            get
            {
                // Produces the "number,host:port|..." form that the parsers read. For example,
                // hosts (120, hostA, 8080) and (0, hostB, 443) give "120,hostA:8080|0,hostB:443".
                List<string> list = new List<string>();
                if (serviceURLs == null)
                {
                    return string.Empty;
                }
                foreach (BNHost host in this.serviceURLs)
                {
                    list.Add(string.Format("{0},{1}", host.responseTime, string.Join(":", host.hostName, host.port)));
                }
                return String.Join("|", list);
            }
        }

        /// <summary>
        /// Redirect IP Address
        /// </summary>
        public string RedirectAddress
        {
            get { return this.redirectAddress; }
            set { this.redirectAddress = value; }
        }

        /// <summary>
        /// Retry Interval
        /// </summary>
        public int RetryInterval
        {
            get { return this.retryInterval; }
            set { this.retryInterval = value; }
        }

        /// <summary>
        /// Service Port
        /// </summary>
        public int ServicePort
        {
            get { return this.servicePort; }
            set { this.servicePort = value; }
        }

        /// <summary>
        /// Service Mode
        /// </summary>
        public int ServiceMode
        {
            get { return this.serviceMode; }
            set { this.serviceMode = value; }
        }

        public OtherAppBehaviorType OtherAppBehavior
        {
            get { return this.otherAppBehavior; }
            set { this.otherAppBehavior = value; }
        }

        /// <summary>
        /// Settings Version
        /// </summary>
        public int SettingsVersion
        {
            get { return this.settingsVersion; }
            set { this.settingsVersion = value; }
        }

        /// <summary>
        /// Fail Open
        /// </summary>
        public bool FailOpen
        {
            get { return this.failOpen; }
            set { this.failOpen = value; }
        }

        /// <summary>
        /// HasPasswordHash
        /// </summary>
        public bool HasPasswordHash
        {
            get
            {
                // This is true only when a real password exists, meaning neither the marker nor
                // empty, and the hash flag is set. Setting the flag alone does not make the getter
                // return true.
                return !this.userInfo.Password.Equals(BLANK_PASSWORD) &&
                    !this.userInfo.Password.Equals(string.Empty) &&
                    this.isPasswordHashed;
            }
            set
            {
                this.isPasswordHashed = value;
            }
        }

        /// <summary>
        /// Whether the Password Has Been Set
        /// </summary>
        public bool HasPassword
        {
            get
            {
                // Both the marker and an empty string count as no password.
                return this.userInfo.Password != BLANK_PASSWORD && this.userInfo.Password != string.Empty;
            }
        }

        /// <summary>
        /// AllowUpdate
        /// </summary>
        public bool AllowUpdate
        {
            get { return this.allowUpdate; }
            set { this.allowUpdate = value; }
        }


        /// <summary>
        /// Switch to WSG
        /// </summary>
        public bool SwitchToWSG
        {
            get { return this.switchToWSG; }
            set { this.switchToWSG = value; }
        }

        /// <summary>
        /// Safesearch enabled
        /// </summary>
        public bool SafeSearchEnabled
        {
            get { return this.safesearchEnabled; }
            set { this.safesearchEnabled = value; }
        }

        /// <summary>
        /// Youtube  enabled
        /// </summary>
        public bool YoutubeEnabled
        {
            get { return this.youtubeEnabled; }
            set { this.youtubeEnabled = value; }
        }

        /// <summary>
        /// Youtube Token
        /// </summary>
        public string YoutubeToken
        {
            get { return this.userInfo.YoutubeToken; }
            set { this.userInfo.YoutubeToken = value; }
        }

        /// <summary>
        /// PLO
        /// </summary>
        public bool PLO
        {
            get { return this.plo; }
            set { this.plo = value; }
        }

        /// <summary>
        /// SaveFlag
        /// </summary>
        public bool SaveFlag
        {
            get { return this.saveFlag; }
            set { this.saveFlag = value; }
        }

        /// <summary>
        /// Global enable/disable
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Allow the removal of the application from the service
        /// </summary>
        public bool AllowRemove
        {
            get { return this.allowRemove; }
            set { this.allowRemove = value; }
        }

        /// <summary>
        /// Shows whether the application can be temporarily disabled
        /// </summary>
        public bool AllowTemporaryDisable
        {
            get { return this.allowTemporaryDisable; }
            set { this.allowTemporaryDisable = value; }
        }

        /// <summary>
        /// The number of milliseconds Temporary Disable Apply
        /// </summary>
        public int TemporaryDisabledTimeout
        {
            // Besides TDSTimeout in the text, the registry value TempDisabledTimeout overrides
            // this whenever RetrieveInfoFromRegistry runs.
            get { return this.temporaryDisabledTimeout; }
            set { this.temporaryDisabledTimeout = value; }
        }

        /// <summary>
        /// The number of times to use temporary disable
        /// </summary>
        public int TemporaryDisableCount
        {
            get { return this.temporaryDisableCount; }
            set { this.temporaryDisableCount = value; }
        }

        /// <summary>
        /// Shows whether user can Disable Service
        /// </summary>
        public bool AllowDisable
        {
            get { return this.allowDisable; }
            set { this.allowDisable = value; }
        }

        public string CurrentVersion
        {
            get
            {
                // The executing assembly's version is cached on first read, so later reads return
                // the same string.
                if (this.currentVersion.Equals(string.Empty))
                {
                    this.currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                return this.currentVersion;
            }
        }

        public int DebugMode
        {
            get { return this.debugMode; }
            set { this.debugMode = value; }
        }

        public int AutoSelectServiceHostTimeInterval
        {
            get { return this.autoSelectServiceHostTimeInterval; }
            set { this.autoSelectServiceHostTimeInterval = value; }
        }

        public int AllowChangeHost
        {
            get { return this.allowChangeHost; }
            set { this.allowChangeHost = value; }
        }

        public int AutoSelectHost
        {
            get { return this.autoselectHost; }
            set { this.autoselectHost = value; }
        }

        public int DiagnosticMode
        {
            get { return this.diagnosticMode; }
            set { this.diagnosticMode = value; }
        }

        public bool CpuAutomaticControl
        {
            get { return this.cpuMonitorAutomaticControl; }
            set { this.cpuMonitorAutomaticControl = value; }
        }

        public int CpuLoadPercentRestart
        {
            get { return this.cpuLoadInPercentRestart; }
            set { this.cpuLoadInPercentRestart = value; }
        }

        public int CpuTimeAboveThreshold
        {
            get { return this.cpuTimeAboveThreshold; }
            set { this.cpuTimeAboveThreshold = value; }
        }

        /// <summary>
        /// Shows whether to disable google statistics
        /// </summary>
        public bool DisableGoogleStats
        {
            get { return this.disableGoogleStats; }
            set { this.disableGoogleStats = value; }
        }

        public bool DisableUpdates
        {
            get { return this.disableUpdates; }
            set { this.disableUpdates = value; }
        }

        public string EncryptedSettings
        {
            // This is read-only. Open, the string constructor, Reload and Save assign the field.
            get { return encryptedSettings; }
        }

        public string InstallerLoc
        {
            get { return this.installerLoc; }
            set { this.installerLoc = value; }
        }

        public string UpdateEndpointOverride
        {
            // Backed by updateUrl. The field is filled from the registry value update_url and
            // written back by SaveInfoToRegistry when it is not empty.
            get { return this.updateUrl; }
            set { this.updateUrl = value; }
        }

        public Int64 ConnectionRetryInterval
        {
            get
            {
                // Zero means unset. The first read replaces it with 30000 and stores that, so a
                // later GetSettingsString writes 30000. Negative values are returned as they are.
                if (lConnectionRetryInterval == 0)
                    lConnectionRetryInterval = 30000;
                return lConnectionRetryInterval;
            }
            set
            {
                lConnectionRetryInterval = value;
            }
        }

        public int ConnectionTimeOut
        {
            get
            {
                // Zero becomes 5000 and is stored. The registry value Connection_TimeOut and the
                // ConnectionTimeOut line set the field.
                if (nTP2ConnectionTimeOut == 0)
                    nTP2ConnectionTimeOut = 5000;
                return nTP2ConnectionTimeOut;
            }
            set
            {
                nTP2ConnectionTimeOut = value;
            }
        }

        public int Sync_ConnectionTimeOut
        {
            get
            {
                // Zero becomes 5000 and is stored. It is set from Sync_Connection_TimeOut in the
                // registry or Sync_ConnectionTimeOut in the text.
                if (nSyncConnectionTimeOut == 0)
                    nSyncConnectionTimeOut = 5000;
                return nSyncConnectionTimeOut;
            }
            set
            {
                nSyncConnectionTimeOut = value;
            }
        }

        public int TP1_ConnectionTimeOut
        {
            get
            {
                // Zero becomes 2000 and is stored. It is set from TP1_Connection_TimeOut in the
                // registry or in the text.
                if (nTP1ConnectionTimeOut == 0)
                    nTP1ConnectionTimeOut = 2000;
                return nTP1ConnectionTimeOut;
            }
            set
            {
                nTP1ConnectionTimeOut = value;
            }
        }

        public int AllowCompatMode
        {
            get
            {
                // No default is substituted, so a 0 from the registry or the text is returned as
                // 0.
                return nAllowCompatMode;
            }
            set
            {
                nAllowCompatMode = value;
            }
        }

        public string OSVersion
        {
            get { return this.osVersion; }
            // The setter is internal, so only this assembly can set the value; the Unicode parser
            // sets it only for non-blank text.
            internal set { this.osVersion = value; }
        }
    }
}
