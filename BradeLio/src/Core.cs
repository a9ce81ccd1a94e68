/*
 * Keeps one shared Core whose adapters handle the failed-load counter, the diagnostic log, Windows
 * event logging and encrypted settings, next to a shared State. Each adapter sets up public
 * delegates in its constructor, so a test can replace one delegate and leave the others alone. The
 * log and event delegates read their directory, enable flags and computer id from
 * Core.GetCore().State each time they run, not when they are built. StartedAt is only set when
 * Start passes it by ref, so any line written before Start carries the default DateTime.
 */
namespace BradeLio
{
  /// <summary>
  /// The constructor is private and the instance is a static readonly field, so every GetCore
  /// caller in the process shares the same adapters and State. Replacing a delegate on one of them
  /// affects every user.
  /// </summary>
  public class Core
  {
    //  Initialize
    private Core() { }

    //  Request
    public static Core GetCore() { return _core; }

    //  Respond
    private static readonly Core _core = new Core();

    //  Adapters
    public CredentialProviderFailedCount CredentialProviderFailedCount = new CredentialProviderFailedCount();
    /// <summary>
    /// The provider classes use this diagnostic log. Its delegates read settings from this same
    /// instance each time they are called.
    /// </summary>
    public CredentialProviderLog CredentialProviderLog = new CredentialProviderLog();
    public EventLogging EventLogging = new EventLogging();
    /// <summary>
    /// Reads encrypted values from the local machine registry. See the Settings class below.
    /// </summary>
    public Settings Settings = new Settings();

    //  State
    public State State = new State();
  }

  /// <summary>
  /// Get and Set forward to the library counter with null as the second argument. Program's
  /// Initialize raises the count, and the base UnAdvise lowers it.
  /// </summary>
  public class CredentialProviderFailedCount
  {
    public CredentialProviderFailedCount()
    {
      Get = () => QuaroMex.Lib.CredentialProviderFailedCount.Get(null);

      Set = count => QuaroMex.Lib.CredentialProviderFailedCount.Set(count, null);
    }

    //  Methods
    public System.Func<System.Int32              > Get;  //  Switched to Func<T> for unit and system testability  
    /// <summary>
    /// Set takes the new absolute count, not a change. Callers read Get first and write back the
    /// adjusted value themselves.
    /// </summary>
    public System.Action<System.Int32            > Set;
  }

  public class CredentialProviderLog
  {
    public CredentialProviderLog()
    {
      // StartedAt goes in by ref so the library can record the start time, and WriteLine goes in
      // as the writer. The lambda reads the WriteLine field when Start runs, so it sees the
      // delegate that is assigned on the next line.
      Start = () => QuaroMex.Lib.DiagnosticLogging.Start(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), ref StartedAt, "BradeLio", WriteLine, Core.GetCore().State.GetComputerId());

      // Each call rereads the output directory and the enable flag from State, so a change applies
      // from the next line on. The text is formatted by the library's WriteLine before the file
      // write.
      WriteLine = line => QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), "credential-provider-diagnostic-log", Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), QuaroMex.Lib.DiagnosticLogging.WriteLine(line), StartedAt);

      // Title lines go through the WriteLine field at call time, so a test that replaces WriteLine
      // also captures title lines.
      WriteTitleLine = line => QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
    }

    //  Attributes                                                                      //  Methods
    private System.DateTime                    StartedAt;                                 public System.Action                                       Start;                    //  Switched to Func<T> for unit testability
                                                                                          public System.Action<System.String                       > WriteLine;                //  Switched to Func<T> for unit testability
                                                                                          public System.Action<System.String                       > WriteTitleLine;           //  Switched to Func<T> for unit testability
  }

  /// <summary>
  /// Four event delegates share one pattern: they pick the loggers when called, then hand them and
  /// the payload to CallLoggers.
  /// </summary>
  public class EventLogging
  {
    public EventLogging()
    {
      // The Windows event log writer: events 7002-7005.
      QuaroMex.Adapters.Logging.WindowsEvent WindowsEvent = new QuaroMex.Adapters.Logging.WindowsEvent();
      // An event's loggers, decided at the call: its Windows event while Windows event logging is
      // enabled, otherwise none. A failing writer is noted in the diagnostic log and never reaches
      // the provider's callers.
      FunctionsToExecute = windowsEvent => Core.GetCore().State.GetWindowsEventLoggingEnabled()
        ? new System.Collections.Generic.List<System.Action<System.Object>> { payload => { try { windowsEvent(payload); } catch(System.Exception e) { Core.GetCore().CredentialProviderLog.WriteLine("Windows event not written (" + e.GetType().Name + ")."); } } }
        : new System.Collections.Generic.List<System.Action<System.Object>>();
      // CallLoggers receives the list built by FunctionsToExecute together with the payload. When
      // logging is disabled, that list is empty.
      CallLoggers = QuaroMex.Lib.Logging.CallLoggers;

      // A fresh list is built on every event, so turning Windows event logging on or off applies
      // to the next event without rebuilding the adapter. For example, with logging disabled,
      // CredentialProviderLoadError("…") gets an empty list and nothing is written.
      CredentialProviderLoadError                             = value => CallLoggers(FunctionsToExecute(WindowsEvent.CredentialProviderLoadError                            ), value);
      CredentialProviderCredentialSubmitted                   = value => CallLoggers(FunctionsToExecute(WindowsEvent.CredentialProviderCredentialSubmitted                  ), value);
      CredentialProviderCredentialSubmissionError             = value => CallLoggers(FunctionsToExecute(WindowsEvent.CredentialProviderCredentialSubmissionError            ), value);
      CredentialProviderCredentialSubmissionReportResultError = value => CallLoggers(FunctionsToExecute(WindowsEvent.CredentialProviderCredentialSubmissionReportResultError), value);
    }

    //  Methods
    public System.Action<System.Object                       > CredentialProviderLoadError;                                       
    public System.Action<System.Object                       > CredentialProviderCredentialSubmitted;      
    public System.Action<System.Object                       > CredentialProviderCredentialSubmissionError;
    public System.Action<System.Object                       > CredentialProviderCredentialSubmissionReportResultError;

    //  State
    private System.Func<System.Action<System.Object>, System.Collections.Generic.List<System.Action<System.Object>>> FunctionsToExecute;
    private System.Action<System.Collections.Generic.List<System.Action<System.Object>>, System.Object> CallLoggers;
  }

  public class Settings
  {
    public Settings()
    {
      // The encryption port wraps DPAPI with a legacy fallback keyed by the library's
      // EncryptionKey. The store uses its DecryptString and EncryptString for values.
      QuaroMex.Adapters.Encryption.IPort   Port       = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
      // The store sits on the local machine hive under the given subkey and value name. The three
      // object helpers are passed in to convert values.
      QuaroMex.Adapters.Storage.EncryptedRegistrySettings Store = new QuaroMex.Adapters.Storage.EncryptedRegistrySettings
      (
          Microsoft.Win32   .Registry       .LocalMachine
        , @"SOFTWARE\Valnorio"
        ,    "Settings"
        ,                   Port               .DecryptString
        ,                   Port               .EncryptString
        , QuaroMex.Lib.ObjectOperations.ObjectGetValue
        , QuaroMex.Lib.ObjectOperations.ObjectSetValue
        , QuaroMex.Lib.ObjectOperations.ObjectToString
      );

      // Returns an untyped object that callers cast. Program casts the
      // "OperatingSystemLogInRequestsConfiguration" entry, and a null result passes that cast and
      // is then rejected by IsLogInTileEnabled.
      Get = key => Store.Get(key);
    }

    //  Methods
    public System.Func<System.String     , System.Object> Get;
  }
}
