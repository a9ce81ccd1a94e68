/*
 * Carries out overlay button clicks and window-closing decisions by calling UI and runtime
 * callbacks supplied by the caller. Each entry point first substitutes defaults for null input,
 * for a null action set and for each missing callback. It then asks OverlayFlowPolicy or
 * OverlayStatePolicy what to do and runs the matching callbacks in a fixed order.
 */
using QuaroMex.Entities;
using PelneTia.Lib.Common;

namespace PelneTia.Lib.Overlay
{
  public class OverlayFlow
  {
    public static void HandleInteraction(
      OverlayInteractionFlowInput input,
      OverlayInteractionFlowActions actions)
    {
      var safeInput = input ?? new OverlayInteractionFlowInput();
      var safeActions = actions ?? new OverlayInteractionFlowActions();

      var command = OverlayFlowPolicy.ResolveInteractionCommand(
        safeInput.Intent,
        safeInput.IsInTicketingMode);

      // Missing dialog callbacks report false (not confirmed), while a missing turn-off callback
      // reports true, so the close still proceeds.
      var setCloseAction = safeActions.SetOverlayCloseAction ?? (_ => { });
      var closeWindow = safeActions.CloseOverlayWindow ?? (() => { });
      var showTicketingDialog = safeActions.ShowOverlayTicketingDialog ?? ((_, __) => false);
      var showAddNoteDialog = safeActions.ShowOverlayAddNoteDialog ?? (() => { });
      var confirmStopTime = safeActions.ShowOverlayStopTimeConfirmationDialog ?? (() => false);
      var turnOffTechnicianMode = safeActions.TurnOffTechnicianMode ?? (() => true);

      if (command == OverlayInteractionCommand.CloseAuthenticate)
      {
        setCloseAction(OverlayCloseAction.Authenticate);
        closeWindow();
        return;
      }

      if (command == OverlayInteractionCommand.CloseExtend)
      {
        // Turning off must succeed before the close action is recorded; if it fails, the window
        // stays open and its close action is left unchanged.
        if (!turnOffTechnicianMode()) return;
        setCloseAction(OverlayCloseAction.Extend);
        closeWindow();
        return;
      }

      if (command == OverlayInteractionCommand.ShowTicketingDialog)
      {
        // A null config is replaced with a disabled one, and the dialog's bool result is ignored.
        showTicketingDialog(safeInput.TicketingConfig ?? new TicketingConfig { Enabled = false },
          safeInput.OnTicketingSessionUpdated);
        return;
      }

      if (command == OverlayInteractionCommand.ShowAddNoteDialog)
      {
        showAddNoteDialog();
        return;
      }

      if (command == OverlayInteractionCommand.ShowStopTimeConfirmation)
      {
        // The window closes only when the confirmation callback returns true, and no close action
        // is set on this path.
        var stopped = confirmStopTime();
        if (stopped)
        {
          closeWindow();
        }
        return;
      }

      if (command == OverlayInteractionCommand.TurnOffAndClose)
      {
        if (!turnOffTechnicianMode()) return;
        closeWindow();
        return;
      }
    }

    /// <summary>
    /// Returns true to cancel the window close and false to let it proceed.
    /// </summary>
    public static bool HandleWindowClosing(
      OverlayWindowClosingFlowInput input,
      OverlayWindowClosingFlowActions actions)
    {
      var safeInput = input ?? new OverlayWindowClosingFlowInput();
      var safeActions = actions ?? new OverlayWindowClosingFlowActions();

      var confirmStopTime = safeActions.ShowOverlayStopTimeConfirmationDialog ?? (() => false);
      var stopRuntime = safeActions.StopOverlayRuntime ?? (() => { });
      var turnOffTechnicianMode = safeActions.TurnOffTechnicianMode ?? (() => true);

      var decision = OverlayStatePolicy.ResolveWindowClosingDecision(
        safeInput.IsClosingFromStateChange,
        safeInput.CloseAction,
        safeInput.IsInTicketingMode);

      if (decision == OverlayWindowClosingDecision.ConfirmStopTime)
      {
        // Here the dialog result alone decides the outcome, and the turn-off result is not
        // checked.
        var stopTimeStopped = confirmStopTime();
        var command = OverlayFlowPolicy.ResolveWindowClosingRuntimeCommand(
          decision,
          stopTimeStopped);

        if (command.StopRuntime) stopRuntime();
        if (command.TurnOffTechnicianMode) turnOffTechnicianMode();
        return command.CancelClose;
      }

      var runtimeCommand = OverlayFlowPolicy.ResolveWindowClosingRuntimeCommand(
        decision,
        false);

      if (runtimeCommand.TurnOffTechnicianMode)
      {
        // On this path, turn-off runs before the runtime stops; if it fails, the close is
        // cancelled and the runtime keeps running.
        if (!turnOffTechnicianMode()) return true;
      }

      if (runtimeCommand.StopRuntime) stopRuntime();
      return runtimeCommand.CancelClose;
    }
  }
}
