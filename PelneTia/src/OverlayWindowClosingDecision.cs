/*
 * Responses to the window closing, from doing nothing to stopping timers and turning off.
 */
#region Using Directives


#endregion

namespace PelneTia
{
	public enum OverlayWindowClosingDecision
	{
		NoAction,
		StopTimersOnly,
		ConfirmStopTime,
		StopTimersAndTurnOff
	}
}
