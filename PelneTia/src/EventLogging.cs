using QuaroMex.Adapters.Logging;
using QuaroMex.Entities;
using static QuaroMex.Lib.Logging;
using System;
using System.Collections.Generic;

namespace PelneTia
{
    /// <summary>
    /// Holds the Windows event logging setting and port, along with the CallLoggers dispatcher from
    /// QuaroMex.Lib.Logging.
    /// </summary>
    public class EventLogging
    {
        private readonly Func<bool> getWindowsEventLoggingEnabled;
        private readonly Action<List<Action<object>>, object> callLoggers;
        private readonly IPort windowsEvent;
        /// <summary>
        /// Never assigned in the constructor, so it stays null until something else sets it.
        /// </summary>
        private List<Action<object>> functionsToExecute;

        public EventLogging(
            Func<bool> getWindowsEventLoggingEnabled,
            IPort windowsEvent )
        {
            this.getWindowsEventLoggingEnabled = getWindowsEventLoggingEnabled;
            this.callLoggers = CallLoggers;
            this.windowsEvent = windowsEvent;
        }

        /// <summary>
        /// Writes the authenticated session to the Windows event log when that logging is enabled.
        /// </summary>
        public void TechnicianModeAuthenticated( TechnicianModeSession session )
        {
            functionsToExecute = new List<Action<object>>();
            if( getWindowsEventLoggingEnabled() )
            {
                functionsToExecute.Add( windowsEvent.TechnicianModeAuthenticated );
            }
            callLoggers( functionsToExecute, session );
        }
    }
}
