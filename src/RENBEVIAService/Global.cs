using System;
using System.Diagnostics;
using System.Threading;

namespace RENBEVIAService
{
    /// <summary>
    /// The service's single instances and its event log.
    /// </summary>
    internal static class Global
    {
        public static HeatMap HeatMapWorker = null;
        public static Thread HeatMapThread = null;
        public static CpuMonitor CpuMonitor_sInstance = null;

        /// <summary>
        /// Writes an error entry under the agent's event source; a failure is dropped.
        /// </summary>
        public static void WriteEventLog(string message)
        {
            try
            {
                EventLog.WriteEntry("Web Security Agent", "RENBEVIAService" + message, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }
    }
}
