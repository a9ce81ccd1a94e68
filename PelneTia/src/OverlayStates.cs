using System;
using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using PelneTia.Lib.Common;

namespace PelneTia
{
    /// <summary>
    /// Inputs, states and commands the overlay policies and flows read and return: plain settable
    /// properties.
    /// </summary>
    public class OverlayDockLayoutState
    {
        public double ExpandedLeft { get; set; }
        public double CollapsedLeft { get; set; }
    }

    public class OverlayDragPositionInput
    {
        public double CurrentLeft { get; set; }
        public double CurrentTop { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double AreaLeft { get; set; }
        public double AreaRight { get; set; }
        public double AreaTop { get; set; }
        public double AreaBottom { get; set; }
        public double PeekWidth { get; set; }
        public double GapWidth { get; set; }
        public double CardWidth { get; set; }
        public DockSide CurrentDockSide { get; set; }
    }

    public class OverlayDragPositionState
    {
        public DockSide NewSide { get; set; }
        public bool SideChanged { get; set; }
        public double NewLeft { get; set; }
        public double PreferredTop { get; set; }
        public double ExpandedLeft { get; set; }
    }

    public class OverlayDragSettleState
    {
        public DockSide NewSide { get; set; }
        public bool SideChanged { get; set; }
        public double PreferredTop { get; set; }
        public double ExpandedLeft { get; set; }
        public double CollapsedLeft { get; set; }
    }

    public class OverlaySizeClampInput
    {
        public double AreaTop { get; set; }
        public double AreaBottom { get; set; }
        public double Height { get; set; }
        public double BottomMargin { get; set; }
        public double PreferredTop { get; set; }
        public double CurrentTop { get; set; }
    }

    public class OverlaySizeClampState
    {
        public double DesiredTop { get; set; }
        public bool ShouldMoveTop { get; set; }
    }

    public class OverlayPinToggleState
    {
        public bool NewIsPinned { get; set; }
        public bool ShouldStopLeaveTimer { get; set; }
        public bool SuppressExpandUntilLeave { get; set; }
        public bool ShouldCollapseNow { get; set; }
        public bool ShouldExpandNow { get; set; }
        public bool ShouldDockToActiveSide { get; set; }
    }

    public class OverlayInteractionFlowInput
    {
        public OverlayInteractionIntent Intent { get; set; }
        public bool IsInTicketingMode { get; set; }
        public TicketingConfig TicketingConfig { get; set; }
        public Action<TechnicianModeSession> OnTicketingSessionUpdated { get; set; }
    }

    public class OverlayInteractionFlowActions
    {
        public Action<OverlayCloseAction> SetOverlayCloseAction { get; set; }
        public Action CloseOverlayWindow { get; set; }
        public Func<TicketingConfig, Action<TechnicianModeSession>, bool> ShowOverlayTicketingDialog { get; set; }
        public Action ShowOverlayAddNoteDialog { get; set; }
        public Func<bool> ShowOverlayStopTimeConfirmationDialog { get; set; }
        public Func<bool> TurnOffTechnicianMode { get; set; }
    }

    public class OverlayWindowClosingFlowInput
    {
        public bool IsClosingFromStateChange { get; set; }
        public OverlayCloseAction CloseAction { get; set; }
        public bool IsInTicketingMode { get; set; }
    }

    public class OverlayWindowClosingFlowActions
    {
        public Func<bool> ShowOverlayStopTimeConfirmationDialog { get; set; }
        public Action StopOverlayRuntime { get; set; }
        public Func<bool> TurnOffTechnicianMode { get; set; }
    }

    public class OverlayStopTimeConfirmedCommand
    {
        public bool ExitTicketingMode { get; set; }
        public bool TurnOffTechnicianMode { get; set; }
    }

    public class OverlayWindowClosingRuntimeCommand
    {
        public bool StopRuntime { get; set; }
        public bool TurnOffTechnicianMode { get; set; }
        public bool RequestStopTimeConfirmation { get; set; }
        public bool CancelClose { get; set; }
    }

    public class OverlayPresentationState
    {
        public string ModeText { get; set; }
        public string HeaderDetailText { get; set; }
        public bool ShowHeaderDetailText { get; set; }
        public string PeekLabelText { get; set; }
        public string PeekTimerText { get; set; }
        public bool TurnOffButtonFullWidth { get; set; }
    }

    public class OverlayPresentationInput
    {
        public bool ShowTicketingButton { get; set; }
        public bool ShowAddNoteButton { get; set; }
        public bool IsInTicketingMode { get; set; }
        public bool TechnicianModeEnabled { get; set; }
        public ELEVATION_MODE ElevationMode { get; set; }
        public TechnicianModeSession CurrentSession { get; set; }
        public DateTime? TechnicianAutoOffAnchorUtc { get; set; }
        public int TechnicianModeTimeoutInterval { get; set; }
    }

    public class OverlayDisplayState
    {
        public bool ShowAuthenticateButton { get; set; }
        public bool ShowExtendButton { get; set; }
        public bool ShowTicketingButton { get; set; }
        public bool ShowAddNoteButton { get; set; }
        public bool ShowDisabledReason { get; set; }
        public string DisabledReason { get; set; }
        public bool ShouldSetupTicketingMode { get; set; }
    }

    public class OverlayTicketingModeState
    {
        public bool ShouldEnterTicketingMode { get; set; }
        public bool ShowTicketingButton { get; set; }
        public bool ShowAddNoteButton { get; set; }
        public bool ShouldStartTicketingTimer { get; set; }
        public bool ShouldRefreshPresentation { get; set; }
        public bool ShouldApplyDisplayState { get; set; }
        public OverlayDisplayState DisplayState { get; set; }
    }

    public class OverlayStartupCommand
    {
        public bool ShouldRefreshDisplayState { get; set; }
        public bool ShouldStartTimeoutLoop { get; set; }
        public bool ShouldRefreshPresentation { get; set; }
        public bool ShouldUpdatePinButton { get; set; }
        public bool ShouldApplyCollapsedForUnpinned { get; set; }
        public bool ShouldStartStateTimer { get; set; }
    }

    public class OverlayStateSnapshot
    {
        public ELEVATION_MODE ElevationMode { get; set; }
        public bool TechnicianModeEnabled { get; set; }
        public bool TechnicianModeKnown { get; set; }
        public int TechnicianModeTimeoutInterval { get; set; }
    }
}
