/*
 * Declares the WCF service contract through which clients drive the service: logging, host and
 * settings changes, enabling and disabling, token checks, connectivity checks and updates. Each
 * [OperationContract] method becomes a remotely callable operation. The enums and constants below
 * name mode values that travel as plain numbers. Several state-changing operations take a token
 * string, and HasToken and IsTokenValid query tokens separately.
 */
using System;
using System.ServiceModel;
using System.Security.Permissions;

namespace RENBEVIA.Shared 
{
    [ServiceContract]
    public interface ICommand
    {
        [OperationContract]
        void WriteToLog(string text, string module);

        [OperationContract]
        void WriteToEventsLog(string text, string module);

        [OperationContract]
        void RankServiceHosts(string authKey, int serviceMode, string user, string domain, string machine);

        [OperationContract]
        void SetHost(string hostname, int port, string user, string userDomain);

        /// <summary>
        /// Settings come back through an out parameter, which WCF carries in the reply message like
        /// a return value.
        /// </summary>
        [OperationContract]
        void GetSettings(out String settings);

        //raises the SettingsChangedEvent
        [OperationContract]
        void SetSettings(string settings, string token);

        [OperationContract]
        void StopService(string token);

        [OperationContract]
        void TempDisableService();

        [OperationContract]
        bool IsEnabled();

        [OperationContract]
        bool HasToken();

        [OperationContract]
        bool IsTokenValid(string token);

        [OperationContract]
        int CheckConnectivity(string user, string domain, bool bExecuteSync);

        [OperationContract]
        bool TestConnection(string host, int port, string user, string userDomain, string token);

        [OperationContract]
        string IsUpdateAvailable(string user, string domain, string machineName);

        [OperationContract]
        int Update();

        [OperationContract]
        bool IsUpdateInProgress();
    }

    #region Service Mode constants
    //**********************************************************************
    public enum UserModeType
    {
        /// <summary>
        /// Explicit values keep these numbers fixed even if members are reordered.
        /// </summary>
        Normal = 0,
        Silent = 1
    }
    //**********************************************************************
    public enum OtherAppBehaviorType
    {
        /// <summary>
        /// Without explicit values these take 0 to 3 by position.
        /// </summary>
        Forward80and443,
        DoNotFilter,
        Block,
        AskUser
    }
    //**********************************************************************
    public enum DebugModeType
    {
        /// <summary>
        /// Explicit values pin Off to 0 and On to 1 regardless of member order.
        /// </summary>
        Off = 0,
        On = 1
    }
    /// <summary>
    /// These are int constants rather than an enum, matching the int serviceMode parameter of
    /// RankServiceHosts; they start at 1, so 0 names no mode here.
    /// </summary>
    public static class ServiceModeType
    {
        public const int BWFS = 1;
        public const int BYF = 2;
    }
    #endregion
}
