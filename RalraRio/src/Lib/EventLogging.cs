/*
 * Hands process-creation, process-blocked and matched-rule payloads to caller-supplied logging
 * delegates; the first two set the technician-mode flag on the payload's Data before logging,
 * which changes the caller's own object.
 */
using QuaroMex.Entities;
using System;

namespace RalraRio.Lib
{
    class EventLogging
    {
        public static void ProcessCreation(bool isTechnicianModeEnabled, ProcessCreationPayload payload, Action<ProcessCreationPayload> LogEvent)
        {
			payload.Data.IsTechnicianModeEnabled = isTechnicianModeEnabled;
            LogEvent(payload);
        }

        public static void ProcessBlocked(bool isTechnicianModeEnabled, AutoBlockerProcessBlockedPayload payload, Action<AutoBlockerProcessBlockedPayload> LogEvent)
        {
			payload.Data.IsTechnicianModeEnabled = isTechnicianModeEnabled;
            LogEvent(payload);
        }

        /// <summary>
        /// Forwards the payload unchanged, with no technician-mode flag set.
        /// </summary>
        public static void MatchedRule(AutoBlockerMatchedRulePayload payload, Action<AutoBlockerMatchedRulePayload> LogEvent)
        {
            LogEvent(payload);
        }
    }
}
