/*
 * Three ways the launcher may proceed: show overlay, set bypass first, or authenticate.
 */
#region Using Directives


#endregion

namespace PelneTia
{
	public enum LauncherRoute
	{
		ShowOverlayUsingCurrentState,
		SetBypassAndShowOverlay,
		StartAuthentication
	}
}
