/*
 * Holds side-effect-free decision functions for the overlay window. Each takes the current
 * session, modes and ticketing config and returns which buttons to show or which command the
 * caller should run. Display state comes from ResolveDisplayState, which
 * ResolveTicketingModeTransition reuses. Tick, window-closing and startup decisions are separate
 * functions, so timer and close handlers share one set of rules.
 */
using System;
using static QuaroMex.Lib.State;
using AE_TicketingApi = PelneTia.Lib.Common;

namespace PelneTia.Lib.Overlay
{
    public class OverlayStatePolicy
    {
        /// <summary>
        /// 900000 ms is fifteen minutes.
        /// </summary>
        public const int DefaultTechnicianModeTimeoutIntervalMilliseconds = 900000;

        /// <summary>
        /// Non-positive values, including the 0 that State.GetTechnicianModeTimeoutInterval returns
        /// when nothing is stored, fall back to the default. Example: -5 gives 900000, and 60000
        /// stays 60000.
        /// </summary>
        public static int ResolveTechnicianModeTimeoutIntervalMilliseconds(int stateTechnicianModeTimeoutIntervalMilliseconds)
        {
            if (stateTechnicianModeTimeoutIntervalMilliseconds <= 0)
            {
                return DefaultTechnicianModeTimeoutIntervalMilliseconds;
            }
            return stateTechnicianModeTimeoutIntervalMilliseconds;
        }

        public static OverlayDisplayState ResolveDisplayState(
            QuaroMex.Entities.TechnicianModeSession currentSession,
            bool technicianModeEnabled,
            ELEVATION_MODE elevationMode,
            bool shouldAuthenticate,
            AE_TicketingApi.TicketingConfig ticketingConfig)
        {
            var hasAuthenticatedSession = currentSession != null &&
                string.Equals(currentSession.State, "authenticated", StringComparison.OrdinalIgnoreCase);

            // An entry counts as open when TimeStart has text and TimeEnd is null, empty or
            // whitespace.
            var hasOpenTimeEntry = currentSession?.TicketingInfo != null &&
                !string.IsNullOrWhiteSpace(currentSession.TicketingInfo.TimeStart) &&
                string.IsNullOrWhiteSpace(currentSession.TicketingInfo.TimeEnd);

            // Approval is still pending when technician mode is on, approval is required, and the
            // elevation mode has not yet switched to TechnicianBypass.
            var hasTimeout = technicianModeEnabled &&
                shouldAuthenticate &&
                elevationMode != ELEVATION_MODE.TechnicianBypass;

            var state = new OverlayDisplayState();
            // Authenticate is hidden if any of the three conditions holds. Example: with
            // technician mode on, approval required, elevation not TechnicianBypass and no
            // session, hasTimeout is true, so Authenticate is hidden while Extend is shown.
            state.ShowAuthenticateButton = !(hasAuthenticatedSession || hasOpenTimeEntry || hasTimeout);
            state.ShowExtendButton = technicianModeEnabled && !hasOpenTimeEntry;
            state.ShowTicketingButton = false;
            state.ShowAddNoteButton = false;
            state.ShowDisabledReason = false;
            state.DisabledReason = string.Empty;
            state.ShouldSetupTicketingMode = false;

            // With technician mode off, every ticketing field stays off whatever the config says.
            if (!technicianModeEnabled)
            {
                return state;
            }

            // A null config counts as disabled, so no ticketing button and no reason are shown.
            var config = ticketingConfig ?? new AE_TicketingApi.TicketingConfig { Enabled = false };
            if (config.Enabled)
            {
                state.ShowTicketingButton = true;
                // Setup is requested only when the session carries ticketing info; an enabled
                // config returns before the disabled-reason check.
                state.ShouldSetupTicketingMode = currentSession?.TicketingInfo != null;
                return state;
            }

            // The reason is shown only for a disabled config with non-blank reason text.
            if (!string.IsNullOrWhiteSpace(config.DisabledReason))
            {
                state.ShowDisabledReason = true;
                state.DisabledReason = config.DisabledReason;
            }

            return state;
        }

        /// <summary>
        /// Close takes precedence: once technician mode is known to be off and the elevation mode
        /// is not TechnicianBypass, nothing else is checked.
        /// </summary>
        public static OverlayTickCommand ResolveStateTickCommand(
            ELEVATION_MODE previousElevationMode,
            ELEVATION_MODE currentElevationMode,
            bool technicianModeEnabled,
            bool technicianModeKnown,
            bool displayFromKnownState)
        {
            // When technician mode is not yet known, this branch never closes the overlay.
            if (technicianModeKnown && !technicianModeEnabled && currentElevationMode != ELEVATION_MODE.TechnicianBypass)
            {
                return OverlayTickCommand.CloseOverlay;
            }

            // Rebuild the display when the elevation mode changed, or when the mode is now known
            // but the display was built without it; otherwise only the presentation refreshes.
            if (previousElevationMode != currentElevationMode ||
                (technicianModeKnown && !displayFromKnownState))
            {
                return OverlayTickCommand.RefreshDisplayState;
            }

            return OverlayTickCommand.RefreshPresentation;
        }

        public static OverlayTickCommand ResolveTicketingTickCommand(bool isInTicketingMode)
        {
            // The ticketing timer does nothing outside ticketing mode.
            return isInTicketingMode ? OverlayTickCommand.RefreshPresentation : OverlayTickCommand.None;
        }

        public static OverlayWindowClosingDecision ResolveWindowClosingDecision(
            bool isClosingFromStateChange,
            OverlayCloseAction closeAction,
            bool isInTicketingMode)
        {
            // Closing because of a state change, or through Authenticate or Extend, only stops
            // timers and leaves technician mode as it is.
            if (isClosingFromStateChange)
            {
                return OverlayWindowClosingDecision.StopTimersOnly;
            }

            if (closeAction == OverlayCloseAction.Authenticate || closeAction == OverlayCloseAction.Extend)
            {
                return OverlayWindowClosingDecision.StopTimersOnly;
            }

            // A close chosen by the user asks for confirmation to stop time while in ticketing
            // mode; otherwise it stops timers and turns technician mode off.
            return isInTicketingMode
                ? OverlayWindowClosingDecision.ConfirmStopTime
                : OverlayWindowClosingDecision.StopTimersAndTurnOff;
        }

        public static OverlayTicketingModeState ResolveTicketingModeTransition(
            QuaroMex.Entities.TechnicianModeSession currentSession,
            bool technicianModeEnabled,
            ELEVATION_MODE elevationMode,
            bool shouldAuthenticate,
            AE_TicketingApi.TicketingConfig ticketingConfig)
        {
            // The ticketing flags are fixed; only the display state depends on the inputs, through
            // ResolveDisplayState.
            var result = new OverlayTicketingModeState();
            result.ShouldEnterTicketingMode = true;
            result.ShowTicketingButton = false;
            result.ShowAddNoteButton = true;
            result.ShouldStartTicketingTimer = true;
            result.ShouldRefreshPresentation = true;
            result.ShouldApplyDisplayState = true;
            result.DisplayState = new OverlayDisplayState();
            result.DisplayState = ResolveDisplayState(
                currentSession,
                technicianModeEnabled,
                elevationMode,
                shouldAuthenticate,
                ticketingConfig);
            return result;
        }

        /// <summary>
        /// Every startup step is on; only collapsing depends on the input, and it applies when the
        /// window is unpinned.
        /// </summary>
        public static OverlayStartupCommand ResolveStartupCommand(bool isPinned)
        {
            var command = new OverlayStartupCommand();
            command.ShouldRefreshDisplayState = true;
            command.ShouldStartTimeoutLoop = true;
            command.ShouldRefreshPresentation = true;
            command.ShouldUpdatePinButton = true;
            command.ShouldApplyCollapsedForUnpinned = !isPinned;
            command.ShouldStartStateTimer = true;
            return command;
        }
    }
}
