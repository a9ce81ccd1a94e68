/*
 * Two docking sides; Right is first, so it is the default value.
 */
namespace PelneTia
{
	public enum DockSide
	{
		Right,
		Left
	}
}
