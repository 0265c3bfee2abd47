using System;
using RENBEVIA.Shared;

namespace RENBEVIAMonitor
{
    /// <summary>
    /// The spyware scan schedule, kept in the agent's registry key: whether scans are on
    /// (SpywareScan is 1) and when the next one is due (SpywareNextScan).
    /// </summary>
    internal class Spyware
    {
        public bool Enabled { get; private set; }
        public DateTime NextScan { get; private set; }

        /// <summary>
        /// Missing or unreadable values leave scans off.
        /// </summary>
        public void Open()
        {
            ModifyRegistry registry = new ModifyRegistry();
            registry.ShowError = false;
            DateTime nextScan;
            Enabled = DateTime.TryParse(registry.Read("SpywareNextScan"), out nextScan) && registry.Read("SpywareScan") == "1";
            NextScan = nextScan;
        }
    }
}
