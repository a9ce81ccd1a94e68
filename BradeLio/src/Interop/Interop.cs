/*
 * Declares managed views of the Windows credential provider COM interfaces, so the provider and
 * the logon host can call each other across COM. Each interface carries its Windows IID in its
 * Guid attribute and is IUnknown-based, so the order of methods in each declaration is the vtable
 * order and must not be rearranged. Every method uses PreserveSig, so each one returns the raw
 * HRESULT as an int instead of throwing, and callers must check that value. Strings cross as wide
 * LPWStr values, handles and pointers as IntPtr, and BOOLs as int.
 */
using System;
using System.Runtime.InteropServices;

namespace BradeLio.Interop
{
	/// <summary>
	/// Flags lets the values combine bitwise: 3 means both empty-local and empty-connected, and
	/// CPAO_NONE (0) means no bit is set.
	/// </summary>
	[Flags]
	public enum CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS : int
	{
		CPAO_NONE = 0,
		CPAO_EMPTY_LOCAL = 0x00000001,
		CPAO_EMPTY_CONNECTED = 0x00000002
	}
	/// <summary>
	/// The three IUnknown methods occupy the first vtable slots, so SetUsageScenario is the fourth
	/// slot and the rest follow in declaration order.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("d27c3481-5a1c-45b2-8aaa-c20ebbe8229e")]
	public interface ICredentialProvider
	{
		[PreserveSig]
		int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);

		[PreserveSig]
		int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

		/// <summary>
		/// upAdviseContext is an opaque pointer-sized value that is handed back unchanged through
		/// ICredentialProviderEvents.CredentialsChanged.
		/// </summary>
		[PreserveSig]
		int Advise(ICredentialProviderEvents pcpe, UIntPtr upAdviseContext);

		[PreserveSig]
		int UnAdvise();

		[PreserveSig]
		int GetFieldDescriptorCount(out uint pdwCount);

		/// <summary>
		/// This takes a raw pointer rather than an out struct, so the descriptor is written through
		/// that pointer by hand instead of by the marshaler.
		/// </summary>
		[PreserveSig]
		int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd);

		/// <summary>
		/// pdwDefault is an index among the pdwCount credentials, and the auto-logon flag is an int
		/// BOOL where any nonzero value means true.
		/// </summary>
		[PreserveSig]
		int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

		[PreserveSig]
		int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc);
	}
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("63913a93-40c1-481a-818d-4072ff8c70cc")]
	public interface ICredentialProviderCredential
	{
		[PreserveSig]
		int Advise(ICredentialProviderCredentialEvents pcpce);

		[PreserveSig]
		int UnAdvise();

		[PreserveSig]
		int SetSelected(out int pbAutoLogon);

		[PreserveSig]
		int SetDeselected();

		[PreserveSig]
		int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

		/// <summary>
		/// For an out LPWStr, the marshaler converts the native wide string to a managed string,
		/// and the native copy passes between the two sides through the COM task allocator.
		/// </summary>
		[PreserveSig]
		int GetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

		[PreserveSig]
		int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);

		[PreserveSig]
		int GetCheckboxValue(uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

		[PreserveSig]
		int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);

		[PreserveSig]
		int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

		[PreserveSig]
		int GetComboBoxValueAt(uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

		[PreserveSig]
		int SetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

		[PreserveSig]
		int SetCheckboxValue(uint dwFieldID, int bChecked);

		[PreserveSig]
		int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);

		[PreserveSig]
		int CommandLinkClicked(uint dwFieldID);

		/// <summary>
		/// A single call returns the response kind, the serialization struct by value, and optional
		/// status text and icon.
		/// </summary>
		[PreserveSig]
		int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

		/// <summary>
		/// ntsStatus and ntsSubstatus are NTSTATUS codes carried as signed ints, so failure codes
		/// appear as negative numbers.
		/// </summary>
		[PreserveSig]
		int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
	}
	/// <summary>
	/// .NET COM interop does not place inherited members in the derived vtable, so every base
	/// method is redeclared here with new, in the same order, before GetUserSid. Dropping or
	/// reordering any of them would shift GetUserSid into the wrong slot.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("fd672c54-40ea-4d6e-9b49-cfb1a7507bd7")]
	public interface ICredentialProviderCredential2 : ICredentialProviderCredential
	{
		[PreserveSig]
		new int Advise(ICredentialProviderCredentialEvents pcpce);

		[PreserveSig]
		new int UnAdvise();

		[PreserveSig]
		new int SetSelected(out int pbAutoLogon);

		[PreserveSig]
		new int SetDeselected();

		[PreserveSig]
		new int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

		[PreserveSig]
		new int GetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

		[PreserveSig]
		new int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);

		[PreserveSig]
		new int GetCheckboxValue(uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

		[PreserveSig]
		new int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);

		[PreserveSig]
		new int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

		[PreserveSig]
		new int GetComboBoxValueAt(uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

		[PreserveSig]
		new int SetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

		[PreserveSig]
		new int SetCheckboxValue(uint dwFieldID, int bChecked);

		[PreserveSig]
		new int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);

		[PreserveSig]
		new int CommandLinkClicked(uint dwFieldID);

		[PreserveSig]
		new int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

		[PreserveSig]
		new int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

		/// <summary>
		/// GetUserSid is the only slot added beyond the base interface and returns the user's SID
		/// as a string.
		/// </summary>
		[PreserveSig]
		int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
	}
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("fa6fa76b-66b7-4b11-95f1-86171118e816")]
	public interface ICredentialProviderCredentialEvents
	{
		/// <summary>
		/// Each callback names the credential it concerns, so the host updates the fields of that
		/// tile only.
		/// </summary>
		[PreserveSig]
		int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

		[PreserveSig]
		int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

		[PreserveSig]
		int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

		[PreserveSig]
		int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

		[PreserveSig]
		int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp);

		[PreserveSig]
		int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem);

		[PreserveSig]
		int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem);

		[PreserveSig]
		int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string pszItem);

		[PreserveSig]
		int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo);

		/// <summary>
		/// OnCreatingWindow returns the window handle that any window the credential creates should
		/// use as its owner.
		/// </summary>
		[PreserveSig]
		int OnCreatingWindow(out IntPtr phwndOwner);
	}
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("34201e5a-a787-41a3-a5a4-bd6dcf2a854e")]
	public interface ICredentialProviderEvents
	{
		/// <summary>
		/// The value passed here is the context given earlier to ICredentialProvider.Advise.
		/// </summary>
		[PreserveSig]
		int CredentialsChanged(UIntPtr upAdviseContext);
	}
}
