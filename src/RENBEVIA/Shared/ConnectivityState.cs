namespace RENBEVIA.Shared
{
	/// <summary>
	/// Connectivity status constants
	/// </summary>
	public static class ConnectivityState
	{
		/// <summary>
		/// Connecting...
		/// </summary>
		public const int CONNECTING = 0;
		
		/// <summary>
		/// No Network
		/// </summary>
		public const int NO_NETWORK = 10;
		
		/// <summary>
        /// There is no network with an IP and/or active NIC
		/// </summary>
		public const int NO_NETWORK_AVAILABLE = 11;

        /// <summary>
        /// No network connectivity on port 80
        /// </summary>
        public const int NO_NETWORK_80 = 12;

		/// <summary>
		/// No error, but not enabled
		/// </summary>
		public const int DISABLED = 20;
		
		/// <summary>
		/// Captive Portal
		/// </summary>
		public const int CAPTIVE_PORTAL = 21;
		
		/// <summary>
		/// Failing Open
		/// </summary>
		public const int FAILING_OPEN = 22;
		
		/// <summary>
		/// Failing Closed
		/// </summary>
		public const int FAILING_CLOSED = 23;

        /// <summary>
        /// Disabled because Decrypting Inline
        /// </summary>
        public const int DISABLED_INLINE = 24;

        /// <summary>
        /// Disabled by CM
        /// </summary>
        public const int DISABLED_CM = 25;

        /// <summary>
        /// Enabled but originally Disabled by CM
        /// </summary>
        public const int ENABLED_DISABLED_CM = 26;

        /// <summary>
        /// Changed Settings
        /// </summary>
        public const int CHANGED_SETTINGS = 27;

        /// <summary>
        /// Inline and Cert Required but sync failed
        /// </summary>
        public const int DISABLED_INLINE_SYNC_FAILED = 28;

        /// <summary>
        /// Anytime but could not sync due to cert not installed
        /// </summary>
        public const int ENABLED_SYNC_FAILED = 29;

        /// <summary>
        /// Enabled
        /// </summary>
        public const int ENABLED = 30;
	}   

    /// <summary>
    /// What Command.CheckConnectivity returns, under the numbers of ConnectivityState.
    /// </summary>
    public enum CONNECTIVITY_POLICY_RESULTS
    {
        TEMPDISABLE_POLICY_NETWORK_NOT_DETECTED = ConnectivityState.NO_NETWORK,
        TEMPDISABLE_POLICY_CAPTIVE_PORTAL_NOT_DETECTED = ConnectivityState.NO_NETWORK_80,
        TEMPDISABLE_POLICY_LOGIN_REQUIRED = ConnectivityState.CAPTIVE_PORTAL,
        TEMPDISABLE_POLICY_SYNC_FAILURE = ConnectivityState.FAILING_OPEN,
        FAILCLOSE_POLICY_SYNC_ONLY = ConnectivityState.FAILING_CLOSED,
        UPSTREAM_NEXTHOP_FOUND = ConnectivityState.DISABLED_INLINE,
        FAILCLOSE_POLICY_RENBEVIA_DISABLED = ConnectivityState.DISABLED_CM,
        TEMPDISABLE_POLICY_RENBEVIA_NOT_ACTIVATED = ConnectivityState.ENABLED_DISABLED_CM,
        SUCCESS_FALLBACK_USED = ConnectivityState.CHANGED_SETTINGS,
        TEMPDISABLE_POLICY_SYNC_FAILED = ConnectivityState.DISABLED_INLINE_SYNC_FAILED,
        FAILCLOSE_POLICY_SYNC_FAILURE = ConnectivityState.ENABLED_SYNC_FAILED,
        FAILCLOSE_POLICY = ConnectivityState.ENABLED
    }
}
