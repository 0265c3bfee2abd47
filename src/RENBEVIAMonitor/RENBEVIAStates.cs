/*
 * Defines three sets of names over constants from RENBEVIA.Shared: service-state names valued from
 * CONNECTIVITY_POLICY_RESULTS, tray-state names valued from ConnectivityState, and the host-source
 * choices. Each member takes its number from the shared constant, so a cast between these enums
 * and the shared numbers keeps the value unchanged. Changing a shared constant changes the member
 * here with it.
 */
using RENBEVIA.Shared;

namespace RENBEVIAMonitor
{
    /// <summary>
    /// What the service's CheckConnectivity returns, under the names Reconfigure tells apart.
    /// </summary>
    public enum RENBEVIAServiceState
    {
        FailedNetworkAvailability = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_NETWORK_NOT_DETECTED,
        NoServiceURLs = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_CAPTIVE_PORTAL_NOT_DETECTED,
        FailedAutenthication = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_LOGIN_REQUIRED,
        ConnectorFailOpenOOB = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_SYNC_FAILURE,
        ConnectorFailCloseOOB = CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_SYNC_ONLY,
        InlineProxyOpen = CONNECTIVITY_POLICY_RESULTS.UPSTREAM_NEXTHOP_FOUND,
        ConnectorDisabledByCM = CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_RENBEVIA_DISABLED,
        ConnectorAllowAllByCM = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_RENBEVIA_NOT_ACTIVATED,
        InlineChangesInSettings = CONNECTIVITY_POLICY_RESULTS.SUCCESS_FALLBACK_USED,
        ConnectorFailOpen = CONNECTIVITY_POLICY_RESULTS.TEMPDISABLE_POLICY_SYNC_FAILED,
        InlineProxyConnected = CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY_SYNC_FAILURE,
        ConnectorConnected = CONNECTIVITY_POLICY_RESULTS.FAILCLOSE_POLICY
    }

    /// <summary>
    /// The tray icon's states, which SetIconStatus is given as ConnectivityState numbers.
    /// </summary>
    public enum RENBEVIAStates
    {
        /// <summary>
        /// A ConnectivityState number cast to this enum reads as the member with the equal value; a
        /// number matching no member still casts but names none.
        /// </summary>
        Idle = ConnectivityState.CONNECTING,
        NoNetworkAvailable = ConnectivityState.NO_NETWORK,
        DisabledConnector = ConnectivityState.DISABLED,
        OutOfBand_FailOpen = ConnectivityState.FAILING_OPEN,
        OutOfBand_FailClose = ConnectivityState.FAILING_CLOSED,
        DisabledInline = ConnectivityState.DISABLED_INLINE,
        CM_DisabledConnector = ConnectivityState.DISABLED_CM,
        CM_AllowAllConnector = ConnectivityState.ENABLED_DISABLED_CM,
        CM_DisabledInline = ConnectivityState.DISABLED_INLINE_SYNC_FAILED,
        ConnectedConnector = ConnectivityState.ENABLED_SYNC_FAILED,
        Connected = ConnectivityState.ENABLED
    }

    /// <summary>
    /// Only a holder for the nested enum; it declares nothing else.
    /// </summary>
    public static class RENBEVIASettings
    {
        /// <summary>
        /// Who may pick the service host, as AllowChangeHost holds it; None (0) lets no one.
        /// </summary>
        public enum ServiceHostDefSource
        {
            /// <summary>
            /// A default-initialised ServiceHostDefSource is 0, which is None.
            /// </summary>
            None = 0,
            /// <summary>
            /// Values other than 0 and 1 name no member.
            /// </summary>
            AutoNearest = 1
        }
    }
}
