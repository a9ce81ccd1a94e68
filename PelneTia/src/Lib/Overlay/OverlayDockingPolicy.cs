/*
 * Pure geometry and decision rules for an overlay window docked to the left or right edge of a
 * work area. Callers pass in the current pinned, collapsed, mouse-over and suppress-hide state and
 * get back booleans or small result objects; nothing here keeps state or touches a window.
 * ResolveDragSettleState combines ResolveDragPositionState, which picks a side from the window
 * centre and clamps the position, with ResolveDockLayoutState, which computes expanded and
 * collapsed left edges for that side.
 */
using System;

namespace PelneTia.Lib.Overlay
{
  public class OverlayDockingPolicy
  {
    public static OverlayDockLayoutState ResolveDockLayoutState(
      DockSide side,
      double areaLeft,
      double areaRight,
      double windowWidth,
      double peekWidth,
      double edgeMargin)
    {
      var layout = new OverlayDockLayoutState();
      // Right side example: areaRight 1920, windowWidth 360, edgeMargin 8 gives ExpandedLeft 1552;
      // peekWidth 24 gives CollapsedLeft 1896, leaving 24 units on screen.
      if (side == DockSide.Right)
      {
        layout.ExpandedLeft = areaRight - windowWidth - edgeMargin;
        layout.CollapsedLeft = areaRight - peekWidth;
        return layout;
      }

      // Every side other than Right lands here. With areaLeft 0, the same numbers give
      // ExpandedLeft 8 and CollapsedLeft -336, so only the window's last 24 units stay visible.
      layout.ExpandedLeft = areaLeft + edgeMargin;
      layout.CollapsedLeft = areaLeft - (windowWidth - peekWidth);
      return layout;
    }

    /// <summary>
    /// suppressHideDepth is a counter, and any value of zero or below is treated as not
    /// suppressing.
    /// </summary>
    public static bool ShouldStartLeaveTimer(bool isPinned, int suppressHideDepth)
    {
      return !isPinned && suppressHideDepth <= 0;
    }

    public static bool ShouldCollapseOnLeaveTimer(bool isPinned, int suppressHideDepth, bool isCollapsed)
    {
      return !isPinned && suppressHideDepth <= 0 && !isCollapsed;
    }

    public static bool ShouldExpandOnMouseEnter(bool isPinned, bool suppressExpandUntilLeave, bool isCollapsed)
    {
      return !isPinned && !suppressExpandUntilLeave && isCollapsed;
    }

    public static bool ShouldQueueLeaveOnMouseLeave(bool isPinned, bool isCollapsed)
    {
      return !isPinned && !isCollapsed;
    }

    /// <summary>
    /// Unlike the checks above, this one requires the depth to be exactly zero, so a negative depth
    /// does not queue a leave here.
    /// </summary>
    public static bool ShouldQueueLeaveAfterSuppressHide(
      int suppressHideDepth,
      bool isPinned,
      bool isCollapsed,
      bool isMouseOver)
    {
      return suppressHideDepth == 0 && !isPinned && !isCollapsed && !isMouseOver;
    }

    /// <summary>
    /// Pinning expands the window if it is collapsed. Unpinning collapses and docks it at once, and
    /// sets SuppressExpandUntilLeave so ShouldExpandOnMouseEnter does not reopen it while the
    /// cursor is still over it.
    /// </summary>
    public static OverlayPinToggleState ResolvePinToggleState(bool isPinned, bool isCollapsed)
    {
      var newIsPinned = !isPinned;
      return new OverlayPinToggleState
      {
        NewIsPinned = newIsPinned,
        ShouldStopLeaveTimer = true,
        SuppressExpandUntilLeave = !newIsPinned,
        ShouldCollapseNow = !newIsPinned,
        ShouldExpandNow = newIsPinned && isCollapsed,
        ShouldDockToActiveSide = !newIsPinned
      };
    }

    public static bool ShouldRunPositionSettle(
      bool suppressPositionSettle,
      bool isCollapsed,
      int suppressHideDepth)
    {
      return !suppressPositionSettle && !isCollapsed && suppressHideDepth <= 0;
    }

    public static OverlayDragPositionState ResolveDragPositionState(OverlayDragPositionInput input)
    {
      var safeInput = input ?? new OverlayDragPositionInput();
      // The side comes from the window centre. Example: area 0..1920 has centre 960; left 700 with
      // width 360 gives centre 880, so Left. An exact tie goes to Right.
      var windowCenterX = safeInput.CurrentLeft + (safeInput.WindowWidth / 2.0);
      var screenCenterX = (safeInput.AreaLeft + safeInput.AreaRight) / 2.0;
      var newSide = windowCenterX < screenCenterX ? DockSide.Left : DockSide.Right;
      var sideChanged = newSide != safeInput.CurrentDockSide;

      var newLeft = safeInput.CurrentLeft;
      if (sideChanged)
      {
        // On a side flip, left moves by peek plus gap (for example 24 + 8 = 32): right when
        // switching to Left, left when switching to Right.
        var normalToPeekDelta = safeInput.PeekWidth + safeInput.GapWidth;
        newLeft += newSide == DockSide.Left ? normalToPeekDelta : -normalToPeekDelta;
      }

      // For the Right side the allowed range shifts left by peek plus gap. The bounds use
      // CardWidth, not WindowWidth, and if the area is narrower than the card, maxLeft collapses
      // to minLeft.
      var extraRight = newSide == DockSide.Right ? safeInput.PeekWidth + safeInput.GapWidth : 0.0;
      var minLeft = safeInput.AreaLeft - extraRight;
      var maxLeft = safeInput.AreaRight - extraRight - safeInput.CardWidth;
      if (maxLeft < minLeft) maxLeft = minLeft;

      newLeft = Math.Max(minLeft, Math.Min(newLeft, maxLeft));

      // Math.Max is applied last, so when the window is taller than the area the top ends up at
      // AreaTop.
      var preferredTop = Math.Max(
        safeInput.AreaTop,
        Math.Min(safeInput.CurrentTop, safeInput.AreaBottom - safeInput.WindowHeight));

      return new OverlayDragPositionState
      {
        NewSide = newSide,
        SideChanged = sideChanged,
        NewLeft = newLeft,
        PreferredTop = preferredTop,
        ExpandedLeft = newLeft
      };
    }

    public static OverlayDragSettleState ResolveDragSettleState(
      OverlayDragPositionInput input,
      bool isPinned,
      double edgeMargin)
    {
      var safeInput = input ?? new OverlayDragPositionInput();
      var dragState = ResolveDragPositionState(safeInput);
      var dockLayout = ResolveDockLayoutState(
        dragState.NewSide,
        safeInput.AreaLeft,
        safeInput.AreaRight,
        safeInput.WindowWidth,
        safeInput.PeekWidth,
        edgeMargin);

      // A pinned window keeps its dragged position, while an unpinned one snaps to the docked
      // expanded edge; the collapsed edge always comes from the dock layout.
      var expandedLeft = isPinned ? dragState.NewLeft : dockLayout.ExpandedLeft;
      return new OverlayDragSettleState
      {
        NewSide = dragState.NewSide,
        SideChanged = dragState.SideChanged,
        PreferredTop = dragState.PreferredTop,
        ExpandedLeft = expandedLeft,
        CollapsedLeft = dockLayout.CollapsedLeft
      };
    }

    public static OverlaySizeClampState ResolveSizeClampState(OverlaySizeClampInput input)
    {
      var safeInput = input ?? new OverlaySizeClampInput();
      // The largest allowed top: bottom − height − margin. Example: 1040
      // − 600 − 16 = 424.
      var maximumOverlayTop = safeInput.AreaBottom - safeInput.Height - safeInput.BottomMargin;
      var minimumOverlayTop = safeInput.AreaTop;

      // When the overlay is taller than the space available, the top is held at AreaTop rather
      // than going above it.
      if (maximumOverlayTop < minimumOverlayTop) maximumOverlayTop = minimumOverlayTop;

      var desiredTop = Math.Min(safeInput.PreferredTop, maximumOverlayTop);
      desiredTop = Math.Max(minimumOverlayTop, desiredTop);

      // Differences of 0.5 or less are ignored, so sub-unit rounding does not trigger a move.
      return new OverlaySizeClampState
      {
        DesiredTop = desiredTop,
        ShouldMoveTop = Math.Abs(safeInput.CurrentTop - desiredTop) > 0.5
      };
    }
  }
}
