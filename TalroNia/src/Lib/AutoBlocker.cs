/*
 * Signals another process by creating or emptying a trigger file, and advances an uptime counter
 * by whole intervals taken from a stopwatch reading. The stopwatch is reset after each advance and
 * restarted only if it was running.
 */
using System;
using System.IO;
using QuaroMex.Entities;

namespace TalroNia.Lib
{
    public class AutoBlocker
    {
        public static void NotifyAutoBlockerProcessOfUpdates(string autoBlockerUpdateTriggerFilePath)
        {
            using (new StreamWriter(autoBlockerUpdateTriggerFilePath, false)) { }
        }

        public static void DoAutoBlockerUptimeMonitorWork(int elapsedTimeForTriggerUpdateUptime, long elapsedTime, bool timerIsRunning, Func<int> getUptime, Action<int> setUptime, Action resetStopwatch, Action startStopwatch)
        {
            if (elapsedTime >= elapsedTimeForTriggerUpdateUptime)
            {
                getUptime();
                var current = getUptime();
                // Only whole intervals count. For example, an interval of 60000 and an elapsed
                // time of 150000 add 2, and the leftover 30000 is lost at the reset.
                setUptime(current + (int)(elapsedTime / elapsedTimeForTriggerUpdateUptime));

                resetStopwatch();

                if (timerIsRunning)
                {
                    startStopwatch();
                }
            }
        }
    }
}
