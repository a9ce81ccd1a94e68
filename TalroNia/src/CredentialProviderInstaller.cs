/*
 * Exposes install, conditional install and uninstall as delegates over an adapter installer that
 * writes through the core's credential provider installer log.
 */
using System;
using System.Management;
using QuaroMex.Lib;
using Microsoft.Win32;

namespace TalroNia {
  public class CredentialProviderInstaller {
    public System.Action Install;
    public System.Action InstallIfEnabled;
    public System.Action Uninstall;

    public CredentialProviderInstaller( Core core ) {
      var installer = new
        QuaroMex.Adapters.CredentialProviderInstaller.CredentialProviderInstaller
        ( core.CredentialProviderInstallerLog.WriteLine,
          core.CredentialProviderInstallerLog.WriteTitleLine );

      Install = () => installer.Install();

      // Checks the log-in request configuration on every call, via the global core rather than the
      // constructor argument, and skips installing when it is disabled.
      InstallIfEnabled = () => {
        if ( Core.GetCore().OperatingSystemLogInRequests.GetConfiguration()
               .IsEnabled )
          Install();
      };

      Uninstall = () => installer.Uninstall();
    }
  }
}
