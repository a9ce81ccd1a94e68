using System;
using System.Collections.Generic;

using QuaroMex.Adapters.Logging;

namespace TalroNia
{
    /// <summary>
    /// Event fan-out; each event passes its payload to CallLoggers together with the list of logger
    /// functions.
    /// </summary>
    public class EventLogging
    {
        public Action<string> ElevationModeChanged;

        public Action<string> AutoBlockerModeChanged;

        public Action<object> UACSettingsChanged;

        public Action<bool, string> TechnicianModeChanged;

        public Action<bool> RemoveAdminPrivilegesSettingChanged;

        public Action<bool> UACLoadingOverlaySettingChanged;

        public Action<bool> AreLocalTempRequestsDeniedSettingChanged;

        public Action<string> AgentRegistrationError;

        public Action<string> AgentLoginError;

        public Action<object> TechnicianModeAuthenticated;

        public Action<object> TemporaryUserDeleted;

        public Action<object> TemporaryUserDeletedError;

        public Action<string, string> BlockerModeChanged;

        /// <summary>
        /// The list is passed to CallLoggers on every event, so the loggers that run are the ones
        /// in it at the moment of the call.
        /// </summary>
        private List<Action<object>> FunctionsToExecute;

        private Action<List<Action<object>>, object> CallLoggers;

        public EventLogging()
        {
            var WindowsEvent = new WindowsEvent();
            // CallLoggers is stored as a delegate so the dispatch can be replaced without touching
            // each event.
            CallLoggers = QuaroMex.Lib.Logging.CallLoggers;
            // A single-value event is wrapped in a one-element array, so loggers receive a
            // string[] here and not a bare string.
            ElevationModeChanged = elevationMode => IsEnabled_ElevationModeChanged(new string[] { elevationMode });
            AutoBlockerModeChanged = autoBlockerMode => IsEnabled_AutoBlockerModeChanged(new string[] { autoBlockerMode });
            UACSettingsChanged = obj => UACSettingsChanged_IsEnabled(obj);
            // The mode flag and the time travel together as one object[] of two items, in the
            // order value, unixTime.
            TechnicianModeChanged = (value, unixTime) => IsEnabled_TechnicianModeChanged(new object[] { value, unixTime });
            RemoveAdminPrivilegesSettingChanged = value => RemoveAdminPrivilegesSettingChanged_IsEnabled(value);
            UACLoadingOverlaySettingChanged = value => UACLoadingOverlaySettingChanged_IsEnabled(value);
            AreLocalTempRequestsDeniedSettingChanged = value => AreLocalTempRequestsDeniedSettingChanged_IsEnabled(value);
            // The error events pass the string as it is, unlike the mode events above, which wrap
            // it in an array.
            AgentRegistrationError = payload => AgentRegistrationError_IsEnabled(payload);
            AgentLoginError = payload => AgentLoginError_IsEnabled(payload);
            // These events have no wrapper method and go straight to CallLoggers with the object
            // they receive.
            TechnicianModeAuthenticated = obj => CallLoggers(FunctionsToExecute, obj);
            TemporaryUserDeleted = obj => CallLoggers(FunctionsToExecute, obj);
            TemporaryUserDeletedError = obj => CallLoggers(FunctionsToExecute, obj);
            // Packed as [blockerMode, unixTime]; loggers read the values by position.
            BlockerModeChanged = (blockerMode, unixTime) => CallLoggers(FunctionsToExecute, new object[] { blockerMode, unixTime });
        }

        private void IsEnabled_ElevationModeChanged(string[] payload)
        {
            CallLoggers(FunctionsToExecute, payload);
        }

        private void IsEnabled_AutoBlockerModeChanged(string[] payload)
        {
            CallLoggers(FunctionsToExecute, payload);
        }

        private void UACSettingsChanged_IsEnabled(object obj)
        {
            CallLoggers(FunctionsToExecute, obj);
        }

        private void IsEnabled_TechnicianModeChanged(object[] value)
        {
            CallLoggers(FunctionsToExecute, value);
        }

        private void RemoveAdminPrivilegesSettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute, value);
        }

        private void UACLoadingOverlaySettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute, value);
        }

        private void AreLocalTempRequestsDeniedSettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute, value);
        }

        private void AgentRegistrationError_IsEnabled(string payload)
        {
            CallLoggers(FunctionsToExecute, payload);
        }

        private void AgentLoginError_IsEnabled(string payload)
        {
            CallLoggers(FunctionsToExecute, payload);
        }
    }
}
