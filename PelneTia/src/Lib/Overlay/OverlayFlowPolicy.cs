/*
 * Decision tables for the overlay: whether stop-time confirmation or the auto-off warning applies
 * to a session, which command an interaction intent maps to, and which runtime steps a
 * window-closing decision needs. All methods are static and have no side effects; OverlayFlow
 * consumes ResolveInteractionCommand and ResolveWindowClosingRuntimeCommand.
 */
using System;
using QuaroMex.Entities;
using QuaroMex.Lib;
using PelneTia.Lib.Common;

namespace PelneTia.Lib.Overlay
{
  public class OverlayFlowPolicy
  {
    public static bool CanOpenStopTimeConfirmation(
      TechnicianModeSession currentSession,
      TicketingConfig ticketingConfig)
    {
      return currentSession != null && ticketingConfig != null;
    }

    public static bool IsAutoOffWarningEligible(TechnicianModeSession currentSession)
    {
      // A null session counts as pending, as do offline grants; State is compared without regard
      // to case.
      var isPendingOrAuthenticated = currentSession == null
        || TechnicianModeSessionPolicy.IsOfflineGrant(currentSession)
        || string.Equals(currentSession.State, "authenticated", StringComparison.OrdinalIgnoreCase);
      // A session is in ticketing mode when TimeStart is set and TimeEnd is blank, and such
      // sessions are never eligible.
      var isInTicketingMode = currentSession?.TicketingInfo != null
        && !string.IsNullOrWhiteSpace(currentSession.TicketingInfo.TimeStart)
        && string.IsNullOrWhiteSpace(currentSession.TicketingInfo.TimeEnd);
      return isPendingOrAuthenticated && !isInTicketingMode;
    }

    public static OverlayStopTimeConfirmedCommand ResolveStopTimeConfirmedCommand()
    {
      return new OverlayStopTimeConfirmedCommand
      {
        ExitTicketingMode = true,
        TurnOffTechnicianMode = true
      };
    }

    public static OverlayInteractionCommand ResolveInteractionCommand(
      OverlayInteractionIntent intent,
      bool isInTicketingMode)
    {
      if (intent == OverlayInteractionIntent.Authenticate)
      {
        return OverlayInteractionCommand.CloseAuthenticate;
      }

      if (intent == OverlayInteractionIntent.Extend)
      {
        return OverlayInteractionCommand.CloseExtend;
      }

      if (intent == OverlayInteractionIntent.OpenTicketingDialog)
      {
        return OverlayInteractionCommand.ShowTicketingDialog;
      }

      if (intent == OverlayInteractionIntent.OpenAddNoteDialog)
      {
        return OverlayInteractionCommand.ShowAddNoteDialog;
      }

      // TurnOff asks for confirmation only during ticketing; otherwise it turns off and closes
      // directly.
      if (intent == OverlayInteractionIntent.TurnOff)
      {
        if (!isInTicketingMode)
        {
          return OverlayInteractionCommand.TurnOffAndClose;
        }
        return OverlayInteractionCommand.ShowStopTimeConfirmation;
      }

      // Any other intent maps to None, which OverlayFlow ignores.
      return OverlayInteractionCommand.None;
    }

    public static OverlayWindowClosingRuntimeCommand ResolveWindowClosingRuntimeCommand(
      OverlayWindowClosingDecision decision,
      bool stopTimeStopped)
    {
      var command = new OverlayWindowClosingRuntimeCommand
      {
        StopRuntime = false,
        TurnOffTechnicianMode = false,
        RequestStopTimeConfirmation = false,
        CancelClose = false
      };

      if (decision == OverlayWindowClosingDecision.StopTimersOnly)
      {
        command.StopRuntime = true;
        return command;
      }

      // If the time was stopped, the runtime stops and the close proceeds; otherwise the close is
      // cancelled. This branch never sets TurnOffTechnicianMode.
      if (decision == OverlayWindowClosingDecision.ConfirmStopTime)
      {
        command.RequestStopTimeConfirmation = true;
        command.CancelClose = !stopTimeStopped;
        command.StopRuntime = stopTimeStopped;
        return command;
      }

      if (decision == OverlayWindowClosingDecision.StopTimersAndTurnOff)
      {
        command.StopRuntime = true;
        command.TurnOffTechnicianMode = true;
      }

      // Decisions not matched above return all flags false, so the close proceeds without stopping
      // anything.
      return command;
    }
  }
}
