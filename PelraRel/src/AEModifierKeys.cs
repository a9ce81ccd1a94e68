namespace PelraRel {
	using System;

	/// <summary>
	///     The Windows API has a set of modifier keys that are not a part of the
	///     Framework's ModifierKeys enumeration. This is that set.
	/// </summary>
	[Flags]
	public enum AEModifierKeys : uint {
		/// <summary>
		///     Either Alt key is pressed.
		/// </summary>
		Alt = 0x1,

		/// <summary>
		///     Either Ctrl key is pressed.
		/// </summary>
		Control = 0x2,

		/// <summary>
		///     Either Shift key is pressed.
		/// </summary>
		Shift = 0x4,

		/// <summary>
		///     Either Windows key is pressed.
		/// </summary>
		Win = 0x8
	}
}
