/*
 * How an overlay closed: exit, or go on to authenticate or extend.
 */
#region Using Directives


#endregion

namespace PelneTia
{
	public enum OverlayCloseAction
	{
		Exit,
		Authenticate,
		Extend
	}
}
