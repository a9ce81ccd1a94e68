/*
 * Names what a user asks of the overlay and the commands it may carry out; None, the default,
 * means nothing.
 */
#region Using Directives


#endregion

namespace PelneTia
{
	public enum OverlayInteractionIntent
	{
		Authenticate,
		Extend,
		OpenTicketingDialog,
		OpenAddNoteDialog,
		TurnOff
	}

	public enum OverlayInteractionCommand
	{
		None,
		CloseAuthenticate,
		CloseExtend,
		ShowTicketingDialog,
		ShowAddNoteDialog,
		ShowStopTimeConfirmation,
		TurnOffAndClose
	}
}
