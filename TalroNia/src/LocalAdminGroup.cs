/*
 * Passes removal of a domain user from the local admin group to the library, logging through the
 * computer state log.
 */
using System.ServiceProcess;

namespace TalroNia {
  public class LocalAdminGroup {
    public System.Func<string, string, bool> RemoveUser;

    public LocalAdminGroup() {
      RemoveUser = ( domain, user )
        => QuaroMex.Lib.LocalAdminGroup.RemoveUser( Core.GetCore().ComputerStateLog.WriteLine,
                                                       domain, user );
    }
  }
}
