/*
 * Drives the launcher. From the current technician and elevation modes, it either shows the
 * overlay at once, switches to bypass without approval, or runs an approval session. That session
 * is shown as a QR code and polled until it is authenticated or denied. Every effect goes through
 * the delegates passed in. The two local lambdas call each other, so the overlay can restart
 * authentication and a finished authentication returns to the overlay. Any path that does not
 * reach the overlay ends by requesting shutdown with code 0.
 */
using System;
using System.Threading.Tasks;
using QuaroMex.Entities;
using static QuaroMex.Lib.State;

namespace PelneTia.Lib.Launcher
{
    public class LauncherFlow
    {
        public static async Task RunAsync(
            Action<ELEVATION_MODE> SetPreviousElevationMode,
            Func<bool> GetTechnicianMode,
            Func<ELEVATION_MODE> GetElevationMode,
            Func<bool> ShouldAuthenticate,
            Func<TechnicianModeSession> GetTechnicianModeSession,
            Action ShowLoading,
            Action<string> ShowQrPanel,
            Action ShowErrorCannotCreateSession,
            Action HideHost,
            Action ShowHost,
            Func<TechnicianModeSession, OverlayCloseAction> ShowOverlayModal,
            Action<int> RequestShutdown,
            Func<TechnicianModeSession> CreateSession,
            Action<string> SetSessionId,
            Func<string, TechnicianModeSession> GetById,
            Func<int, Task> Delay,
            Func<Task<bool>> TryOfflineAuthenticationAsync,
            Func<bool> TurnOffTechnicianMode,
            Action<TechnicianModeSession> TechnicianModeAuthenticated,
            Func<TechnicianModeSession, bool> EnableTechnicianMode,
            Action SetTechnicianBypassModeFromLauncher,
            Action ShowRequestDenied = null)
        {
            // Set true on entering authentication and reset before each hand-off to the overlay;
            // while it is true, showOverlayAsync maps every close action to exit.
            var isAuthenticating = false;

            Action exitApp = () => RequestShutdown(0);

            // Declared as null first so each lambda can refer to the other once both are assigned.
            Func<TechnicianModeSession, Task> showOverlayAsync = null;
            Func<Task> startAuthenticationAsync = null;

            showOverlayAsync = async (session) =>
            {
                HideHost();
                // ShowOverlayModal returns the close action directly, so the decision below runs
                // only after the modal has closed.
                var closeAction = ShowOverlayModal(session);
                // Starts as ExitApp, so any close action other than Extend or Authenticate leads
                // to shutdown.
                var outcome = OverlayOutcome.ExitApp;

                if (!isAuthenticating)
                {
                    if (closeAction == OverlayCloseAction.Extend)
                    {
                        outcome = OverlayOutcome.StartAuthenticationAfterClearingState;
                    }
                    else if (closeAction == OverlayCloseAction.Authenticate)
                    {
                        outcome = OverlayOutcome.StartAuthentication;
                    }
                }

                if (outcome == OverlayOutcome.StartAuthenticationAfterClearingState)
                {
                    // Extend first turns technician mode off. If that fails, the overlay is shown
                    // again for the same session, and this repeats until turning off succeeds or
                    // another close action is chosen.
                    if (!TurnOffTechnicianMode())
                    {
                        await showOverlayAsync(session);
                        return;
                    }

                    ShowHost();
                    await startAuthenticationAsync();
                    return;
                }

                if (outcome == OverlayOutcome.StartAuthentication)
                {
                    ShowHost();
                    await startAuthenticationAsync();
                    return;
                }

                exitApp();
            };

            // A session that fails to be created, either by exception or by a null result, leads
            // to the offline fallback.
            startAuthenticationAsync = async () =>
            {
                isAuthenticating = true;
                ShowLoading();

                TechnicianModeSession session = null;
                try
                {
                    session = CreateSession();
                }
                catch
                {
                    session = null;
                }

                if (session == null)
                {
                    // A missing offline delegate counts as failure; offline success goes to the
                    // overlay with no session.
                    var offlineAuthenticated = TryOfflineAuthenticationAsync != null
                        ? await TryOfflineAuthenticationAsync()
                        : false;

                    if (offlineAuthenticated == true)
                    {
                        isAuthenticating = false;
                        await showOverlayAsync(null);
                        return;
                    }

                    ShowErrorCannotCreateSession();
                    exitApp();
                    return;
                }

                // The id is stored and shown as a QR code before polling starts.
                SetSessionId(session.Id);
                ShowQrPanel(session.Id);

                TechnicianModeSession authenticatedSession = null;
                // Polls up to 120 times, awaiting Delay(1000) after each miss, and an exception
                // during a lookup counts as a miss. Example: if the state reads "Authenticated" on
                // the fifth try, the loop breaks with no further delay, since matching ignores
                // case.
                for (int i = 0; i < 120; i++)
                {
                    try
                    {
                        authenticatedSession = GetById(session.Id);
                    }
                    catch
                    {
                        authenticatedSession = null;
                    }

                    if (HasState(authenticatedSession, "authenticated") || HasState(authenticatedSession, "denied"))
                    {
                        break;
                    }

                    await Delay(1000);
                }

                // A denial shows the optional notice and then falls through to exit; a timeout
                // exits without any notice.
                if (HasState(authenticatedSession, "denied"))
                {
                    ShowRequestDenied?.Invoke();
                }

                if (!HasState(authenticatedSession, "authenticated"))
                {
                    exitApp();
                    return;
                }

                // A failure to enable reuses the cannot-create-session error before exiting.
                var enabled = EnableTechnicianMode(authenticatedSession);
                if (!enabled)
                {
                    ShowErrorCannotCreateSession();
                    exitApp();
                    return;
                }

                // The authenticated callback runs only after enabling succeeds, and the overlay
                // then opens with the authenticated session.
                TechnicianModeAuthenticated(authenticatedSession);

                isAuthenticating = false;
                await showOverlayAsync(authenticatedSession);
            };

            var currentTechnicianMode = GetTechnicianMode();
            var currentElevationMode = GetElevationMode();
            // The previous mode is saved only when it is not TechnicianBypass, so turning the mode
            // off later restores a real prior mode.
            if (!currentTechnicianMode && currentElevationMode != ELEVATION_MODE.TechnicianBypass)
            {
                SetPreviousElevationMode(currentElevationMode);
            }

            // ShouldAuthenticate is consulted only when neither technician mode nor
            // TechnicianBypass is active; otherwise the value stays true but the route below skips
            // authentication anyway.
            var shouldAuthenticate = true;
            if (!currentTechnicianMode && currentElevationMode != ELEVATION_MODE.TechnicianBypass)
            {
                shouldAuthenticate = ShouldAuthenticate();
            }

            // Example: technician mode off, elevation not TechnicianBypass, and ShouldAuthenticate
            // false gives SetBypassAndShowOverlay; with ShouldAuthenticate true, the route stays
            // StartAuthentication.
            var route = LauncherRoute.StartAuthentication;
            if (currentTechnicianMode || currentElevationMode == ELEVATION_MODE.TechnicianBypass)
            {
                route = LauncherRoute.ShowOverlayUsingCurrentState;
            }
            else if (!shouldAuthenticate)
            {
                route = LauncherRoute.SetBypassAndShowOverlay;
            }

            if (route == LauncherRoute.ShowOverlayUsingCurrentState)
            {
                TechnicianModeSession session = null;
                // The session is fetched only when technician mode is on. Under TechnicianBypass
                // alone, or if the fetch throws, the overlay receives null.
                if (currentTechnicianMode)
                {
                    try
                    {
                        session = GetTechnicianModeSession();
                    }
                    catch
                    {
                        session = null;
                    }
                }

                await showOverlayAsync(session);
                return;
            }

            if (route == LauncherRoute.SetBypassAndShowOverlay)
            {
                SetTechnicianBypassModeFromLauncher();
                await showOverlayAsync(null);
                return;
            }

            await startAuthenticationAsync();
        }

        /// <summary>
        /// Null-safe, case-insensitive comparison of the session's state text.
        /// </summary>
        private static bool HasState(TechnicianModeSession session, string state)
        {
            return session != null && string.Equals(session.State, state, StringComparison.OrdinalIgnoreCase);
        }
    }
}
