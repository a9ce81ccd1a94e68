/*
 * The COM-registered provider class, which decides for each usage scenario what view to build. At
 * logon and unlock it shows a just-in-time log-in tile while the stored configuration enables it
 * and the failed-load counter stays at 3 or below. CredUI is handled only for UAC consent prompts,
 * which go to a UacElevationSession. Advise starts the sessions after the base has stored the
 * host's events sink, so their RaiseCredentialsChanged callbacks can reach the host. Each
 * Initialize and each UnAdvise disposes them, and the two auto-submit flags read session state so
 * the base count answers follow it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BradeLio.Interop;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using QuaroMex.Lib;

namespace BradeLio
{
  [ComVisible(true)]
  [Guid(QuaroMex.Lib.CredentialProvider.Clsid)]
  [ClassInterface(ClassInterfaceType.None)]
  [ProgId("BradeLio")]
  public class Program : CredentialProviderBase
  {
    private UacElevationSession uacElevation;
    private JitLogonSession     jitLogon;

    public Program()
    {
      // Must be set before Start here, and before any base method logs.
      core = Core.GetCore();
      core.CredentialProviderLog.Start();
    }

    protected override CredentialView Initialize(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
    {
      // Exchange takes and nulls each field in one step, so a session left from an earlier
      // scenario is disposed once.
      Interlocked.Exchange(ref this.uacElevation, null)?.Dispose();
      Interlocked.Exchange(ref this.jitLogon, null)?.Dispose();
      CredentialFlag Flags = (CredentialFlag)dwFlags;

      core.CredentialProviderLog.WriteTitleLine("Initializing");
      core.CredentialProviderLog.WriteLine(string.Format("Usage Scenario: {0}, Mode(dwFlags): {1}", cpus, Flags));
      core.CredentialProviderLog.WriteLine("Provider assembly: " + typeof(Program).Assembly.Location);
      core.CredentialProviderLog.WriteLine("QuaroMex assembly: " + typeof(ApplicationPaths).Assembly.Location);

      // Any other scenario gets the inactive view, so the base returns E_NOTIMPL.
      if(!IsSupportedScenario(cpus)) return NotActiveView();
      bool isUacElevation = cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI;
      OperatingSystemLogInRequestsConfiguration jitLogonConfiguration = null;
      if(!isUacElevation)
      {
        jitLogonConfiguration = (OperatingSystemLogInRequestsConfiguration)Core.GetCore().Settings.Get("OperatingSystemLogInRequestsConfiguration");
        if(!IsLogInTileEnabled(jitLogonConfiguration))
        {
          core.CredentialProviderLog.WriteLine("Operating system log-in requests are disabled; returning NotActive");
          return NotActiveView();
        }

        // The counter is read, kept in State, and written back plus one before the threshold
        // check. For example, a stored 3 writes 4, and since 3 > 3 is false the tile is shown. If
        // the next load reads 4, it writes 5 and returns inactive with a load-error event.
        // UnAdvise lowers the count again.
        core.State.CredentialProviderFailedCount = core.CredentialProviderFailedCount.Get();
        core.CredentialProviderLog.WriteLine(string.Format("CredentialProviderFailedCount: {0}", core.State.CredentialProviderFailedCount));
        core.CredentialProviderLog.WriteLine("Incrementing CredentialProviderFailedCount by 1");
        core.CredentialProviderFailedCount.Set(core.State.CredentialProviderFailedCount + 1);

        if(core.State.CredentialProviderFailedCount > 3)
        {
          core.CredentialProviderLog.WriteLine("Returning NotActive");
          core.EventLogging.CredentialProviderLoadError(string.Format("The ValnoRio Credential Provider has failed to load {0} times and has been deactivated. Please restart the \"ValnoRioAgent\" service or restart the computer to reactivate it.", core.State.CredentialProviderFailedCount));
          return NotActiveView();
        }
      }

      if(isUacElevation)
      {
        // Only a CredUI prompt that enumerates admins and runs in a process named "consent" counts
        // as UAC elevation.
        if(!Flags.HasFlag(CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS) || !string.Equals(Process.GetCurrentProcess().ProcessName, "consent", StringComparison.OrdinalIgnoreCase))
        {
          core.CredentialProviderLog.WriteLine("CredUI prompt is not a UAC elevation; returning NotActive");
          return NotActiveView();
        }
        // The UAC view gets no fields here. It only depends on the session starting.
        return InitializeForUacElevation(new CredentialView(this, core) { Active = true });
      }

      CredentialView View = new CredentialView(this, core) { Active = true };
      View.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, "Icon", null, Guid.Parse("2d837775-f6cd-464e-a745-482fd0b47493"));
      // A configured label replaces the default. This small-text field is hidden.
      string label = jitLogonConfiguration.CredentialTileLabelOverride ?? "Just-in-Time Log In";
      View.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, label, label);
      label = "Begin Just-in-Time Log In…";
      // AddField returns the new field's id, and the submit button is placed next to this prompt
      // text.
      View.SubmitButtonAdjacentFieldId = View.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, label, label);
      View.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, "Login");
      return View;
    }

    private CredentialView NotActiveView()
    {
      // One inactive view is created on first need and reused after that.
      if(NotActive == null) NotActive = new CredentialView(this, core) { Active = false };
      return NotActive;
    }

    public static bool IsLogInTileEnabled(OperatingSystemLogInRequestsConfiguration config)
    {
      // A null configuration gives false, so a missing setting hides the tile.
      return config?.IsEnabled == true;
    }

    public static bool IsSupportedScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
    {
      return cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON || cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION || cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI;
    }

    private CredentialView InitializeForUacElevation(CredentialView view)
    {
      // If the session cannot be created, the view turns inactive, so SetUsageScenario returns
      // E_NOTIMPL.
      try { uacElevation = new UacElevationSession(new AgentPipeClient(), RaiseCredentialsChanged, core.CredentialProviderLog.WriteLine); }
      catch(Exception e) { core.CredentialProviderLog.WriteLine("Could not start UAC credential provider: " + e.Message); view.Active = false; }
      return view;
    }

    public override int Advise(ICredentialProviderEvents events, nuint context)
    {
      int result = base.Advise(events, context);
      // Runs after base.Advise has stored the sink, so a notification from the session can reach
      // the host. uacElevation is non-null only after a successful CredUI Initialize.
      uacElevation?.Begin();
      if(GetUsage() == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON)
      {
        // Only logon gets a session. Unlock shows the tile without one. The session observes
        // without asking the agent to start, and its task is not awaited.
        Interlocked.Exchange(ref jitLogon, null)?.Dispose();
        jitLogon = new JitLogonSession(new AgentPipeClient(), RaiseCredentialsChanged, core.CredentialProviderLog.WriteLine);
        jitLogon.Observe();
      }
      return result;
    }

    protected override bool ShouldAutoSubmitCredential => uacElevation?.HasApprovedCredential == true;
    protected override bool ShouldAutoLogonDefaultCredential => jitLogon?.WantsAutoLogon == true;

    internal override JitLogonSession JitLogon => jitLogon;

    public override bool TrySerializeUacElevationCredential(Func<UacElevationApprovedCredential, bool> pack)
    {
      return uacElevation != null && uacElevation.TrySerialize(pack);
    }

    public override int UnAdvise()
    {
      // The sessions are disposed in finally, after the base has cleared the sink, even if
      // base.UnAdvise throws.
      try{ return base.UnAdvise(); }
      finally { Interlocked.Exchange(ref jitLogon, null)?.Dispose(); Interlocked.Exchange(ref uacElevation, null)?.Dispose(); }
    }

    [Flags]
    public enum CredentialFlag
    {
      CREDUIWIN_GENERIC                 = 0x00000001,
      CREDUIWIN_CHECKBOX                = 0x00000002,
      CREDUIWIN_AUTHPACKAGE_ONLY        = 0x00000010,
      CREDUIWIN_IN_CRED_ONLY            = 0x00000020,
      /// <summary>
      /// The only flag this class reads, used to tell a UAC elevation prompt from other CredUI
      /// prompts.
      /// </summary>
      CREDUIWIN_ENUMERATE_ADMINS        = 0x00000100,
      CREDUIWIN_ENUMERATE_CURRENT_USER  = 0x00000200,
      CREDUIWIN_SECURE_PROMPT           = 0x00001000,
      CREDUIWIN_PACK_32_WOW             = unchecked((int)0x10000000),
    }

    /// <summary>
    /// Set the first time NotActiveView needs it, and shared by every inactive result after that.
    /// </summary>
    public CredentialView NotActive;
  }
}
