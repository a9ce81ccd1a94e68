/*
 * Stores and reads generic credentials in the Windows credential store through native calls in
 * NativeCode. Saving turns a NetworkCredential into a Credential, marshals it to a native struct
 * with unmanaged UTF-16 strings, writes it and then frees those strings. Reading gets a native
 * pointer from CredRead, wraps it in a handle that frees it, copies the struct into a Credential
 * and splits its user name into user and domain for a NetworkCredential.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaroMex.Adapters.Credentials
{
    public class CredentialManager: IPort
    {
        public Boolean SaveCredentials(string target, string name, string password)
        {
            var cred = new Credential(new System.Net.NetworkCredential() { UserName = name, Password = password });
            cred.TargetName = target;
            // Persistence is set to the enterprise level here, replacing the Session value from
            // the Credential constructor.
            cred.Persist = NativeCode.Persistance.Entrprise;
            NativeCode.NativeCredential ncred = cred.GetNativeCredential();
            bool res;
            try
            {
                // The unmanaged strings are freed in finally whether CredWrite succeeds, returns
                // false or throws, and the password blob is zeroed before it is freed.
                res = NativeCode.CredWrite(ref ncred, 0);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ncred.UserName);
                Marshal.FreeCoTaskMem(ncred.TargetName);
                Marshal.ZeroFreeCoTaskMemUnicode(ncred.CredentialBlob);
            }
            return res;
        }

        bool IPort.Save(string target, string name, string password) => SaveCredentials(target, name, password);

        public System.Net.NetworkCredential GetCredentials(string target)
        {
            IntPtr NCredPtr;
            var credType = NativeCode.CredentialType.Generic;
            // Only Generic credentials are looked up, matching the type that SaveCredentials
            // writes.
            var result = NativeCode.CredRead(target, credType, 0, out NCredPtr);
            if (result == false)
            {
                // The error code is read right after the failed call, before any other call can
                // replace it.
                var lastError = Marshal.GetLastWin32Error();
                // ERROR_NOT_FOUND
                if(lastError == 1168)
                {
                    return null;
                }
                throw new Win32Exception(lastError, string.Format("'CredRead' call throw an error (Error code: {0})", lastError));
            }
            try
            {
                // Disposing the handle frees the native buffer with CredFree, after its data has
                // been copied into managed strings.
                using (CriticalCredentialHandle credentialHandle = new CriticalCredentialHandle(NCredPtr))
                {
                    return credentialHandle.GetCredential().ToNetworkCredential();
                    
                }
            }
            catch (Exception )
            {
                // Any failure while copying or parsing the stored credential is reported as null,
                // the same result as a missing credential.
                return null;
            }

        }

    }
    internal static class CredentialExtensions
    {
        internal static System.Net.NetworkCredential ToNetworkCredential(this Credential cred)
        {
            if (cred == null) return null;
            String userName = String.Empty, domain = String.Empty;
            var password = cred.CredentialBlob;

            if (!String.IsNullOrEmpty(cred.UserName))
            {
                var credUserName = cred.UserName;
                // Both buffers get the full input length plus two, so either part can hold the
                // whole name and its terminator.
                var name = new StringBuilder(credUserName.Length + 2);
                var domainBuilder = new StringBuilder(credUserName.Length + 2);

                var response = NativeCode.CredUIParseUserName(credUserName, name, name.Capacity, domainBuilder, domainBuilder.Capacity);
                var lastError = Marshal.GetLastWin32Error();
                // A name the parser rejects is kept whole as the user name instead of raising an
                // error.
                if (response == NativeCode.CredentialUIReturnCodes.InvalidAccountName)
                {
                    name.Append(credUserName);
                }
                else if (response != NativeCode.CredentialUIReturnCodes.NO_ERROR)
                {
                    throw new Win32Exception(lastError, string.Format("CredUIParseUserName throw an error (Error code: {0})", lastError));
                }

                userName = name.ToString();
                domain = domainBuilder.ToString();
            }
            return new System.Net.NetworkCredential(userName, password, domain);
        }
    }
    internal class Credential
    {
        public UInt32 Flags;
        public NativeCode.CredentialType Type;
        public String TargetName;
        public String Comment;
        public DateTime LastWritten;
        public UInt32 CredentialBlobSize;
        public string CredentialBlob;
        public NativeCode.Persistance Persist;
        public UInt32 AttributeCount;
        public IntPtr Attributes;
        public String TargetAlias;
        public String UserName;

        public Credential() { }
        internal Credential(NativeCode.NativeCredential ncred)
        {
            this.CredentialBlobSize = ncred.CredentialBlobSize;
            // The size is in bytes and the text is UTF-16, so a 6-byte blob reads as 3 characters;
            // at 2 bytes or less the blob stays null.
            if (ncred.CredentialBlobSize > 2)
            {
                this.CredentialBlob = Marshal.PtrToStringUni(ncred.CredentialBlob, (int)ncred.CredentialBlobSize / 2);
            }
            this.UserName = Marshal.PtrToStringUni(ncred.UserName);
            this.TargetName = Marshal.PtrToStringUni(ncred.TargetName);
            this.TargetAlias = Marshal.PtrToStringUni(ncred.TargetAlias);
            this.Type = ncred.Type;
            this.Flags = ncred.Flags;
            this.Persist = (NativeCode.Persistance)ncred.Persist;
            try
            {
                // The low half is cast to uint so that its sign bit is not spread into the high
                // half; an out-of-range file time leaves LastWritten at its default.
                var fileTime = ((long)ncred.LastWritten.dwHighDateTime) << 32 | (uint)ncred.LastWritten.dwLowDateTime;
                this.LastWritten = DateTime.FromFileTime(fileTime);
            }
            catch (ArgumentOutOfRangeException) { }
        }
        public Credential(System.Net.NetworkCredential credential)
        {
            CredentialBlob = credential.Password;
            UserName = string.IsNullOrWhiteSpace(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName; ;
            // Size in bytes of the UTF-16 password, so "abc" gives 6.
            CredentialBlobSize = (uint)credential.Password.Length * 2;
            AttributeCount = 0;
            Attributes = IntPtr.Zero;
            Comment = null;
            TargetAlias = null;
            Type = NativeCode.CredentialType.Generic;
            Persist = NativeCode.Persistance.Session;

        }
        internal NativeCode.NativeCredential GetNativeCredential()
        {
            var ncred = new NativeCode.NativeCredential();
            ncred.AttributeCount = 0;
            ncred.Attributes = IntPtr.Zero;
            ncred.Comment = IntPtr.Zero;
            ncred.TargetAlias = IntPtr.Zero;
            ncred.Type = Type;
            ncred.Persist = (UInt32)Persist;
            // These allocations belong to the caller and must be freed after use, as
            // SaveCredentials does in its finally block.
            ncred.UserName = Marshal.StringToCoTaskMemUni(UserName);

            ncred.TargetName = Marshal.StringToCoTaskMemUni(TargetName);

            ncred.CredentialBlob = Marshal.StringToCoTaskMemUni(CredentialBlob);
            ncred.CredentialBlobSize = this.CredentialBlobSize;
            // LastWritten is copied only when it has been set, split into the two 32-bit halves of
            // its UTC file time.
            if (LastWritten != DateTime.MinValue)
            {
                var time = LastWritten.ToFileTimeUtc();
                ncred.LastWritten.dwLowDateTime = (int)(time & 0xFFFFFFFF);
                ncred.LastWritten.dwHighDateTime = (int)((time >> 32) & 0xFFFFFFFF);
            }


            return ncred;
        }
    }

    /// <summary>
    /// Owns a pointer returned by the credential API and releases it with CredFree when disposed.
    /// </summary>
    internal sealed class CriticalCredentialHandle : Microsoft.Win32.SafeHandles.CriticalHandleZeroOrMinusOneIsInvalid
    {
        internal CriticalCredentialHandle(IntPtr preexistingHandle)
        {
            base.SetHandle(preexistingHandle);
        }

        internal Credential GetCredential()
        {
            if (!IsInvalid)
            {
                NativeCode.NativeCredential ncred = (NativeCode.NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCode.NativeCredential));
                return new Credential(ncred);
            }
            else
                throw new InvalidOperationException("Invalid CriticalHandle!");
        }

        internal Credential[] EnumerateCredentials(uint size)
        {
            if (!IsInvalid)
            {
                Credential[] credentials = new Credential[size];
                for (int n = 0; n < size; n++)
                {
                    // The handle points to an array of pointers, one per credential; with 8-byte
                    // pointers, entry n sits at offset 8n.
                    IntPtr structPtr = Marshal.ReadIntPtr(handle, n * Marshal.SizeOf(typeof(IntPtr)));
                    NativeCode.NativeCredential ncred = (NativeCode.NativeCredential)Marshal.PtrToStructure(structPtr, typeof(NativeCode.NativeCredential));
                    credentials[n] = new Credential(ncred);
                }
                return credentials;
            }
            else
                throw new InvalidOperationException("Invalid CriticalHandle!");
        }
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                // After CredFree the handle is marked invalid so that it is not released a second
                // time.
                NativeCode.CredFree(handle);
                SetHandleAsInvalid();
                return true;
            }
            return false;
        }
    }
}
