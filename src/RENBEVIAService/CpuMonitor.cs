/*
 * Start takes a baseline of summed processor time, then a System.Threading.Timer calls Sample
 * every timer_getUsage_interval ms. Each sample turns the growth in processor time since the
 * previous sample into a percentage of the whole machine. Three counters are kept across samples:
 * time above the threshold, time sampled and the sum of percentages. Start resets them and Sample
 * updates them. The public fields must be set before Start, which takes the timer period and first
 * baseline from them. Stop disposes the timer, and a later Start begins from fresh counters.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace RENBEVIAService
{
    /// <summary>
    /// Samples the CPU load of the redirector's process (or of every process) each
    /// timer_getUsage_interval ms and restarts the redirector's service once the load has stayed at
    /// or above cpu_threshold_restart percent for time_above_threshold ms. Every sampling_time ms
    /// it logs the average load; with detailedUpdate it logs every sample.
    /// </summary>
    internal class CpuMonitor
    {
        public int time_above_threshold;
        public int cpu_threshold_restart;
        public int timer_getUsage_interval;
        public int sampling_time;
        public bool detailedUpdate;
        public bool trackOnlyObsavioRENBEVIA;

        private Timer usageTimer = null;
        private TimeSpan lastCpuTime;
        private int timeAbove;
        private int timeSampled;
        private double usageSum;

        /// <summary>
        /// False when the redirector's process is not running, so there is nothing to track.
        /// </summary>
        public bool Start()
        {
            // A second Start while running keeps the existing timer and counters and returns true.
            if (usageTimer != null)
                return true;
            // When only that process is tracked and none is running, no timer is created.
            if (trackOnlyObsavioRENBEVIA && Process.GetProcessesByName("ObsavioRENBEVIA").Length == 0)
                return false;

            // The baseline makes the first sample measure only its own interval, not each
            // process's whole lifetime.
            lastCpuTime = GetCpuTime();
            timeAbove = 0;
            timeSampled = 0;
            usageSum = 0;
            usageTimer = new Timer(Sample, null, timer_getUsage_interval, timer_getUsage_interval);
            return true;
        }

        public void Stop()
        {
            if (usageTimer != null)
            {
                usageTimer.Dispose();
                usageTimer = null;
            }
        }

        private TimeSpan GetCpuTime()
        {
            TimeSpan total = TimeSpan.Zero;
            // A process that ends or refuses access while being read is skipped by the empty catch
            // and adds nothing.
            foreach (Process p in trackOnlyObsavioRENBEVIA ? Process.GetProcessesByName("ObsavioRENBEVIA") : Process.GetProcesses())
            {
                try
                {
                    total += p.TotalProcessorTime;
                }
                catch (Exception)
                {
                }
            }
            return total;
        }

        private void Sample(object state)
        {
            Command command = new Command();
            TimeSpan cpuTime = GetCpuTime();
            // Example: 400 ms more processor time over a 1000 ms interval on 4 processors gives
            // 400 * 100 / 1000 / 4 = 10%.
            double usage = (cpuTime - lastCpuTime).TotalMilliseconds * 100 / timer_getUsage_interval / Environment.ProcessorCount;
            lastCpuTime = cpuTime;

            if (detailedUpdate)
                command.WriteToLog(string.Format("CPU: {0:0}%", usage), "RENBEVIAService.exe");

            usageSum += usage;
            timeSampled += timer_getUsage_interval;
            if (timeSampled >= sampling_time)
            {
                // usageSum * interval / timeSampled is the mean of the samples: 10, 20 and 30 at
                // 1000 ms with sampling_time 3000 give 60 * 1000 / 3000 = 20%.
                command.WriteToLog(string.Format("CPU average: {0:0}%", usageSum * timer_getUsage_interval / timeSampled), "RENBEVIAService.exe");
                usageSum = 0;
                timeSampled = 0;
            }

            // Any sample below the threshold resets the run, so only consecutive high samples
            // count. With a 1000 ms interval and time_above_threshold 5000, five samples in a row
            // must be at or above it.
            timeAbove = (usage >= cpu_threshold_restart) ? timeAbove + timer_getUsage_interval : 0;
            if (timeAbove >= time_above_threshold)
            {
                // The seconds use integer division, so 4500 ms is logged as 4s.
                command.WriteToLog(string.Format("CPU above {0}% for {1}s, restarting", cpu_threshold_restart, time_above_threshold / 1000), "RENBEVIAService.exe");
                // Reset before restarting, so the next restart needs another full run above the
                // threshold even when this one fails.
                timeAbove = 0;
                try
                {
                    command.RestartService();
                }
                catch (Exception e)
                {
                    command.WriteToLog("Restart failed: " + e.Message, "RENBEVIAService.exe");
                }
            }
        }
    }
}
