/*
 * Sealed exception type that carries only a caller-supplied message, with no inner exception.
 */
using System;
using System.DirectoryServices.AccountManagement;

namespace TalroNia.Lib
{
    public sealed class JitLogonPreparationException:Exception
    {
        public JitLogonPreparationException(string message):base(message) { }
    }
}
