/*
 * Runs the approval step and then the launch step, but only when saving credentials returns true.
 */
using System;

namespace AECredentialInput.Lib
{
  public class Main
  {
    public static void SaveAndLaunchAppIfNeeded(
      Func<bool> SaveCredentials,
      Action CreateOneTimeApprovalIfNeeded,
      Action LaunchAppIfNeeded
    ) {
      if (SaveCredentials())
      {
        CreateOneTimeApprovalIfNeeded();
        LaunchAppIfNeeded();
      }
    }
  }
}
