// Example: LogonUI's part for the 003 credential provider, against the running agent (002 on pipe
// ValnoRio.Agent.v1). It creates BradeLio.Program as LogonUI would, sets the usage scenario,
// advises a small events sink, reads the field descriptors and the tile, presses submit
// (GetSerialization), waits for the provider's CredentialsChanged and asks again, printing what the
// provider hands back each time. It does not log on: on Windows LogonUI would hand the packed
// credential to LSA. With "credui" it plays CredUI's part in a UAC prompt instead: Windows only loads
// the provider there inside consent.exe, so run it as a copy named consent.exe; the tile appears
// when the agent delivers an approved credential, and is submitted at once.
//   CredentialProvider.exe [logon|unlock|credui] [seconds to wait for CredentialsChanged, default 600] [--log]
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BradeLio;
using BradeLio.Interop;

namespace CredentialProvider
{
  static class Host
  {
    static int Main(string[] args)
    {
      var scenario = Array.IndexOf(args, "unlock") >= 0 ? _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION
        : Array.IndexOf(args, "credui") >= 0 ? _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI : _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON;
      // A UAC prompt enumerates the administrators (CREDUIWIN_ENUMERATE_ADMINS).
      uint flags = scenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI ? (uint)BradeLio.Program.CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS : 0;
      int seconds = 600;
      foreach(var arg in args) if(int.TryParse(arg, out int given)) seconds = given;

      var provider = new BradeLio.Program();
      if(Array.IndexOf(args, "--log") >= 0)
      {
        var log = Core.GetCore().CredentialProviderLog;
        var write = log.WriteLine;
        log.WriteLine = line => { Console.WriteLine("  [provider log] " + line); write(line); };
      }

      int hr = provider.SetUsageScenario(scenario, flags);
      Console.WriteLine($"SetUsageScenario({scenario}): 0x{hr:X8}");
      if(hr != HRESULT.S_OK)
      {
        Console.WriteLine("The provider takes no part: its tile is off in the settings, or it deactivated itself after failed loads.");
        return 1;
      }

      var events = new Events();
      provider.Advise(events, (UIntPtr)1);

      provider.GetFieldDescriptorCount(out uint count);
      Console.WriteLine($"Fields: {count}");
      var fields = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[count];
      for(uint i = 0; i < count; i++)
      {
        var field = fields[i] = GetField(provider, i);
        Console.WriteLine($"  {field.dwFieldID}: {field.cpft,-19} \"{field.pszLabel}\"{(field.guidFieldType == Guid.Empty ? "" : " " + field.guidFieldType)}");
      }

      bool credential = ShowAndSubmit(provider, fields);

      if(!credential && scenario != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
      {
        Console.WriteLine($"Waiting up to {seconds} s for the provider's CredentialsChanged");
        if(!events.Changed.Wait(TimeSpan.FromSeconds(seconds)))
          Console.WriteLine("No CredentialsChanged came.");
        else
        {
          Console.WriteLine("CredentialsChanged");
          ShowAndSubmit(provider, fields);
        }
      }

      provider.UnAdvise();
      return 0;
    }

    /// <summary>
    /// GetFieldDescriptorAt writes the address of a CoTaskMem descriptor; the host frees it.
    /// </summary>
    static _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR GetField(ICredentialProvider provider, uint index)
    {
      IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
      try
      {
        int hr = provider.GetFieldDescriptorAt(index, slot);
        if(hr != HRESULT.S_OK) throw new InvalidOperationException($"GetFieldDescriptorAt({index}): 0x{hr:X8}");
        IntPtr pcpfd = Marshal.ReadIntPtr(slot);
        var field = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pcpfd);
        Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pcpfd);
        Marshal.FreeCoTaskMem(pcpfd);
        return field;
      }
      finally { Marshal.FreeCoTaskMem(slot); }
    }

    /// <summary>
    /// Shows the tile and presses submit, or lets it submit itself when the provider asks for
    /// auto log-on. False when no credential came back.
    /// </summary>
    static bool ShowAndSubmit(ICredentialProvider provider, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[] fields)
    {
      provider.GetCredentialCount(out uint count, out uint defaultIndex, out int autoLogon);
      Console.WriteLine($"Credentials: {count}, default: {(defaultIndex == uint.MaxValue ? "none" : defaultIndex.ToString())}, auto log-on: {autoLogon != 0}");
      if(count == 0) return false;
      provider.GetCredentialAt(0, out var credential);
      var tile = (ICredentialProviderCredential2)credential;
      tile.Advise(null);
      foreach(var field in fields)
      {
        uint id = field.dwFieldID;
        tile.GetFieldState(id, out var state, out _);
        string shown;
        if(field.cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE)
        {
          tile.GetBitmapValue(id, out IntPtr bitmap);
          shown = bitmap == IntPtr.Zero ? "no bitmap" : "bitmap";
        }
        else if(field.cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON)
        {
          tile.GetSubmitButtonValue(id, out uint adjacent);
          shown = "next to field " + adjacent;
        }
        else
        {
          tile.GetStringValue(id, out string value);
          shown = "\"" + value + "\"";
        }
        Console.WriteLine($"  tile field {id}: {state,-23} {shown}");
      }
      Console.WriteLine(autoLogon != 0 ? "Submitted by itself (auto log-on)" : "Submit pressed");
      return Submit(tile);
    }

    static bool Submit(ICredentialProviderCredential2 tile)
    {
      tile.GetSerialization(out var response, out var serialization, out string statusText, out var icon);
      Console.WriteLine($"GetSerialization: {response}, {icon}, \"{statusText}\"");
      if(response != _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED) return false;
      Console.WriteLine($"Credential: authentication package {serialization.ulAuthenticationPackage}, {serialization.cbSerialization} bytes, provider {serialization.clsidCredentialProvider}");
      Marshal.FreeCoTaskMem(serialization.rgbSerialization);
      return true;
    }

    /// <summary>
    /// LogonUI's events sink: the provider calls it when its tiles changed.
    /// </summary>
    sealed class Events : ICredentialProviderEvents
    {
      public readonly ManualResetEventSlim Changed = new ManualResetEventSlim();
      public int CredentialsChanged(UIntPtr upAdviseContext) { Changed.Set(); return HRESULT.S_OK; }
    }
  }
}
