/*
 * Results after the overlay: exit the app, or authenticate, optionally clearing state first.
 */
#region Using Directives


#endregion

namespace PelneTia.Lib.Launcher
{
	public enum OverlayOutcome
	{
		ExitApp,
		StartAuthentication,
		StartAuthenticationAfterClearingState
	}
}
