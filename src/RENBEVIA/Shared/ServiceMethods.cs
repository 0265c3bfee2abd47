/*
 * Sends calls to a local service over WCF named pipes and guards most of them with machine-wide
 * named mutexes, so only one caller at a time runs a given kind of operation. Each guarded method
 * opens its Global mutex through createMutex and waits up to 30 seconds. If it gets the lock, it
 * calls a private remote* method, which builds a fresh ChannelFactory through
 * getCmdChannelFactory, reads the proxy that call stored in m_ipcProxy, invokes the operation of
 * the same name and closes the factory. SetupChannel must run first, because every endpoint
 * address is built from the channel field. An endpoint behavior attaches a client inspector that
 * adds a TokenID header to each outgoing request.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.ServiceModel;
using System.Reflection;
using System.ServiceModel.Security;
using System.Windows.Forms;
namespace RENBEVIA.Shared
{
    /// <summary>
    /// Implements ICommand itself, so callers can use it wherever the service contract is expected;
    /// each public member forwards to the service operation with the same name.
    /// </summary>
    class ServiceMethods:ICommand
    {
        private readonly object cryptLock = new object();
        /// <summary>
        /// Holds the channel most recently created by getCmdChannelFactory. Every caller reads it
        /// right after that call, so the read must come before any other factory call replaces it.
        /// </summary>
        private ICommand m_ipcProxy; //dynamic proxy
        /// <summary>
        /// Base pipe address set by SetupChannel. getCmdChannelFactory appends the endpoint name to
        /// it, so it must be set before any remote call.
        /// </summary>
        private string channel;


        /// <summary>
        /// Sets the base address, then makes a first logging call through the pipe. It tries up to
        /// ten times, pauses one second after each failed try, and throws once the tenth try fails.
        /// </summary>
        public void SetupChannel()
        {
            channel = "net.pipe://127.0.0.1/SelraLio/";

            for(int retry = 0; retry < 10; retry++)
            {
                try
                {

                    WriteToLog("Setting up client channel",String.Empty);

                    break;
                }
                catch(Exception)
                {

                    // retry runs from 0 to 9, so 9 is the last try; with 1000 ms sleeps after
                    // tries 0 through 8, giving up takes about nine seconds of waiting.
                    if(retry == 9)
                    {
                        throw new System.Exception("Error setup client channel");
                    }
                   
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
            }
        }

        /// <summary>
        /// Shared by WriteToLog and WriteToEventsLog; each call replaces it with a new handle to
        /// the same named mutex.
        /// </summary>
        private Mutex mutexRENBEVIAWriteToLog = null;

        /// <summary>
        /// Serializes log writes across processes on the Global RENBEVIAWriteToLog mutex and
        /// forwards them to the service. Any failure, including a lost pipe, is swallowed, so
        /// logging never throws to the caller. If the 30-second wait times out, the message is
        /// dropped.
        /// </summary>
        public void WriteToLog(string str, string module)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                // The Global\\ prefix makes the name visible in every session, so processes in
                // different sessions contend for the same lock.
                mutexRENBEVIAWriteToLog = this.createMutex(false, "Global\\RENBEVIAWriteToLog", out createdMutex);

                try
                {
                    // Returns false after 30000 ms (30 seconds) without ownership, and the remote
                    // call is then skipped.
                    acquiredMutex = mutexRENBEVIAWriteToLog.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still handed to the waiting thread, so it must count
                    // as owned and be released in finally like a normal acquire.
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteWriteToLog(str, module);

                return;
            }
            catch (System.Exception)
            {
                return;
            }
            finally
            {
                // ReleaseMutex runs only when ownership was taken; releasing a mutex the thread
                // does not own would throw.
                if (acquiredMutex)
                    mutexRENBEVIAWriteToLog.ReleaseMutex();
            }
        }

        /// <summary>
        /// Uses the same locking and the same mutex name as WriteToLog, so event-log writes and
        /// plain log writes never overlap. Failures are printed to the console and swallowed.
        /// </summary>
        public void WriteToEventsLog(string str, string module)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIAWriteToLog = this.createMutex(false, "Global\\RENBEVIAWriteToLog", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIAWriteToLog.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteWriteToEventsLog(str, module);

                return;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Thrown Exception : {ex.Message}");
                return;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIAWriteToLog.ReleaseMutex();
            }
        }

        private Mutex mutexRENBEVIASetHost = null;
        /// <summary>
        /// Takes the Global RENBEVIASetHost lock and forwards the host settings. On timeout nothing
        /// is sent and no error is raised, while failures of the call itself are printed and
        /// rethrown.
        /// </summary>
        public void SetHost(String hostname, int port, string user,string userDomain)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIASetHost = this.createMutex(false, "Global\\RENBEVIASetHost", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIASetHost.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteSetHost(hostname, port, user, userDomain); //call our method

                return;
            }
            catch (System.Exception)
            {
                Console.WriteLine("Thrown Exception - MutexSetHost");
                throw;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIASetHost.ReleaseMutex();
            }
        }


        private Mutex mutexRENBEVIASync = null;
        /// <summary>
        /// The mutex name "Global\\RENBEVIASync" differs from the method name. Any other code that
        /// should exclude ranking must use this exact name.
        /// </summary>
        public void RankServiceHosts(String authKey, int serviceMode, string user, string domain, string machine)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIASync = this.createMutex(false, "Global\\RENBEVIASync", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIASync.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteRankServiceHosts(authKey, serviceMode, user, domain, machine); //call our method

                return;
            }
            catch (System.Exception)
            {
                Console.WriteLine("Thrown Exception -RankServiceHosts");
                // Unlike the log methods, ranking failures reach the caller, and the finally block
                // releases the mutex before the exception leaves.
                throw;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIASync.ReleaseMutex(); //release our mutex

            }
        }


        private Mutex mutexRENBEVIAGetSettings = null;
        /// <summary>
        /// Reads the encrypted settings from the service under the settings lock; errors are
        /// printed and swallowed.
        /// </summary>
        public void GetSettings(out string newSettingsEncrypted)
        {
            // Assigned first, so the out value is String.Empty when the lock times out and the out
            // parameter is set on every path.
            newSettingsEncrypted = String.Empty;

            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                // GetSettings and SetSettings share "Global\\RENBEVIASettings", so a read never runs
                // during a write from any process.
                mutexRENBEVIAGetSettings = this.createMutex(false, "Global\\RENBEVIASettings", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIAGetSettings.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteGetSettings(out newSettingsEncrypted); //call our method

                return;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Thrown Exception -GetSettings-: {ex.Message}");
                return;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIAGetSettings.ReleaseMutex(); //release our mutex
            }
        }

        private Mutex mutexRENBEVIASetSettings = null;
        /// <summary>
        /// Writes settings under the same lock as GetSettings. Unlike most methods here, a
        /// timed-out wait is treated as an error.
        /// </summary>
        public void SetSettings(String settings, string token)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIASetSettings = this.createMutex(false, "Global\\RENBEVIASettings", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIASetSettings.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                // The exception thrown on timeout is caught below, printed and rethrown, so the
                // caller sees "Settings are locked by another process".
                if (acquiredMutex)
                    this.remoteSetSettings(settings, token); //call our method
                else
                    throw new System.Exception("Settings are locked by another process");

                return;

            }
            catch(System.Exception ex)
            {
                Console.WriteLine($"Thrown Exception -SetSettings-{ex}");
                // Rethrows to the caller; the finally block runs before the exception leaves and
                // releases the mutex only if it was acquired.
                throw ex;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIASetSettings.ReleaseMutex(); //release our mutex
            }
        }

        /// <summary>
        /// Calls the service with no mutex, and an exception from the call passes straight to the
        /// caller.
        /// </summary>
        public string IsUpdateAvailable(string user, string domain, string machineName)
        {
            string strUpdateAvailable = String.Empty;

            System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("IsUpdateAvailable");
            // Must be read after getCmdChannelFactory, which stores the new channel in m_ipcProxy.
            ICommand proxy = m_ipcProxy;

            strUpdateAvailable = proxy.IsUpdateAvailable(user, domain, machineName);

            // Closing the factory also closes the channel it created.
            channelFactory.Close();

            return strUpdateAvailable;

        }

        /// <summary>
        /// Unguarded like IsUpdateAvailable; the int comes straight from the service.
        /// </summary>
        public int Update()
        {
            System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("Update");
            ICommand proxy = m_ipcProxy;

            int iResult = proxy.Update();

            channelFactory.Close();

            return iResult;
        }

        public bool IsUpdateInProgress()
        {
            System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("IsUpdateInProgress");
            ICommand proxy = m_ipcProxy;

            bool bResult = proxy.IsUpdateInProgress();

            channelFactory.Close();

            return bResult;
        }

        private Mutex mutexRENBEVIAStopService = null;
        /// <summary>
        /// Takes the Global RENBEVIAStopService lock, which it shares with TempDisableService, so a
        /// stop and a temporary disable never run together. Failures are printed and swallowed, and
        /// a timeout skips the call silently.
        /// </summary>
        public void StopService(string token)
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIAStopService = this.createMutex(false, "Global\\RENBEVIAStopService", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIAStopService.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteStopService(token); //call our method

                return;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(string.Format("Thrown Exception - MutexStopService-{0}", ex));
                return;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIAStopService.ReleaseMutex();
            }
        }

        /// <summary>
        /// Uses no mutex. Any failure is rethrown as a new exception whose message is "Check proxy
        /// enabled:" followed by the original message.
        /// </summary>
        public bool IsEnabled()
        {
            try
            {
                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("IsEnabled");
                ICommand proxy = m_ipcProxy;

                bool bEnabled = proxy.IsEnabled();

                channelFactory.Close();
                return bEnabled;

            }
            catch (System.Exception ex)
            {
                throw new System.Exception(string.Format("Check proxy enabled:{0}", ex.Message));
            }
        }

        public void TempDisableService()
        {
            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                // Reuses the StopService field and mutex name, which is what makes the two
                // operations exclusive.
                mutexRENBEVIAStopService = this.createMutex(false, "Global\\RENBEVIAStopService", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIAStopService.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    this.remoteTempDisableService(); //call our method

                return;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(string.Format("Thrown Exception - MutexStopService-{0}", ex));
                return;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIAStopService.ReleaseMutex();
            }
        }
         
        private Mutex mutexRENBEVIACheckConnectivity = null;

        /// <summary>
        /// The result stays false when the lock times out, so a timeout reads as a failed test.
        /// </summary>
        public bool TestConnection(string host, int port, string user, string userDomain, string token)
        {
            bool result = false;

            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                // TestConnection and CheckConnectivity share "Global\\RENBEVIAConnectivity", so only
                // one connectivity probe runs machine-wide.
                mutexRENBEVIACheckConnectivity = this.createMutex(false, "Global\\RENBEVIAConnectivity", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIACheckConnectivity.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                // result holds the service answer only when the lock was taken.
                if (acquiredMutex)
                    result = this.remoteTestConnection(host,port,user, userDomain,token); //call our method

            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Error Testing Connection: {ex}");
                // Connection errors are printed and reach the caller, after the finally block has
                // released the mutex.
                throw;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIACheckConnectivity.ReleaseMutex();
            }


            return result;
        }

        /// <summary>
        /// Uses the same lock as TestConnection; bExecuteSync is passed to the service unchanged.
        /// </summary>
        public int CheckConnectivity(string user, string userDomain,bool bExecuteSync)
        {            
            // 0 is returned when the wait times out.
            int result = 0;

            bool acquiredMutex = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIACheckConnectivity = this.createMutex(false, "Global\\RENBEVIAConnectivity", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIACheckConnectivity.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    result = this.remoteCheckConnectivity(user, userDomain, bExecuteSync); //call our method

            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Error Checking Connectivity: {ex}");
                throw;
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIACheckConnectivity.ReleaseMutex();
            }


            return result;
        }

        private Mutex mutexRENBEVIACheckToken = null;
        /// <summary>
        /// Asks the service whether a token is held, under the Global RENBEVIAToken lock it shares
        /// with IsTokenValid. A timeout or any failure returns false.
        /// </summary>
        public bool HasToken()
        {
            bool acquiredMutex = false;
            bool hasToken = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIACheckToken = this.createMutex(false, "Global\\RENBEVIAToken", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIACheckToken.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    hasToken = this.remoteHasToken();
            }
            catch (System.Exception ex)
            {
                // The exception is printed and not rethrown, which leaves hasToken false.
                Console.WriteLine($"Error Checking Token: {ex}");
                
            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIACheckToken.ReleaseMutex();
            }

            return hasToken;
        }

        /// <summary>
        /// Follows the same pattern as HasToken: it returns false on timeout, on error, or when the
        /// service reports the token invalid.
        /// </summary>
        public bool IsTokenValid(string token)
        {
            bool acquiredMutex = false;
            bool validToken = false;
            try
            {
                bool createdMutex = false;
                mutexRENBEVIACheckToken = this.createMutex(false, "Global\\RENBEVIAToken", out createdMutex);

                try
                {
                    acquiredMutex = mutexRENBEVIACheckToken.WaitOne(30000);
                }
                catch (AbandonedMutexException)
                {
                    acquiredMutex = true;
                    Console.WriteLine("Mutex abandoned!");
                }

                if (acquiredMutex)
                    validToken = this.remoteIsTokenValid(token);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"Error Checking Token: {ex}");

            }
            finally
            {
                if (acquiredMutex)
                    mutexRENBEVIACheckToken.ReleaseMutex(); 
            }

            return validToken;
        }



        //ipc methods remote call
        private void remoteTempDisableService()
        {
            // Each remote* method takes the same steps: build a factory for its endpoint, read
            // m_ipcProxy, call, then close. Exceptions go back to the public wrapper, which
            // decides whether to swallow them.
            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("TempDisableService");
                ICommand proxy = m_ipcProxy;

                proxy.TempDisableService();

                channelFactory.Close();

                return;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
         

        }


        /// <summary>
        /// The endpoint address ends in TestConnection, and the bool from the service is returned
        /// as is.
        /// </summary>
        private bool remoteTestConnection(string host, int port, string user, string userDomain, string token)
        {

            try
            {
                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("TestConnection");
                ICommand proxy = m_ipcProxy;



                bool result = proxy.TestConnection(host,port,user,userDomain,token);

                channelFactory.Close();

                return result;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        private int remoteCheckConnectivity(string user, string userdomain, bool bExecuteSync)
        {

            try
            {
                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("CheckConnectivity");
                ICommand proxy = m_ipcProxy;

                

                int result = proxy.CheckConnectivity(user, userdomain, bExecuteSync);

                channelFactory.Close();

                return result;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        private void remoteStopService(string token)
        {
            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("StopService");
                ICommand proxy = m_ipcProxy;


                proxy.StopService(token); //call our method


                channelFactory.Close();

                return;
              
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// The endpoint address ends in HasToken; an exception here becomes a false result in
        /// HasToken.
        /// </summary>
        private bool remoteHasToken()
        {
            try
            {
                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("HasToken");
                ICommand proxy = m_ipcProxy;

                bool result = proxy.HasToken();

                channelFactory.Close();

                return result;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        private bool remoteIsTokenValid(string token)
        {
            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("IsTokenValid");
                ICommand proxy = m_ipcProxy;

                bool result = proxy.IsTokenValid(token);

                channelFactory.Close();

                return result;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Opens or creates the named mutex with an access rule for the Everyone group (WorldSid)
        /// that grants Modify and Synchronize, so processes under other accounts can wait on it and
        /// release it. createdMutex reports whether this call created the mutex.
        /// </summary>
        private Mutex createMutex(bool initiallyOwned, string name, out bool createdMutex)
        {
            createdMutex = false;

            MutexSecurity mutexSecurity = new MutexSecurity();

            MutexAccessRule globalMutex = new MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null),
                    MutexRights.Modify | MutexRights.Synchronize,
                    AccessControlType.Allow);

            // ResetAccessRule replaces any existing rules for that identity with this one.
            mutexSecurity.ResetAccessRule(globalMutex);

            // The mutex is created unowned, so ownership comes only from the caller's WaitOne,
            // which keeps each acquire paired with the release in finally.
            return new Mutex(false, name, out createdMutex, mutexSecurity);
        }


        private void remoteWriteToLog(string str, string module)
        {

            try
            {


                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("WriteToLog");
                ICommand proxy = m_ipcProxy;


                // The second argument sent is the file name of the executing assembly's manifest
                // module, which identifies the calling binary to the service.
                proxy.WriteToLog(str, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name);

                channelFactory.Close();

                return;
               
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        private void remoteWriteToEventsLog(string str, string module)
        {

            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("WriteToEventsLog");
                ICommand proxy = m_ipcProxy;


                // Sends the same module file name as remoteWriteToLog, but to the WriteToEventsLog
                // endpoint.
                proxy.WriteToEventsLog(str, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name);

                channelFactory.Close();

                return;
                
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }




        private void remoteSetHost(String hostname, int port, string user, string userDomain)
        {

            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("SetHost");
                ICommand proxy = m_ipcProxy;

                proxy.SetHost(hostname, port,user, userDomain);

                channelFactory.Close();

                return;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        private void remoteRankServiceHosts(String authKey, int mode, string user, string domain, string machine)
        {
            try
            {

                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("RankServiceHosts");
                ICommand proxy = m_ipcProxy;


                proxy.RankServiceHosts(authKey, mode, user, domain, machine);

                channelFactory.Close();

                return;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }


        }

        private void remoteGetSettings(out string newSettingsEncrypted)
        {

            try
            {


                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("GetSettings");
                ICommand proxy = m_ipcProxy;

                // The value the proxy writes flows back through GetSettings' own out parameter to
                // its caller.
                proxy.GetSettings(out newSettingsEncrypted);

                channelFactory.Close();

                return;
                
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        private void remoteSetSettings(string settings, string token)
        {

            try
            {


                System.ServiceModel.ChannelFactory<ICommand> channelFactory = getCmdChannelFactory("SetSettings");
                ICommand proxy = m_ipcProxy;

                proxy.SetSettings(settings, token);

                channelFactory.Close();

                return;
               
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Creates a new named-pipe ChannelFactory for one operation and leaves its channel in
        /// m_ipcProxy. The caller owns the returned factory and must close it.
        /// </summary>
        private System.ServiceModel.ChannelFactory<ICommand> getCmdChannelFactory(string strEndPoint)
        {
  
            NetNamedPipeBinding ipcBinding = new NetNamedPipeBinding();

            try
            {


                ChannelFactory<ICommand> channelFactory = new ChannelFactory<ICommand>(ipcBinding, new EndpointAddress(this.channel + strEndPoint));

                // Cleared before creation, so a failure below leaves no proxy from an earlier call
                // in place.
                m_ipcProxy = null;

          

                // Added before CreateChannel, because the behavior is applied when the factory
                // opens, and only then does the inspector reach the client runtime.
                channelFactory.Endpoint.Behaviors.Add(new MsgHeaderInspectorBehavior());
                this.m_ipcProxy = channelFactory.CreateChannel();

                
                return channelFactory;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


    }

    /// <summary>
    /// Client message inspector that stamps each outgoing request with a TokenID header; replies
    /// pass through unchanged.
    /// </summary>
    public class MsgHeaderInspector : System.ServiceModel.Dispatcher.IClientMessageInspector
    {
        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }

        /// <summary>
        /// Runs before every request sent on a channel whose endpoint carries
        /// MsgHeaderInspectorBehavior.
        /// </summary>
        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message req, IClientChannel channel)
        {

         
            var headerValue = new System.ServiceModel.MessageHeader<string>(getToken());

            // The header is named TokenID in the empty namespace, and the service must look it up
            // under that exact name and namespace.
            System.ServiceModel.Channels.MessageHeader msgHeader = headerValue.GetUntypedHeader("TokenID", "");

            req.Headers.Add(msgHeader);

            // With a null correlation state, AfterReceiveReply receives null and does nothing with
            // it.
            return null;
        }

        /// <summary>
        /// Supplies the header value; every request gets the same string returned here.
        /// </summary>
        private string getToken()
        {
            string strToken = "{TOKEN-ID-PLACEHOLDER}";
            return strToken;
        }
    }

    /// <summary>
    /// Endpoint behavior that acts only on the client side by installing MsgHeaderInspector; its
    /// other interface members are empty.
    /// </summary>
    public class MsgHeaderInspectorBehavior : System.ServiceModel.Description.IEndpointBehavior
    {
        public void AddBindingParameters(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParams)
        {
        }

        /// <summary>
        /// Called when the factory opens, so each factory built by getCmdChannelFactory gets its
        /// own inspector.
        /// </summary>
        public void ApplyClientBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
        {
            

            clientRuntime.MessageInspectors.Add(new MsgHeaderInspector());
        }

        public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(System.ServiceModel.Description.ServiceEndpoint endpoint)
        {
        }


    }


}
