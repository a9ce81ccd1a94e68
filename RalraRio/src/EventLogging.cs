/*
 * Routes process creation, matched rule and blocked process payloads to a shared list of logger
 * functions through the library's CallLoggers. The one listed logger writes a Windows event per
 * payload type, checking State's enable flag on every call.
 */
using QuaroMex.Entities;
using QuaroMex.Adapters.Logging;
using System;
using System.Collections.Generic;
using QuaroMex.Lib;

namespace RalraRio
{
    public class EventLogging
    {
        IPort WindowsEvent = new WindowsEvent();

        public Action<ProcessCreationPayload> ProcessCreation;
        public Action<AutoBlockerMatchedRulePayload> MatchedRule;
        /// <summary>
        /// Each Action&lt;object&gt; added here receives all three payload kinds.
        /// </summary>
        List<Action<object>> FunctionsToExecute;
        Action<List<Action<object>>, object> CallLoggers = Logging.CallLoggers;
        public Action<AutoBlockerProcessBlockedPayload> ProcessBlocked;

        public EventLogging()
        {
            // Each payload goes to the Windows event of its type, while that logging is enabled.
            FunctionsToExecute = new List<Action<object>>()
            {
                payload =>
                {
                    if (!Core.GetCore().State.GetWindowsEventLoggingEnabled()) return;
                    // Payloads of any other type match no case and write nothing.
                    switch (payload)
                    {
                        case ProcessCreationPayload processCreation: WindowsEvent.ProcessCreation(processCreation); break;
                        case AutoBlockerMatchedRulePayload matchedRule: WindowsEvent.MatchedRule(matchedRule); break;
                        case AutoBlockerProcessBlockedPayload processBlocked: WindowsEvent.ProcessBlocked(processBlocked); break;
                    }
                }
            };
            // All three delegates share one body; the typed parameter limits callers to the
            // matching payload.
            ProcessCreation = obj => CallLoggers(FunctionsToExecute, obj);
            ProcessBlocked = obj => CallLoggers(FunctionsToExecute, obj);
            MatchedRule = obj => CallLoggers(FunctionsToExecute, obj);
        }
    }
}
