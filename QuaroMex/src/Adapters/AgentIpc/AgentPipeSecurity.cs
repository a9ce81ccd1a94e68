using System;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuaroMex.Adapters.AgentIpc
{
    /// <summary>
    /// Checks that the pipe the client reached belongs to the agent and not to a process that
    /// created the same name first: the pipe must be owned by LocalSystem or Administrators.
    /// </summary>
    public static class AgentPipeSecurity
    {
        public static void VerifyServer(NamedPipeClientStream pipe)
        {
            // Pipe ACLs exist only on Windows; elsewhere the pipe has no owner to check.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null
                || !(owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                throw new SecurityException($"Agent pipe is owned by {owner?.Value ?? "nobody"}, not by the agent.");
        }
    }
}
