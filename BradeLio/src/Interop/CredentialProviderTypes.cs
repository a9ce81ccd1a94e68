/*
 * Declares managed copies of the Windows credential provider enums, structs and COM interfaces, so
 * C# code can exchange tiles, fields, serialized credentials and user lists with the logon host.
 * The enum values and struct field order match the native definitions, so reordering or
 * renumbering them breaks the binary contract. Every interface method uses PreserveSig, so it
 * returns its HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace BradeLio.Interop
{
    #region Enums

    /// <summary>
    /// Crosses COM as a plain integer, so each number must match the native value.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID            = 0,
        CPUS_LOGON              = 1,
        CPUS_UNLOCK_WORKSTATION = 2,
        CPUS_CHANGE_PASSWORD    = 3,
        CPUS_CREDUI             = 4,
        CPUS_PLAP               = 5
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        CPFIS_NONE      = 0,
        CPFIS_READONLY  = 1,
        CPFIS_DISABLED  = 2,
        CPFIS_FOCUSED   = 3
    }

    /// <summary>
    /// CPFS_DISPLAY_IN_BOTH is 3, the selected value 1 and the deselected value 2 combined bitwise.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN                     = 0,
        CPFS_DISPLAY_IN_SELECTED_TILE   = 1,
        CPFS_DISPLAY_IN_DESELECTED_TILE = 2,
        CPFS_DISPLAY_IN_BOTH            = 3
    }

    /// <summary>
    /// GetSerialization returns this to say whether a credential was produced and whether the tile
    /// is finished.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
        CPGSR_NO_CREDENTIAL_FINISHED     = 1,
        CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
        CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3
    }

    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE       = 0,
        CPSI_ERROR      = 1,
        CPSI_WARNING    = 2,
        CPSI_SUCCESS    = 3
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
    {
        CPFT_INVALID        = 0,
        CPFT_LARGE_TEXT     = 1,
        CPFT_SMALL_TEXT     = 2,
        CPFT_COMMAND_LINK   = 3,
        CPFT_EDIT_TEXT      = 4,
        CPFT_PASSWORD_TEXT  = 5,
        CPFT_TILE_IMAGE     = 6,
        CPFT_CHECKBOX       = 7,
        CPFT_COMBOBOX       = 8,
        CPFT_SUBMIT_BUTTON  = 9
    }

    #endregion

    #region COM Structs

    /// <summary>
    /// Sequential layout keeps the native field order, so the host reads each member at the offset
    /// it expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        /// <summary>
        /// Points to cbSerialization bytes of unmanaged memory, so the two fields must be set
        /// together.
        /// </summary>
        public IntPtr rgbSerialization;        
    }

    /// <summary>
    /// One field as GetFieldDescriptorAt hands it to the host, in CoTaskMem memory the host frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        public uint dwFieldID;
        public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
        /// <summary>
        /// Marshals the label as a pointer to a null-terminated UTF-16 string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;
        public Guid guidFieldType;
    }

    #endregion

    #region COM Interfaces

    /// <summary>
    /// A C# struct with no layout attribute is laid out sequentially, so fmtid then pid matches the
    /// native key.
    /// </summary>
    public struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("13793285-3EA6-40fd-B420-15F47DA41FBB")]
    public interface ICredentialProviderUser
    {
        [PreserveSig]
        int GetSid([MarshalAs(UnmanagedType.LPWStr)]out string sid);

        [PreserveSig]
        int GetProviderID(out Guid providerID);

        [PreserveSig]
        int GetStringValue(ref PROPERTYKEY key,
            [MarshalAs(UnmanagedType.LPWStr)] out string stringValue);

        /// <summary>
        /// Passes a raw pointer that the callee fills, with no marshalling of the result.
        /// </summary>
        [PreserveSig]
        int GetValue(ref PROPERTYKEY key, IntPtr value);
    }


    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("90C119AE-0F18-4520-A1F1-114366A40FE8")]
    public interface ICredentialProviderUserArray
    {
        [PreserveSig]
        int SetProviderFilter(ref Guid guidProviderToFilterTo);

        [PreserveSig]
        int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS credentialProviderAccountOptions);
        [PreserveSig]
        int GetCount(out uint userCount);
        /// <summary>
        /// Call GetCount first, because valid indexes run from 0 to userCount - 1.
        /// </summary>
        [PreserveSig]
        int GetAt(uint userIndex, out ICredentialProviderUser user);
    }


    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("095c1484-1c0c-4388-9c6d-500e61bf84bd")]
    public interface ICredentialProviderSetUserArray
    {
        [PreserveSig]
        int SetUserArray(ICredentialProviderUserArray users);
    }

    #endregion


}
