/*
 * Saves the password through the injected store, passing the user name as both of its first two
 * arguments.
 */
using QuaroMex.Entities;
using System;

namespace AECredentialInput.Lib
{
  public class Credentials
  {
    public static bool Save(
      Func<string, string, string, bool> SaveCredentials,
      string name,
      string password
    ) {
      return SaveCredentials(name, name, password);
    }
  }
}
