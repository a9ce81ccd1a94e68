/*
 * A single shared Core holds one instance of each service class. Program passes the decoded
 * request and binary folder to GetCore once, before the form opens. Each service delegate looks up
 * other services through Core.GetCore() when it runs, not when it is built. So a service always
 * reaches the current Main or App, even if GetCore later replaced it. App stays null until a
 * binPath is supplied, so a launch attempted before that would throw.
 */
using System;
using System.Collections.Generic;
using QuaroMex.Adapters.Sessions;
using QuaroMex.Lib;
using QuaroMex.Entities;
using QuaroMex.Adapters.Encryption;
using static QuaroMex.Lib.State;
using TalroNia;

namespace AECredentialInput
{
  /// <summary>
  /// Process-wide service container. Every member is a delegate bound in a constructor, so the work
  /// happens in the QuaroMex and Lib calls it wraps.
  /// </summary>
  public class Core
  {
    /// <summary>
    /// Null until GetCore receives a binPath.
    /// </summary>
    public App App;
    public ActiveUsers ActiveUsers = new ActiveUsers();
    public Credentials Credentials = new Credentials();
    public Main Main = new Main();
    public OneTimeApprovals OneTimeApprovals = new OneTimeApprovals();
    public Sessions Sessions = new Sessions();
    public State State = new State();

    /// <summary>
    /// Created once when the class initializes. Every GetCore call returns this same object.
    /// </summary>
    private static readonly Core _core = new Core();

    private Core() { }

    /// <summary>
    /// Each non-null argument replaces the matching service. A call with no arguments, as the
    /// services make, changes nothing and just returns the shared instance.
    /// </summary>
    public static Core GetCore(ArgumentPayload argPayload = null, string binPath = null)
    {
      if (argPayload != null)
      {
        _core.Main = new Main(argPayload);
      }
      if (binPath != null)
      {
        _core.App = new App(binPath);
      }

      return _core;
    }
  }

  public class ActiveUsers
  {
    public Func<ActiveUser> GetForCurrentProcess;

    public ActiveUsers() {
      // Resolves the session through Core at call time, then asks the library for the user logged
      // on to that session.
      GetForCurrentProcess = () => {
        return QuaroMex.Lib.ActiveUsers.GetForCurrentProcess(
          Core.GetCore().Sessions.GetForCurrentProcess()
        );
      };
    }
  }

  public class App
  {
    public Func<string, string, bool> RunAsAdmin;
    private string binPath;

    public App(string binPath) {
      this.binPath = binPath;

      // Looks up the session id on every call, so the helper starts in the session this process is
      // running in.
      RunAsAdmin = (filePath, arguments) => {
        return Lib.App.RunAsAdmin(
          this.binPath,
          Core.GetCore().Sessions.GetForCurrentProcess().Id,
          filePath,
          arguments,
          ApplicationLoader.StartProcessOnUserDesktop
        );
      };
    }
  }

  public class Credentials
  {
    public Func<string, string, bool> Save;

    public Credentials() {
      // One credential store is created per Credentials instance, and the Save lambda captures it.
      QuaroMex.Adapters.Credentials.IPort credManager = new QuaroMex.Adapters.Credentials.CredentialManager();

      Save = (name, password) => {
        return Lib.Credentials.Save(
          credManager.Save,
          name,
          password
        );
      };
    }
  }

  public class Main
  {
    public Action<string, string> SaveAndLaunchAppIfNeeded;
    private ArgumentPayload argPayload;

    public Main(ArgumentPayload argPayload = null) {
      this.argPayload = argPayload;

      // The three steps are passed as lambdas, so the library decides whether and in what order
      // they run. The user name and password are captured per call.
      SaveAndLaunchAppIfNeeded = (userName, password) => {
        Lib.Main.SaveAndLaunchAppIfNeeded(
          () => { return Core.GetCore().Credentials.Save(userName, password); },
          () => 
          {
            // An approval needs a trigger id. Without a payload or trigger id, this step does
            // nothing.
            if (this.argPayload != null && this.argPayload.TriggerIdentifier != null)
            {
              Core.GetCore().OneTimeApprovals.Create(
                argPayload.TriggerIdentifier,
                argPayload.ElevationTypeRaw,
                argPayload.ElevationType,
                argPayload.UserName
              );
            }
          }, 
          () => 
          {
            // Only a payload with a file path leads to a launch. Otherwise, saving credentials is
            // the whole job.
            if (this.argPayload != null && this.argPayload.FilePath != null)
            {
              Core.GetCore().App.RunAsAdmin(
                argPayload.FilePath,
                argPayload.Arguments
              );
            }
          }
        );
      };
    }
  }

  public class OneTimeApprovals
  {
    public Action<string, string, ELEVATION_TYPE, string> Create;
    
    public OneTimeApprovals() {
      Create = (triggerId, elevationTypeRaw, elevationType, userName) => {
        // Passes the current approval list and the setter, so the library can add to the stored
        // list and write it back through the same encryption.
        QuaroMex.Lib.OneTimeApprovals.Create(
          triggerId,
          elevationTypeRaw,
          elevationType,
          userName,
          Core.GetCore().State.GetOneTimeApprovals(),
          Core.GetCore().State.SetOneTimeApprovals
        );
      };
    }
  }

  public class Sessions
  {
    public Func<Session> GetForCurrentProcess;

    public Sessions() {
      // The session lookup goes through the Cassia adapter, behind the library's sessions port.
      QuaroMex.Adapters.Sessions.IPort sessionsManager = new QuaroMex.Adapters.Sessions.Cassia();

      GetForCurrentProcess = () => {
        return QuaroMex.Lib.Sessions.GetForCurrentProcess(
          sessionsManager.GetForCurrentProcess
        );
      };
    }
  }

  public class State
  {
    public Func<string> GetCommonDataPath;
    public Func<string> GetAlertTitleMspName;
    public Func<List<OneTimeApproval>> GetOneTimeApprovals;
    public Action<List<OneTimeApproval>> SetOneTimeApprovals;
    public Func<string> GetCredentialInputMessageTitleOverride;
    public Func<string> GetCredentialInputMessageOverride;

    public State() {
      // One DpapiCryptoWithLegacyFallback instance, built from the shared EncryptionKey, does all
      // decrypting and encrypting. Approvals written here therefore use the same key they are read with.
      QuaroMex.Adapters.Encryption.IPort encryption = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

      GetCommonDataPath = () => { return QuaroMex.Lib.State.GetCommonDataPath(); };

      GetAlertTitleMspName = () => {
        return QuaroMex.Lib.State.GetAlertTitleMspName(
          encryption.DecryptString
        );
      };

      GetCredentialInputMessageTitleOverride = () => {
        return Lib.State.GetCredentialInputMessageTitleOverride(
          encryption.DecryptString
        );
      };

      GetCredentialInputMessageOverride = () => {
        return Lib.State.GetCredentialInputMessageOverride(
          encryption.DecryptString
        );
      };

      GetOneTimeApprovals = () => {
        return QuaroMex.Lib.State.GetOneTimeApprovals(
          encryption.DecryptString
        );
      };

      SetOneTimeApprovals = (oneTimeApprovals) => {
        QuaroMex.Lib.State.SetOneTimeApprovals(
          encryption.DecryptString,
          encryption.EncryptString,
          oneTimeApprovals
        );
      };
    }
  }
}
