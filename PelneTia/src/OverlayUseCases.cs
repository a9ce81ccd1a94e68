using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using PelneTia.Lib.Common;
using PelneTia.Lib.Overlay;

namespace PelneTia
{
    /// <summary>
    /// Application-level facade the overlay window calls into: it forwards decisions to the overlay
    /// policy classes and runs side effects through UI callbacks that the window registers in
    /// ConfigureUi.
    /// </summary>
    public class OverlayUseCases
    {
        private readonly CoreRuntime runtime;
        /// <summary>
        /// These delegates are never null after construction: each one starts as a no-op, and
        /// ConfigureUi puts a no-op back in place of any null it receives, so call sites invoke
        /// them without checks.
        /// </summary>
        private Action<OverlayPresentationState> applyOverlayPresentationState;
        private Func<TicketingConfig, Action<TechnicianModeSession>, bool> showOverlayTicketingDialog;
        private Action showOverlayAddNoteDialog;
        private Func<bool> showOverlayStopTimeConfirmationDialog;
        private Action stopOverlayRuntime;
        private Action closeOverlayWindow;
        private Action<OverlayCloseAction> setOverlayCloseAction;
        private Action showTurnOffFailed;
        /// <summary>
        /// Holds the last technician mode status that was actually read, so a failed status read
        /// does not make the overlay show technician mode as off.
        /// </summary>
        private bool lastKnownTechnicianModeEnabled;

        internal OverlayUseCases( CoreRuntime runtime )
        {
            this.runtime = runtime;
            this.applyOverlayPresentationState = ( state ) => { };
            // Until the UI is configured, the ticketing dialog reports false and the stop-time
            // confirmation reports not confirmed, so flows that depend on them do not go ahead.
            this.showOverlayTicketingDialog = ( config, onTicketingSessionUpdated ) => false;
            this.showOverlayAddNoteDialog = () => { };
            this.showOverlayStopTimeConfirmationDialog = () => false;
            this.stopOverlayRuntime = () => { };
            this.closeOverlayWindow = () => { };
            this.setOverlayCloseAction = ( closeAction ) => { };
            this.showTurnOffFailed = () => { };
        }

        /// <summary>
        /// Swaps in the window's callbacks. Any argument left null becomes a no-op, or a
        /// false-returning stub for the dialogs that return a bool.
        /// </summary>
        private void ConfigureUi(
            Action<OverlayPresentationState> applyOverlayPresentationState,
            Func<TicketingConfig, Action<TechnicianModeSession>, bool> showOverlayTicketingDialog,
            Action showOverlayAddNoteDialog,
            Func<bool> showOverlayStopTimeConfirmationDialog,
            Action stopOverlayRuntime,
            Action closeOverlayWindow,
            Action<OverlayCloseAction> setOverlayCloseAction,
            Action showTurnOffFailed )
        {
            this.applyOverlayPresentationState = applyOverlayPresentationState ?? ( ( state ) => { } );
            this.showOverlayTicketingDialog = showOverlayTicketingDialog ?? ( ( config, onTicketingSessionUpdated ) => false );
            this.showOverlayAddNoteDialog = showOverlayAddNoteDialog ?? ( () => { } );
            this.showOverlayStopTimeConfirmationDialog = showOverlayStopTimeConfirmationDialog ?? ( () => false );
            this.stopOverlayRuntime = stopOverlayRuntime ?? ( () => { } );
            this.closeOverlayWindow = closeOverlayWindow ?? ( () => { } );
            this.setOverlayCloseAction = setOverlayCloseAction ?? ( ( closeAction ) => { } );
            this.showTurnOffFailed = showTurnOffFailed ?? ( () => { } );
        }

        /// <summary>
        /// A null bindings object is allowed: every callback then falls back to its no-op default.
        /// </summary>
        public void ConfigureUi( OverlayUiBindings bindings )
        {
            ConfigureUi(
                bindings?.ApplyOverlayPresentationState,
                bindings?.ShowOverlayTicketingDialog,
                bindings?.ShowOverlayAddNoteDialog,
                bindings?.ShowOverlayStopTimeConfirmationDialog,
                bindings?.StopOverlayRuntime,
                bindings?.CloseOverlayWindow,
                bindings?.SetOverlayCloseAction,
                bindings?.ShowTurnOffFailed );
        }

        /// <summary>
        /// Restores the previous elevation mode, disables technician mode and asks the agent for a
        /// state refresh, all through the helper. A failure shows the turn-off-failed callback and
        /// is also returned to the caller.
        /// </summary>
        public bool TurnOffTechnicianMode()
        {
            var success = TechnicianModeActions.TurnOffTechnicianMode(
                runtime.State.GetElevationMode,
                runtime.State.GetPreviousElevationMode,
                runtime.State.SetElevationMode,
                runtime.State.DisableTechnicianMode,
                runtime.AgentCommandIssuer.RequestSendStateRefresh );

            if( success == false )
            {
                showTurnOffFailed();
            }

            return success;
        }

        /// <summary>
        /// When the status read fails, TechnicianModeKnown is false and TechnicianModeEnabled keeps
        /// the previous known value; before any successful read that value is false.
        /// </summary>
        public OverlayStateSnapshot GetOverlayStateSnapshot()
        {
            bool? technicianModeStatus = runtime.State.TryGetTechnicianMode();
            if( technicianModeStatus.HasValue )
            {
                lastKnownTechnicianModeEnabled = technicianModeStatus.Value;
            }

            return new OverlayStateSnapshot
            {
                ElevationMode = runtime.State.GetElevationMode(),
                TechnicianModeEnabled = lastKnownTechnicianModeEnabled,
                TechnicianModeKnown = technicianModeStatus.HasValue,
                TechnicianModeTimeoutInterval = runtime.State.GetTechnicianModeTimeoutInterval()
            };
        }

        private Task<TicketingConfig> GetOverlayTicketingConfigAsync()
        {
            return runtime.TechnicianModeSessions.GetTicketingConfig();
        }

        /// <summary>
        /// Any exception while fetching the config gives a disabled config instead, so a ticketing
        /// backend that cannot be reached turns ticketing off rather than failing the overlay.
        /// </summary>
        public async Task<TicketingConfig> GetOverlayTicketingConfigOrDisabledAsync()
        {
            try
            {
                return await GetOverlayTicketingConfigAsync();
            }
            catch
            {
                return new TicketingConfig
                {
                    Enabled = false
                };
            }
        }

        public void BindOverlaySessionId( string sessionId )
        {
            // A null, empty or whitespace id is ignored and the previously bound session id is
            // kept.
            if( string.IsNullOrWhiteSpace( sessionId ) == false )
            {
                runtime.TechnicianModeSessions.SetSessionId( sessionId );
            }
        }

        public bool ShouldOverlayAuthenticate()
        {
            return runtime.Authentication.ShouldAuthenticate();
        }

        public OverlayDisplayState ResolveOverlayDisplayState(
            TechnicianModeSession currentSession,
            bool technicianModeEnabled,
            ELEVATION_MODE elevationMode,
            bool shouldAuthenticate,
            TicketingConfig ticketingConfig )
        {
            return OverlayStatePolicy.ResolveDisplayState(
                currentSession,
                technicianModeEnabled,
                elevationMode,
                shouldAuthenticate,
                ticketingConfig );
        }

        public OverlayTickCommand ResolveOverlayStateTickCommand(
            ELEVATION_MODE currentElevationMode,
            OverlayStateSnapshot snapshot,
            bool displayFromKnownState )
        {
            return OverlayStatePolicy.ResolveStateTickCommand(
                currentElevationMode,
                snapshot.ElevationMode,
                snapshot.TechnicianModeEnabled,
                snapshot.TechnicianModeKnown,
                displayFromKnownState );
        }

        public OverlayTickCommand ResolveOverlayTicketingTickCommand( bool isInTicketingMode )
        {
            return OverlayStatePolicy.ResolveTicketingTickCommand( isInTicketingMode );
        }

        public OverlayStartupCommand ResolveOverlayStartupCommand( bool isPinned )
        {
            return OverlayStatePolicy.ResolveStartupCommand( isPinned );
        }

        /// <summary>
        /// The raw interval from State is normalised by the policy; the returned value is in
        /// milliseconds.
        /// </summary>
        public int GetResolvedOverlayTechnicianModeTimeoutIntervalMilliseconds()
        {
            return OverlayStatePolicy.ResolveTechnicianModeTimeoutIntervalMilliseconds(
                runtime.State.GetTechnicianModeTimeoutInterval() );
        }

        public bool ShouldTurnOffTechnicianModeAfterBackgroundTick(
            bool isInTicketingMode,
            int elapsedMilliseconds,
            int intervalMilliseconds )
        {
            return OverlayTimeoutPolicy.ShouldTurnOffTechnicianModeAfterBackgroundTick(
                isInTicketingMode,
                elapsedMilliseconds,
                intervalMilliseconds );
        }

        public OverlayTicketingModeState ResolveOverlayTicketingModeTransition(
            TechnicianModeSession currentSession,
            bool technicianModeEnabled,
            ELEVATION_MODE elevationMode,
            bool shouldAuthenticate,
            TicketingConfig ticketingConfig )
        {
            return OverlayStatePolicy.ResolveTicketingModeTransition(
                currentSession,
                technicianModeEnabled,
                elevationMode,
                shouldAuthenticate,
                ticketingConfig );
        }

        /// <summary>
        /// A null input is replaced with an empty input, and a null result with an empty state, so
        /// the presentation callback always receives an object.
        /// </summary>
        public void RefreshOverlayPresentation( OverlayPresentationInput input )
        {
            var presentation = OverlayPresentationPolicy.Resolve(
                input ?? new OverlayPresentationInput(),
                OverlayPolicy.ResolvePrimaryModeText );

            applyOverlayPresentationState( presentation ?? new OverlayPresentationState() );
        }

        public OverlayDockLayoutState ResolveOverlayDockLayoutState(
            DockSide side,
            double areaLeft,
            double areaRight,
            double windowWidth,
            double peekWidth,
            double edgeMargin )
        {
            return OverlayDockingPolicy.ResolveDockLayoutState(
                side,
                areaLeft,
                areaRight,
                windowWidth,
                peekWidth,
                edgeMargin );
        }

        public bool ShouldStartOverlayLeaveTimer( bool isPinned, int suppressHideDepth )
        {
            return OverlayDockingPolicy.ShouldStartLeaveTimer( isPinned, suppressHideDepth );
        }

        public bool ShouldCollapseOverlayOnLeaveTimer( bool isPinned, int suppressHideDepth, bool isCollapsed )
        {
            return OverlayDockingPolicy.ShouldCollapseOnLeaveTimer( isPinned, suppressHideDepth, isCollapsed );
        }

        public bool ShouldExpandOverlayOnMouseEnter( bool isPinned, bool suppressExpandUntilLeave, bool isCollapsed )
        {
            return OverlayDockingPolicy.ShouldExpandOnMouseEnter( isPinned, suppressExpandUntilLeave, isCollapsed );
        }

        public bool ShouldQueueOverlayLeaveOnMouseLeave( bool isPinned, bool isCollapsed )
        {
            return OverlayDockingPolicy.ShouldQueueLeaveOnMouseLeave( isPinned, isCollapsed );
        }

        public bool ShouldQueueOverlayLeaveAfterSuppressHide(
            int suppressHideDepth,
            bool isPinned,
            bool isCollapsed,
            bool isMouseOver )
        {
            return OverlayDockingPolicy.ShouldQueueLeaveAfterSuppressHide(
                suppressHideDepth,
                isPinned,
                isCollapsed,
                isMouseOver );
        }

        public OverlayPinToggleState ResolveOverlayPinToggleState( bool isPinned, bool isCollapsed )
        {
            return OverlayDockingPolicy.ResolvePinToggleState( isPinned, isCollapsed );
        }

        public bool ShouldRunOverlayPositionSettle(
            bool suppressPositionSettle,
            bool isCollapsed,
            int suppressHideDepth )
        {
            return OverlayDockingPolicy.ShouldRunPositionSettle(
                suppressPositionSettle,
                isCollapsed,
                suppressHideDepth );
        }

        public OverlayDragSettleState ResolveOverlayDragSettleState(
            OverlayDragPositionInput input,
            bool isPinned,
            double edgeMargin )
        {
            return OverlayDockingPolicy.ResolveDragSettleState(
                input ?? new OverlayDragPositionInput(),
                isPinned,
                edgeMargin );
        }

        public OverlaySizeClampState ResolveOverlaySizeClampState( OverlaySizeClampInput input )
        {
            return OverlayDockingPolicy.ResolveSizeClampState(
                input ?? new OverlaySizeClampInput() );
        }

        public bool CanOpenOverlayStopTimeConfirmation( TechnicianModeSession currentSession, TicketingConfig ticketingConfig )
        {
            return OverlayFlowPolicy.CanOpenStopTimeConfirmation( currentSession, ticketingConfig );
        }

        public bool IsOverlayAutoOffWarningEligible( TechnicianModeSession currentSession )
        {
            return OverlayFlowPolicy.IsAutoOffWarningEligible( currentSession );
        }

        public OverlayStopTimeConfirmedCommand ResolveOverlayStopTimeConfirmedCommand()
        {
            return OverlayFlowPolicy.ResolveStopTimeConfirmedCommand();
        }

        /// <summary>
        /// Hands the interaction and the current callbacks to OverlayFlow. Turn-off goes through
        /// this class, so a failure still shows the turn-off-failed callback.
        /// </summary>
        public void HandleOverlayInteraction(
            OverlayInteractionIntent intent,
            bool isInTicketingMode,
            TicketingConfig ticketingConfig,
            Action<TechnicianModeSession> onTicketingSessionUpdated )
        {
            OverlayFlow.HandleInteraction(
                new OverlayInteractionFlowInput
                {
                    Intent = intent,
                    IsInTicketingMode = isInTicketingMode,
                    TicketingConfig = ticketingConfig,
                    OnTicketingSessionUpdated = onTicketingSessionUpdated
                },
                new OverlayInteractionFlowActions
                {
                    SetOverlayCloseAction = setOverlayCloseAction,
                    CloseOverlayWindow = closeOverlayWindow,
                    ShowOverlayTicketingDialog = showOverlayTicketingDialog,
                    ShowOverlayAddNoteDialog = showOverlayAddNoteDialog,
                    ShowOverlayStopTimeConfirmationDialog = showOverlayStopTimeConfirmationDialog,
                    TurnOffTechnicianMode = TurnOffTechnicianMode
                } );
        }

        /// <summary>
        /// The bool result comes from OverlayFlow.HandleWindowClosing; the window uses it to decide
        /// how to handle the close.
        /// </summary>
        public bool HandleOverlayWindowClosing(
            bool isClosingFromStateChange,
            OverlayCloseAction closeAction,
            bool isInTicketingMode )
        {
            return OverlayFlow.HandleWindowClosing(
                new OverlayWindowClosingFlowInput
                {
                    IsClosingFromStateChange = isClosingFromStateChange,
                    CloseAction = closeAction,
                    IsInTicketingMode = isInTicketingMode
                },
                new OverlayWindowClosingFlowActions
                {
                    ShowOverlayStopTimeConfirmationDialog = showOverlayStopTimeConfirmationDialog,
                    StopOverlayRuntime = stopOverlayRuntime,
                    TurnOffTechnicianMode = TurnOffTechnicianMode
                } );
        }
    }
}
