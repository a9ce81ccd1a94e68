using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BradeLio.Interop;

namespace BradeLio
{
  /// <summary>
  /// The fields and tile of one usage scenario, as Initialize builds them. An inactive view holds
  /// no tile.
  /// </summary>
  public class CredentialView
  {
    private readonly List<CredentialDescriptor> fields = new List<CredentialDescriptor>();
    private readonly Dictionary<int, CredentialProviderCredential> credentials = new Dictionary<int, CredentialProviderCredential>();
    private readonly Core core;

    public CredentialView(CredentialProviderBase provider, Core core)
    {
      Provider = provider;
      this.core = core;
    }

    public CredentialProviderBase Provider { get; }
    public bool Active { get; set; }
    public uint SubmitButtonAdjacentFieldId { get; set; }

    public int DescriptorCount => fields.Count;
    public int CredentialCount => Active ? 1 : 0;
    /// <summary>
    /// No default tile (CREDENTIAL_PROVIDER_NO_DEFAULT).
    /// </summary>
    public int DefaultCredential => -1;

    /// <summary>
    /// Adds a field; its id is its index.
    /// </summary>
    public uint AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE type, _CREDENTIAL_PROVIDER_FIELD_STATE state, string label, string value = null, Guid guid = default)
    {
      uint id = (uint)fields.Count;
      fields.Add(new CredentialDescriptor
      {
        Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR { dwFieldID = id, cpft = type, pszLabel = label, guidFieldType = guid },
        State = state,
        Value = value
      });
      return id;
    }

    /// <summary>
    /// Writes the address of a CoTaskMem copy of the field's descriptor to ppcpfd.
    /// </summary>
    public bool GetField(int index, IntPtr ppcpfd)
    {
      if(index < 0 || index >= fields.Count || ppcpfd == IntPtr.Zero) return false;
      var descriptor = fields[index].Descriptor;
      IntPtr pcpfd = Marshal.AllocCoTaskMem(Marshal.SizeOf(descriptor));
      Marshal.StructureToPtr(descriptor, pcpfd, false);
      Marshal.WriteIntPtr(ppcpfd, pcpfd);
      return true;
    }

    /// <summary>
    /// One credential per tile index, kept so the host gets the same tile back on every call.
    /// </summary>
    public CredentialProviderCredential CreateCredential(int index)
    {
      lock(credentials)
      {
        if(!credentials.TryGetValue(index, out var credential))
          credentials[index] = credential = new CredentialProviderCredential(this, Provider.GetUserSid(index), core);
        return credential;
      }
    }

    public void GetFieldState(int index, out _CREDENTIAL_PROVIDER_FIELD_STATE state, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE interactiveState)
    {
      state = fields[index].State;
      interactiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
    }

    public string GetValue(int index)
    {
      return fields[index].Value as string;
    }

    public void SetValue(int index, string value)
    {
      fields[index].Value = value;
    }
  }
}
