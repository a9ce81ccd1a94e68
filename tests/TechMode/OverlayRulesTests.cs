using System;
using System.Collections.Generic;
using PelneTia;
using PelneTia.Lib.Common;
using PelneTia.Lib.Overlay;
using QuaroMex.Entities;
using Xunit;
using static QuaroMex.Lib.State;

namespace Security.Tests.TechMode
{
    /// <summary>
    /// The rules beneath the technician-mode overlay and launcher (007).
    /// </summary>
    public class OverlayRulesTests
    {
        [Fact]
        public void DockingPolicy_LaysOutDocksDragsClampsAndPins()
        {
            var right = OverlayDockingPolicy.ResolveDockLayoutState(DockSide.Right, 0, 1920, 300, 20, 8);
            Assert.Equal((1612.0, 1900.0), (right.ExpandedLeft, right.CollapsedLeft));
            var left = OverlayDockingPolicy.ResolveDockLayoutState(DockSide.Left, 0, 1920, 300, 20, 8);
            Assert.Equal((8.0, -280.0), (left.ExpandedLeft, left.CollapsedLeft));

            // Dragged past the middle: the side flips and the window shifts by peek + gap.
            var drag = new OverlayDragPositionInput
            {
                CurrentLeft = 100, CurrentTop = 900, WindowWidth = 300, WindowHeight = 400,
                AreaLeft = 0, AreaRight = 1920, AreaTop = 0, AreaBottom = 1040,
                PeekWidth = 20, GapWidth = 10, CardWidth = 280, CurrentDockSide = DockSide.Right
            };
            var moved = OverlayDockingPolicy.ResolveDragPositionState(drag);
            Assert.Equal((DockSide.Left, true, 130.0, 640.0), (moved.NewSide, moved.SideChanged, moved.NewLeft, moved.PreferredTop));

            // On the right, the position is clamped to the area less peek + gap and the card.
            drag.CurrentLeft = 1800;
            var clamped = OverlayDockingPolicy.ResolveDragPositionState(drag);
            Assert.Equal((DockSide.Right, false, 1610.0), (clamped.NewSide, clamped.SideChanged, clamped.NewLeft));
            Assert.Equal(1610.0, OverlayDockingPolicy.ResolveDragSettleState(drag, true, 8).ExpandedLeft);
            var settled = OverlayDockingPolicy.ResolveDragSettleState(drag, false, 8);
            Assert.Equal((1612.0, 1900.0), (settled.ExpandedLeft, settled.CollapsedLeft));

            var fits = OverlayDockingPolicy.ResolveSizeClampState(new OverlaySizeClampInput
                { AreaTop = 0, AreaBottom = 1040, Height = 600, BottomMargin = 16, PreferredTop = 800, CurrentTop = 800 });
            Assert.Equal((424.0, true), (fits.DesiredTop, fits.ShouldMoveTop));
            var tooTall = OverlayDockingPolicy.ResolveSizeClampState(new OverlaySizeClampInput
                { AreaTop = 40, AreaBottom = 1040, Height = 1200, BottomMargin = 16, PreferredTop = 300, CurrentTop = 40 });
            Assert.Equal((40.0, false), (tooTall.DesiredTop, tooTall.ShouldMoveTop));

            var unpin = OverlayDockingPolicy.ResolvePinToggleState(true, false);
            Assert.Equal((false, true, true, false, true), (unpin.NewIsPinned, unpin.SuppressExpandUntilLeave, unpin.ShouldCollapseNow, unpin.ShouldExpandNow, unpin.ShouldDockToActiveSide));
            var pin = OverlayDockingPolicy.ResolvePinToggleState(false, true);
            Assert.Equal((true, false, false, true, false), (pin.NewIsPinned, pin.SuppressExpandUntilLeave, pin.ShouldCollapseNow, pin.ShouldExpandNow, pin.ShouldDockToActiveSide));

            Assert.False(OverlayDockingPolicy.ShouldStartLeaveTimer(false, 1));
            Assert.True(OverlayDockingPolicy.ShouldCollapseOnLeaveTimer(false, -1, false));
            Assert.False(OverlayDockingPolicy.ShouldQueueLeaveAfterSuppressHide(-1, false, false, false));
            Assert.True(OverlayDockingPolicy.ShouldQueueLeaveAfterSuppressHide(0, false, false, false));
        }

        [Fact]
        public void StatePolicy_TimeoutDefaultsAndAutoOffIsSuspendedWhileTicketing()
        {
            Assert.Equal(900000, OverlayStatePolicy.ResolveTechnicianModeTimeoutIntervalMilliseconds(0));
            Assert.Equal(900000, OverlayStatePolicy.ResolveTechnicianModeTimeoutIntervalMilliseconds(-5));
            Assert.Equal(60000, OverlayStatePolicy.ResolveTechnicianModeTimeoutIntervalMilliseconds(60000));

            Assert.True(OverlayTimeoutPolicy.ShouldTurnOffTechnicianModeAfterBackgroundTick(false, 60000, 60000));
            Assert.False(OverlayTimeoutPolicy.ShouldTurnOffTechnicianModeAfterBackgroundTick(false, 59999, 60000));
            Assert.False(OverlayTimeoutPolicy.ShouldTurnOffTechnicianModeAfterBackgroundTick(true, int.MaxValue, 60000));
        }

        [Fact]
        public void StatePolicy_DisplayFollowsSessionTicketingAndMode()
        {
            var ticketing = new TicketingConfig { Enabled = true };
            var authenticated = new TechnicianModeSession { Id = "s1", State = "Authenticated" };
            var shown = OverlayStatePolicy.ResolveDisplayState(authenticated, true, ELEVATION_MODE.Live, true, ticketing);
            Assert.Equal((false, true, true, false), (shown.ShowAuthenticateButton, shown.ShowExtendButton, shown.ShowTicketingButton, shown.ShouldSetupTicketingMode));

            // A running time entry blocks extending and asks for ticketing mode.
            var timing = new TechnicianModeSession { Id = "s1", State = "authenticated", TicketingInfo = new TicketingInfo { TimeStart = "1700000000000", TimeEnd = " " } };
            var running = OverlayStatePolicy.ResolveDisplayState(timing, true, ELEVATION_MODE.Live, true, ticketing);
            Assert.Equal((false, false, true), (running.ShowExtendButton, running.ShowAuthenticateButton, running.ShouldSetupTicketingMode));

            // Bypass: technician mode itself is off, so only Authenticate shows and ticketing stays off.
            var bypass = OverlayStatePolicy.ResolveDisplayState(null, false, ELEVATION_MODE.TechnicianBypass, false, ticketing);
            Assert.Equal((true, false, false), (bypass.ShowAuthenticateButton, bypass.ShowExtendButton, bypass.ShowTicketingButton));

            // Approval still pending hides Authenticate; a disabled config shows its reason.
            var pending = OverlayStatePolicy.ResolveDisplayState(null, true, ELEVATION_MODE.Live, true, new TicketingConfig { Enabled = false, DisabledReason = "No PSA" });
            Assert.Equal((false, true, false, true, "No PSA"), (pending.ShowAuthenticateButton, pending.ShowExtendButton, pending.ShowTicketingButton, pending.ShowDisabledReason, pending.DisabledReason));

            Assert.Equal(OverlayTickCommand.CloseOverlay, OverlayStatePolicy.ResolveStateTickCommand(ELEVATION_MODE.Live, ELEVATION_MODE.Live, false, true, true));
            Assert.Equal(OverlayTickCommand.RefreshPresentation, OverlayStatePolicy.ResolveStateTickCommand(ELEVATION_MODE.TechnicianBypass, ELEVATION_MODE.TechnicianBypass, false, true, true));
            Assert.Equal(OverlayTickCommand.RefreshDisplayState, OverlayStatePolicy.ResolveStateTickCommand(ELEVATION_MODE.Live, ELEVATION_MODE.Audit, true, true, true));
        }

        [Fact]
        public void FlowPolicy_ClosingDecisions()
        {
            Assert.Equal(OverlayWindowClosingDecision.StopTimersOnly, OverlayStatePolicy.ResolveWindowClosingDecision(true, OverlayCloseAction.Exit, true));
            Assert.Equal(OverlayWindowClosingDecision.StopTimersOnly, OverlayStatePolicy.ResolveWindowClosingDecision(false, OverlayCloseAction.Extend, true));
            Assert.Equal(OverlayWindowClosingDecision.ConfirmStopTime, OverlayStatePolicy.ResolveWindowClosingDecision(false, OverlayCloseAction.Exit, true));
            Assert.Equal(OverlayWindowClosingDecision.StopTimersAndTurnOff, OverlayStatePolicy.ResolveWindowClosingDecision(false, OverlayCloseAction.Exit, false));

            var declined = OverlayFlowPolicy.ResolveWindowClosingRuntimeCommand(OverlayWindowClosingDecision.ConfirmStopTime, false);
            Assert.Equal((true, false, false), (declined.CancelClose, declined.StopRuntime, declined.TurnOffTechnicianMode));
            var stopped = OverlayFlowPolicy.ResolveWindowClosingRuntimeCommand(OverlayWindowClosingDecision.ConfirmStopTime, true);
            Assert.Equal((false, true, false), (stopped.CancelClose, stopped.StopRuntime, stopped.TurnOffTechnicianMode));
            var off = OverlayFlowPolicy.ResolveWindowClosingRuntimeCommand(OverlayWindowClosingDecision.StopTimersAndTurnOff, false);
            Assert.Equal((false, true, true), (off.CancelClose, off.StopRuntime, off.TurnOffTechnicianMode));

            // A failed turn-off cancels the close and leaves the timers running.
            var runtimeStopped = false;
            Assert.True(OverlayFlow.HandleWindowClosing(
                new OverlayWindowClosingFlowInput { CloseAction = OverlayCloseAction.Exit },
                new OverlayWindowClosingFlowActions { TurnOffTechnicianMode = () => false, StopOverlayRuntime = () => runtimeStopped = true }));
            Assert.False(runtimeStopped);

            Assert.Equal(OverlayInteractionCommand.ShowStopTimeConfirmation, OverlayFlowPolicy.ResolveInteractionCommand(OverlayInteractionIntent.TurnOff, true));
            Assert.Equal(OverlayInteractionCommand.TurnOffAndClose, OverlayFlowPolicy.ResolveInteractionCommand(OverlayInteractionIntent.TurnOff, false));
        }

        [Fact]
        public void PresentationPolicy_Texts()
        {
            var now = DateTime.UtcNow;
            var startMs = (long)(now.AddSeconds(-3723.2) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var ticket = OverlayPresentationPolicy.Resolve(new OverlayPresentationInput
            {
                IsInTicketingMode = true,
                ShowAddNoteButton = true,
                CurrentSession = new TechnicianModeSession { TicketingInfo = new TicketingInfo { TimeStart = startMs.ToString() } }
            }, OverlayPolicy.ResolvePrimaryModeText);
            Assert.Equal(("Ticket Timer: 1:02:03", "TICKET", "1:02:03", false), (ticket.ModeText, ticket.PeekLabelText, ticket.PeekTimerText, ticket.TurnOffButtonFullWidth));

            var autoOff = OverlayPresentationPolicy.Resolve(new OverlayPresentationInput
            {
                TechnicianModeEnabled = true,
                CurrentSession = new TechnicianModeSession { TechnicianFullName = " Jane Doe " },
                TechnicianAutoOffAnchorUtc = DateTime.UtcNow.AddSeconds(-89.5),
                TechnicianModeTimeoutInterval = 600000
            }, OverlayPolicy.ResolvePrimaryModeText);
            Assert.Equal(("Mode: Technician", "AUTO-OFF", "08:30", "Jane Doe · Auto-off in 08:30", true, true),
                (autoOff.ModeText, autoOff.PeekLabelText, autoOff.PeekTimerText, autoOff.HeaderDetailText, autoOff.ShowHeaderDetailText, autoOff.TurnOffButtonFullWidth));

            var bypass = OverlayPresentationPolicy.Resolve(new OverlayPresentationInput { ElevationMode = ELEVATION_MODE.TechnicianBypass }, OverlayPolicy.ResolvePrimaryModeText);
            Assert.Equal(("Mode: Technician Bypass", "TECH", "", false), (bypass.ModeText, bypass.PeekLabelText, bypass.PeekTimerText, bypass.ShowHeaderDetailText));
        }

        [Fact]
        public void Authentication_ShouldAuthenticateRoutes()
        {
            var admins = new ActiveUserGroup { Sid = "S-1-5-32-544", Name = "Administrators" };
            var users = new ActiveUserGroup { Sid = "S-1-5-32-545", Name = "Users" };
            var plain = new ActiveUser { Name = "tech", Groups = new List<ActiveUserGroup> { users } };
            var admin = new ActiveUser { Name = "admin", Groups = new List<ActiveUserGroup> { users, admins } };

            Assert.True(PelneTia.Lib.Common.Authentication.ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE.Auto, admin));
            Assert.False(PelneTia.Lib.Common.Authentication.ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE.Auto, plain));
            Assert.True(PelneTia.Lib.Common.Authentication.ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE.Auto, new ActiveUser()));
            Assert.True(PelneTia.Lib.Common.Authentication.ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE.On, plain));
            Assert.False(PelneTia.Lib.Common.Authentication.ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE.Off, admin));

            // The launcher asks about the first active user only; with none it throws.
            var authType = TECHNICIAN_MODE_AUTH_TYPE.Auto;
            var activeUsers = new List<ActiveUser> { plain, admin };
            var launcher = new PelneTia.Authentication(() => activeUsers, () => authType);
            Assert.False(launcher.ShouldAuthenticate());
            activeUsers.Reverse();
            Assert.True(launcher.ShouldAuthenticate());
            activeUsers.Clear();
            Assert.Throws<IndexOutOfRangeException>(() => launcher.ShouldAuthenticate());
        }
    }
}
