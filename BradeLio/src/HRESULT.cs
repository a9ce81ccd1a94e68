/*
 * Defines COM HRESULT values as signed ints. The failure codes have the high bit set, so they are
 * negative. The provider code here uses S_OK, E_INVALIDARG and E_NOTIMPL.
 */
using Microsoft.Win32;
using BradeLio.Interop;

namespace BradeLio
{
    public class HRESULT
    {   
        public const int S_OK            = 0x00000000;
        public const int S_FALSE         = 0x00000001;
        /// <summary>
        /// Each literal is above int.MaxValue, so unchecked wraps it to a negative value. That is
        /// why failures compare below zero in tests such as RaiseCredentialsChanged's &gt;= 0.
        /// </summary>
        public const int E_ACCESSDENIED  = unchecked((int) 0x80070005);
        public const int E_FAIL          = unchecked((int) 0x80004005);
        public const int E_INVALIDARG    = unchecked((int) 0x80070057);
        public const int E_OUTOFMEMORY   = unchecked((int) 0x8007000E);
        public const int E_POINTER       = unchecked((int) 0x80004003);
        public const int E_UNEXPECTED    = unchecked((int) 0x8000FFFF);
        public const int E_ABORT         = unchecked((int) 0x80004004);
        public const int E_HANDLE        = unchecked((int) 0x80070006);
        public const int E_NOINTERFACE   = unchecked((int) 0x80004002);
        public const int E_NOTIMPL       = unchecked((int) 0x80004001);
    }
}
