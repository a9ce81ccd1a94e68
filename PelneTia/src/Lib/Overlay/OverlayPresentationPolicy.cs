/*
 * Computes the overlay's texts and layout flags from a snapshot of session and timer state. It
 * reads the clock once, derives ticket elapsed time from the session's millisecond TimeStart and
 * the auto-off countdown from an anchor plus a timeout, then fills in the mode, peek and header
 * texts. The primary mode label comes from a caller-supplied resolver such as
 * OverlayPolicy.ResolvePrimaryModeText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static QuaroMex.Lib.State;

namespace PelneTia.Lib.Overlay
{
  public class OverlayPresentationPolicy
  {
    public static OverlayPresentationState Resolve(
      OverlayPresentationInput input,
      Func<bool, ELEVATION_MODE, string> resolvePrimaryModeText)
    {
      var safeInput = input ?? new OverlayPresentationInput();
      var primaryModeTextResolver = resolvePrimaryModeText
        ?? ((technicianModeEnabled, elevationMode) => string.Empty);
      // The clock is read once, so the elapsed and remaining values are computed against the same
      // instant.
      var now = DateTime.UtcNow;

      var state = new OverlayPresentationState
      {
        ModeText = string.Empty,
        HeaderDetailText = string.Empty,
        ShowHeaderDetailText = false,
        PeekLabelText = "TECH",
        PeekTimerText = string.Empty,
        TurnOffButtonFullWidth = !safeInput.ShowTicketingButton && !safeInput.ShowAddNoteButton
      };

      DateTime? ticketStartUtc = null;
      var timeStartRaw = safeInput.CurrentSession?.TicketingInfo?.TimeStart;
      long timeStartParsed;
      // TimeStart is read as milliseconds since the Unix epoch in UTC; a value that cannot be
      // parsed leaves the start null and the timer shows 0:00:00.
      if (!string.IsNullOrWhiteSpace(timeStartRaw)
        && long.TryParse(timeStartRaw, out timeStartParsed))
      {
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ticketStartUtc = epoch.AddMilliseconds(timeStartParsed);
      }

      TimeSpan? technicianAutoOffRemaining = null;
      if (safeInput.TechnicianAutoOffAnchorUtc.HasValue
        && safeInput.TechnicianModeTimeoutInterval > 0)
      {
        // Remaining time is the timeout minus elapsed time, with both clamped at zero. Example: a
        // timeout of 900000 ms and an anchor 10 minutes ago give 300000 ms, shown as 05:00. An
        // anchor in the future counts as zero elapsed.
        var elapsed = now - safeInput.TechnicianAutoOffAnchorUtc.Value;
        var elapsedMs = Math.Max(0.0, elapsed.TotalMilliseconds);
        var remainingMs = Math.Max(0.0, safeInput.TechnicianModeTimeoutInterval - elapsedMs);
        technicianAutoOffRemaining = TimeSpan.FromMilliseconds(remainingMs);
      }

      if (safeInput.IsInTicketingMode)
      {
        if (ticketStartUtc.HasValue)
        {
          var elapsedSinceTicketStart = now - ticketStartUtc.Value;
          // A start time later than now is shown as zero rather than as a negative duration.
          if (elapsedSinceTicketStart < TimeSpan.Zero)
          {
            elapsedSinceTicketStart = TimeSpan.Zero;
          }
          var timerText = FormatCountdown(elapsedSinceTicketStart);
          // ModeText uses a TimeSpan custom format that always shows hours, while the peek text
          // uses FormatCountdown, which drops hours under one hour.
          state.ModeText = string.Format(
            CultureInfo.InvariantCulture,
            "Ticket Timer: {0:h\\:mm\\:ss}",
            elapsedSinceTicketStart);
          state.PeekLabelText = "TICKET";
          state.PeekTimerText = timerText;
        }
        else
        {
          state.ModeText = "Ticket Timer: 0:00:00";
        }
      }
      else
      {
        var modeText = primaryModeTextResolver(
          safeInput.TechnicianModeEnabled,
          safeInput.ElevationMode);
        state.ModeText = "Mode: " + modeText;
      }

      // Auto-off replaces the peek text only outside ticketing; with neither ticketing nor
      // auto-off, the peek keeps "TECH" with an empty timer.
      if (!safeInput.IsInTicketingMode && technicianAutoOffRemaining.HasValue)
      {
        state.PeekLabelText = "AUTO-OFF";
        state.PeekTimerText = FormatCountdown(technicianAutoOffRemaining.Value);
      }

      var details = new List<string>();
      var technicianNameForHeader = safeInput.CurrentSession?.TechnicianFullName?.Trim();
      if (!string.IsNullOrEmpty(technicianNameForHeader))
      {
        details.Add(technicianNameForHeader);
      }

      if (technicianAutoOffRemaining.HasValue)
      {
        details.Add("Auto-off in " + FormatCountdown(technicianAutoOffRemaining.Value));
      }

      // The header detail is shown only when it has the technician name, the countdown, or both.
      if (details.Count > 0)
      {
        state.HeaderDetailText = string.Join(" · ", details);
        state.ShowHeaderDetailText = true;
      }

      return state;
    }

    /// <summary>
    /// Example: 3725 s gives "1:02:05" and 125 s gives "02:05"; fractional seconds are dropped.
    /// </summary>
    private static string FormatCountdown(TimeSpan t)
    {
      var h = (int)t.TotalHours;
      if (h > 0)
      {
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:D2}:{2:D2}", h, t.Minutes, t.Seconds);
      }

      return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}", t.Minutes, t.Seconds);
    }
  }
}
