/*
 * Instruction per tick for the overlay; None is the default and requests nothing.
 */
#region Using Directives


#endregion

namespace PelneTia
{
	public enum OverlayTickCommand
	{
		None,
		CloseOverlay,
		RefreshDisplayState,
		RefreshPresentation
	}
}
