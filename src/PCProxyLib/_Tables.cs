/*
 * Names data tables; members take numbers by position (dtApplication 0, dtPort 1), so inserting
 * one renumbers every later member.
 */
namespace PCProxyLib
{
    public enum _Tables
    {
        dtApplication, dtPort, dtIP, 
        dtApplicationInv, dtPortInv, dtIPInv, 
        dtSSLApps, dtFlags, dtProxy,
        dtHardExclude, dtHardInclude,
        dtApplicationUDP, dtPortUDP, dtIPUDP,
        dtApplicationInvUDP, dtPortInvUDP, dtIPInvUDP,

        /// <summary>
        /// The same application, port and IP lists, plain and inverted, as above, with a TCPI
        /// suffix.
        /// </summary>
        dtApplicationTCPI, dtPortTCPI, dtIPTCPI,
        dtApplicationInvTCPI, dtPortInvTCPI, dtIPInvTCPI,

        dtProxyApps,

        dtFileDownload,

        dtFieldsExclusion,
        dtClassification,
        
        dtSSLDowngrade,
        dtInternalSSLApps,

        dtAdInjection
    }
}
