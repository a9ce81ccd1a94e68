/*
 * Routes agent events to Windows event logging. Each public delegate pairs its payload with the
 * matching WindowsEvent method. FunctionsToExecute turns that method into a list of loggers, and
 * QuaroMex.Lib.Logging.CallLoggers receives the list and the payload. Payload shapes differ by
 * event: single strings are wrapped in one-element string arrays, pairs are wrapped in object
 * arrays, and other values are passed as they are.
 */
using System;
using System.Collections.Generic;

using QuaroMex.Adapters.Logging;

namespace TalroNia
{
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
        /// Gives the loggers of one event, decided at the moment of the call: its Windows event
        /// while Windows event logging is enabled, otherwise none.
        /// </summary>
        private Func<Action<object>, List<Action<object>>> FunctionsToExecute;

        /// <summary>
        /// Its methods are converted to Action&lt;object&gt; when passed to FunctionsToExecute, so
        /// each event selects one WindowsEvent method as its logger.
        /// </summary>
        private IPort WindowsEvent;

        /// <summary>
        /// Bound once to QuaroMex.Lib.Logging.CallLoggers. Every event, public or private, goes
        /// through this field.
        /// </summary>
        private Action<List<Action<object>>, object> CallLoggers;

        public EventLogging()
        {
            WindowsEvent = new WindowsEvent();
            // The setting is read on every event. Switching Windows event logging off means the
            // next event gives CallLoggers an empty list, with no rebuild of this object.
            FunctionsToExecute = windowsEvent => Core.GetCore().State.GetWindowsEventLoggingEnabled()
                ? new List<Action<object>> { windowsEvent }
                : new List<Action<object>>();
            CallLoggers = QuaroMex.Lib.Logging.CallLoggers;
            // The mode string is wrapped as a one-element string array, so the payload for "x" is
            // ["x"].
            ElevationModeChanged = elevationMode => IsEnabled_ElevationModeChanged(new string[] { elevationMode });
            AutoBlockerModeChanged = autoBlockerMode => IsEnabled_AutoBlockerModeChanged(new string[] { autoBlockerMode });
            UACSettingsChanged = obj => UACSettingsChanged_IsEnabled(obj);
            // The flag and time are boxed into an object array in that order, so (true, "t")
            // becomes [true, "t"].
            TechnicianModeChanged = (value, unixTime) => IsEnabled_TechnicianModeChanged(new object[] { value, unixTime });
            // The bool is boxed when passed on as the object payload, with no array wrapping.
            RemoveAdminPrivilegesSettingChanged = value => RemoveAdminPrivilegesSettingChanged_IsEnabled(value);
            UACLoadingOverlaySettingChanged = value => UACLoadingOverlaySettingChanged_IsEnabled(value);
            AreLocalTempRequestsDeniedSettingChanged = value => AreLocalTempRequestsDeniedSettingChanged_IsEnabled(value);
            AgentRegistrationError = payload => AgentRegistrationError_IsEnabled(payload);
            AgentLoginError = payload => AgentLoginError_IsEnabled(payload);
            // These four events call CallLoggers directly. BlockerModeChanged builds the same
            // two-item object array as TechnicianModeChanged.
            TechnicianModeAuthenticated = obj => CallLoggers(FunctionsToExecute(WindowsEvent.TechnicianModeAuthenticated), obj);
            TemporaryUserDeleted = obj => CallLoggers(FunctionsToExecute(WindowsEvent.TemporaryUserDeleted), obj);
            TemporaryUserDeletedError = obj => CallLoggers(FunctionsToExecute(WindowsEvent.TemporaryUserDeletedError), obj);
            BlockerModeChanged = (blockerMode, unixTime) => CallLoggers(FunctionsToExecute(WindowsEvent.BlockerModeChanged), new object[] { blockerMode, unixTime });
        }

        private void IsEnabled_ElevationModeChanged(string[] payload)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.ElevationModeChanged), payload);
        }

        private void IsEnabled_AutoBlockerModeChanged(string[] payload)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.BlockerModeChanged), payload);
        }

        private void UACSettingsChanged_IsEnabled(object obj)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.UACSettingsChanged), obj);
        }

        private void IsEnabled_TechnicianModeChanged(object[] value)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.TechnicianModeChanged), value);
        }

        private void RemoveAdminPrivilegesSettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.RemoveAdminPrivilegesSettingChanged), value);
        }

        private void UACLoadingOverlaySettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.UACLoadingOverlaySettingChanged), value);
        }

        private void AreLocalTempRequestsDeniedSettingChanged_IsEnabled(bool value)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.AreLocalTempRequestsDeniedSettingChanged), value);
        }

        private void AgentRegistrationError_IsEnabled(string payload)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.AgentRegistrationError), payload);
        }

        private void AgentLoginError_IsEnabled(string payload)
        {
            CallLoggers(FunctionsToExecute(WindowsEvent.AgentLoginError), payload);
        }
    }
}
